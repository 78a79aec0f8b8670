/*
 * Blocks chaos-type afflictions for Gobelin characters and changes how bug attachments, medical
 * items and tick consumption work for Plague characters, all through Harmony patches on game
 * methods. The Gobelin prefix cancels AddAffliction when the affliction matches by type or by a
 * substring of its class name. The Plague patches share static state in PlaguePatches:
 * Bugfix.Start records the first bug item's ID and name so IsTickItem can recognise ticks, and the
 * LateUpdate prefix raises IsBugfixPoisonTick only while that LateUpdate runs. After a bug
 * attaches to a Plague character it is moved to an arm or the torso, depending on how many bugs
 * that character already carries, and healing items used by a local Plague holder add Injury
 * instead of removing it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // Block Chaos/Confusion affliction for Gobelin.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
    public class GobelinSporeAfflictionPatch
    {
        /// <summary>
        /// Returning false skips the original AddAffliction, so the affliction is never added;
        /// returning true lets it run. Null arguments always pass through unchanged.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance, Affliction affliction)
        {
            if (__instance == null || __instance.character == null || affliction == null)
                return true;

            // The test accepts either the local player with the Gobelin flag on or any character
            // that ClassCheckUtil identifies, so remote Gobelins are also filtered on this client.
            Character ch = __instance.character;
            // Local Gobelin flag, or Gobelin detected on the character
            if ((ch.IsLocal && ClassManager.IsGobelinActive()) || ClassCheckUtil.IsGobelin(ch))
            {
                // บล็อก Affliction_Chaos
                if (affliction is Affliction_Chaos || affliction.GetAfflictionType() == Affliction.AfflictionType.Chaos)
                {
                    PeakClassModPlugin.Log?.LogInfo("[Gobelin] Confusion (Chaos) blocked!");
                    return false;
                }

                // This name test catches afflictions whose reported type is not Chaos. Contains is
                // ordinal and case-sensitive, so a type named with "Spore" matches but one named
                // with "spore" does not.
                string name = affliction.GetType().Name;
                if (name.Contains("Chaos") || name.Contains("Confus") || name.Contains("Spore") || name.Contains("ZombieBite"))
                {
                    PeakClassModPlugin.Log?.LogInfo($"[Gobelin] Affliction {name} blocked!");
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Holds state shared by the nested patch classes below; Harmony applies each nested
    /// [HarmonyPatch] class on its own.
    /// </summary>
    public static class PlaguePatches
    {
        /// <summary>
        /// Reset to false at the start of every Bugfix.LateUpdate and again in its finalizer, and
        /// set true in between only when that bug's target is the local character with Plague
        /// active, so it can read true only during such a call.
        /// </summary>
        public static bool IsBugfixPoisonTick = false;

        /// <summary>
        /// Zero means nothing has been recorded yet. The Start postfix fills it from the first bug
        /// that has a bugItem.
        /// </summary>
        public static ushort BugItemID = 0;
        public static string BugItemName = null;

        /// <summary>
        /// Tests run in order: the recorded ID, then the recorded name as a substring, then the
        /// literal substrings "Tick" and "Bugfix". All name tests ignore case. For example, an
        /// object named "BigTick(Clone)" passes the last test even before any Bugfix has started.
        /// </summary>
        public static bool IsTickItem(Item item)
        {
            if (item == null) return false;

            // An ID of zero is skipped so an unrecorded ID cannot match items whose itemID is also
            // zero.
            if (BugItemID != 0 && item.itemID == BugItemID) return true;

            // An item with no GameObject gets an empty name, and no non-empty pattern is found in
            // it, so such an item only matches by ID.
            string itemName = item.gameObject != null ? item.gameObject.name : string.Empty;
            if (!string.IsNullOrEmpty(BugItemName) && itemName.IndexOf(BugItemName, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return itemName.IndexOf("Tick", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   itemName.IndexOf("Bugfix", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // private field access cache
        private static readonly System.Reflection.FieldInfo _targetCharField = HarmonyLib.AccessTools.Field(typeof(Bugfix), "targetCharacter");
        /// <summary>
        /// Each lookup runs once, when the class is first used, and yields null if Bugfix has no
        /// field of that name. _targetCharField and _legField are null-checked before use, and the
        /// other three are written through ?. so a missing one is simply not set.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _legField        = HarmonyLib.AccessTools.Field(typeof(Bugfix), "leg");
        private static readonly System.Reflection.FieldInfo _localPosField   = HarmonyLib.AccessTools.Field(typeof(Bugfix), "localPos");
        private static readonly System.Reflection.FieldInfo _forwardField    = HarmonyLib.AccessTools.Field(typeof(Bugfix), "forward");
        private static readonly System.Reflection.FieldInfo _upField         = HarmonyLib.AccessTools.Field(typeof(Bugfix), "up");

        // ── Bugfix.Start postfix: cache bugItem ───────────────────────────────
        [HarmonyPatch(typeof(Bugfix), "Start")]
        public static class Bugfix_Start_CacheItem_Patch
        {
            /// <summary>
            /// Only the first Bugfix that starts with a bug item sets the ID and the name; later
            /// bugs leave them unchanged even if they carry a different item.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Bugfix __instance)
            {
                // cache bugItem ID/name for IsTickItem
                if (__instance == null || __instance.bugItem == null) return;

                // Grab IDs from the first instantiated bugItem for identification
                if (PlaguePatches.BugItemID == 0)
                    PlaguePatches.BugItemID = __instance.bugItem.itemID;

                // The name comes from the item's GameObject, which is what IsTickItem compares
                // against by substring.
                if (string.IsNullOrEmpty(PlaguePatches.BugItemName) && __instance.bugItem.gameObject != null)
                    PlaguePatches.BugItemName = __instance.bugItem.gameObject.name;
            }
        }

        // ── Bugfix.LateUpdate: บอก patch อื่นว่า context ถัดไปคือ poison tick ──
        [HarmonyPatch(typeof(Bugfix), "LateUpdate")]
        public static class Bugfix_LateUpdate_Context_Patch
        {
            [HarmonyPrefix]
            public static void Prefix(Bugfix __instance)
            {
                // Clearing first means a bug whose target is not the local Plague character never
                // keeps the flag raised from an earlier bug's LateUpdate.
                IsBugfixPoisonTick = false;
                if (__instance == null || _targetCharField == null) return;

                // targetCharacter is private, so it is read through reflection. A null value, or
                // one that is not a Character, leaves the flag false.
                Character target = _targetCharField.GetValue(__instance) as Character;
                if (target != null && target.IsLocal && ClassManager.IsPlagueActive())
                    IsBugfixPoisonTick = true;
            }

            /// <summary>
            /// A Harmony finalizer runs after the original whether or not it throws, so the flag
            /// cannot stay raised after this LateUpdate.
            /// </summary>
            [HarmonyFinalizer]
            public static void Finalizer()
            {
                IsBugfixPoisonTick = false;
            }
        }

        // ── Bugfix.TryFindCharacterAndAttachBug postfix: reassign body part ──
        // Count bugs already attached to the same target; count % 3 picks the part,
        // 0 keeps the original placement.
        [HarmonyPatch(typeof(Bugfix), "TryFindCharacterAndAttachBug")]
        public static class Bugfix_SpreadLimbs_Patch
        {
            // --- Config ---
            // Alternate parts: LowerArm_R, LowerArm_L, Torso
            private static readonly BodypartType[] AlternateParts = new BodypartType[]
            {
                BodypartType.LowerArm_R, 
                BodypartType.LowerArm_L, 
                BodypartType.Torso
            };

            // Local Offsets relative to the bodypart's transform
            private static readonly Vector3[] AlternateLocalOffsets = new Vector3[]
            {
                new Vector3(-0.27054f,  0.0f,          -0.17134f),
                new Vector3( 0.24f,     0.0f,          -0.17f   ),
                new Vector3( 0.16f,     0.04f,         -0.14f   )
            };

            /// <summary>
            /// Runs after every TryFindCharacterAndAttachBug call, including calls that found no
            /// target; the null check on target handles those.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Bugfix __instance)
            {
                if (__instance == null || _targetCharField == null || _legField == null) return;
                Character target = _targetCharField.GetValue(__instance) as Character;
                // Only Plague targets are spread out; any other character keeps the game's own
                // placement.
                if (target == null || !ClassCheckUtil.IsPlague(target)) return;

                // นับว่าเป็นน้องตัวที่เท่าไหร่ของ target นี้ (0, 1, 2, ...)
                int count = 0;
                // Counts the entries for the same target that come before this bug in
                // AllAttachedBugs' enumeration order. If this bug is not in the collection, count
                // ends as the number of bugs on that target.
                foreach (System.Collections.Generic.KeyValuePair<Bugfix, Character> kv in Bugfix.AllAttachedBugs)
                {
                    if (kv.Key == null || kv.Value != target) continue;
                    if (kv.Key == __instance) break;
                    count++;
                }

                // Example: the third bug on a target has count 2, so altIndex is 2 and the bug
                // goes to the Torso with the third offset. The fourth bug has count 3, so altIndex
                // is 0 and it stays where the game put it.
                int altIndex = count % AlternateParts.Length;
                if (altIndex == 0) return;

                // Retrieve the new body part & target transform
                try 
                {
                    Dictionary<BodypartType, Bodypart> partDict = target.refs?.ragdoll?.partDict;
                    // A missing ragdoll, a missing part or a null part all return here, leaving
                    // the bug where the game placed it.
                    if (partDict == null || !partDict.TryGetValue(AlternateParts[altIndex], out Bodypart newPart) || newPart == null) return;

                    Rigidbody newLeg = newPart.Rig;
                    if (newLeg == null) return;

                    var newLegTransform = newLeg.transform;
                    
                    // Calculate new local pos and world pos/rot
                    Vector3 localPos = AlternateLocalOffsets[altIndex];
                    // The offset is in the part's local space, so TransformPoint turns it into a
                    // world position that follows the part's current pose.
                    Vector3 worldPos = newLegTransform.TransformPoint(localPos);
                    // ให้หันหน้าออกไปด้านข้างตัวละครเสมอ
                    Quaternion worldRot = newLegTransform.rotation * Quaternion.Euler(0f, (altIndex == 1 ? -55f : 55f), 0f);

                    // Update the agent's world orientation
                    __instance.transform.position = worldPos;
                    // worldRot turns the part's rotation about its own Y axis by -55° for altIndex
                    // 1 and by +55° for altIndex 2. Setting it on the bug here lets the forward
                    // and up vectors below be read from the new orientation.
                    __instance.transform.rotation = worldRot;

                    // Sync the local tracking private fields
                    _legField.SetValue(__instance, newLegTransform);
                    _localPosField?.SetValue(__instance, localPos);
                    // Forward and up are stored in the new part's local space and are taken from
                    // the transform just written, so these writes must come after the position and
                    // rotation assignments or they would record the game's original orientation.
                    _forwardField?.SetValue(__instance, newLegTransform.InverseTransformDirection(__instance.transform.forward));
                    _upField?.SetValue(__instance, newLegTransform.InverseTransformDirection(__instance.transform.up));
                }
                catch (System.Exception e) 
                {
                    // Any exception, such as a reflection type mismatch, is only logged; changes
                    // made before the throw stay in place.
                    PeakClassMod.PeakClassModPlugin.Log?.LogWarning(
                        $"[PlaguePatches] SpreadLimbs error: {e.Message}");
                }
            }
        }

        // ── Prefix บน Action_ModifyStatus.RunAction ────────────────────────────
        // Healing Injury/Poison (negative amount) → adds Injury instead for Plague
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        public static class Plague_InvertMedicalModifyStatus_Patch
        {
            /// <summary>
            /// Only a local Plague holder is affected. Example: a Poison change of -0.3 adds +0.3
            /// Injury and skips the original, so Poison stays as it was. Positive amounts and other
            /// status types run normally.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(Action_ModifyStatus __instance)
            {
                if (__instance == null) return true;

                // The Item is looked up on the same GameObject only. An action with no Item there
                // passes through, because interactor ends up null.
                var item = __instance.GetComponent<Item>();
                Character interactor = item?.holderCharacter;
                if (interactor == null || !interactor.IsLocal || !ClassCheckUtil.IsPlague(interactor))
                    return true;

                // Plague immune to medicine — convert Injury(-) and Poison(-) to Injury(+)
                if (__instance.changeAmount < 0f)
                {
                    CharacterAfflictions.STATUSTYPE status = __instance.statusType;
                    if (status == CharacterAfflictions.STATUSTYPE.Injury || status == CharacterAfflictions.STATUSTYPE.Poison)
                    {
                        float amount = Mathf.Abs(__instance.changeAmount);
                        AfflictionHelper.AddStatus(interactor, CharacterAfflictions.STATUSTYPE.Injury, amount, false, true, true, true, false);
                        return false;
                    }
                }
                return true;
            }
        }

        // ── Prefix บน Action_ClearAllStatus.RunAction ────────────────────────────
        // ClearAllStatus() → +0.4 Injury แทน
        [HarmonyPatch(typeof(Action_ClearAllStatus), "RunAction")]
        public static class Plague_InvertClearAllStatus_Patch
        {
            /// <summary>
            /// Unlike the ModifyStatus patch, the added Injury is a fixed 0.4 whatever the item is,
            /// and every status the item would clear is kept.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(Action_ClearAllStatus __instance)
            {
                if (__instance == null) return true;

                var item = __instance.GetComponent<Item>();
                Character interactor = item?.holderCharacter;
                if (interactor == null || !interactor.IsLocal || !ClassCheckUtil.IsPlague(interactor))
                    return true;

                AfflictionHelper.AddStatus(interactor, CharacterAfflictions.STATUSTYPE.Injury, ClassBalance.PLAGUE_CUREALL_DAMAGE, false, true, true, true, false);
                return false;
            }
        }

        // ── Prefix บน Action_Consume.RunAction ────────────────────────
        // Tick item fed by a Plague ally → holder gets Injury/Poison cleared
        [HarmonyPatch(typeof(Action_Consume), "RunAction")]
        public static class Plague_AllyFeedTickMedkit_Patch
        {
            /// <summary>
            /// This prefix returns void, so the original Consume always runs afterwards and this
            /// healing is added on top of whatever the tick itself does.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Action_Consume __instance)
            {
                if (__instance == null) return;
                var item = __instance.GetComponent<Item>();
                if (item == null || !IsTickItem(item)) return;

                Character holder = item.holderCharacter;
                // Only the holder's own client applies the healing, so it happens once, on the
                // eater's side.
                if (holder == null || !holder.IsLocal || holder.refs?.afflictions == null) return;

                // The feeder must be someone other than the holder. Example: a Plague player feeds
                // a tick to an ally, and the ally loses 1 Injury and 1 Poison and has their poison
                // afflictions cleared. A Plague player who eats their own tick gets nothing extra.
                if (item.TryGetFeeder(out Character feeder) && feeder != null && feeder != holder && ClassCheckUtil.IsPlague(feeder))
                {
                    holder.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, ClassBalance.PLAGUE_ALLY_TICK_HEAL, false, false);
                    holder.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Poison, ClassBalance.PLAGUE_ALLY_TICK_HEAL, false, false);
                    holder.refs.afflictions.ClearPoisonAfflictions(); 

                    PeakClassModPlugin.Log?.LogInfo($"[Plague] Tique donnée par {feeder.gameObject.name} -> soin Medkit sur {holder.gameObject.name}");
                }
            }
        }
    }
}
