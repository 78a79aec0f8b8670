/*
 * Gives the local player a limited self-heal on the H key while the Medic class or the Medic hat
 * applies, and shows a HUD line with the heal count and cooldown. Update checks that condition
 * every frame. When it fails, ResetState hides the HUD and refills the pool. When it passes, the
 * HUD is built on demand and refreshed. An H press past the cooldown then calls TrySelfHeal, which
 * lowers injury, plays local effects and sends an RPC through the ClassModNetwork component on the
 * same object.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using PeakClassMod.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Manages [H] key self-healing for Medic class with Medic Hat support.
    /// Provides up to 10 heals and shows active heal status on HUD.
    /// </summary>
    public class MedicStatHandler : MonoBehaviour
    {
        private Character _character;
        private ClassModNetwork _network;
        /// <summary>
        /// Only a heal that actually lowers injury takes one from this pool; ResetState restores it
        /// to 10 whenever the ability is lost.
        /// </summary>
        private int _healsRemaining = ClassBalance.MEDIC_MAX_HEALS;
        /// <summary>
        /// Starts at -10 so the first press is never blocked: at Time.time 0, 0 - (-10) = 10 s,
        /// past the 2 s cooldown, and UpdateUI shows READY.
        /// </summary>
        private float _lastHealTime = -10f;
        private CharacterAfflictions _afflictions;

        private const float HEAL_COOLDOWN = 2f;

        // HUD instances
        private TextMeshProUGUI _medicUIText;
        private GameObject _uiContainer;

        private void Start()
        {
            _character = GetComponent<Character>();
            _network = GetComponent<ClassModNetwork>();

            if (_character?.refs != null)
            {
                _afflictions = _character.refs.afflictions;
            }
        }

        private void Update()
        {
            // Remote copies of the character return here, so the key, the HUD and the heal pool
            // exist only for the local player.
            if (_character == null || !_character.IsLocal)
                return;

            bool hasSelfHeal = ClassManager.IsMedicActive() || ClassCheckUtil.IsMedic(_character);
            if (!hasSelfHeal)
            {
                ResetState();
                return;
            }

            if (_uiContainer == null)
            {
                CreateUI();
            }
            if (_uiContainer != null && !_uiContainer.activeSelf)
            {
                _uiContainer.SetActive(true);
            }

            UpdateUI();

            // Check input
            float timeSinceHeal = Time.time - _lastHealTime;
            // The cooldown is checked here, before TrySelfHeal; TrySelfHeal itself only checks the
            // pool and injury.
            if (Input.GetKeyDown(KeyCode.H))
            {
                if (timeSinceHeal >= HEAL_COOLDOWN)
                {
                    TrySelfHeal();
                }
            }
        }

        public void ResetState()
        {
            if (_uiContainer != null && _uiContainer.activeSelf)
            {
                _uiContainer.SetActive(false);
            }

            // Runs every frame while the ability is absent, so a spent pool refills as soon as
            // neither the class nor the hat applies.
            if (_healsRemaining < ClassBalance.MEDIC_MAX_HEALS)
            {
                _healsRemaining = ClassBalance.MEDIC_MAX_HEALS;
            }
        }

        private void TrySelfHeal()
        {
            if (_healsRemaining <= 0) return;

            if (_afflictions == null)
            {
                if (_character?.refs != null)
                    _afflictions = _character.refs.afflictions;
            }

            // A press with no injury does nothing: no heal is spent and the cooldown does not
            // restart. Example: 4 heals left and a press at Time.time 30 with injury above 0
            // leaves 3 heals and blocks H until 32.
            if (_afflictions != null && _afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > 0f)
            {
                _healsRemaining--;
                _lastHealTime = Time.time;
                
                // Subtract 10% injury
                _afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, ClassBalance.MEDIC_HEAL_AMOUNT, false, false);

                // Play local VFX and healing SFX locally for self-cast
                PlayLocalHealEffects();

                // Broadcast to all via RPC
                if (_network?.photonView != null)
                {
                    // Every client, this one included, is sent the new remaining count under this
                    // RPC name, on top of the local effects played above.
                    _network.photonView.RPC("ShowMedicHealEffectRPC", RpcTarget.All, _healsRemaining);
                }
            }
        }

        private void PlayLocalHealEffects()
        {
            if (_character?.refs?.customization != null)
            {
                _character.refs.customization.PulseStatus(new Color(0.2f, 1f, 0.4f, 1f), 1.8f);
            }

            try
            {
                // Borrows the use sound from a cached first-aid item, or from a bandage if that
                // lookup is null. Without either, it falls back to the character's small-injury
                // sound. Any exception is swallowed, so the heal itself is never undone.
                var firstAid = ItemCache.Get("FirstAidKit") ?? ItemCache.Get("Bandage");
                var feedback = firstAid?.GetComponent<ItemUseFeedback>();
                if (feedback != null && feedback.sfxUsed != null)
                {
                    feedback.sfxUsed.Play(_character.Center);
                }
                else if (_character?.refs?.afflictions != null)
                {
                    _character.refs.afflictions.injurySmall?.Play(_character.Center);
                }
            }
            catch { }
        }

        private void CreateUI()
        {
            try
            {
                // Tries the HUD canvas path, then the GUIManager object, then any
                // screen-space-overlay canvas; if none is found, nothing is built and Update
                // retries next frame.
                GameObject hudRoot = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                if (hudRoot == null && GUIManager.instance != null)
                {
                    hudRoot = GUIManager.instance.gameObject;
                }
                if (hudRoot == null)
                {
                    var canvas = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).FirstOrDefault(c => c.renderMode == RenderMode.ScreenSpaceOverlay);
                    if (canvas != null) hudRoot = canvas.gameObject;
                }
                if (hudRoot == null) return;

                TMP_FontAsset darumaFont = null;
                // Reuses the first loaded font whose name matches, searching inactive objects too;
                // if none matches, the default TMP font stays.
                foreach (var tmpText in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (tmpText.font != null && tmpText.font.name.Contains("Daruma"))
                    {
                        darumaFont = tmpText.font;
                        break;
                    }
                }

                _uiContainer = new GameObject("MedicHealUI");
                _uiContainer.transform.SetParent(hudRoot.transform, false);

                _medicUIText = _uiContainer.AddComponent<TextMeshProUGUI>();
                var rt = _uiContainer.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0, 85f);
                rt.sizeDelta = new Vector2(450, 50);
                _medicUIText.fontSize = 24;
                _medicUIText.alignment = TextAlignmentOptions.Center;
                if (darumaFont != null)
                {
                    _medicUIText.font = darumaFont;
                }
            }
            catch (System.Exception e)
            {
                PeakClassModPlugin.Log?.LogWarning($"[MedicStatHandler] UI setup error: {e.Message}");
            }
        }

        private void UpdateUI()
        {
            if (_medicUIText == null) return;

            // Negative once the cooldown has passed. Example: a last heal at 10.0 and Time.time
            // 11.3 give 0.7, shown as (0.7s).
            float cooldownRemaining = HEAL_COOLDOWN - (Time.time - _lastHealTime);
            if (_healsRemaining <= 0)
            {
                _medicUIText.text = "<color=#888888>[H] Heal: 0/10 <color=#FF4444>[EMPTY]</color></color>";
            }
            else if (cooldownRemaining > 0f)
            {
                _medicUIText.text = $"<color=#00E5FF>[H]</color> Heal: <b>{_healsRemaining}/10</b> <color=#FFCC00>({cooldownRemaining:F1}s)</color>";
            }
            else
            {
                _medicUIText.text = $"<color=#00FF66>[H]</color> Heal: <b>{_healsRemaining}/10</b> <color=#00FF66>[READY]</color>";
            }
        }

        private void OnDestroy()
        {
            // The label is parented to the HUD, not to this character, so it would outlive this
            // component unless destroyed here.
            if (_uiContainer != null)
            {
                Destroy(_uiContainer);
            }
        }
    }
}
