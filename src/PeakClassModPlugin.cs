/*
 * Lets the local player hold one character class at a time and runs the class effects that need
 * timers. Every ActivateX call goes through ActivateClass, which first calls ResetAllFlags to
 * clear all flags and class effects, then sets one flag, records the class name and refreshes
 * carry weight. The Mushroomancer and Great Epee coroutines are started separately on the
 * character. They keep looping only while their flag is set and the character is local. The
 * plugin's Awake applies each Harmony patch class on its own, counts results and creates a
 * persistent callbacks object, and OnDestroy undoes both.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PeakClassMod.Handlers;
using PeakClassMod.Utils;
using Peak.Afflictions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Zorro.Core;

namespace PeakClassMod
{
    // ==================================================================================
    // ClassManager
    // ==================================================================================
    public static class ClassManager
    {
        // Running coroutines for the Mushroomancer / Great Epee effects
        private static Coroutine _mushroomCoroutine;
        /// <summary>
        /// The Great Epee coroutine handles are kept so ResetAllFlags can stop them and
        /// StartGreatEpeeRoutines does not launch a second copy; only ResetAllFlags sets them back
        /// to null.
        /// </summary>
        private static Coroutine _greatEpeeEffectsCoroutine;
        private static Coroutine _greatEpeeStaminaCoroutine;
        // Last Mushroomancer trigger time per actor, to avoid double triggers.
        private static readonly Dictionary<int, float> lastStaminaZeroTime = new Dictionary<int, float>();
        // Set while the Great Epee knockout is in progress and the player recovers
        private static bool _greatEpeeNeedsRecovery = false;

        // Amount of CURSE added by the passive floor (reverted on class deactivation).
        private static float _classCurseAdded = 0f;

        /// <summary>
        /// Returns the local player to no class. The debounce table, recovery flag and every class
        /// flag are always cleared. The character-side steps run only if a local character exists:
        /// stop coroutines, strip the slowdown, reset handler components, take back the class
        /// curse, and restore scale and jump counts. With no local character, _classCurseAdded
        /// keeps its tally until a later reset finds one.
        /// </summary>
        public static void ResetAllFlags()
        {
            lastStaminaZeroTime.Clear();
            _greatEpeeNeedsRecovery = false;

            PeakClassModPlugin.scoutActive = false;
            PeakClassModPlugin.medicActive = false;
            PeakClassModPlugin.techPriestActive = false;
            PeakClassModPlugin.mushroomancerActive = false;
            PeakClassModPlugin.greatEpeeActive = false;
            PeakClassModPlugin.rogueActive = false;
            PeakClassModPlugin.generalActive = false;
            PeakClassModPlugin.astronautActive = false;
            PeakClassModPlugin.gobelinActive = false;
            PeakClassModPlugin.wolfActive = false;
            PeakClassModPlugin.cookActive = false;
            PeakClassModPlugin.jesterActive = false;
            PeakClassModPlugin.plagueActive = false;
            PeakClassModPlugin.currentClass = "None";

            Character cur = Character.localCharacter;
            if (cur != null)
            {
                // Setting each handle to null lets the Start methods launch fresh coroutines the
                // next time the class is activated.
                if (_mushroomCoroutine != null) { cur.StopCoroutine(_mushroomCoroutine); _mushroomCoroutine = null; }
                if (_greatEpeeEffectsCoroutine != null) { cur.StopCoroutine(_greatEpeeEffectsCoroutine); _greatEpeeEffectsCoroutine = null; }
                if (_greatEpeeStaminaCoroutine != null) { cur.StopCoroutine(_greatEpeeStaminaCoroutine); _greatEpeeStaminaCoroutine = null; }
                RemoveFasterBoi(cur);
                // Each handler component is reset only if it is present on the character.
                cur.GetComponent<AstronautStatHandler>()?.ResetState();
                cur.GetComponent<WolfHandler>()?.ResetState();
                cur.GetComponent<MedicStatHandler>()?.ResetState();
                cur.GetComponent<PlagueHandler>()?.ResetState();
                // Subtracts only the curse that ApplyClassCurseFloor recorded, so curse gained
                // from other sources stays.
                RevertClassCurseFloor(cur);
                cur.transform.localScale = Vector3.one;
                // Resets to one jump with no extras, which undoes the second jump the Rogue sets
                // on activation.
                if (cur.data != null) { cur.data.extraJumps = 0; cur.data.jumpsRemaining = 1; }
                if (cur.refs?.afflictions != null) { cur.refs.afflictions.totalExtraJumps = 0; }
            }
        }

        /// <summary>
        /// The reset runs before the flag is set, so switching classes never leaves two flags on or
        /// the previous class's coroutines running. Weight is refreshed only after the new flag and
        /// name are in place.
        /// </summary>
        private static void ActivateClass(string className, Action setFlag)
        {
            ResetAllFlags();
            setFlag();
            PeakClassModPlugin.currentClass = className;
            RefreshWeight(Character.localCharacter);
        }

        public static void ActivateScoutClass() => ActivateClass("Scout", () => PeakClassModPlugin.scoutActive = true);
        public static void ActivateMedicClass() => ActivateClass("Medic", () => PeakClassModPlugin.medicActive = true);
        public static void ActivateTechPriestClass() => ActivateClass("Tech-Priest", () => PeakClassModPlugin.techPriestActive = true);
        public static void ActivateMushroomancerClass() => ActivateClass("Mushroomancer", () => PeakClassModPlugin.mushroomancerActive = true);
        public static void ActivateGreatEpeeClass() => ActivateClass("GreatEpee", () => PeakClassModPlugin.greatEpeeActive = true);

        public static void ActivateRogueClass()
        {
            ActivateClass("Rogue", () =>
            {
                PeakClassModPlugin.rogueActive = true;
                // Set inside the flag action so it runs after ResetAllFlags has set jumpsRemaining
                // to 1; setting it earlier would be overwritten.
                if (Character.localCharacter?.data != null) Character.localCharacter.data.jumpsRemaining = 2;
            });
        }

        public static void ActivateGeneralClass() => ActivateClass("General", () => PeakClassModPlugin.generalActive = true);
        public static void ActivateAstronautClass() => ActivateClass("Astronaut", () => PeakClassModPlugin.astronautActive = true);
        public static void ActivateGobelinClass() => ActivateClass("Gobelin", () => PeakClassModPlugin.gobelinActive = true);
        public static void ActivateWolfClass() => ActivateClass("Wolf", () => PeakClassModPlugin.wolfActive = true);
        public static void ActivateCookClass() => ActivateClass("Cook", () => PeakClassModPlugin.cookActive = true);
        public static void ActivateJesterClass() => ActivateClass("Jester", () => PeakClassModPlugin.jesterActive = true);
        public static void ActivatePlagueClass() => ActivateClass("Plague", () => PeakClassModPlugin.plagueActive = true);

        /// <summary>
        /// Same reset as ActivateClass but with no flag set afterward; the bar redraw is wrapped so
        /// a missing GUI cannot throw out of this call.
        /// </summary>
        public static void DeactivateAllClasses()
        {
            ResetAllFlags();
            RefreshWeight(Character.localCharacter);
            try { GUIManager.instance?.bar?.ChangeBar(); } catch { }
        }

        // Raises the curse status to at least minCurse, never removing any excess.
        // Keeps track of how much is added so it can be reverted on deactivation.
        public static void ApplyClassCurseFloor(Character ch, float minCurse)
        {
            var arr = ch?.refs?.afflictions?.currentStatuses;
            if (arr == null) return;
            int ci = (int)CharacterAfflictions.STATUSTYPE.Curse;
            // Skips the change when the Curse enum value falls outside the status array.
            if (ci < 0 || ci >= arr.Length) return;
            if (arr[ci] < minCurse)
            {
                // Example: curse 0.1 with floor 0.3 adds 0.2 to the tally; if curse later drops to
                // 0.25, the next call adds 0.05 more. The tally is the sum of all top-ups, not the
                // current gap.
                _classCurseAdded += minCurse - arr[ci];
                arr[ci] = minCurse;
            }
        }

        // Removes exactly the CURSE added by the floor (does not touch the rest).
        private static void RevertClassCurseFloor(Character ch)
        {
            if (_classCurseAdded <= 0f) return;
            var arr = ch?.refs?.afflictions?.currentStatuses;
            if (arr != null)
            {
                int ci = (int)CharacterAfflictions.STATUSTYPE.Curse;
                if (ci >= 0 && ci < arr.Length)
                {
                    // Subtracts the whole tally, clamped at zero. Example: tally 0.25 with curse
                    // now 0.1 gives 0, not -0.15.
                    arr[ci] = Mathf.Max(0f, arr[ci] - _classCurseAdded);
                    // ClampStamina and the bar redraw are each wrapped separately, so one failing
                    // does not skip the other.
                    try { ch.ClampStamina(); } catch { }
                    try { GUIManager.instance?.bar?.ChangeBar(); } catch { }
                }
            }
            // Cleared even when the status array is missing, so a revert that could not apply is
            // not retried later.
            _classCurseAdded = 0f;
        }

        /// <summary>
        /// Calls the affliction component's UpdateWeight method by name through Harmony's Traverse.
        /// It does so only for a character this client owns, with item slots and a GUI bar present.
        /// Any exception is swallowed, so a missing or renamed method fails silently.
        /// </summary>
        public static void RefreshWeight(Character ch)
        {
            try
            {
                if (ch == null || ch.player == null || ch.player.itemSlots == null) return;
                if (ch.refs?.afflictions == null || ch.photonView == null || !ch.photonView.IsMine) return;
                if (GUIManager.instance == null || GUIManager.instance.bar == null) return;
                Traverse.Create(ch.refs.afflictions).Method("UpdateWeight").GetValue();
            }
            catch { }
        }

        public static bool IsScoutActive() => PeakClassModPlugin.scoutActive;
        public static bool IsMedicActive() => PeakClassModPlugin.medicActive;
        public static bool IsTechPriestActive() => PeakClassModPlugin.techPriestActive;
        public static bool IsMushroomancerActive() => PeakClassModPlugin.mushroomancerActive;
        public static bool IsGreatEpeeActive() => PeakClassModPlugin.greatEpeeActive;
        public static bool IsRogueActive() => PeakClassModPlugin.rogueActive;
        public static bool IsGeneralActive() => PeakClassModPlugin.generalActive;
        public static bool IsAstronautActive() => PeakClassModPlugin.astronautActive;
        public static bool IsGobelinActive() => PeakClassModPlugin.gobelinActive;
        public static bool IsWolfActive() => PeakClassModPlugin.wolfActive;
        public static bool IsCookActive() => PeakClassModPlugin.cookActive;
        public static bool IsJesterActive() => PeakClassModPlugin.jesterActive;
        public static bool IsPlagueActive() => PeakClassModPlugin.plagueActive;

        // ---------------------------------------------------------------------
        // Mushroomancer: local stamina watch + anti-double-trigger
        // ---------------------------------------------------------------------
        // Starts the local stamina watch once; does nothing if it is already running.
        public static void StartMushroomancerWatch(Character character)
        {
            if (character == null) return;
            if (_mushroomCoroutine != null) return;
            _mushroomCoroutine = character.StartCoroutine(MushroomancerLocalStaminaWatch(character));
        }

        /// <summary>
        /// The Mushroomancer picks one of these names at random, and GetFungusItemID resolves it to
        /// an item ID.
        /// </summary>
        private static readonly string[] ZeroStaminaFungi = { "ShelfShroom", "BounceShroom", "CloudFungus" };

        // ---------------------------------------------------------------------
        // Great Epee class
        // ---------------------------------------------------------------------
        public static void StartGreatEpeeRoutines(Character character)
        {
            if (character == null) return;
            // Each routine is started only if it is not already running
            if (_greatEpeeEffectsCoroutine == null)
                _greatEpeeEffectsCoroutine = character.StartCoroutine(GreatEpeePermanentEffects(character));
            if (_greatEpeeStaminaCoroutine == null)
                _greatEpeeStaminaCoroutine = character.StartCoroutine(GreatEpeeStaminaRoutine(character));
        }

        /// <summary>
        /// Resolves a name to an item ID by four lookups in order: ItemCache by name,
        /// ItemDatabase.TryGetItem, a case-insensitive substring scan of the database lookup
        /// (returning its key), then a scan of every loaded Item. Returns 0 when all fail, and
        /// callers treat 0 as not found. The substring scans return the first match, so a name
        /// contained in several items depends on enumeration order.
        /// </summary>
        public static ushort GetFungusItemID(string fungusName)
        {
            Item item = ItemCache.Get(fungusName);
            if (item != null)
            {
                ushort id = ItemCache.GetDatabaseID(item);
                // A database ID of 0 counts as no ID, so the next lookup is tried.
                if (id > 0) return id;
            }
            if (ItemDatabase.TryGetItem(fungusName, out item) && item != null)
            {
                ushort id = ItemCache.GetDatabaseID(item);
                if (id > 0) return id;
            }
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db != null && db.itemLookup != null)
            {
                foreach (var kvp in db.itemLookup)
                {
                    if (kvp.Value != null && kvp.Value.name.IndexOf(fungusName, StringComparison.OrdinalIgnoreCase) >= 0)
                        return kvp.Key;
                }
            }
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (it != null && it.name.IndexOf(fungusName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ushort dbId = ItemCache.GetDatabaseID(it);
                    if (dbId > 0) return dbId;
                    // Falls back to the item's own itemID when the database gives no ID; this
                    // value is returned even if it is 0.
                    return it.itemID;
                }
            }
            return 0;
        }

        public static IEnumerator MushroomancerLocalStaminaWatch(Character character)
        {
            // Initial wait: lets the character load (stamina=0 at boot possible for 1 frame)
            yield return new WaitForSeconds(3f);

            // Edge-triggered: stamina must rise above 0.6 to arm, then fall to 0.05 or below to
            // fire once. Example: 0.7 arms, 0.3 stays armed, 0.04 fires and disarms, and staying
            // at 0.04 does nothing until stamina passes 0.6 again.
            bool wasAboveThreshold = false;
            // Additional grace period after the watch starts.
            float gracePeriodEnd = Time.time + 10f;

            while (character != null && PeakClassModPlugin.mushroomancerActive && character.IsLocal)
            {
                // The mechanic never works in the airport hub
                if (character.inAirport)
                {
                    // Disarms and restarts the grace period, so leaving the hub gives another 10
                    // seconds before the mechanic can fire.
                    wasAboveThreshold = false;
                    gracePeriodEnd = Time.time + 10f;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                // Both the watch's own grace period and the level's first 10 seconds disarm the
                // trigger, so low stamina at a level load is not counted as a drop.
                if (Time.time < gracePeriodEnd || Time.timeSinceLevelLoad < 10f)
                {
                    wasAboveThreshold = false;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                // No trigger while the player is passed out or dead.
                bool isDead = character.data != null && (character.data.passedOut || character.data.fullyPassedOut || character.data.dead);

                // Missing data reads as 0 stamina, which can fire only if the trigger was already
                // armed.
                float curStamina = character.data != null ? character.data.currentStamina : 0f;
                if (curStamina > 0.6f)
                {
                    wasAboveThreshold = true;
                }

                if (!isDead && wasAboveThreshold && curStamina <= 0.05f)
                {
                    wasAboveThreshold = false;
                    TryActivateStaminaZeroMechanic(character);
                }

                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Public entry point that repeats the hub and level-time checks, so they hold even when it
        /// is called outside the watch loop.
        /// </summary>
        public static void TryActivateStaminaZeroMechanic(Character character)
        {
            if (character == null) return;
            if (character.inAirport) return; // never active in hub
            if (Time.timeSinceLevelLoad < 10f) return;

            // Characters without a Photon owner all share key 0 in the debounce table.
            int actorNum = character.photonView?.Owner != null ? character.photonView.Owner.ActorNumber : 0;

            // Example: a trigger at 12.0 s blocks any call before 14.5 s. The time is recorded
            // before the curse and the item lookup, so a failed lookup still starts the 2.5 s
            // window.
            if (lastStaminaZeroTime.TryGetValue(actorNum, out float last) && (Time.time - last) < 2.5f)
                return;
            lastStaminaZeroTime[actorNum] = Time.time;

            // Adds a small amount of curse as the cost of the mechanic.
            AfflictionHelper.AddStatus(character, CharacterAfflictions.STATUSTYPE.Curse, ClassBalance.MUSHROOM_CURSE_AMOUNT,
                fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: true, ignoreSkeleton: false);

            // Gives a random fungus
            string fungusName = ZeroStaminaFungi[UnityEngine.Random.Range(0, ZeroStaminaFungi.Length)];
            ushort itemId = GetFungusItemID(fungusName);
            // The curse has already been applied here, so it is paid even when no fungus ID can be
            // resolved.
            if (itemId == 0)
            {
                PeakClassModPlugin.Log?.LogWarning("[Mushroomancer] Could not resolve item ID for fungus: " + fungusName);
                return;
            }

            // The item is given later by a coroutine on the character, and this method returns at
            // once.
            character.StartCoroutine(MushroomancerGiveItemDelayed(character, itemId));
        }

        // Waits until the player is grounded and not sprinting (or a short timeout),
        // then gives the fungus into a free slot, or drops it in the world otherwise.
        // The airport and class checks are repeated after the wait.
        private static IEnumerator MushroomancerGiveItemDelayed(Character character, ushort itemId)
        {
            if (character == null || character.inAirport || !PeakClassModPlugin.mushroomancerActive) yield break;

            float timeout = 2f;
            // Polls every 0.1 s until the timeout reaches 0, about 20 polls or 2 s, then goes on
            // even if the player is still airborne or sprinting.
            while (character != null && PeakClassModPlugin.mushroomancerActive && character.data != null && (!character.data.isGrounded || character.data.isSprinting) && timeout > 0f)
            {
                timeout -= 0.1f;
                yield return new WaitForSeconds(0.1f);
            }

            if (character == null || character.inAirport || !PeakClassModPlugin.mushroomancerActive) yield break;

            if (character?.player == null || character.player.itemSlots == null) yield break;

            bool hasEmptySlot = false;
            // Only the first three slots are scanned, or fewer if the player has fewer slots.
            int maxSlots = Mathf.Min(3, character.player.itemSlots.Length);
            for (int i = 0; i < maxSlots; i++)
            {
                if (character.player.itemSlots[i] != null && character.player.itemSlots[i].IsEmpty())
                {
                    hasEmptySlot = true;
                    break;
                }
            }

            // The item goes into the inventory only if both the slot scan and Player.HasEmptySlot
            // agree. Otherwise it is spawned in the world 0.8 units ahead and 0.2 up, and any
            // failure there is swallowed.
            if (hasEmptySlot && character.player.HasEmptySlot(itemId))
            {
                ClassModNetwork.GiveItemNetworkSafe(character, itemId, null);
            }
            else
            {
                try
                {
                    Vector3 dropPos = character.transform.position + character.transform.forward * 0.8f + Vector3.up * 0.2f;
                    Item prefab;
                    ItemDatabase.TryGetItem(itemId, out prefab);
                    if (prefab != null)
                    {
                        string itemPrefabName = prefab.gameObject.name;
                        // Spawned by the prefab's GameObject name at a random rotation: as a room
                        // object on the master client, which alone may create one, else as this
                        // player's own object.
                        if (PhotonNetwork.IsMasterClient)
                            PhotonNetwork.InstantiateRoomObject(itemPrefabName, dropPos, UnityEngine.Random.rotation);
                        else
                            PhotonNetwork.Instantiate(itemPrefabName, dropPos, UnityEngine.Random.rotation);
                    }
                }
                catch { }
            }
        }

        public static void RemoveFasterBoi(Character character)
        {
            try
            {
                var affs = character?.refs?.afflictions;
                var allAfflictions = affs?.afflictionList;
                if (allAfflictions != null)
                {
                    // Removing from the end avoids shifting indices while iterating.
                    for (int i = allAfflictions.Count - 1; i >= 0; i--)
                    {
                        var affliction = allAfflictions[i];
                        // Matches by type-name substring, so any affliction whose type name
                        // contains FasterBoi is removed, not only the one the Great Epee adds.
                        if (affliction != null && affliction.GetType().Name.Contains("FasterBoi"))
                        {
                            affs.RemoveAffliction(affliction, false, true);
                        }
                    }
                }
            }
            catch { }
        }

        // Keeps a permanent movement speed malus, lifted while recovering,
        // passed out or drowsy.
        public static IEnumerator GreatEpeePermanentEffects(Character character)
        {
            while (PeakClassModPlugin.greatEpeeActive && character != null && character.IsLocal)
            {
                float drowsyStatus = character.refs?.afflictions?.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) ?? 0f;

                // The slowdown is kept only when none of these hold: knockout recovery, passed
                // out, or drowsy above 0.2. If any holds, it is removed instead.
                if (!(_greatEpeeNeedsRecovery ||
                    (character.data != null && (character.data.passedOut || character.data.fullyPassedOut)) ||
                    drowsyStatus > 0.2f))
                {
                    bool hasFasterBoi = false;
                    var allAfflictions = character.refs?.afflictions?.afflictionList;
                    if (allAfflictions != null)
                    {
                        for (int i = 0; i < allAfflictions.Count; i++)
                        {
                            var aff = allAfflictions[i];
                            if (aff != null && aff.GetType().Name.Contains("FasterBoi"))
                            {
                                hasFasterBoi = true;
                                break;
                            }
                        }
                    }

                    // Checking first keeps at most one FasterBoi in the list, although this loop
                    // runs every 0.4 s.
                    if (!hasFasterBoi)
                    {
                        if (character.refs?.afflictions != null)
                        {
                            var boi = new Peak.Afflictions.Affliction_FasterBoi
                            {
                                moveSpeedMod = 0.5f,
                                climbSpeedMod = 1.0f
                            };
                            // The long totalTime keeps it from running out on its own;
                            // RemoveFasterBoi is what takes it away.
                            boi.totalTime = ClassBalance.GREATEPEE_EFFECT_DURATION;
                            character.refs.afflictions.AddAffliction(boi);
                        }
                    }
                }
                else
                {
                    RemoveFasterBoi(character);
                }

                yield return new WaitForSeconds(0.4f);
            }
        }

        // Every 30-60 seconds: adds full drowsiness and knocks the player out,
        // then waits until the player is awake and the drowsiness has dropped.
        public static IEnumerator GreatEpeeStaminaRoutine(Character character)
        {
            yield return new WaitForSeconds(5f);
            while (PeakClassModPlugin.greatEpeeActive && character != null && character.IsLocal)
            {
                float delay = UnityEngine.Random.Range(ClassBalance.GREATEPEE_SLEEP_MIN, ClassBalance.GREATEPEE_SLEEP_MAX);
                yield return new WaitForSeconds(delay);
                // Rechecked after the random wait, because the class may have been switched during
                // it.
                if (!PeakClassModPlugin.greatEpeeActive || character == null || character.refs?.afflictions == null) yield break;

                // Raised before anything else, so the effects loop drops the slowdown and does not
                // re-add it during the knockout.
                _greatEpeeNeedsRecovery = true;
                RemoveFasterBoi(character);
                AfflictionHelper.AddStatus(character, CharacterAfflictions.STATUSTYPE.Drowsy, 1.0f,
                    fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: true, ignoreSkeleton: false);

                yield return new WaitForSeconds(0.5f);
                // The passed-out flags are forced half a second after the drowsy status is added,
                // and never on a dead character.
                if (character != null && character.data != null && !character.data.dead)
                {
                    character.data.passedOut = true;
                    character.data.fullyPassedOut = true;
                }
                // Waits with no timeout until both passed-out flags are clear.
                while (character != null && character.data != null && (character.data.passedOut || character.data.fullyPassedOut))
                    yield return new WaitForSeconds(0.5f);

                // Then waits for drowsy to reach 0.2 or below, the same threshold the effects loop
                // uses.
                while (character != null && character.refs?.afflictions != null &&
                       character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0.2f)
                    yield return new WaitForSeconds(0.2f);

                // Clearing this lets the effects loop restore the slowdown on its next 0.4 s tick.
                // Each cycle is: 30 to 60 s wait, knockout, recovery, 1 s pause, then the next
                // random wait.
                _greatEpeeNeedsRecovery = false;
                yield return new WaitForSeconds(1);
            }
        }
    }

    // ==================================================================================
    // PeakClassModPlugin (BepInEx entry point + patch management)
    // ==================================================================================
    [BepInPlugin("com.peakmod.classmod", "PEAK Class Mod", "5.4.0")]
    public class PeakClassModPlugin : BaseUnityPlugin
    {
        // --- Active class flags
        public static bool scoutActive = false;
        public static bool medicActive = false;
        public static bool techPriestActive = false;
        public static bool mushroomancerActive = false;
        public static bool greatEpeeActive = false;
        public static bool rogueActive = false;
        public static bool generalActive = false;
        public static bool astronautActive = false;
        public static bool gobelinActive = false;
        public static bool wolfActive = false;
        public static bool cookActive = false;
        public static bool jesterActive = false;
        public static bool plagueActive = false;
        /// <summary>
        /// Holds the name passed to ActivateClass, or None after a reset.
        /// </summary>
        public static string currentClass = "None";
        public static PeakClassModPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// A single Harmony instance with the plugin ID, so UnpatchSelf in OnDestroy removes only
        /// this plugin's patches.
        /// </summary>
        private static Harmony harmony;

        private GameObject _callbacksGO;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            harmony = new Harmony("com.peakmod.classmod");

            int ok, fail;
            PatchAllSafe(out ok, out fail);

            // The callbacks component lives on its own object, which is kept across scene loads
            // and destroyed in OnDestroy.
            _callbacksGO = new GameObject("PeakClassModCallbacks");
            DontDestroyOnLoad(_callbacksGO);
            _callbacksGO.AddComponent<PeakClassModCallbacks>();

            Log?.LogInfo($"[ClassMod] Ready. Version {Info.Metadata.Version} — {ok} patchs OK, {fail} échoués");
        }

        // Patches each patch class separately so that one failing class does not stop the others.
        private void PatchAllSafe(out int ok, out int failed)
        {
            ok = 0; failed = 0;
            // Every type in this assembly is scanned; types without a HarmonyPatch attribute are
            // skipped and not counted either way.
            foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                if (!HasHarmonyPatch(type)) continue;
                try
                {
                    var patched = harmony.CreateClassProcessor(type).Patch();
                    // A patch class that patched no method counts as a failure.
                    if (patched == null || patched.Count == 0)
                    {
                        failed++;
                        Logger.LogError($"[ClassMod] Patch {type.Name} échoué : aucune méthode cible trouvée/patchée !");
                    }
                    else ok++;
                }
                catch (Exception ex)
                {
                    failed++;
                    // The inner exception message is appended in parentheses when there is one.
                    Logger.LogError($"[ClassMod] Patch {type.Name} échoué ({ex.GetType().Name}) : {ex.Message}{(ex.InnerException != null ? $" ({ex.InnerException.Message})" : "")}");
                }
            }
            if (failed > 0)
                Logger.LogError($"[ClassMod] ATTENTION : {failed} classe(s) de patch Harmony en échec !");
        }

        // A type is a patch class if it or one of its declared methods carries [HarmonyPatch].
        private static bool HasHarmonyPatch(Type type)
        {
            // inherit is false, so an attribute on a base class does not make a derived type count
            // as a patch class.
            if (type.IsDefined(typeof(HarmonyPatch), inherit: false)) return true;
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.IsDefined(typeof(HarmonyPatch), inherit: false)) return true;
            }
            return false;
        }
        private void OnDestroy()
        {
            // Unpatching is wrapped so a failure there does not stop the callbacks object from
            // being destroyed.
            try { harmony?.UnpatchAll(harmony.Id); } catch { }
            if (_callbacksGO != null)
                UnityEngine.Object.Destroy(_callbacksGO);
        }

        /// <summary>
        /// Adds T only when go has none, so repeated calls never stack duplicate components; a null
        /// go is ignored.
        /// </summary>
        public void EnsureComponent<T>(GameObject go) where T : Component
        {
            if (go != null && go.GetComponent<T>() == null)
                go.AddComponent<T>();
        }

        /// <summary>
        /// Tests the hat name for case-insensitive substrings in a fixed order and stops at the
        /// first hit, so a name containing both Mushroom and Medic gets only the berries. A null,
        /// empty or unmatched name gives an empty list.
        /// </summary>
        public static List<string> BuildStartItemsByHatName(string hatName)
        {
            List<string> items = new List<string>();
            if (string.IsNullOrEmpty(hatName)) return items;

            if (hatName.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Three independent draws, so repeats are possible, for example two Red and one
                // Blue.
                for (int i = 0; i < 3; i++) items.Add(StartBerries[UnityEngine.Random.Range(0, StartBerries.Length)]);
            }
            else if (hatName.IndexOf("Medic", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("FirstAidKit"); items.Add("Cure-All");
            }
            else if (hatName.IndexOf("Crab", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("ChainShooter"); items.Add("ChainShooter");
            }
            else if (hatName.IndexOf("Ninja", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    hatName.IndexOf("Headband", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("RopeSpool"); items.Add("RopeSpool");
            }
            else if (hatName.IndexOf("Astronaut", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("BalloonBunch");
            }
            else if (hatName.IndexOf("Midsummer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    hatName.IndexOf("FlowerCrown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    hatName.IndexOf("Gobelin", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add(ClassBalance.BLOWGUN); items.Add("MagicBean");
            }
            else if (hatName.IndexOf("Chef", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    hatName.IndexOf("Cook", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("portablestovetopitem");
            }
            else if (hatName.IndexOf("Jester", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    hatName.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add("PandorasBox");
            }
            return items;
        }

        /// <summary>
        /// The pool the Mushroom hat draws its three starting berries from.
        /// </summary>
        private static readonly string[] StartBerries =
        {
            "Shroomberry_Red", "Shroomberry_Yellow", "Shroomberry_Purple",
            "Shroomberry_Blue", "Shroomberry_Green"
        };
    }
}
