/*
 * Runs the Plague class's tick mechanics for the local player. It keeps up to three networked
 * parasites attached, adds a backpack weight penalty that grows with each tick's lifetime, and
 * shows a HUD panel. Each frame, Update counts this character's entries in the shared attached-bug
 * dictionary. It spawns one tick at the start, bleeds the player and regrows a tick after 60
 * seconds with none, and spawns one on K once the 900-second cooldown has run out.
 * ClassManager.RefreshWeight is called when the count changes and once a second while ticks exist.
 * ResetState undoes all of this and removes the ticks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeakClassMod;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Manages the Plague Doctor's active ability (K key) and the passive tick infection weight penalty.
    /// Ticks are vanilla Bugfix parasites natively attached to the Plague Doctor's head.
    /// Synchronized automatically via PhotonView RPCs.
    /// </summary>
    public class PlagueHandler : MonoBehaviour
    {
        private Character _character;
        /// <summary>
        /// Counts down in seconds only while Update gets past its guards; it starts full, so K is
        /// unavailable for the first 15 minutes after a run start or reset.
        /// </summary>
        private float _activeCooldown = ClassBalance.PLAGUE_ACTIVE_COOLDOWN; // 15 min cooldown for active
        /// <summary>
        /// Limits the automatic starting tick to one attempt per run or reset, even if the player
        /// later has none.
        /// </summary>
        private bool _hasSpawnedInitialTick = false;
        /// <summary>
        /// -1 never equals a real count, so the first active frame always refreshes weight.
        /// </summary>
        private int _lastTickCount = -1;
        /// <summary>
        /// Seconds spent with zero ticks; it drives the bleeding and the 60-second regrow.
        /// </summary>
        private float _noTickTimer = 0f;
        private float _lastWeightRefreshTime = 0f;

        // HUD instances
        private GameObject _uiContainer;
        private TextMeshProUGUI _plagueUIText;

        private void Awake()
        {
            _character = GetComponent<Character>();
        }

        /// <summary>
        /// Called when a new run starts, resets cooldowns and state.
        /// </summary>
        public void OnRunStarted()
        {
            // Resets the same counters as ResetState, but leaves the HUD and any attached ticks as
            // they are.
            _hasSpawnedInitialTick = false;
            _noTickTimer = 0f;
            _activeCooldown = ClassBalance.PLAGUE_ACTIVE_COOLDOWN;
            _lastTickCount = -1;
        }

        public void ResetState()
        {
            _hasSpawnedInitialTick = false;
            _noTickTimer = 0f;
            _activeCooldown = ClassBalance.PLAGUE_ACTIVE_COOLDOWN;
            _lastTickCount = -1;

            if (_uiContainer != null && _uiContainer.activeSelf)
            {
                _uiContainer.SetActive(false);
            }

            // Destroy all attached ticks for local player
            if (_character != null && _character.IsLocal)
            {
                // Only the local owner removes ticks and recomputes weight; each removal RPC
                // targets all clients.
                RemoveAllAttachedTicks(_character);
                ClassManager.RefreshWeight(_character);
            }
        }

        private static void RemoveAllAttachedTicks(Character ch)
        {
            if (ch == null || Bugfix.AllAttachedBugs == null) return;
            try
            {
                // Keys are collected first and removed after the loop, so the dictionary is not
                // changed while it is being enumerated.
                var bugsToRemove = new List<Bugfix>();
                foreach (var kvp in Bugfix.AllAttachedBugs)
                {
                    if (kvp.Key != null && kvp.Value == ch)
                    {
                        bugsToRemove.Add(kvp.Key);
                    }
                }

                foreach (var bug in bugsToRemove)
                {
                    var pv = bug.GetComponent<PhotonView>();
                    if (pv != null)
                    {
                        // A tick with a PhotonView is removed on every client through its own RPC;
                        // a tick without one is destroyed only locally.
                        pv.RPC("RPCA_Remove", RpcTarget.All);
                    }
                    else
                    {
                        Object.Destroy(bug.gameObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                PeakClassModPlugin.Log?.LogWarning($"[PlagueHandler] RemoveAllAttachedTicks error: {e.Message}");
            }
        }

        /// <summary>
        /// Reflection handle for the tick's lifeTime field. If the field is not found it stays
        /// null, and every tick is then counted at lifetime 0.
        /// </summary>
        private static readonly FieldInfo _lifeTimeField = AccessTools.Field(typeof(Bugfix), "lifeTime");

        /// <summary>
        /// Returns the count of active ticks parasitically attached to the specified character.
        /// </summary>
        public static int GetAttachedTickCount(Character ch)
        {
            if (ch == null || Bugfix.AllAttachedBugs == null) return 0;
            int count = 0;
            // Counts the entries whose value is this character, skipping null keys.
            foreach (var kvp in Bugfix.AllAttachedBugs)
            {
                if (kvp.Key != null && kvp.Value == ch)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Calculates the active passive backpack weight penalty (0.05f to 0.20f per tick).
        /// Scales with the vanilla game's current age/lifeTime of each tick.
        /// </summary>
        public static float GetTickWeightPenalty(Character ch)
        {
            if (ch == null || Bugfix.AllAttachedBugs == null) return 0f;
            float totalPenalty = 0f;
            foreach (var kvp in Bugfix.AllAttachedBugs)
            {
                if (kvp.Key == null || kvp.Value != ch) continue;

                float currentLifeTime = 0f;
                if (_lifeTimeField != null)
                {
                    try { currentLifeTime = (float)_lifeTimeField.GetValue(kvp.Key); }
                    catch { }
                }

                // Lifetime is scaled over 300 seconds, so each tick adds 0.05 when attached and
                // 0.20 from 300 s on. Example: ticks at 60 s and 400 s give 0.05 + 0.15 × 0.2 =
                // 0.08 and 0.20, total 0.28, shown as +28% wt.
                float progress = Mathf.Clamp01(currentLifeTime / ClassBalance.PLAGUE_TICK_GROWTH_DURATION);
                totalPenalty += Mathf.Lerp(ClassBalance.PLAGUE_TICK_WEIGHT_MIN, ClassBalance.PLAGUE_TICK_WEIGHT_MAX, progress);
            }
            return totalPenalty;
        }

        /// <summary>
        /// Spawns a tick and instantly attaches it to the Plague Doctor's head.
        /// </summary>
        public bool TrySpawnTickOnSelf()
        {
            // Refuses in the airport, when dead, when not local, without a view, and at three
            // attached ticks. The cap therefore also applies to the start and regrow spawns.
            if (_character == null || !_character.IsLocal || _character.inAirport) return false;
            if (_character.data == null || _character.data.dead) return false;
            if (_character.photonView == null) return false;

            if (GetAttachedTickCount(_character) >= ClassBalance.PLAGUE_MAX_TICKS) return false;

            try
            {
                // Network-instantiated by prefab name at the origin; AttachBug then binds it to
                // this character's view ID.
                var bugObj = PhotonNetwork.Instantiate("BugfixOnYou", Vector3.zero, Quaternion.identity, 0);
                if (bugObj == null) return false;

                var bug = bugObj.GetComponent<Bugfix>();
                if (bug == null) return false;

                // True means the attach call was made, not that the count has already risen;
                // callers re-count afterwards.
                bug.AttachBug(_character.photonView.ViewID);
                return true;
            }
            catch (System.Exception e)
            {
                PeakClassModPlugin.Log?.LogWarning($"[PlagueHandler] TrySpawnTickOnSelf failed: {e.Message}");
                return false;
            }
        }

        private void Update()
        {
            if (_character == null || !_character.IsLocal)
                return;

            bool plagueActive = ClassManager.IsPlagueActive();

            // If the class is inactive, the player is in the airport or the player is dead, the
            // HUD hides and every timer freezes, including the K cooldown.
            if (!plagueActive || _character.inAirport || _character.data == null || _character.data.dead)
            {
                if (_uiContainer != null && _uiContainer.activeSelf)
                {
                    _uiContainer.SetActive(false);
                }
                return;
            }

            // Tick active cooldown
            if (_activeCooldown > 0f)
            {
                _activeCooldown = Mathf.Max(0f, _activeCooldown - Time.deltaTime);
            }

            // Get current tick count
            int ticks = GetAttachedTickCount(_character);

            // Initial spawn at start (1 tick)
            if (!_hasSpawnedInitialTick)
            {
                // A character who already carries ticks keeps them and gets no free spawn; the
                // flag is set even if the spawn fails, so it is tried only once.
                if (ticks == 0)
                {
                    TrySpawnTickOnSelf();
                    ticks = GetAttachedTickCount(_character);
                }
                _hasSpawnedInitialTick = true;
            }

            // If 0 ticks, trigger bleeding/regeneration loss
            if (ticks == 0)
            {
                _noTickTimer += Time.deltaTime;
                // Injury grows by 0.008 per second, so a full 60 s without ticks adds about 0.48
                // before the regrow.
                PeakClassMod.Utils.AfflictionHelper.AddStatus(_character, CharacterAfflictions.STATUSTYPE.Injury, ClassBalance.PLAGUE_BLEED_PER_SECOND * Time.deltaTime, false, false, false, true);

                // After 60 s a spawn is attempted every frame until one succeeds; only a success
                // restarts the timer.
                if (_noTickTimer >= ClassBalance.PLAGUE_AUTO_REGEN_DELAY)
                {
                    if (TrySpawnTickOnSelf())
                    {
                        _noTickTimer = 0f;
                        ticks = GetAttachedTickCount(_character);
                    }
                }
            }
            else
            {
                _noTickTimer = 0f;
            }

            // --- Manual Active (K Key) ---
            if (Input.GetKeyDown(KeyCode.K) && _activeCooldown <= 0f && ticks < ClassBalance.PLAGUE_MAX_TICKS)
            {
                // A K press does nothing during the cooldown or at three ticks; a failed spawn
                // leaves the cooldown at zero, so the next press tries again.
                if (TrySpawnTickOnSelf())
                {
                    _activeCooldown = ClassBalance.PLAGUE_ACTIVE_COOLDOWN; // 15 min cooldown
                    _noTickTimer = 0f;
                    ticks = GetAttachedTickCount(_character);
                }
            }

            // Refresh weight if tick count changed or periodically to sync weight level color and backpack penalty
            if (ticks != _lastTickCount || (ticks > 0 && Time.time - _lastWeightRefreshTime >= 1.0f))
            {
                // The penalty grows with lifetime even at a fixed count, so weight is refreshed
                // once a second while any tick is attached, and at once when the count changes.
                _lastTickCount = ticks;
                _lastWeightRefreshTime = Time.time;
                ClassManager.RefreshWeight(_character);
            }

            // Update UI
            if (_uiContainer == null)
            {
                CreateUI();
            }
            if (_uiContainer != null && !_uiContainer.activeSelf)
            {
                _uiContainer.SetActive(true);
            }

            // The penalty is read fresh every frame for the HUD, apart from the one-second weight
            // refresh.
            UpdateUI(ticks, GetTickWeightPenalty(_character));
        }

        private void CreateUI()
        {
            try
            {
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

                // Builds a semi-transparent navy panel with a white accent from the shared UI
                // style; the text below is a stretched child inset 14 by 6 units.
                Image panelImg = PeakClassMod.Utils.PeakUiStyle.CreatePeakPatchPanel(hudRoot.transform, "PlagueHUD",
                    new Color(
                        PeakClassMod.Utils.PeakUiStyle.PanelNavyBg.r,
                        PeakClassMod.Utils.PeakUiStyle.PanelNavyBg.g,
                        PeakClassMod.Utils.PeakUiStyle.PanelNavyBg.b,
                        0.85f),
                    PeakClassMod.Utils.PeakUiStyle.PureWhite);

                _uiContainer = panelImg.gameObject;
                var rt = _uiContainer.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0, 85f);
                rt.sizeDelta = new Vector2(540, 66);

                GameObject textObj = new GameObject("PlagueHUDText");
                textObj.transform.SetParent(_uiContainer.transform, false);

                _plagueUIText = textObj.AddComponent<TextMeshProUGUI>();
                var textRt = textObj.GetComponent<RectTransform>();
                textRt.anchorMin = Vector2.zero;
                textRt.anchorMax = Vector2.one;
                textRt.offsetMin = new Vector2(14f, 6f);
                textRt.offsetMax = new Vector2(-14f, -6f);

                PeakClassMod.Utils.PeakUiStyle.ApplyCrispDaruma(_plagueUIText, 21f, TextAlignmentOptions.Center);
                _plagueUIText.color = Color.white;
            }
            catch (System.Exception e)
            {
                PeakClassModPlugin.Log?.LogWarning($"[PlagueHandler] UI setup error: {e.Message}");
            }
        }

        private void UpdateUI(int tickCount, float penalty)
        {
            if (_plagueUIText == null) return;

            int penaltyPercent = Mathf.RoundToInt(penalty * 100f);
            string ticksStr;

            if (_activeCooldown <= 0f)
            {
                // Tick ready state
                if (tickCount < ClassBalance.PLAGUE_MAX_TICKS)
                {
                    ticksStr = $"<color=#7CFF9B>[K]</color> Ticks: {tickCount}/{ClassBalance.PLAGUE_MAX_TICKS} <color=#D6E8FF>(+{penaltyPercent}% wt)</color> <color=#7CFF9B>[READY]</color>";
                }
                else
                {
                    ticksStr = $"<color=#B0BEC5>[K]</color> Ticks: {tickCount}/{ClassBalance.PLAGUE_MAX_TICKS} <color=#D6E8FF>(+{penaltyPercent}% wt)</color> <color=#B0BEC5>[MAX]</color>";
                }
            }
            else
            {
                // Tick cooling down
                int minutes = Mathf.FloorToInt(_activeCooldown / 60f);
                // Example: 754.3 s left gives 12 minutes and 34 seconds, shown as (12:34).
                int seconds = Mathf.FloorToInt(_activeCooldown % 60f);
                ticksStr = $"<color=#7CE8FF>[K]</color> Ticks: {tickCount}/{ClassBalance.PLAGUE_MAX_TICKS} <color=#D6E8FF>(+{penaltyPercent}% wt)</color> <color=#FFE066>({minutes:00}:{seconds:00})</color>";
            }

            if (tickCount == 0)
            {
                // Counts down to the next regrow attempt, rounded up: 12.3 s elapsed shows 48s. It
                // stays at 0 while spawns keep failing.
                int bleedingSeconds = Mathf.CeilToInt(Mathf.Max(0f, ClassBalance.PLAGUE_AUTO_REGEN_DELAY - _noTickTimer));
                _plagueUIText.text = $"{ticksStr}\n<color=#FF8585>BLEEDING! Regen in {bleedingSeconds}s</color>";
            }
            else
            {
                _plagueUIText.text = ticksStr;
            }
        }

        private void OnDestroy()
        {
            if (_uiContainer != null)
            {
                // The panel is parented to the HUD, so it has to be destroyed together with this
                // component.
                Destroy(_uiContainer);
            }
        }
    }
}
