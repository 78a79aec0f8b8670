/*
 * Turns the blowgun into a hold-to-fire weapon for the local goblin. While a blowgun is held,
 * Update reapplies unlimited-use settings every frame, disables the consume and reduce-uses
 * actions, and runs a charge cycle. A press starts a timer and an animator bool. Holding fills the
 * item's progress bar up to the charge time, and then ShootBlowgun fires the dart and applies the
 * curse. Releasing, passing out, losing the class or switching item all go through CancelCharge,
 * which resets the timer, the bar and the animation. _currentAnim records which animator bool was
 * set, so the later reset clears that same bool.
 */
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using PeakClassMod.Utils;
using PeakClassMod.Patches;

namespace PeakClassMod.Handlers
{
    public class GobelinBlowgunHandler : MonoBehaviour
    {
        private Character _character;
        private bool _isCharging;
        private float _chargeTimer;
        /// <summary>
        /// Keeps the animator bool name from the press, so the later reset clears the same bool
        /// even if the item's animation setting has changed since.
        /// </summary>
        private string _currentAnim;

        private void Start()
        {
            _character = GetComponent<Character>();
        }

        private void Update()
        {
            if (_character == null || !_character.IsLocal) return;

            bool isGobelin = ClassManager.IsGobelinActive() ||
                             PeakClassMod.Utils.ClassCheckUtil.IsGobelin(_character);

            Item mainItem = _character.data?.currentItem;
            if (!isGobelin)
            {
                // Called every frame for non-goblins, but CancelCharge returns at once unless a
                // charge is running.
                CancelCharge(mainItem);
                return;
            }

            // Matches item ID 70 or any item that IsBlowgun accepts.
            if (mainItem != null && (mainItem.itemID == 70 ||
                                     PeakClassMod.Patches.GobelinBlowgunEnforcer.IsBlowgun(mainItem)))
            {
                    // This value, the usability override and the disabled components below are
                    // reapplied every frame the blowgun is held.
                    mainItem.totalUses = -1;
                    Traverse.Create(mainItem).Field("overrideUsability").SetValue(Zorro.Core.Optionable<bool>.Some(true));

                    // Disable any compiled consume/reduce action items on the Blowgun to prevent vanishing
                    var consumes = mainItem.GetComponents<Action_Consume>();
                    foreach (var c in consumes) if (c.enabled) c.enabled = false;

                    var removes = mainItem.GetComponents<Action_ReduceUses>();
                    foreach (var r in removes) if (r.enabled) r.enabled = false;

                    // The charge time is the item's primary use time, or 0.8 s when that is zero
                    // or negative.
                    float chargeTime = mainItem.usingTimePrimary > 0f ? mainItem.usingTimePrimary : 0.8f;
                    var iuf = mainItem.GetComponent<ItemUseFeedback>();
                    // The animator bool comes from ItemUseFeedback, with PlayerEat as the default.
                    string animName = iuf != null && !string.IsNullOrEmpty(iuf.useAnimation) ? iuf.useAnimation : "PlayerEat";

                    // 1. Start Charging on Primary Press
                    if (_character.input != null && _character.input.usePrimaryWasPressed && !_isCharging)
                    {
                        _isCharging = true;
                        _chargeTimer = 0f;
                        _currentAnim = animName;

                        if (_character.refs?.animator != null && !string.IsNullOrEmpty(_currentAnim))
                        {
                            _character.refs.animator.SetBool(_currentAnim, true);
                        }
                    }

                    // 2. Hold & Accumulate Charging Progress
                    if (_isCharging && _character.input != null && _character.input.usePrimaryIsPressed)
                    {
                        _chargeTimer += Time.deltaTime;
                        // Example: with a 0.8 s charge time and 0.2 s held, progress is 0.25;
                        // Clamp01 caps it at 1 on the frame the timer passes the charge time.
                        float rawProgress = Mathf.Clamp01(_chargeTimer / chargeTime);

                        // Visual charge bar on the Blowgun
                        Traverse.Create(mainItem).Field("overrideProgress").SetValue(rawProgress);
                        Traverse.Create(mainItem).Field("overrideForceProgress").SetValue(true);

                        // 3. Release trigger when charged enough
                        if (_chargeTimer >= chargeTime)
                        {
                            _isCharging = false;
                            _chargeTimer = 0f;

                            // Reset visual bar
                            Traverse.Create(mainItem).Field("overrideProgress").SetValue(0f);
                            Traverse.Create(mainItem).Field("overrideForceProgress").SetValue(false);

                            // Stop eating animation
                            if (_character.refs?.animator != null && !string.IsNullOrEmpty(_currentAnim))
                            {
                                _character.refs.animator.SetBool(_currentAnim, false);
                            }

                            // Success SFX (eat sound)
                            if (iuf != null && iuf.sfxUsed != null && _character.refs != null)
                            {
                                iuf.sfxUsed.Play(mainItem.transform.position, _character.refs.carryPosRef);
                            }

                            // **FIRE DART!**
                            ShootBlowgun(mainItem);
                        }
                    }

                    // 4. Cancel charging if button released early
                    if (_isCharging && (_character.input == null || _character.input.usePrimaryWasReleased ||
                                        _character.data.passedOut || _character.data.fullyPassedOut))
                    {
                        // Releasing early or passing out discards the progress and fires nothing.
                        CancelCharge(mainItem);
                    }
            }
            else
            {
                // Any other item, or an empty hand, ends a charge that is running.
                CancelCharge(mainItem);
                
                // Disable custom charging if equipped item is consumable/food
                if (mainItem != null && PeakClassMod.Utils.GobelinDiet.IsPackagedFood(mainItem))
                {
                    // Packaged food held by a goblin has its usability forced off through the same
                    // override field.
                    Traverse.Create(mainItem).Field("overrideUsability").SetValue(Zorro.Core.Optionable<bool>.Some(false));
                }
            }
        }

        private void CancelCharge(Item item)
        {
            // Does nothing when no charge is running, which keeps the per-frame calls harmless; a
            // null item skips the bar reset but still clears the animator bool.
            if (!_isCharging) return;
            _isCharging = false;
            _chargeTimer = 0f;

            if (item != null)
            {
                Traverse.Create(item).Field("overrideProgress").SetValue(0f);
                Traverse.Create(item).Field("overrideForceProgress").SetValue(false);
            }

            if (_character?.refs?.animator != null && !string.IsNullOrEmpty(_currentAnim))
            {
                _character.refs.animator.SetBool(_currentAnim, false);
            }
        }

        private void ShootBlowgun(Item item)
        {
            // Looks for the dart action on the item first, then in its children. The curse is
            // applied and the cast flags are cleared whether or not a dart action was found.
            var dartAction = item.GetComponent<Action_RaycastDart>() ?? item.GetComponentInChildren<Action_RaycastDart>();
            if (dartAction != null)
            {
                dartAction.RunAction();
                PeakClassModPlugin.Log?.LogInfo("[Blowgun] Fired dart successfully!");
            }

            PeakClassMod.Patches.GobelinBlowgunEnforcer.ApplyGobelinCurse(_character);

            // Reset casting state
            item.finishedCast = false;
            item.isUsingPrimary = false;
        }

    }
}
