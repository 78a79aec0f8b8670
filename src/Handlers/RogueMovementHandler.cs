/*
 * Gives the local player a jump count of 99, rewritten every frame, while the Rogue class or Rogue
 * hat applies and RogueJumpHelper reports Rogue stamina. It zeroes the count whenever that stamina
 * is missing.
 */
using UnityEngine;
using PeakClassMod;
using PeakClassMod.Utils;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Grants the Rogue class extra jumps while it has Rogue stamina.
    /// </summary>
    public class RogueMovementHandler : MonoBehaviour
    {
        private Character _character;
        /// <summary>
        /// Records that jumps were granted, so losing the class clears them once rather than every
        /// frame.
        /// </summary>
        private bool _wasRogue = false;

        private void Start()
        {
            _character = GetComponent<Character>();
        }

        private void Update()
        {
            if (_character == null || !_character.IsLocal)
                return;

            if (!ClassManager.IsRogueActive() && !ClassCheckUtil.IsRogue(_character))
            {
                if (_wasRogue)
                {
                    _wasRogue = false;
                    if (_character.data != null)
                    {
                        // On leaving the class, the count is zeroed and UpdateExtraJumps is called
                        // once on afflictions.
                        _character.data.extraJumps = 0;
                    }
                    if (_character.refs?.afflictions != null)
                    {
                        _character.refs.afflictions.UpdateExtraJumps();
                    }
                }
                return;
            }

            _wasRogue = true;

            // No extra jumps without Rogue stamina
            if (!PeakClassMod.Patches.RogueJumpHelper.HasRogueStamina(_character))
            {
                if (_character.data != null)
                {
                    _character.data.extraJumps = 0;
                }
                if (_character.refs?.afflictions != null)
                {
                    _character.refs.afflictions.totalExtraJumps = 0;
                }
                return;
            }

            // Grant extra jumps
            if (_character.data != null)
            {
                // Both values are rewritten every frame, so anything that spends or resets them is
                // overwritten on the next Update.
                _character.data.extraJumps = 99;
            }

            if (_character.refs?.afflictions != null)
            {
                // Every frame forcibly set totalExtraJumps = 99
                _character.refs.afflictions.totalExtraJumps = 99;
            }
        }
    }
}
