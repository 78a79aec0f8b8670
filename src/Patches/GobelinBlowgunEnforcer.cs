/*
 * Makes the blowgun endless for a Gobelin holder and enforces class food rules on the holder's own
 * use. On every item update, a blowgun held by a Gobelin has its usability forced on, its use
 * counters disabled and its consume actions unsubscribed; held by another class, it gets them
 * back. The same blowgun test drives the small curse applied after each finished primary cast.
 * The food blockers patch both the start-use methods and the CanUse checks, so the action is
 * refused and its prompt is hidden. Gobelin is always tested before Tech-Priest, so a character
 * matching both gets only the Gobelin rule.
 */
using System.Linq;
using HarmonyLib;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Patches
{
    /// <summary>
    /// Transforms the blowgun into an unlimited weapon for Gobelin:
    ///   - totalUses = -1 → UI shows "INF" instead of uses counter.
    ///   - destroyOnUse = false → item never destroyed after use.
    ///   - overrideUsability = true → forced usable.
    /// </summary>
    [HarmonyPatch(typeof(Item), "Update")]
    public class GobelinBlowgunEnforcer
    {
        /// <summary>
        /// Any single match marks the item as a blowgun, checked in order: item ID, object name, UI
        /// name, then a dart raycast action on the item or a child. Any item whose name contains
        /// one of these words is therefore treated as a blowgun too.
        /// </summary>
        public static bool IsBlowgun(Item item)
        {
            if (item == null) return false;

            // Check by ID 70 (Ranged Standard)
            if (item.itemID == 70) return true;

            // Check by name
            string name = item.name.ToLowerInvariant();
            // Lowercasing makes the name tests case-insensitive; for example, "BlowGun_Prefab"
            // matches.
            if (name.Contains("dart") || name.Contains("blowgun") || name.Contains("sarbacane")) return true;

            // Check UIData itemName
            if (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
            {
                string uiName = item.UIData.itemName.ToLowerInvariant();
                if (uiName.Contains("dart") || uiName.Contains("blowgun") || uiName.Contains("sarbacane")) return true;
            }

            // Check for Action_RaycastDart component
            if (item.GetComponent<Action_RaycastDart>() != null || item.GetComponentInChildren<Action_RaycastDart>() != null)
                return true;

            return false;
        }

        /// <summary>
        /// This runs after every Item.Update, so the values below are written again each frame and
        /// override anything that changed them since the previous one.
        /// </summary>
        static void Postfix(Item __instance)
        {
            if (__instance == null) return;

            // An item on the ground has no holder and is skipped. One held by another class is
            // left alone too, unless a Gobelin held it before: then it gets its own uses back.
            if (IsBlowgun(__instance))
            {
                // Verify if Gobelin owns this item. If not, DO NOT TOUCH! (protects Bone Wand, Blowpipe, etc.)
                if (__instance.holderCharacter == null || !ClassCheckUtil.IsGobelin(__instance.holderCharacter))
                {
                    if (__instance.holderCharacter != null) RestoreUses(__instance);
                    return;
                }

                var t = Traverse.Create(__instance);

                // 1. overrideUsability = true (always present, safe to set)
                var overrideUsabilityT = t.Field("overrideUsability");
                // FieldExists keeps SetValue from being called on a member the type does not have.
                if (overrideUsabilityT.FieldExists())
                    overrideUsabilityT.SetValue(Zorro.Core.Optionable<bool>.Some(true));

                // 2. Infinite uses
                __instance.totalUses = -1;

                // 3. Neutralize uses reduction & consumption actions
                foreach (var comp in __instance.GetComponents<Action_ReduceUses>())
                {
                    // consumeOnFullyUsed is cleared on every pass, but each component is disabled
                    // and unsubscribed only once, on the first frame it is found enabled.
                    if (comp != null)
                    {
                        comp.consumeOnFullyUsed = false;
                        if (comp.enabled)
                        {
                            comp.enabled = false;
                            // Removing a delegate that was never subscribed leaves the event
                            // unchanged, and the empty catch stops any failure here from ending
                            // the rest of the postfix.
                            try
                            {
                                // Unsubscribe RunAction so it is not invoked when the cast finishes
                                if (__instance.OnPrimaryFinishedCast != null)
                                    __instance.OnPrimaryFinishedCast -= comp.RunAction;
                            }
                            catch { }
                        }
                    }
                }
                // Consume actions are detached from both the finished-cast event and the consumed
                // event, so neither path can run them.
                foreach (var comp in __instance.GetComponents<Action_Consume>())
                {
                    if (comp != null && comp.enabled)
                    {
                        comp.enabled = false;
                        try
                        {
                            if (__instance.OnPrimaryFinishedCast != null)
                                __instance.OnPrimaryFinishedCast -= comp.RunAction;
                            if (__instance.OnConsumed != null)
                                __instance.OnConsumed -= comp.RunAction;
                        }
                        catch { }
                    }
                }

                // 4. destroyOnUse = false
                var destroyT = t.Field("destroyOnUse");
                // This is guarded the same way as overrideUsability, so an item type without the
                // field is simply left alone.
                if (destroyT.FieldExists())
                    destroyT.SetValue(false);

                // 5. Data sync (OptionableIntItemData, DataEntryKey 2 = Uses)
                try
                {
                    // Any failure in the data lookup is swallowed so the per-frame postfix never
                    // throws.
                    if (__instance.data != null && __instance.HasData(DataEntryKey.Uses))
                    {
                        var usesData = __instance.GetData<OptionableIntItemData>(DataEntryKey.Uses);
                        if (usesData != null)
                        {
                            // The synced uses entry is set to 999 with HasData cleared on every
                            // frame, so a value written by the network is replaced again on the
                            // next update.
                            usesData.HasData = false;
                            usesData.Value = 999;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Undoes the Postfix on a blowgun whose use actions it disabled, from the database's
        /// prefab: uses, consume settings and usability come back, and each disabled action runs
        /// once again when a cast finishes. A blowgun with no disabled action is left as it is.
        /// </summary>
        private static void RestoreUses(Item item)
        {
            var reduceUses = item.GetComponents<Action_ReduceUses>();
            var consumes = item.GetComponents<Action_Consume>();
            if (reduceUses.All(c => c.enabled) && consumes.All(c => c.enabled)) return;
            if (!ItemDatabase.TryGetItem(item.itemID, out Item prefab)) return;

            item.totalUses = prefab.totalUses;
            var t = Traverse.Create(item);
            var p = Traverse.Create(prefab);
            if (t.Field("overrideUsability").FieldExists())
                t.Field("overrideUsability").SetValue(p.Field("overrideUsability").GetValue());
            if (t.Field("destroyOnUse").FieldExists())
                t.Field("destroyOnUse").SetValue(p.Field("destroyOnUse").GetValue());
            var prefabReduceUses = prefab.GetComponents<Action_ReduceUses>();
            for (int i = 0; i < reduceUses.Length; i++)
            {
                if (reduceUses[i].enabled) continue;
                reduceUses[i].enabled = true;
                if (i < prefabReduceUses.Length) reduceUses[i].consumeOnFullyUsed = prefabReduceUses[i].consumeOnFullyUsed;
                item.OnPrimaryFinishedCast -= reduceUses[i].RunAction;
                item.OnPrimaryFinishedCast += reduceUses[i].RunAction;
            }
            foreach (var comp in consumes)
            {
                if (comp.enabled) continue;
                comp.enabled = true;
                item.OnPrimaryFinishedCast -= comp.RunAction;
                item.OnPrimaryFinishedCast += comp.RunAction;
            }
        }

        /// <summary>
        /// Applies a light curse to the player.
        /// </summary>
        public static void ApplyGobelinCurse(Character ch)
        {
            // Nothing is added without the afflictions reference. Each call adds 0.05 to the Curse
            // status, so twenty shots add 1.0 if nothing lowers it in between. The status bar
            // refresh afterwards is wrapped so a missing or failing GUI does not stop the caller.
            if (ch?.refs?.afflictions == null) return;
            PeakClassMod.Utils.AfflictionHelper.AddStatus(ch, CharacterAfflictions.STATUSTYPE.Curse, ClassBalance.GOBELIN_CURSE_PER_SHOT, false, true, true, true, false);

            // Refresh visual status bar
            try { GUIManager.instance?.bar?.ChangeBar(); } catch { }
        }
    }

    /// <summary>
    /// When Gobelin shoots the blowgun, apply a light curse.
    /// Uses Postfix on FinishCastPrimary to avoid breaking projectiles.
    /// </summary>
    [HarmonyPatch(typeof(Item))]
    public class GobelinCurseOnShootPatch
    {
        /// <summary>
        /// This one timestamp, in Time.time seconds, is shared by every item and character.
        /// </summary>
        private static float _lastCurseShootTime = 0f;

        [HarmonyPatch("FinishCastPrimary")]
        [HarmonyPostfix]
        static void FinishCastPostfix(Item __instance)
        {
            TriggerCurse(__instance);
        }

        private static void TriggerCurse(Item item)
        {
            if (item == null || item.holderCharacter == null) return;

            Character holder = item.holderCharacter;
            // Only the holder's own client applies the curse, so each shot curses once in co-op
            // even though this postfix runs on every client.
            if (holder.IsLocal && ClassCheckUtil.IsGobelin(holder) && GobelinBlowgunEnforcer.IsBlowgun(item))
            {
                // A second finish within 0.2 s of the last curse is ignored. For example, finishes
                // at 10.00 and 10.15 give one curse, and another at 10.25 gives a second. Starting
                // from 0 lets the first shot through once the game has run for more than 0.2 s.
                if (UnityEngine.Time.time - _lastCurseShootTime > 0.2f)
                {
                    _lastCurseShootTime = UnityEngine.Time.time;
                    GobelinBlowgunEnforcer.ApplyGobelinCurse(holder);
                }
            }
        }
    }

    /// <summary>
    /// Blocks consumption/use of food / potions (primary use) for characters defined by Classes:
    /// - Gobelin: blocks packaged food from GobelinDiet
    /// - Tech-Priest: blocks consumables flagged by TechPriestBlocker
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
    [HarmonyPriority(Priority.High)]
    public class GobelinFoodBlockerPrimary
    {
#pragma warning disable S1172
        /// <summary>
        /// Returning true lets StartUsePrimary run; returning false skips it.
        /// </summary>
        static bool Prefix(Item __instance)
        {
            // An item without a holder is never blocked here, because both class tests need the
            // holder.
            if (__instance == null || __instance.holderCharacter == null) return true;

            // Gobelin: block GobelinDiet foods
            if (ClassCheckUtil.IsGobelin(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinDiet.IsPackagedFood(__instance))
                {
                    PeakClassModPlugin.Log?.LogInfo($"[Gobelin] Refused packaged food: {__instance.name}");
                    return false; // block the primary
                }
            }
            // Tech-Priest: block Standard/Medical consumables
            else if (ClassCheckUtil.IsTechPriest(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsTechPriestActive()))
            {
                if (TechPriestBlocker.ShouldBlock(__instance))
                {
                    PeakClassModPlugin.Log?.LogInfo($"[TechPriest] Refused food/consumable: {__instance.name}");
                    // Cancel any pre-action to avoid crashing local animations
                    __instance.CancelUsePrimary();
                    // Only the Tech-Priest branch cancels a use already in progress; the Gobelin
                    // branch just skips the start.
                    return false;
                }
            }

            return true; // allow usage normally
        }
#pragma warning restore S1172
    }

    /// <summary>
    /// Blocks eligibility to primary consumption/use action so the prompt "Consume" / "Eat" 
    /// will not be displayed in the interaction UI.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.CanUsePrimary))]
    [HarmonyPriority(Priority.High)]
    public class GobelinFoodBlockerPrimary_CanUse
    {
#pragma warning disable S1172
        /// <summary>
        /// Setting __result and returning false makes CanUsePrimary report false without running
        /// the original. On every other path, the original decides.
        /// </summary>
        static bool Prefix(Item __instance, ref bool __result)
        {
            if (__instance == null || __instance.holderCharacter == null) return true;

            if (ClassCheckUtil.IsGobelin(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinDiet.IsPackagedFood(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            else if (ClassCheckUtil.IsTechPriest(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsTechPriestActive()))
            {
                if (TechPriestBlocker.ShouldBlock(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }
#pragma warning restore S1172
    }

    /// <summary>
    /// Blocks consumption/use of food / potions (secondary use) for characters defined by Classes.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.StartUseSecondary))]
    [HarmonyPriority(Priority.High)]
    public class GobelinFoodBlockerSecondary
    {
#pragma warning disable S1172
        static bool Prefix(Item __instance)
        {
            if (__instance == null || __instance.holderCharacter == null) return true;

            if (ClassCheckUtil.IsGobelin(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinDiet.IsPackagedFood(__instance))
                {
                    return false;
                }
            }
            else if (ClassCheckUtil.IsTechPriest(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsTechPriestActive()))
            {
                // A Tech-Priest can still use a blocked item on a friend when the item can or must
                // be used on one and the interaction system has a valid target. For example, a
                // blocked item with canUseOnFriend pointed at a teammate is allowed, while the
                // same item with no target is refused.
                if (!((__instance.canUseOnFriend || __instance.mustUseOnFriend) && Interaction.instance != null && Interaction.instance.hasValidTargetCharacter) && TechPriestBlocker.ShouldBlock(__instance))
                {
                    return false;
                }
            }
            return true;
        }
#pragma warning restore S1172
    }

    /// <summary>
    /// Blocks eligibility to secondary consumption/use action.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.CanUseSecondary))]
    [HarmonyPriority(Priority.High)]
    public class GobelinFoodBlockerSecondary_CanUse
    {
#pragma warning disable S1172
        /// <summary>
        /// This mirrors the StartUseSecondary rules, including the friend exception, so the prompt
        /// matches what the start-use prefix would allow.
        /// </summary>
        static bool Prefix(Item __instance, ref bool __result)
        {
            if (__instance == null || __instance.holderCharacter == null) return true;

            if (ClassCheckUtil.IsGobelin(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsGobelinActive()))
            {
                if (GobelinDiet.IsPackagedFood(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            else if (ClassCheckUtil.IsTechPriest(__instance.holderCharacter) || (__instance.holderCharacter.IsLocal && ClassManager.IsTechPriestActive()))
            {
                if (!((__instance.canUseOnFriend || __instance.mustUseOnFriend) && Interaction.instance != null && Interaction.instance.hasValidTargetCharacter) && TechPriestBlocker.ShouldBlock(__instance))
                {
                    __result = false;
                    return false;
                }
            }

            return true;
        }
#pragma warning restore S1172
    }
}
