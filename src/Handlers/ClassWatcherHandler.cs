/*
 * Watches the local character's hat and turns it into a class. Every 0.5 s it maps the hat name to
 * a class by substring and, on a change, broadcasts the class through ClassModNetwork and switches
 * ClassManager to it. While a class other than "None" is active, it is rebroadcast every 2 s. On
 * non-local characters, Update and CheckAndApplyClass return at once.
 */
using System;
using UnityEngine;

namespace PeakClassMod.Handlers
{
    public class ClassWatcherHandler : MonoBehaviour
    {
        private Character _character;
        private float _lastCheckTime = 0f;
        private float _lastBroadcastTime = 0f;
        /// <summary>
        /// Last class applied; starts as "None" and is compared against each new check to detect
        /// changes.
        /// </summary>
        private string _activeClass = "None";

        private void Start()
        {
            _character = GetComponent<Character>();
            // Forced on start, so ApplyClass runs even when the hat maps to "None", which
            // deactivates all classes.
            CheckAndApplyClass(true);
        }

        private void Update()
        {
            if (_character == null || !_character.IsLocal) return;

            if (Time.time - _lastCheckTime > 0.5f)
            {
                _lastCheckTime = Time.time;
                CheckAndApplyClass(false);
            }

            // Broadcast active class periodically to ensure other players see visuals (passive drawing)
            if (Time.time - _lastBroadcastTime > 2.0f && _activeClass != "None")
            {
                _lastBroadcastTime = Time.time;
                ClassModNetwork network = GetComponent<ClassModNetwork>();
                network?.BroadcastClass(_activeClass);
            }
        }

        public void CheckAndApplyClass(bool forceReapply)
        {
            if (_character == null || !_character.IsLocal) return;

            if (PeakClassMod.Utils.HatUtils.TryGetHatName(_character, out string foundHatName))
            {
                string determinedClass = DetermineClassFromHat(foundHatName);
                // Reapplies only on a change unless forced, so the 0.5 s poll does not reactivate
                // the same class.
                if (forceReapply || determinedClass != _activeClass)
                {
                    _activeClass = determinedClass;
                    ApplyClass(determinedClass);
                }
            }
            else
            {
                // Losing the hat resets to "None" once; later checks without a hat do nothing.
                if (_activeClass != "None")
                {
                    _activeClass = "None";
                    ApplyClass("None");
                }
            }
        }

        private string DetermineClassFromHat(string hatName)
        {
            if (string.IsNullOrEmpty(hatName) || hatName.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return "None";
            }

            // Checks run in order and the first substring match wins. Example: a name containing
            // both "Medic" and "Wolf" yields "Medic". Names with no listed substring yield "None".
            if (hatName.Contains("Scoutmaster")) return "Scout";
            if (hatName.Contains("Medic")) return "Medic";
            if (hatName.Contains("Crab")) return "Tech-Priest";
            if (hatName.Contains("Mushroom")) return "Mushroomancer";
            if (hatName.Contains("Propeller")) return "GreatEpee";
            if (hatName.Contains("NinjaHeadband") || hatName.Contains("Ninja") || hatName.Contains("Headband")) return "Rogue";
            if (hatName.Contains("Bandana") || hatName.Contains("Captain")) return "General";
            if (hatName.Contains("Astronaut")) return "Astronaut";
            if (hatName.Contains("Midsummer") || hatName.Contains("FlowerCrown") || hatName.Contains("Gobelin")) return "Gobelin";
            if (hatName.Contains("WolfEars") || hatName.Contains("Wolf")) return "Wolf";
            if (hatName.Contains("Chef") || hatName.Contains("Cook")) return "Cook";
            if (hatName.Contains("Jester") || hatName.Contains("Clown")) return "Jester";
            if (hatName.Contains("Plague")) return "Plague";

            return "None";
        }

        private void ApplyClass(string className)
        {
            PeakClassModPlugin.Log?.LogInfo($"[ClassMod] >>> Activation de la classe : {className} <<<");

            ClassModNetwork network = GetComponent<ClassModNetwork>();
            // The class is broadcast before activation, including "None", so other clients' maps
            // are updated on every change.
            network?.BroadcastClass(className);

            switch (className)
            {
                case "Scout":
                    ClassManager.ActivateScoutClass();
                    break;
                case "Medic":
                    ClassManager.ActivateMedicClass();
                    // Medic and General also get a curse floor from ClassBalance after activation.
                    ClassManager.ApplyClassCurseFloor(_character, ClassBalance.MEDIC_CURSE);
                    break;
                case "Tech-Priest":
                    ClassManager.ActivateTechPriestClass();
                    break;
                case "Mushroomancer":
                    ClassManager.ActivateMushroomancerClass();
                    // Mushroomancer and GreatEpee also start per-character routines on this
                    // character.
                    ClassManager.StartMushroomancerWatch(_character);
                    break;
                case "GreatEpee":
                    ClassManager.ActivateGreatEpeeClass();
                    ClassManager.StartGreatEpeeRoutines(_character);
                    break;
                case "Rogue":
                    ClassManager.ActivateRogueClass();
                    break;
                case "General":
                    ClassManager.ActivateGeneralClass();
                    ClassManager.ApplyClassCurseFloor(_character, ClassBalance.GENERAL_CURSE_MIN);
                    break;
                case "Astronaut":
                    ClassManager.ActivateAstronautClass();
                    break;
                case "Gobelin":
                    ClassManager.ActivateGobelinClass();
                    break;
                case "Wolf":
                    ClassManager.ActivateWolfClass();
                    break;
                case "Cook":
                    ClassManager.ActivateCookClass();
                    break;
                case "Jester":
                    ClassManager.ActivateJesterClass();
                    break;
                case "Plague":
                    ClassManager.ActivatePlagueClass();
                    break;
                default:
                    // Any name without a case, including "None", deactivates every class.
                    ClassManager.DeactivateAllClasses();
                    break;
            }

            // Refreshes the status bar after the switch; errors are ignored.
            try { GUIManager.instance?.bar?.ChangeBar(); } catch { }
        }
    }
}
