/*
 * A per-character component gives the local Astronaut its movement stats and a delayed low
 * gravity. FixedUpdate reads the private jumpImpulse and sprintMultiplier values once each time
 * the class becomes active, then writes 1200 and 1.7 every physics tick and restores the saved
 * values when the class ends. Update starts a one-second timer on each grounded jump, and the
 * timer adds LowGravity only if the character is still airborne. ApplyAstronautStats removes that
 * effect again on landing. ResetState undoes both the effect and the stat changes.
 */
using PeakClassMod.Utils;
using UnityEngine;
using HarmonyLib;
using Peak.Afflictions;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Every method acts only on the local character, through the Character and CharacterMovement
    /// found on the same object in Start.
    /// </summary>
    public class AstronautStatHandler : MonoBehaviour
    {
        private Character _character;
        private CharacterMovement _movement;
        private Traverse _travMove;

        // Valores por defecto del personaje (se capturan al entrar en Astronaut)
        private float _defJump = 400f;
        /// <summary>
        /// Fallback values used when capturing fails, or when the jump read is not positive.
        /// </summary>
        private float _defSprintMult = 2f;

        private bool _defaultsCaptured = false;
        private bool _isModified = false;
        /// <summary>
        /// Set once low gravity is added. Only ResetState clears it, and it uses the flag to decide
        /// whether to strip LowGravity.
        /// </summary>
        private bool _appliedLowGrav = false;

        // Campos cacheados
        private Traverse _jumpImpulseField;
        private Traverse _sprintMultiplierField;
        private bool _fieldsInitialized = false;

        void Start()
        {
            _character = GetComponent<Character>();
            _movement = GetComponent<CharacterMovement>();

            if (_movement != null)
            {
                _travMove = Traverse.Create(_movement);
                InitializeFields();
            }
        }

        private void InitializeFields()
        {
            // Traverse handles for the two private fields are built once and reused on every
            // physics tick.
            if (_fieldsInitialized || _travMove == null) return;

            _jumpImpulseField = _travMove.Field("jumpImpulse");
            _sprintMultiplierField = _travMove.Field("sprintMultiplier");
            _fieldsInitialized = true;
        }

        void Update()
        {
            // Jump presses are handled only for the local player while Astronaut is active.
            if (_character == null || !_character.IsLocal || !ClassManager.IsAstronautActive()) return;

            // Detectar pulsación real del botón de salto del jugador
            if (_character.input.jumpWasPressed && _character.data.isGrounded)
            {
                // Detenemos cualquier corrutina previa por seguridad
                StopAllCoroutines();
                // Stopping earlier coroutines keeps only one timer pending, so a new grounded jump
                // restarts the one-second wait.
                StartCoroutine(ApplyWindWalkDelayed());
            }
        }

        private System.Collections.IEnumerator ApplyWindWalkDelayed()
        {
            // Esperamos 1 segundo
            yield return new WaitForSeconds(1f);

            // Verificamos que sigamos siendo Astronautas y que sigamos en el aire
            if (ClassManager.IsAstronautActive() && _character != null && !_character.data.isGrounded)
            {
                TriggerWindWalk();
            }
        }

        private void TriggerWindWalk()
        {
            try
            {
                // The affliction is built with 3 and 1.8f. If AddAffliction throws, the exception
                // is discarded and _appliedLowGrav stays false.
                _character.refs?.afflictions?.AddAffliction(new Affliction_LowGravity(3, ClassBalance.ASTRONAUT_LOW_GRAV_DURATION), true);
                _appliedLowGrav = true;
            }
            catch { }
        }

        void FixedUpdate()
        {
            if (_character == null || !_character.IsLocal || !_fieldsInitialized) return;

            if (ClassManager.IsAstronautActive())
            {
                // Defaults are captured only before the first modification after each restore, so
                // the written 1200 and 1.7 are never saved as defaults.
                if (!_defaultsCaptured && !_isModified)
                    CaptureDefaults();

                // The stats are written on every tick rather than once, which keeps them at the
                // Astronaut values even if something else changes them.
                ApplyAstronautStats();
                _isModified = true;
            }
            else if (_isModified)
            {
                RestoreDefaults();
            }
        }

        /// <summary>
        /// Resetea el estado del handler (se llama cuando cambia clase)
        /// </summary>
        public void ResetState()
        {
            StopAllCoroutines();
            if (_isModified || _appliedLowGrav)
            {
                var afflictions = _character?.refs?.afflictions;
                if (afflictions?.afflictionList != null)
                {
                    // The list is walked backwards so that removing an entry does not shift
                    // entries not yet visited.
                    for (int i = afflictions.afflictionList.Count - 1; i >= 0; i--)
                    {
                        if (afflictions.afflictionList[i] is Affliction_LowGravity)
                        {
                            afflictions.RemoveAffliction(afflictions.afflictionList[i], instantAddOrRemoveEffect: false, callRPC: true);
                        }
                    }
                }
                _appliedLowGrav = false;
            }

            if (_isModified)
                RestoreDefaults();
        }

        private void CaptureDefaults()
        {
            // Capturar valores originales 
            float? rawJump = _jumpImpulseField?.GetValue<float>();
            // A non-positive jump read keeps the previous default, which is 400 unless an earlier
            // capture replaced it.
            if (rawJump.HasValue && rawJump.Value > 0f) _defJump = rawJump.Value;

            float? rawSprint = _sprintMultiplierField?.GetValue<float>();
            // The sprint value is taken as read, with no range check.
            if (rawSprint.HasValue) _defSprintMult = rawSprint.Value;

            _defaultsCaptured = true;
        }

        private void ApplyAstronautStats()
        {
            // Impulso de salto: 1200
            _jumpImpulseField?.SetValue(ClassBalance.ASTRONAUT_JUMP_IMPULSE);

            // Velocidad lenta al sprintar: 1.7
            _sprintMultiplierField?.SetValue(ClassBalance.ASTRONAUT_SPRINT_MULT);

            // Cancelar cualquier efecto de baja gravedad previo si estamos en el suelo
            if (_character.data.isGrounded)
            {
                // Landing removes any LowGravity, so the effect lasts only until the character is
                // grounded again.
                var afflictions = _character.refs?.afflictions;
                if (afflictions?.afflictionList != null)
                {
                    for (int i = afflictions.afflictionList.Count - 1; i >= 0; i--)
                    {
                        if (afflictions.afflictionList[i] is Affliction_LowGravity)
                        {
                            afflictions.RemoveAffliction(afflictions.afflictionList[i], instantAddOrRemoveEffect: false, callRPC: true);
                        }
                    }
                }
            }
        }

        private void RestoreDefaults()
        {
            _jumpImpulseField?.SetValue(_defJump);
            _sprintMultiplierField?.SetValue(_defSprintMult);

            _isModified = false;
            // Clearing both flags lets the next activation capture fresh defaults.
            _defaultsCaptured = false; // Listo para recalcular si re-entra
        }
    }
}
