/*
 * Runs on every character, local or remote, and at most every 0.2 s decides whether it is a
 * goblin. Local players are checked through ClassManager or ClassCheckUtil, and remote ones
 * through ClassCheckUtil or the class name ClassModNetwork reports.
 */
using UnityEngine;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Polls the character's class state every ~0.2s and applies a 50% transform scale
    /// whenever the Gobelin class is active.
    /// </summary>
    public class GobelinSizeHandler : MonoBehaviour
    {
        private Character _character;
        private float _lastCheckTime;

        private void Start()
        {
            _character = GetComponent<Character>();
        }

        private void Update()
        {
            if (_character == null) return;

            // Throttle to 5 Hz — class swaps are user-clicked (slow), no need to poll every frame.
            if (Time.time - _lastCheckTime < 0.2f) return;
            _lastCheckTime = Time.time;

            bool isGobelin = false;
            if (_character.IsLocal)
            {
                isGobelin = ClassManager.IsGobelinActive() ||
                            PeakClassMod.Utils.ClassCheckUtil.IsGobelin(_character);
            }
            else
            {
                // Remote player: use network-synced state
                isGobelin = PeakClassMod.Utils.ClassCheckUtil.IsGobelin(_character) ||
                            ClassModNetwork.GetPlayerClass(_character) == "Gobelin";
            }

            float targetScale = isGobelin ? ClassBalance.GOBELIN_SIZE : 1f;
            // Only the x axis is compared. Because the scale is written only when it is more than
            // 0.02 off, the lift below happens once per change and not on every check.
            if (Mathf.Abs(transform.localScale.x - targetScale) > 0.02f)
            {
                transform.localScale = Vector3.one * targetScale;
                
                // Prevent the character from clipping underground or being stuck in the floor
                if (_character.IsLocal && isGobelin)
                {
                    // Only the local goblin is lifted; remote characters are never moved here.
                    transform.position += Vector3.up * 0.35f;
                }
            }
        }
    }
}
