/*
 * While the Tech-Priest class applies, keeps one slot of the local player's affliction status
 * array at zero and blocks held items that TechPriestBlocker flags. Update and LateUpdate do the
 * same two steps. They write 0 into the status slot. For a flagged item, they force its
 * overrideUsability to false and cancel any primary or secondary use in progress.
 */
using HarmonyLib;
using UnityEngine;
using PeakClassMod.Utils;
using Zorro.Core;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Enforces the Tech-Priest's hybrid-cyborg physiology.
    /// Normalizes the weight affliction to 0 each frame
    /// and blocks fleshy medical consumables from being used.
    /// </summary>
    public class TechPriestWeightEnforcer : MonoBehaviour
    {
        private Character _character;
        private CharacterAfflictions _afflictions;
        private int _weightIndex;

        private void Start()
        {
            _character = GetComponent<Character>();
            // Used as an index into currentStatuses; the length checks below skip the write when
            // the array is too short.
            _weightIndex = (int)CharacterAfflictions.STATUSTYPE.Weight;
            if (_character?.refs != null)
            {
                _afflictions = _character.refs.afflictions;
            }
        }

        private void Update()
        {
            if (_character == null || !_character.IsLocal || (!ClassManager.IsTechPriestActive() && !ClassCheckUtil.IsTechPriest(_character)))
            {
                return;
            }

            // Verify valid afflictions object
            if (_afflictions == null)
            {
                // Retried every frame, since Start may have found no refs.
                if (_character?.refs != null)
                {
                    _afflictions = _character.refs.afflictions;
                }
            }

            // Clamp weight affliction to 0 each frame
            if (_afflictions != null && _afflictions.currentStatuses != null && _afflictions.currentStatuses.Length > _weightIndex)
            {
                _afflictions.currentStatuses[_weightIndex] = 0f;
            }

            // Enforce fleshy consumable block
            var currentItem = _character.data?.currentItem;
            if (currentItem != null && TechPriestBlocker.ShouldBlock(currentItem))
            {
                // Block using action
                Traverse.Create(currentItem).Field("overrideUsability").SetValue(Optionable<bool>.Some(false));

                // Abort active use actions
                if (currentItem.isUsingPrimary)
                {
                    currentItem.CancelUsePrimary();
                }
                if (currentItem.isUsingSecondary)
                {
                    currentItem.CancelUseSecondary();
                }
            }
        }

        private void LateUpdate()
        {
            if (_character == null || !_character.IsLocal || (!ClassManager.IsTechPriestActive() && !ClassCheckUtil.IsTechPriest(_character)))
            {
                return;
            }

            // Ensure any affliction updates in same frame are pinned back to 0 LATE
            if (_afflictions != null && _afflictions.currentStatuses != null && _afflictions.currentStatuses.Length > _weightIndex)
            {
                // Repeated after every Update of the frame, so a change that other code made later
                // in this frame's Update is also overwritten.
                _afflictions.currentStatuses[_weightIndex] = 0f;
            }

            // Enforce consumable blocking LATE in frame
            var currentItem = _character.data?.currentItem;
            if (currentItem != null && TechPriestBlocker.ShouldBlock(currentItem))
            {
                Traverse.Create(currentItem).Field("overrideUsability").SetValue(Optionable<bool>.Some(false));

                if (currentItem.isUsingPrimary)
                {
                    currentItem.CancelUsePrimary();
                }
                if (currentItem.isUsingSecondary)
                {
                    currentItem.CancelUseSecondary();
                }
            }
        }
    }
}
