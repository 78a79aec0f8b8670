/*
 * Lets the local Rogue air-jump for as long as stamina remains, by forcing the game's extra-jump
 * counters to 99 or to 0. The counters are rewritten after UpdateExtraJumps, before TryToJump,
 * before each CharacterMovement.Update and after ground checks, so the value the game reads always
 * follows current stamina. JumpRpc is the gate: an air jump with no stamina left is cancelled, and
 * one that goes ahead is recorded with MarkPendingAirJump so that ConsumePendingAirJump can report
 * it within half a second.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // =========================================================================
    // Helper: shared functions
    // =========================================================================
    public static class RogueJumpHelper
    {
        /// <summary>
        /// Dead or passed-out characters count as having no stamina, and that check comes before
        /// the infinite-stamina one. Otherwise stamina counts as empty only when current is at most
        /// 0.005 and extra is at most 0.001. For example, current 0 with extra 0.01 still returns
        /// true.
        /// </summary>
        public static bool HasRogueStamina(Character ch)
        {
            if (ch == null || ch.data == null) return false;
            
            // Block ถ้า dead/passedOut
            if (ch.data.passedOut || ch.data.fullyPassedOut || ch.data.dead)
                return false;

            if (ch.infiniteStam) return true;
            if (ch.data.currentStamina <= 0.005f && ch.data.extraStamina <= 0.001f)
                return false;
            return true;
        }

        /// <summary>
        /// True only for the local character, so remote characters' jumps are never changed here.
        /// Any one of the three class sources is enough.
        /// </summary>
        public static bool IsRogue(Character ch)
        {
            return ch != null && ch.IsLocal &&
                   (PeakClassModPlugin.rogueActive || ClassManager.IsRogueActive()
                    || PeakClassMod.Utils.ClassCheckUtil.IsRogue(ch));
        }

        // ─── Pending Air Jump tracking (prefix→postfix handoff) ──────────────
        private static int _pendingAirJumpCharacterId = -1;
        /// <summary>
        /// Only one pending jump is held at a time; marking again overwrites the earlier character
        /// and deadline.
        /// </summary>
        private static float _pendingAirJumpExpiresAt = -1f;

        public static void MarkPendingAirJump(Character ch)
        {
            if (ch == null) return;
            _pendingAirJumpCharacterId = ch.GetInstanceID();
            // short TTL
            _pendingAirJumpExpiresAt = Time.time + 0.5f; 
        }

        /// <summary>
        /// Succeeds at most once per mark, because a match clears both fields. Example: after a
        /// mark at time 10.0, a call at 10.3 returns true and a second call returns false. After a
        /// mark at 10.0, a call at 10.6 returns false and leaves the old values in place.
        /// </summary>
        public static bool ConsumePendingAirJump(Character ch)
        {
            if (ch == null) return false;
            if (_pendingAirJumpCharacterId == ch.GetInstanceID() && Time.time <= _pendingAirJumpExpiresAt)
            {
                _pendingAirJumpCharacterId = -1;
                _pendingAirJumpExpiresAt = -1f;
                return true;
            }
            return false;
        }
    }

    // Rogue gets 99 extra jumps while stamina remains, 0 otherwise.
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateExtraJumps")]
    public static class RogueUpdateExtraJumpsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterAfflictions __instance)
        {
            if (__instance == null || __instance.character == null) return;

            Character ch = __instance.character;
            if (RogueJumpHelper.IsRogue(ch))
            {
                if (RogueJumpHelper.HasRogueStamina(ch))
                {
                    // 99 makes the jump count practically unlimited, so stamina becomes the only
                    // limit.
                    __instance.totalExtraJumps = 99;
                    if (ch.data != null) ch.data.extraJumps = 99;
                }
                else
                {
                    __instance.totalExtraJumps = 0;
                    if (ch.data != null) ch.data.extraJumps = 0;
                }
            }
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "TryToJump")]
    public static class RogueTryToJumpPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterMovement __instance)
        {
            // The Character may be on the same object or on a parent. If neither has one, ch is
            // null and IsRogue returns false.
            Character ch = __instance?.GetComponent<Character>() ?? __instance?.GetComponentInParent<Character>();
            
            if (RogueJumpHelper.IsRogue(ch))
            {
                if (!RogueJumpHelper.HasRogueStamina(ch))
                {
                    if (ch.data != null) ch.data.extraJumps = 0;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 0;
                    return true; // normal jump still allowed; JumpRpcPatch blocks the air jump
                }
                
                if (ch.data != null) 
                {
                    ch.data.extraJumps = 99;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 99;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "JumpRpc")]
    public static class RogueJumpRpcPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterMovement __instance, bool isPalJump)
        {
            Character ch = __instance?.GetComponent<Character>() ?? __instance?.GetComponentInParent<Character>();
            
            // Grounded jumps and pal jumps always pass. A jump counts as an air jump when no jumps
            // remain or more than 0.2 s have passed since the character was grounded. Example:
            // with sinceGrounded at 0.5, a Rogue with stamina is marked and allowed, while one
            // without stamina has the counters zeroed and the RPC skipped.
            if (RogueJumpHelper.IsRogue(ch))
            {
                // air jump only (not pal jump): no jumps left or off the ground
                if (!isPalJump && ch.data != null && (ch.data.jumpsRemaining <= 0 || ch.data.sinceGrounded > 0.2f))
                {
                    if (!RogueJumpHelper.HasRogueStamina(ch))
                    {
                        if (ch.data != null) ch.data.extraJumps = 0;
                        if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 0;
                        return false;
                    }
                    
                    // prefix -> postfix handoff for spending stamina
                    RogueJumpHelper.MarkPendingAirJump(ch);
                }
            }
            return true;
        }
    }

    // Update movement — keep extraJumps in sync with stamina every frame
    [HarmonyPatch(typeof(CharacterMovement), "Update")]
    public static class RogueUpdateMovementPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character ___character)
        {
            // Unlike the other Rogue patches, this one also requires the plugin flag, so a Rogue
            // found only through ClassManager or the hat is not synced here. ___character is
            // Harmony's injection of the instance's private character field.
            if (!PeakClassModPlugin.rogueActive) return;
            Character ch = ___character;
            if (ch == null || !ch.IsLocal) return;

            if (RogueJumpHelper.IsRogue(ch))
            {
                if (RogueJumpHelper.HasRogueStamina(ch))
                {
                    if (ch.data != null) ch.data.extraJumps = 99;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 99;
                }
                else
                {
                    if (ch.data != null) ch.data.extraJumps = 0;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 0;
                }
            }
        }
    }

    // Ground check — same sync after ground evaluation
    [HarmonyPatch(typeof(CharacterMovement), "EvaluateGroundChecks")]
    public static class RogueGroundCheckPatch
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterMovement __instance)
        {
            // Runs after ground evaluation, so whatever that step left in the counters is replaced
            // by the stamina-based value.
            Character ch = __instance?.GetComponent<Character>() ?? __instance?.GetComponentInParent<Character>();
            
            if (RogueJumpHelper.IsRogue(ch))
            {
                if (RogueJumpHelper.HasRogueStamina(ch))
                {
                    if (ch.data != null) ch.data.extraJumps = 99;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 99;
                }
                else
                {
                    if (ch.data != null) ch.data.extraJumps = 0;
                    if (ch.refs?.afflictions != null) ch.refs.afflictions.totalExtraJumps = 0;
                }
            }
        }
    }

    public class RogueJumpRPCPatch { }
}
