/*
 * Shows the local player's current class as a small badge in the top-right corner of the HUD and
 * as a larger card on the pause menu's main page. Each frame, Update reads the current class id,
 * looks up its catalog entry and decides whether either element should be visible. The UI objects
 * are built lazily the first time a class is present, and are retried on later frames if building
 * fails. When the class id changes, both elements get new text and a new icon, and the badge
 * replays a short scale pop. Both elements are hidden when there is no catalog entry or the
 * character is dead.
 */
using System;
using System.Linq;
using PeakClassMod.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Must sit on the same GameObject as a Character, because Awake looks the Character up there
    /// once and all per-frame logic depends on it.
    /// </summary>
    public class ClassHudUI : MonoBehaviour
    {
        private Character _character;

        // ── In-game HUD ──────────────────────────────────────────────────────
        private GameObject _badgeRoot;
        private RawImage _badgeIcon;
        private TextMeshProUGUI _badgeTitle;
        private TextMeshProUGUI _badgeSubtitle;
        /// <summary>
        /// Compared case-insensitively against the current class id to detect a switch. It is reset
        /// to "None" whenever no class is shown, so the next valid class always refreshes content
        /// and pops again.
        /// </summary>
        private string _lastDisplayedClass = "None";
        private float _popTimer = 1f;       // starts fully elapsed so no pop on first show
        /// <summary>
        /// Length of the pop animation in seconds of unscaled time.
        /// </summary>
        private const float POP_DURATION = 0.22f;

        // ── Pause-menu card ───────────────────────────────────────────────────
        private GameObject _pauseCardRoot;
        private RawImage _pauseIcon;
        private TextMeshProUGUI _pauseTitle;
        private TextMeshProUGUI _pauseBody;

        private void Awake()
        {
            _character = GetComponent<Character>();
        }

        private void Update()
        {
            // Every character carries this component, but only the local player's copy builds or
            // drives any UI.
            if (_character == null || !_character.IsLocal) return;

            // A null class id is treated as the string "None", so the comparison below never sees
            // null.
            var currentClassId = PeakClassModPlugin.currentClass ?? "None";
            var info = ClassInfoCatalog.GetById(currentClassId);
            // A class counts only if the catalog knows it. Missing character data is treated as
            // alive, not dead.
            bool hasClass = info != null && (_character.data == null || !_character.data.dead);
            bool inPause = GUIManager.InPauseMenu;
            // Being in the pause menu is not enough for the card: it also needs the main pause
            // page to be active in the hierarchy.
            bool pauseCardActive = GUIManager.instance != null
                                && GUIManager.instance.pauseMenuMainPage != null
                                && GUIManager.instance.pauseMenuMainPage.gameObject.activeInHierarchy;

            if (hasClass)
            {
                // Creation is retried every frame while the reference is still null, because
                // CreateBadgeUI returns early when it finds no parent. A badge or card built after
                // the class appeared is filled at once, since no switch will refresh it.
                if (_badgeRoot == null)
                {
                    CreateBadgeUI();
                    RefreshContent(info);
                }
                if (_pauseCardRoot == null && GUIManager.instance?.pauseMenuMainPage != null)
                {
                    CreatePauseCardUI();
                    RefreshContent(info);
                }

                // Refresh label on switch; also ensure the icon is populated.
                if (!currentClassId.Equals(_lastDisplayedClass, StringComparison.OrdinalIgnoreCase))
                {
                    // Storing the id first means the refresh and the pop happen once per switch,
                    // not once per frame.
                    _lastDisplayedClass = currentClassId;
                    _popTimer = 0f;   // trigger micro-pop
                    RefreshContent(info);
                }
                else
                {
                    // The hat texture may not be available when the class first appears, so icons
                    // are topped up on every later frame.
                    EnsureIconsPopulated(info);
                }

                // In-game badge — show/hide with a gentle scale-pop on appear
                if (_badgeRoot != null)
                {
                    bool shouldShow = !inPause;
                    if (_badgeRoot.activeSelf != shouldShow)
                        _badgeRoot.SetActive(shouldShow);

                    // The timer only advances while the badge is visible. If the pause menu hides
                    // the badge mid-pop, the animation resumes where it stopped once the badge
                    // shows again.
                    if (shouldShow && _popTimer < POP_DURATION)
                    {
                        // Clamping makes the last step land exactly on t = 1. Because unscaled
                        // time is used, the pop still plays when the game's time scale is zero.
                        _popTimer = Mathf.Min(POP_DURATION, _popTimer + Time.unscaledDeltaTime);
                        float t = _popTimer / POP_DURATION;
                        // Ease: quick overshoot 0.88→1.05→1.0
                        float scale = t < 0.6f
                            ? Mathf.Lerp(0.88f, 1.05f, t / 0.6f)
                            : Mathf.Lerp(1.05f, 1.0f, (t - 0.6f) / 0.4f);
                        _badgeRoot.transform.localScale = new Vector3(scale, scale, 1f);
                    }
                    else if (shouldShow && _badgeRoot.transform.localScale != Vector3.one)
                    {
                        // Snaps any leftover scale back to exactly one after the pop has finished.
                        _badgeRoot.transform.localScale = Vector3.one;
                    }
                }

                // Pause card — show only while pause page is active
                if (_pauseCardRoot != null)
                {
                    bool showPause = inPause && pauseCardActive;
                    if (_pauseCardRoot.activeSelf != showPause)
                        _pauseCardRoot.SetActive(showPause);
                }
            }
            else
            {
                // Forgets the shown class, so a later valid class counts as a switch.
                _lastDisplayedClass = "None";

                if (_badgeRoot != null && _badgeRoot.activeSelf)
                    _badgeRoot.SetActive(false);

                if (_pauseCardRoot != null && _pauseCardRoot.activeSelf)
                    _pauseCardRoot.SetActive(false);
            }
        }

        // ─────────────────────────────────────────────
        // In-game badge — Peak patch (flat white / navy, top-right)
        // ─────────────────────────────────────────────
        private void CreateBadgeUI()
        {
            try
            {
                // Tries the game's HUD canvas by path first, then the GUIManager object, then any
                // screen-space overlay canvas.
                GameObject parent = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                if (parent == null && GUIManager.instance != null)
                    parent = GUIManager.instance.gameObject;
                if (parent == null)
                {
                    var firstOverlay = UnityEngine.Object
                        .FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                        .FirstOrDefault(c => c.renderMode == RenderMode.ScreenSpaceOverlay);
                    if (firstOverlay != null) parent = firstOverlay.gameObject;
                }
                // With no parent at all, _badgeRoot stays null and Update retries on the next
                // frame.
                if (parent == null) return;

                // Outer card — solid Prussian navy, white outline, sharp corners
                var bgImg = PeakUiStyle.CreatePeakPatchPanel(
                    parent.transform, "ClassBadgeHUD",
                    PeakUiStyle.BadgeNavyBg, PeakUiStyle.PureWhite);
                _badgeRoot = bgImg.gameObject;

                var bgRt = _badgeRoot.GetComponent<RectTransform>();
                // Anchor and pivot both sit at the top-right corner, so the 275×80 badge hangs 20
                // px in from that corner whatever the screen size.
                bgRt.anchorMin = new Vector2(1f, 1f);
                bgRt.anchorMax = new Vector2(1f, 1f);
                bgRt.pivot = new Vector2(1f, 1f);
                bgRt.anchoredPosition = new Vector2(-20f, -20f);
                bgRt.sizeDelta = new Vector2(275f, 80f);

                // Inner icon chip — classic Peak ribbon blue with white border
                var chipImg = PeakUiStyle.CreatePeakPatchPanel(
                    _badgeRoot.transform, "HatSlot",
                    PeakUiStyle.PeakRibbonBlue, PeakUiStyle.PureWhite);
                var chipRt = chipImg.GetComponent<RectTransform>();
                chipRt.anchorMin = new Vector2(0f, 0.5f);
                chipRt.anchorMax = new Vector2(0f, 0.5f);
                chipRt.pivot = new Vector2(0f, 0.5f);
                // The chip starts 12 px from the left edge and is 56 px wide, so it ends at 68 px.
                // The text blocks start at 78 px, which leaves a 10 px gap.
                chipRt.anchoredPosition = new Vector2(12f, 0f);
                chipRt.sizeDelta = new Vector2(56f, 56f);

                // Icon texture inside the chip
                var iconGo = new GameObject("HatIcon");
                iconGo.transform.SetParent(chipImg.transform, false);
                _badgeIcon = iconGo.AddComponent<RawImage>();
                var iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0.5f, 0.5f);
                iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
                iconRt.sizeDelta = new Vector2(46f, 46f);

                // Class title text
                var titleGo = new GameObject("ClassTitle");
                titleGo.transform.SetParent(_badgeRoot.transform, false);
                _badgeTitle = titleGo.AddComponent<TextMeshProUGUI>();
                var titleRt = titleGo.GetComponent<RectTransform>();
                // The title fills the upper 52% of the badge and the subtitle fills the lower 48%,
                // split at the same 0.48 line.
                titleRt.anchorMin = new Vector2(0f, 0.48f);
                titleRt.anchorMax = new Vector2(1f, 1f);
                titleRt.offsetMin = new Vector2(78f, 0f);
                titleRt.offsetMax = new Vector2(-12f, -10f);
                PeakUiStyle.ApplyCrispDaruma(_badgeTitle, 24f,
                    TextAlignmentOptions.BottomLeft);
                _badgeTitle.color = PeakUiStyle.PureWhite;

                // Subtitle hint text
                var subGo = new GameObject("ClassHint");
                subGo.transform.SetParent(_badgeRoot.transform, false);
                _badgeSubtitle = subGo.AddComponent<TextMeshProUGUI>();
                var subRt = subGo.GetComponent<RectTransform>();
                subRt.anchorMin = new Vector2(0f, 0f);
                subRt.anchorMax = new Vector2(1f, 0.48f);
                subRt.offsetMin = new Vector2(78f, 10f);
                subRt.offsetMax = new Vector2(-12f, 0f);
                PeakUiStyle.ApplyCrispDaruma(_badgeSubtitle, 14f,
                    TextAlignmentOptions.TopLeft);
                _badgeSubtitle.color = PeakUiStyle.TextSubtleBlue;
                _badgeSubtitle.text = "[ESC] Class Info";

                // Starts hidden; Update alone decides visibility.
                _badgeRoot.SetActive(false);
            }
            catch (Exception e)
            {
                // Errors are logged instead of thrown, so a failed build cannot break the Update
                // loop.
                PeakClassModPlugin.Log?.LogWarning($"[ClassHudUI] CreateBadgeUI error: {e.Message}");
            }
        }

        // ─────────────────────────────────────────────
        // Pause-menu card — Peak patch (full class breakdown, TextGold accent)
        // ─────────────────────────────────────────────
        private void CreatePauseCardUI()
        {
            try
            {
                var pausePage = GUIManager.instance?.pauseMenuMainPage;
                if (pausePage == null) return;

                // Outer card — flat white / Prussian navy, sharp corners
                var cardImg = PeakUiStyle.CreatePeakPatchPanel(
                    pausePage.transform, "ClassPauseCard",
                    PeakUiStyle.PanelNavyBg, PeakUiStyle.PureWhite);
                // Parented under the pause page, so the card is only ever drawn while that page is
                // drawn.
                _pauseCardRoot = cardImg.gameObject;

                var cardRt = _pauseCardRoot.GetComponent<RectTransform>();
                // Right side of the screen, vertically centred
                cardRt.anchorMin = new Vector2(0.76f, 0.5f);
                cardRt.anchorMax = new Vector2(0.76f, 0.5f);
                cardRt.pivot = new Vector2(0.5f, 0.5f);
                cardRt.anchoredPosition = Vector2.zero;
                cardRt.sizeDelta = new Vector2(520f, 480f);

                // Header ribbon — ribbon blue with white border
                var headerImg = PeakUiStyle.CreatePeakPatchPanel(
                    _pauseCardRoot.transform, "Header",
                    PeakUiStyle.PeakRibbonBlue, PeakUiStyle.PureWhite);
                var headerRt = headerImg.GetComponent<RectTransform>();
                headerRt.anchorMin = new Vector2(0f, 1f);
                headerRt.anchorMax = new Vector2(1f, 1f);
                headerRt.pivot = new Vector2(0.5f, 1f);
                headerRt.anchoredPosition = Vector2.zero;
                // Zero width delta with stretched horizontal anchors makes the header span the
                // card's full width, 92 px tall at the top.
                headerRt.sizeDelta = new Vector2(0f, 92f);

                // Icon inside header
                var iconGo = new GameObject("PauseHatIcon");
                iconGo.transform.SetParent(headerImg.transform, false);
                _pauseIcon = iconGo.AddComponent<RawImage>();
                var iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                // The icon starts 18 px in and is 66 px wide, so it ends at 84 px. The title and
                // subtitle start at 98 px.
                iconRt.anchoredPosition = new Vector2(18f, 0f);
                iconRt.sizeDelta = new Vector2(66f, 66f);

                // Title text
                var titleGo = new GameObject("PauseClassTitle");
                titleGo.transform.SetParent(headerImg.transform, false);
                _pauseTitle = titleGo.AddComponent<TextMeshProUGUI>();
                var titleRt = titleGo.GetComponent<RectTransform>();
                titleRt.anchorMin = new Vector2(0f, 0.36f);
                titleRt.anchorMax = new Vector2(1f, 1f);
                titleRt.offsetMin = new Vector2(98f, 0f);
                titleRt.offsetMax = new Vector2(-18f, -10f);
                PeakUiStyle.ApplyCrispDaruma(_pauseTitle, 30f,
                    TextAlignmentOptions.BottomLeft);
                _pauseTitle.color = PeakUiStyle.PureWhite;

                // Subtitle
                var subGo = new GameObject("PauseClassSub");
                subGo.transform.SetParent(headerImg.transform, false);
                // Kept only as a local because its fixed text never changes after creation.
                var subTxt = subGo.AddComponent<TextMeshProUGUI>();
                var subRt = subGo.GetComponent<RectTransform>();
                subRt.anchorMin = new Vector2(0f, 0f);
                subRt.anchorMax = new Vector2(1f, 0.38f);
                subRt.offsetMin = new Vector2(98f, 10f);
                subRt.offsetMax = new Vector2(-18f, 0f);
                PeakUiStyle.ApplyCrispDaruma(subTxt, 14f,
                    TextAlignmentOptions.TopLeft);
                subTxt.color = PeakUiStyle.TextGold;
                subTxt.text = "ACTIVE CLASS ABILITIES";

                // Body text
                var bodyGo = new GameObject("PauseClassBody");
                bodyGo.transform.SetParent(_pauseCardRoot.transform, false);
                _pauseBody = bodyGo.AddComponent<TextMeshProUGUI>();
                var bodyRt = bodyGo.GetComponent<RectTransform>();
                bodyRt.anchorMin = new Vector2(0f, 0f);
                bodyRt.anchorMax = new Vector2(1f, 1f);
                bodyRt.offsetMin = new Vector2(26f, 22f);
                // The body's top inset of 110 px clears the 92 px header with an 18 px gap.
                bodyRt.offsetMax = new Vector2(-26f, -110f);
                PeakUiStyle.ApplyCrispDaruma(_pauseBody, 20f,
                    TextAlignmentOptions.TopLeft);
                _pauseBody.color = PeakUiStyle.PureWhite;
                _pauseBody.lineSpacing = 12f;

                // Starts hidden; Update shows it only while the main pause page is active.
                _pauseCardRoot.SetActive(false);
            }
            catch (Exception e)
            {
                PeakClassModPlugin.Log?.LogWarning(
                    $"[ClassHudUI] CreatePauseCardUI error: {e.Message}");
            }
        }

        // ─────────────────────────────────────────────
        // Update HUD content & icons on class change
        // ─────────────────────────────────────────────
        private void RefreshContent(ClassInfo info)
        {
            // A null entry leaves the previously shown text untouched.
            if (info == null) return;

            if (_badgeTitle != null) _badgeTitle.text = info.DisplayName;
            if (_pauseTitle != null) _pauseTitle.text = info.DisplayName;
            // Each detailed line becomes one line of the body, separated by newlines.
            if (_pauseBody != null) _pauseBody.text = string.Join("\n", info.DetailedLines);

            EnsureIconsPopulated(info);
        }

        // ─────────────────────────────────────────────
        // Tops up missing icon textures.
        // ─────────────────────────────────────────────
        private void EnsureIconsPopulated(ClassInfo info)
        {
            if (info == null) return;
            // If the catalog has no texture yet, both icons keep whatever they showed before.
            var tex = ClassInfoCatalog.GetHatTexture(info);
            if (tex == null) return;

            // Assigns only when the texture differs, so the per-frame top-up does nothing once
            // both icons are set.
            if (_badgeIcon != null && _badgeIcon.texture != tex)
            {
                _badgeIcon.texture = tex;
                // A white tint draws the texture in its own colours.
                _badgeIcon.color = Color.white;
            }
            if (_pauseIcon != null && _pauseIcon.texture != tex)
            {
                _pauseIcon.texture = tex;
                _pauseIcon.color = Color.white;
            }
        }

        private void OnDestroy()
        {
            // Both roots are parented under the HUD canvas or the pause page, not under this
            // object, so they would outlive this component unless destroyed here.
            if (_badgeRoot != null) UnityEngine.Object.Destroy(_badgeRoot);
            if (_pauseCardRoot != null) UnityEngine.Object.Destroy(_pauseCardRoot);
        }
    }
}
