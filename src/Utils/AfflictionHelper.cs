/*
 * Forwards a status change to a character's affliction component, returning false when the
 * character or component is missing.
 */
using Photon.Pun;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PeakClassMod.Utils
{
    public static class AfflictionHelper
    {
        public static bool AddStatus(Character ch, CharacterAfflictions.STATUSTYPE type, float amount,
            bool fromRPC = false, bool playEffects = true, bool notify = true,
            bool ignoreInvincibility = false, bool ignoreSkeleton = false)
        {
            var afflictions = ch?.refs?.afflictions;
            if (afflictions == null) return false;
            // Otherwise returns whatever CharacterAfflictions.AddStatus returns.
            return afflictions.AddStatus(type, amount, fromRPC, playEffects, notify,
                ignoreInvincibility, ignoreSkeleton);
        }
    }
}
