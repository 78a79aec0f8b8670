/*
 * Shows two overlay animations on the game HUD and reports each result to a callback. One is a
 * horizontal card strip that scrolls to a winning card the caller supplies. The other is a coin
 * flip whose outcome is rolled inside the routine. StartRoll and StartCoinFlip refuse to start
 * while IsBusy is set, build their panel on first use, and launch RollRoutine or CoinFlipRoutine.
 * Each routine fades its panel in, animates, plays sounds through SFX_Player, highlights the
 * result, invokes onComplete, then holds and fades out, and its finally block guarantees one
 * callback and clears the busy flag. Fonts and sound assets are found once by name search and kept
 * in static fields that both animations share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PeakClassMod.Utils;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// CS:GO-Style Local UI Roulette (45 Cards, Items vs. Jester Hazards!) - 100% CLIENT SIDE
    /// </summary>
    public class JesterRouletteUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently awakened component. OnDestroy clears it only if it
        /// still points at that component, so destroying an older instance does not wipe a newer
        /// one.
        /// </summary>
        private static JesterRouletteUI _instance;
        public static JesterRouletteUI Instance => _instance;

        /// <summary>True while a roll animation is active (RollRoutine running).</summary>
        public bool IsRolling { get; private set; } = false;
        /// <summary>True while a coin flip animation is active (CoinFlipRoutine running).</summary>
        public bool IsCoinFlipping { get; private set; } = false;
        /// <summary>
        /// ABSOLUTE RULE: Handlers MUST check IsBusy before starting any new animation!
        /// This enforces single-focus presentation, preventing any two animations from overlapping.
        /// </summary>
        public bool IsBusy => IsRolling || IsCoinFlipping;

        // UI Elements
        private GameObject _rootCanvasGO;
        /// <summary>
        /// The viewport is the fixed, masked window centered under the needles. The ribbon is its
        /// child, which RollRoutine slides horizontally and which carries every spawned card.
        /// </summary>
        private RectTransform _viewportRect;
        private RectTransform _ribbonRect;
        /// <summary>
        /// Controls the visibility of the whole roulette panel. Alpha 0 hides it while its objects
        /// stay alive for reuse by the next roll.
        /// </summary>
        private CanvasGroup _canvasGroup;

        // Cards configuration
        private const float CARD_WIDTH = 110f;
        private const float CARD_HEIGHT = 130f;
        /// <summary>
        /// Gap between neighbouring cards. Together with CARD_WIDTH it gives the 122-unit slot that
        /// card positions, the ribbon width and the tick index all divide by.
        /// </summary>
        private const float CARD_SPACING = 12f;
        private const float STEP = CARD_WIDTH + CARD_SPACING; // 122px

        /// <summary>
        /// Slot where the caller's winning card is placed and where the ribbon stops. Six more
        /// cards (39 to 44) sit to its right, so the viewport stays full of cards when the strip
        /// stops; it shows about 2.5 slots (310 / 122) on each side of the needle.
        /// </summary>
        private const int WIN_INDEX = 38;
        private const int TOTAL_CARDS = 45;

        // Cached Font (Resources.FindObjectsOfTypeAll can detect 0 loaded fonts before the UI initializes, caching to prevent helper text errors)
        private static TMP_FontAsset _cachedFont;
        /// <summary>
        /// Kept so RollRoutine can reset the heading at the start of each roll and replace it with
        /// the jackpot, unlucky or hazard message at the end.
        /// </summary>
        private TextMeshProUGUI _titleText;
        
        // Spawned Card Objects
        private List<GameObject> _spawnedCards = new List<GameObject>();

        // Flow Coroutine
        private Coroutine _rollCoroutine;
        /// <summary>
        /// Handles of the running routines, so StartRoll, StartCoinFlip and CancelAnimations can
        /// stop them; each routine sets its own handle to null in its finally block. The spawned
        /// cards list holds the previous roll's cards until the next roll destroys them.
        /// </summary>
        private Coroutine _coinCoroutine;
        // The routines behind those handles. A stopped routine skips its finally block, so
        // CancelAnimations disposes it, which runs that block.
        private IEnumerator _rollRoutine;
        private IEnumerator _coinRoutine;

        // Cached Audio Assets
        private static SFX_Instance _cachedTickSFX;
        /// <summary>
        /// Static, so a sound found by name search is reused by every later call and every
        /// instance. A field that is still null makes its lookup run again on the next call.
        /// </summary>
        private static SFX_Instance _cachedWinSFX;
        private static SFX_Instance _cachedFailSFX;
        private static SFX_Instance _cachedCoinSFX;

        // Coin Flip UI Elements
        private GameObject _coinRootGO;
        /// <summary>
        /// Coin panel parts, built once by BuildCoinUI. CoinFlipRoutine then recolors and rescales
        /// them in place on every frame of the flip.
        /// </summary>
        private CanvasGroup _coinCanvasGroup;
        private RectTransform _coinRect;
        private Image _coinBg;
        private Outline _coinOutline;
        private TextMeshProUGUI _coinIconText;
        private TextMeshProUGUI _coinBannerText;

        // Custom standalone UI SFX Settings (Instant 2D)
        private static SFX_Settings _ui2DSettings;
        /// <summary>
        /// Returns one shared settings object, creating it on first use with no spatial blend and
        /// no random variation. Every call overwrites pitch and volume on that same object before
        /// returning it, so each PlaySFX call is handed the values set just before it.
        /// </summary>
        private static SFX_Settings GetUISettings(float pitch = 1.0f, float vol = 1.0f)
        {
            if (_ui2DSettings == null)
            {
                _ui2DSettings = new SFX_Settings();
                _ui2DSettings.spatialBlend = 0f; // 100% 2D
                _ui2DSettings.range = 10000f;    // Global direct 2D range
                _ui2DSettings.volume_Variation = 0f;
                _ui2DSettings.pitch_Variation = 0f;
                _ui2DSettings.cooldown = 0.005f;
            }
            _ui2DSettings.pitch = pitch;
            _ui2DSettings.volume = vol;
            return _ui2DSettings;
        }

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Stops any running roll/coin-flip coroutines, still reporting a result not yet reported,
        /// and forces both canvases back to an idle, visually invisible state.
        /// </summary>
        public void CancelAnimations()
        {
            // The built panels and any spawned cards stay in place, so a later StartRoll or
            // StartCoinFlip reuses them. The null checks on the canvas groups let this run before
            // either panel was ever built.
            if (_rollCoroutine != null) { StopCoroutine(_rollCoroutine); _rollCoroutine = null; (_rollRoutine as IDisposable)?.Dispose(); }
            if (_coinCoroutine != null) { StopCoroutine(_coinCoroutine); _coinCoroutine = null; (_coinRoutine as IDisposable)?.Dispose(); }
            IsRolling = false;
            IsCoinFlipping = false;
            if (_canvasGroup      != null) _canvasGroup.alpha      = 0f;
            if (_coinCanvasGroup  != null) _coinCanvasGroup.alpha  = 0f;
        }

        /// <summary>
        /// Finds a display name in three steps: the localized text for the item's UI name, then
        /// that raw UI name if the lookup is empty, then the object name without the clone suffix.
        /// An exception in a step is swallowed and the next step is tried. A null item, or a
        /// failure of every step, yields the fixed label "Item".
        /// </summary>
        public static string SafeGetItemName(Item item)
        {
            if (item == null) return "Item";
            try
            {
                if (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
                {
                    // The UI name acts as a key: its name index is looked up first, and the text
                    // at that index is returned when it is not empty.
                    string locName = LocalizedText.GetText(LocalizedText.GetNameIndex(item.UIData.itemName));
                    if (!string.IsNullOrEmpty(locName)) return locName;
                    return item.UIData.itemName;
                }
            }
            catch { }

            try
            {
                // Falls back to the GameObject's name. For example, an instantiated object named
                // "Lantern(Clone)" becomes "Lantern".
                string n = item.gameObject != null ? item.gameObject.name : item.name;
                if (!string.IsNullOrEmpty(n)) return n.Replace("(Clone)", "").Trim();
            }
            catch { }
            
            return "Item";
        }

        /// <summary>
        /// Entry point for a roll. The winning card is chosen by the caller and only displayed
        /// here. onComplete receives that same card in every case: when the animation plays, when
        /// it is refused because another animation runs, and when no panel could be built.
        /// </summary>
        public void StartRoll(List<Item> pool, RouletteCardData winningCard, Action<RouletteCardData> onComplete)
        {
            if (IsBusy)
            {
                // Hard guard: NEVER allow two animations to run concurrently.
                PeakClassModPlugin.Log?.LogWarning("[JesterRouletteUI] StartRoll ignored: already busy with another animation!");
                // A refused call still reports the result at once, so the reward or hazard is
                // applied even though no animation plays.
                onComplete?.Invoke(winningCard);
                return;
            }

            // The panel is built lazily on the first roll. If BuildUI finds no parent canvas, or
            // fails before creating the root object, _rootCanvasGO stays null and the call takes
            // the direct-grant branch below.
            if (_rootCanvasGO == null) BuildUI();
            if (_rootCanvasGO != null)
            {
                // Any leftover routine whose handle is still set is stopped before the new one
                // replaces the handle.
                if (_rollCoroutine != null) StopCoroutine(_rollCoroutine);
                _rollCoroutine = StartCoroutine(_rollRoutine = RollRoutine(pool, winningCard, onComplete));
            }
            else
            {
                PeakClassModPlugin.Log?.LogWarning("[JesterRouletteUI] Could not build UI! Granting winning item directly.");
                onComplete?.Invoke(winningCard);
            }
        }

        /// <summary>
        /// Builds the roulette panel under an existing HUD canvas: a dark centered box with a
        /// title, a masked viewport holding the scrolling ribbon, and two needle glyphs marking the
        /// viewport's center. An exception is logged and leaves whatever was created so far in
        /// place.
        /// </summary>
        private void BuildUI()
        {
            try
            {
                // Parent search order: the HUD canvas by scene path, then the GUIManager object,
                // then the first root screen-space overlay canvas, and finally any canvas at all.
                GameObject parentCanvas = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                if (parentCanvas == null && GUIManager.instance != null)
                    parentCanvas = GUIManager.instance.gameObject;

                if (parentCanvas == null)
                {
                    var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
                    foreach (var c in canvases)
                    {
                        if (c != null && c.isRootCanvas && c.renderMode == RenderMode.ScreenSpaceOverlay)
                        {
                            parentCanvas = c.gameObject;
                            break;
                        }
                    }
                    // If no root overlay canvas exists, the first canvas in the unsorted result is
                    // used. The panel may then sit on a world-space or nested canvas.
                    if (parentCanvas == null && canvases.Length > 0)
                        parentCanvas = canvases[0].gameObject;
                }

                if (parentCanvas == null)
                {
                    PeakClassModPlugin.Log?.LogError("[JesterRouletteUI] BuildUI: no Canvas parent found!");
                    return;
                }

                // 1. Cache valid TMP font to completely prevent "Helper Text |" null log spam!
                if (_cachedFont == null)
                {
                    // Searches every text component, including inactive ones, for a font whose
                    // name contains either marker, and otherwise borrows the interact prompt's
                    // font. The cache is static and shared with BuildCoinUI, so the search only
                    // repeats until a font is found. Texts built without a cached font keep the
                    // default TextMeshPro font.
                    var tmps = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    foreach (var t in tmps)
                    {
                        if (t.font != null && (t.font.name.Contains("Daruma") || t.font.name.Contains("Peak")))
                        {
                            _cachedFont = t.font;
                            break;
                        }
                    }
                    // Eliminate Resources.FindObjectsOfTypeAll blocking frame stutter!
                    if (_cachedFont == null && GUIManager.instance?.interactPromptText?.font != null)
                    {
                        _cachedFont = GUIManager.instance.interactPromptText.font;
                    }
                }

                // 2. Root Canvas Setup
                _rootCanvasGO = new GameObject("JesterCSGORoulette");
                // Passing false keeps the local values set below instead of preserving world
                // values, so the anchored layout is relative to the parent canvas.
                _rootCanvasGO.transform.SetParent(parentCanvas.transform, false);

                _canvasGroup = _rootCanvasGO.AddComponent<CanvasGroup>();
                // Starts hidden. RollRoutine fades it in and out, and only the group alpha changes
                // between rolls.
                _canvasGroup.alpha = 0f;

                // A new GameObject has a plain Transform; adding a RectTransform replaces it so
                // the anchors and sizes below apply. Children that receive a TextMeshProUGUI get a
                // RectTransform along with it, which is why those children use GetComponent
                // instead.
                RectTransform rootRT = _rootCanvasGO.AddComponent<RectTransform>();
                rootRT.anchorMin = new Vector2(0.5f, 0.5f);
                rootRT.anchorMax = new Vector2(0.5f, 0.5f);
                rootRT.pivot = new Vector2(0.5f, 0.5f);
                // Anchored at the center and raised 140 units. The 660 by 205 size leaves 20 units
                // of padding on each side of the 620-wide viewport.
                rootRT.anchoredPosition = new Vector2(0f, 140f);
                rootRT.sizeDelta = new Vector2(660f, 205f);

                Image rootBg = _rootCanvasGO.AddComponent<Image>();
                rootBg.color = new Color(0.06f, 0.06f, 0.10f, 0.94f);

                // The outline draws around the panel's own background image.
                Outline borderOutline = _rootCanvasGO.AddComponent<Outline>();
                borderOutline.effectColor = new Color(1f, 0.82f, 0.2f, 0.85f); // Gold rarity border
                borderOutline.effectDistance = new Vector2(2f, 2f);

                // 3. Title Header
                GameObject titleGO = new GameObject("Title");
                titleGO.transform.SetParent(_rootCanvasGO.transform, false);
                _titleText = titleGO.AddComponent<TextMeshProUGUI>();
                RectTransform titleRT = titleGO.GetComponent<RectTransform>();
                titleRT.anchorMin = new Vector2(0.5f, 1f);
                titleRT.anchorMax = new Vector2(0.5f, 1f);
                titleRT.pivot = new Vector2(0.5f, 1f);
                titleRT.anchoredPosition = new Vector2(0f, -6f);
                titleRT.sizeDelta = new Vector2(400f, 24f);
                _titleText.fontSize = 17f;
                _titleText.alignment = TextAlignmentOptions.Center;
                if (_cachedFont != null) _titleText.font = _cachedFont;
                _titleText.text = "<color=#FFCC00>★ JESTER'S WHEEL OF FORTUNE ★</color>";

                // 4. CS:GO Viewport with RectMask2D
                GameObject viewportGO = new GameObject("Viewport");
                viewportGO.transform.SetParent(_rootCanvasGO.transform, false);
                _viewportRect = viewportGO.AddComponent<RectTransform>();
                _viewportRect.anchorMin = new Vector2(0.5f, 0.5f);
                _viewportRect.anchorMax = new Vector2(0.5f, 0.5f);
                _viewportRect.pivot = new Vector2(0.5f, 0.5f);
                _viewportRect.anchoredPosition = new Vector2(0f, -8f);
                // The 140-unit height is the 130-unit cards plus 5 units of margin above and
                // below. The viewport's center is the point the needles mark and the point endX
                // aligns card 38 with.
                _viewportRect.sizeDelta = new Vector2(620f, CARD_HEIGHT + 10f); // 140px height

                // Keeps the ribbon clipped to the viewport
                viewportGO.AddComponent<RectMask2D>();

                // 5. Scrolling Ribbon Panel
                GameObject ribbonGO = new GameObject("Ribbon");
                ribbonGO.transform.SetParent(viewportGO.transform, false);
                _ribbonRect = ribbonGO.AddComponent<RectTransform>();
                _ribbonRect.anchorMin = new Vector2(0.5f, 0.5f);
                _ribbonRect.anchorMax = new Vector2(0.5f, 0.5f);
                // The ribbon is anchored at the viewport's center and pivoted on its left edge.
                // anchoredPosition.x is therefore the distance from the viewport center to the
                // ribbon's left edge; RollRoutine moves it from +150 to -4691.
                _ribbonRect.pivot = new Vector2(0f, 0.5f); // Left-aligned
                _ribbonRect.anchoredPosition = Vector2.zero;
                // The ribbon is 5490 units wide, one slot per card. The RectMask2D on the viewport
                // hides everything outside the 620-unit window.
                _ribbonRect.sizeDelta = new Vector2(TOTAL_CARDS * STEP, CARD_HEIGHT); // 45 * 122

                // 6. Centered Red Needle Indicators (Guaranteed UI positioning, visible above cards)
                GameObject needleTopGO = new GameObject("NeedleTop");
                // The needles are children of the root, not of the masked viewport, so the mask
                // does not clip them and they draw after, and so over, the cards.
                needleTopGO.transform.SetParent(_rootCanvasGO.transform, false); // ON TOP of the clipped viewport!
                TextMeshProUGUI needleTopText = needleTopGO.AddComponent<TextMeshProUGUI>();
                RectTransform needleTopRT = needleTopGO.GetComponent<RectTransform>();
                needleTopRT.anchorMin = new Vector2(0.5f, 1f);
                needleTopRT.anchorMax = new Vector2(0.5f, 1f);
                needleTopRT.pivot = new Vector2(0.5f, 1f);
                // Both needles sit at x = 0, the horizontal center of both the panel and the
                // viewport. This one spans 28 to 50 units below the panel's top edge. The
                // viewport's top edge lies 40.5 units down (102.5 minus 62), so the tip reaches
                // about 10 units into it.
                needleTopRT.anchoredPosition = new Vector2(0f, -28f);
                needleTopRT.sizeDelta = new Vector2(30f, 22f);
                needleTopText.fontSize = 20f;
                needleTopText.alignment = TextAlignmentOptions.Center;
                needleTopText.text = "<color=#FFD700>▼</color>";

                GameObject needleBotGO = new GameObject("NeedleBot");
                needleBotGO.transform.SetParent(_rootCanvasGO.transform, false); // ON TOP of the clipped viewport!
                TextMeshProUGUI needleBotText = needleBotGO.AddComponent<TextMeshProUGUI>();
                RectTransform needleBotRT = needleBotGO.GetComponent<RectTransform>();
                needleBotRT.anchorMin = new Vector2(0.5f, 0f);
                needleBotRT.anchorMax = new Vector2(0.5f, 0f);
                needleBotRT.pivot = new Vector2(0.5f, 0f);
                // Mirrors the top needle from below. It spans 4 to 26 units above the panel's
                // bottom edge, just overlapping the viewport, whose bottom edge lies 24.5 units
                // up.
                needleBotRT.anchoredPosition = new Vector2(0f, 4f);
                needleBotRT.sizeDelta = new Vector2(30f, 22f);
                needleBotText.fontSize = 20f;
                needleBotText.alignment = TextAlignmentOptions.Center;
                needleBotText.text = "<color=#FFD700>▲</color>";
            }
            catch (Exception ex)
            {
                PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] BuildUI error: {ex}");
            }
        }

        /// <summary>
        /// Builds one card as a child of the ribbon; the slot index decides its x position. Hazard
        /// cards get a darkened hazard-colored background, a colored icon glyph and a
        /// skull-prefixed name. Other cards get a rarity-colored outline, the item's icon texture
        /// when it has one, and its safe display name. A null cardData is drawn as an item card
        /// with a null item: a gray card labelled "Item".
        /// </summary>
        private GameObject CreateCard(RouletteCardData cardData, int index)
        {
            // Created before the try, so a card object is returned even if styling throws. A
            // half-built card is still tracked in _spawnedCards and destroyed on the next roll.
            GameObject card = new GameObject($"Card_{index}");
            try
            {
                if (_ribbonRect != null) card.transform.SetParent(_ribbonRect.transform, false);

                RectTransform cardRT = card.AddComponent<RectTransform>();
                cardRT.anchorMin = new Vector2(0f, 0.5f);
                cardRT.anchorMax = new Vector2(0f, 0.5f);
                cardRT.pivot = new Vector2(0.5f, 0.5f);
                // Cards anchor at the ribbon's left edge and are centered in their slot: x = index
                // × 122 + 55. Card 0 sits at 55 and card 38 at 4691, which is exactly the distance
                // endX moves the ribbon left, placing that card's center on the needles.
                cardRT.anchoredPosition = new Vector2(index * STEP + CARD_WIDTH / 2f, 0f); // Perfect pixel alignment with needles!
                cardRT.sizeDelta = new Vector2(CARD_WIDTH, CARD_HEIGHT);

                Image cardBg = card.AddComponent<Image>();
                Outline cardOutline = card.AddComponent<Outline>();
                cardOutline.effectDistance = new Vector2(2f, 2f);

                if (cardData != null && cardData.isHazard)
                {
                    // Hazard Card Painting (Dark with Hazard Color)
                    cardBg.color = new Color(cardData.hazardColor.r * 0.22f, cardData.hazardColor.g * 0.22f, cardData.hazardColor.b * 0.22f, 0.98f);
                    // The background uses 22% of each hazard color channel at nearly full opacity,
                    // while the outline keeps the full color. A hazard color of (1, 0.5, 0) gives
                    // a (0.22, 0.11, 0) background.
                    cardOutline.effectColor = cardData.hazardColor;

                    // Hazard Icon
                    GameObject iconGO = new GameObject("HazardIcon");
                    iconGO.transform.SetParent(card.transform, false);
                    TextMeshProUGUI iconText = iconGO.AddComponent<TextMeshProUGUI>();
                    RectTransform iconRT = iconGO.GetComponent<RectTransform>();
                    iconRT.anchorMin = new Vector2(0.5f, 0.5f);
                    iconRT.anchorMax = new Vector2(0.5f, 0.5f);
                    iconRT.pivot = new Vector2(0.5f, 0.5f);
                    iconRT.anchoredPosition = new Vector2(0f, 14f);
                    iconRT.sizeDelta = new Vector2(64f, 64f);
                    iconText.fontSize = 32f;
                    iconText.alignment = TextAlignmentOptions.Center;
                    if (_cachedFont != null) iconText.font = _cachedFont;
                    // The hazard color is written as an RGB hex string into a rich-text color tag,
                    // so the icon glyph and the name match the outline.
                    iconText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(cardData.hazardColor)}>{cardData.hazardIcon}</color>";

                    // Hazard Name
                    GameObject nameGO = new GameObject("HazardName");
                    nameGO.transform.SetParent(card.transform, false);
                    TextMeshProUGUI nameText = nameGO.AddComponent<TextMeshProUGUI>();
                    RectTransform nameRT = nameGO.GetComponent<RectTransform>();
                    nameRT.anchorMin = new Vector2(0.5f, 0f);
                    nameRT.anchorMax = new Vector2(0.5f, 0f);
                    nameRT.pivot = new Vector2(0.5f, 0f);
                    nameRT.anchoredPosition = new Vector2(0f, 4f);
                    nameRT.sizeDelta = new Vector2(102f, 36f);
                    nameText.fontSize = 11f;
                    nameText.alignment = TextAlignmentOptions.Center;
                    if (_cachedFont != null) nameText.font = _cachedFont;
                    nameText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(cardData.hazardColor)}><b>☠ {cardData.hazardName}</b></color>";
                }
                else
                {
                    // Standard Item Card Painting
                    Item item = cardData != null ? cardData.item : null;
                    // Item cards share one dark background and differ only in outline and label
                    // color, both taken from GetRarityColor.
                    cardBg.color = new Color(0.12f, 0.12f, 0.18f, 0.95f);
                    Color rarityColor = GetRarityColor(item);
                    cardOutline.effectColor = rarityColor;

                    // Icon (Native Unity UI RawImage)
                    if (item?.UIData?.icon != null)
                    {
                        // Only items with an icon texture get an image; without one, the card
                        // shows just its name.
                        GameObject iconGO = new GameObject("Icon");
                        iconGO.transform.SetParent(card.transform, false);
                        RawImage rawImg = iconGO.AddComponent<RawImage>();
                        rawImg.texture = item.UIData.icon;
                        RectTransform iconRT = iconGO.GetComponent<RectTransform>();
                        iconRT.anchorMin = new Vector2(0.5f, 0.5f);
                        iconRT.anchorMax = new Vector2(0.5f, 0.5f);
                        iconRT.pivot = new Vector2(0.5f, 0.5f);
                        // Raised by CARD_SPACING (12 units) above the card center, leaving room
                        // for the name box anchored at the bottom.
                        iconRT.anchoredPosition = new Vector2(0f, CARD_SPACING);
                        iconRT.sizeDelta = new Vector2(64f, 64f);
                    }

                    // Name Texts
                    GameObject nameGO = new GameObject("Name");
                    nameGO.transform.SetParent(card.transform, false);
                    TextMeshProUGUI nameText = nameGO.AddComponent<TextMeshProUGUI>();
                    RectTransform nameRT = nameGO.GetComponent<RectTransform>();
                    nameRT.anchorMin = new Vector2(0.5f, 0f);
                    nameRT.anchorMax = new Vector2(0.5f, 0f);
                    nameRT.pivot = new Vector2(0.5f, 0f);
                    nameRT.anchoredPosition = new Vector2(0f, 4f);
                    nameRT.sizeDelta = new Vector2(102f, 36f);
                    nameText.fontSize = 11f;
                    nameText.alignment = TextAlignmentOptions.Center;
                    if (_cachedFont != null) nameText.font = _cachedFont;
                    string name = SafeGetItemName(item);
                    nameText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(rarityColor)}>{name}</color>";
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The partly styled card is still returned
                // and placed on the ribbon.
                PeakClassModPlugin.Log?.LogWarning($"[JesterRouletteUI] CreateCard error: {ex.Message}");
            }

            return card;
        }

        // --- Helpers ---

        public static bool IsGoodItem(Item item)
        {
            // An item counts as good when its loot rarity compares at or above Rare by underlying
            // enum value, or when its lowercased object name contains one of the listed fragments.
            // The result chooses the jackpot title, the fanfare and the stronger pulse. Every
            // caller checks isHazard first, so a hazard card is never treated as good.
            if (item == null) return false;
            LootData loot = item.GetComponent<LootData>();
            // A rarity below Rare does not end the check; such an item can still pass through the
            // name list.
            if (loot != null && loot.Rarity >= Rarity.Rare) return true;

            string n = item.gameObject.name.ToLowerInvariant();
            if (n.Contains("pandora") || n.Contains("bingbong") || n.Contains("chainshooter") || 
                n.Contains("cure") || n.Contains("firstaid") || n.Contains("medkit") || 
                n.Contains("stove") || n.Contains("magicbean") || n.Contains("balloon") || 
                n.Contains("relic") || n.Contains("gold") || n.Contains("gun") || n.Contains("epee"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the outline and label color. Items with LootData use their rarity. Items without
        /// LootData, or with a rarity that has no case here, fall back to name fragments, checked
        /// from gold down to green, and then to gray. The first matching group wins, so a name with
        /// fragments from two groups gets the earlier group's color.
        /// </summary>
        private Color GetRarityColor(Item item)
        {
            if (item == null) return new Color(0.72f, 0.72f, 0.72f); // Generic gray
            LootData loot = item.GetComponent<LootData>();
            if (loot != null)
            {
                // There is no default case, so a rarity not listed here drops out of the switch
                // into the name checks below.
                switch (loot.Rarity)
                {
                    case Rarity.Common:   return new Color(0.72f, 0.72f, 0.72f); // Gray
                    case Rarity.Uncommon: return new Color(0.25f, 0.85f, 0.25f); // Green
                    case Rarity.Rare:     return new Color(0.18f, 0.55f, 1.00f); // Blue
                    case Rarity.Epic:     return new Color(0.72f, 0.22f, 0.95f); // Purple
                    case Rarity.Legendary:return new Color(1.00f, 0.65f, 0.05f); // Gold/Orange
                    case Rarity.Call:     return new Color(1.00f, 0.15f, 0.25f); // Red (Scout Call)
                    case Rarity.Treasure: return new Color(0.10f, 0.95f, 1.00f); // Cyan
                }
            }

            string itemName = item.gameObject.name.ToLowerInvariant();
            if (itemName.Contains("pandora") || itemName.Contains("bingbong") || itemName.Contains("relic") || itemName.Contains("gold") || itemName.Contains("curse"))
                return new Color(1.00f, 0.65f, 0.05f); // Gold/Orange
            if (itemName.Contains("chainshooter") || itemName.Contains("magicbean") || itemName.Contains("stove") || itemName.Contains("cure"))
                return new Color(0.72f, 0.22f, 0.95f); // Purple
            if (itemName.Contains("medkit") || itemName.Contains("firstaid") || itemName.Contains("balloon") || itemName.Contains("rope"))
                return new Color(0.18f, 0.55f, 1.00f); // Blue
            if (itemName.Contains("berry") || itemName.Contains("shroom") || itemName.Contains("bandage") || itemName.Contains("flare"))
                return new Color(0.25f, 0.85f, 0.25f); // Green

            return new Color(0.72f, 0.72f, 0.72f); // Gray
        }

        // --- SFX PLAYBACK ---

        private void PlayTickSound()
        {
            // Looks up the tick sound until one is found, then caches it statically. The order is:
            // the squeak (or shake) sound of the BingBong item's ask action; any loaded sound
            // named like a squeak or shake; one named like a click or other UI sound; and finally
            // the first loaded sound of any kind. Exceptions are swallowed, so a failed lookup or
            // playback does not throw into the roll.
            try
            {
                if (_cachedTickSFX == null)
                {
                    // Reads the component straight from the cached item. Squeak is preferred;
                    // shake is used when squeak is null.
                    Item bingBongItem = ItemCache.Get("BingBong");
                    if (bingBongItem != null)
                    {
                        Action_AskBingBong abb = bingBongItem.GetComponent<Action_AskBingBong>();
                        if (abb != null) _cachedTickSFX = abb.squeak ?? abb.shake;
                    }
                    // Priority audio mapping from Bing Bong squeak/shake
                    if (_cachedTickSFX == null)
                    {
                        // Resources.FindObjectsOfTypeAll also returns loaded assets that are not
                        // in the scene. This scan runs only while no tick sound is cached.
                        var allSfx = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                        foreach (var s in allSfx)
                        {
                            if (s == null || string.IsNullOrEmpty(s.name)) continue;
                            string n = s.name.ToLowerInvariant();
                            if (n.Contains("squeak") || n.Contains("bingbong") || n.Contains("shake"))
                            {
                                _cachedTickSFX = s;
                                break;
                            }
                        }
                    }
                    if (_cachedTickSFX == null)
                    {
                        var allSfx = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                        foreach (var s in allSfx)
                        {
                            if (s == null || string.IsNullOrEmpty(s.name)) continue;
                            string n = s.name.ToLowerInvariant();
                            if (n.Contains("click") || n.Contains("button") || n.Contains("ping") || n.Contains("tick") || n.Contains("pop"))
                            {
                                _cachedTickSFX = s;
                                break;
                            }
                        }
                        // Last resort: any loaded sound at all. With no sounds loaded, the field
                        // stays null and the search repeats on the next tick.
                        if (_cachedTickSFX == null && allSfx.Length > 0) _cachedTickSFX = allSfx[0];
                    }
                }
                if (_cachedTickSFX != null && SFX_Player.instance != null)
                {
                    // The sound plays at the camera position, or at the local character's center,
                    // or at the origin if neither exists.
                    Vector3 pos = MainCamera.instance != null ? MainCamera.instance.transform.position : (Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero);
                    // Pitch is randomized between 0.95 and 1.15 for each tick, at 30% volume.
                    SFX_Player.instance.PlaySFX(_cachedTickSFX, pos, null, GetUISettings(UnityEngine.Random.Range(0.95f, 1.15f), 0.30f));
                }
            }
            catch { }
        }

        /// <summary>
        /// Plays the landing sound for a result. A non-hazard card whose item passes IsGoodItem
        /// starts the two-note fanfare coroutine. Every other case plays a low-pitched failure
        /// sound, or a slowed tick if no failure sound is found. That includes a null card and
        /// every tails coin outcome, which passes null.
        /// </summary>
        private void PlayOutcomeSound(RouletteCardData cardData)
        {
            try
            {
                bool isSuccess = cardData != null && !cardData.isHazard && IsGoodItem(cardData.item);
                Vector3 pos = MainCamera.instance != null ? MainCamera.instance.transform.position : (Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero);

                if (isSuccess)
                {
                    StartCoroutine(PlayJackpotFanfare(pos));
                }
                else
                {
                    // The failure sound is found once by name fragments and cached. If nothing
                    // matches, the field stays null and the search repeats on the next failure.
                    if (_cachedFailSFX == null)
                    {
                        var allSfx = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                        foreach (var s in allSfx)
                        {
                            if (s == null || string.IsNullOrEmpty(s.name)) continue;
                            string n = s.name.ToLowerInvariant();
                            if (n.Contains("slip") || n.Contains("bonk") || n.Contains("leave") || n.Contains("knockout") || n.Contains("grunt") || n.Contains("damage") || n.Contains("break") || n.Contains("nostamina"))
                            {
                                _cachedFailSFX = s;
                                break;
                            }
                        }
                    }
                    if (_cachedFailSFX != null && SFX_Player.instance != null)
                    {
                        // Played at 0.75 pitch. The tick fallback below drops to 0.55 pitch and
                        // 40% volume.
                        SFX_Player.instance.PlaySFX(_cachedFailSFX, pos, null, GetUISettings(0.75f, 1.0f));
                    }
                    else if (_cachedTickSFX != null && SFX_Player.instance != null)
                    {
                        SFX_Player.instance.PlaySFX(_cachedTickSFX, pos, null, GetUISettings(0.55f, 0.40f));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs as its own coroutine, so the gaps between notes do not delay the caller. A found
        /// win sound plays twice, 0.2 s apart, at pitch 1.0 and then 1.25. Without one, the tick
        /// plays three times 0.12 s apart at pitches 1.3, 1.6 and 2.0. With no SFX_Player nothing
        /// plays, though the lookup still runs and caches.
        /// </summary>
        private IEnumerator PlayJackpotFanfare(Vector3 pos)
        {
            if (_cachedWinSFX == null)
            {
                var allSfx = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                foreach (var s in allSfx)
                {
                    if (s == null || string.IsNullOrEmpty(s.name)) continue;
                    string n = s.name.ToLowerInvariant();
                    if (n.Contains("success") || n.Contains("join") || n.Contains("win") || n.Contains("victory") || n.Contains("fanfare") || n.Contains("cheer") || n.Contains("heal") || n.Contains("used"))
                    {
                        _cachedWinSFX = s;
                        break;
                    }
                }
            }
            if (SFX_Player.instance != null)
            {
                if (_cachedWinSFX != null)
                {
                    SFX_Player.instance.PlaySFX(_cachedWinSFX, pos, null, GetUISettings(1.00f, 1.0f));
                    yield return new WaitForSeconds(0.20f);
                    SFX_Player.instance.PlaySFX(_cachedWinSFX, pos, null, GetUISettings(1.25f, 0.95f));
                }
                else if (_cachedTickSFX != null)
                {
                    SFX_Player.instance.PlaySFX(_cachedTickSFX, pos, null, GetUISettings(1.30f, 0.50f));
                    yield return new WaitForSeconds(0.12f);
                    SFX_Player.instance.PlaySFX(_cachedTickSFX, pos, null, GetUISettings(1.60f, 0.50f));
                    yield return new WaitForSeconds(0.12f);
                    SFX_Player.instance.PlaySFX(_cachedTickSFX, pos, null, GetUISettings(2.00f, 0.50f));
                }
            }
        }

        /// <summary>
        /// Briefly scales the landed card up and back. The outline turns the hazard color for
        /// hazards, bright gold for good items and gray otherwise; good items swell by up to 20%
        /// and others by 8%. RollRoutine starts this separately and does not wait for it.
        /// </summary>
        private IEnumerator PulseWinnerCard(GameObject card, RouletteCardData cardData)
        {
            if (card == null) yield break;
            RectTransform rect = card.GetComponent<RectTransform>();
            if (rect == null) yield break;

            bool isGood = cardData != null && !cardData.isHazard && IsGoodItem(cardData.item);
            Outline outline = card.GetComponent<Outline>();
            if (outline != null)
            {
                if (cardData != null && cardData.isHazard)
                    outline.effectColor = cardData.hazardColor;
                else
                    outline.effectColor = isGood ? new Color(1f, 0.9f, 0.1f, 1f) : new Color(0.6f, 0.6f, 0.6f, 1f);
            }

            // t advances four units per second, so the pulse lasts about 0.25 s. Scale is 1 +
            // sin(t·π) × amplitude: at t = 0.5 a good item reaches 1.20, and at t = 1 it is back
            // to 1. The loop also stops if the card is destroyed meanwhile.
            float t = 0f;
            while (t < 1f && rect != null)
            {
                t += Time.deltaTime * 4f;
                float pulse = 1.0f + Mathf.Sin(t * Mathf.PI) * (isGood ? 0.20f : 0.08f);
                rect.localScale = new Vector3(pulse, pulse, 1f);
                yield return null;
            }
            // The last frame usually overshoots t = 1, where the sine turns negative and would
            // leave the card slightly shrunken, so scale is reset to exactly 1.
            if (rect != null) rect.localScale = Vector3.one;
        }

        // --- COIN FLIP ---

        /// <summary>50% Heads, otherwise one of the three Tails outcomes with equal chance.</summary>
        public static JesterCoinOutcome RollRandomCoinOutcome()
        {
            // Random.value lies in [0, 1], so heads comes up half the time; each tails outcome
            // then has a one-in-six overall chance.
            if (UnityEngine.Random.value < 0.5f) return JesterCoinOutcome.Heads_InfiniteStamina;
            // The integer Range excludes its upper bound, giving 0, 1 or 2 with equal chance.
            int roll = UnityEngine.Random.Range(0, 3);
            if (roll == 0) return JesterCoinOutcome.Tails_Poison;
            if (roll == 1) return JesterCoinOutcome.Tails_Exhaustion;
            return JesterCoinOutcome.Tails_DrowsySlip;
        }

        /// <summary>
        /// Entry point for a coin flip. Unlike StartRoll, the result is not passed in; the routine
        /// rolls it. When the flip is refused because another animation runs, or the panel cannot
        /// be built, a fresh outcome is rolled here and handed to onComplete at once, so the caller
        /// gets an outcome either way.
        /// </summary>
        public void StartCoinFlip(Action<JesterCoinOutcome> onComplete)
        {
            if (IsBusy)
            {
                PeakClassModPlugin.Log?.LogWarning("[JesterRouletteUI] StartCoinFlip ignored: already busy with another animation!");
                onComplete?.Invoke(RollRandomCoinOutcome());
                return;
            }

            if (_coinRootGO == null) BuildCoinUI();
            if (_coinRootGO != null)
            {
                if (_coinCoroutine != null) StopCoroutine(_coinCoroutine);
                _coinCoroutine = StartCoroutine(_coinRoutine = CoinFlipRoutine(onComplete));
            }
            else
            {
                PeakClassModPlugin.Log?.LogError("[JesterRouletteUI] Could not build Coin UI! Applying outcome directly.");
                onComplete?.Invoke(RollRandomCoinOutcome());
            }
        }

        /// <summary>
        /// Builds the coin panel under a HUD canvas the same way BuildUI builds the roulette panel:
        /// a dark box with a gold border, a banner at the top, and a square coin with one text
        /// element for its face. Its parent search takes the first screen-space overlay canvas,
        /// root or not, and has no any-canvas fallback, so it can come back empty where BuildUI
        /// would find a parent.
        /// </summary>
        private void BuildCoinUI()
        {
            try
            {
                GameObject parentCanvas = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                if (parentCanvas == null && GUIManager.instance != null)
                    parentCanvas = GUIManager.instance.gameObject;

                if (parentCanvas == null)
                {
                    var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
                    foreach (var c in canvases)
                    {
                        if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                        {
                            parentCanvas = c.gameObject;
                            break;
                        }
                    }
                }

                if (parentCanvas == null)
                {
                    PeakClassModPlugin.Log?.LogError("[JesterRouletteUI] BuildCoinUI: no Canvas parent found!");
                    return;
                }

                // Uses the same static font cache as BuildUI; whichever panel is built first fills
                // it, and the other reuses it.
                if (_cachedFont == null)
                {
                    var tmps = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    foreach (var t in tmps)
                    {
                        if (t.font != null && (t.font.name.Contains("Daruma") || t.font.name.Contains("Peak")))
                        {
                            _cachedFont = t.font;
                            break;
                        }
                    }
                    if (_cachedFont == null && GUIManager.instance?.interactPromptText?.font != null)
                    {
                        _cachedFont = GUIManager.instance.interactPromptText.font;
                    }
                }

                // Root panel
                _coinRootGO = new GameObject("JesterCoinFlipUI");
                _coinRootGO.transform.SetParent(parentCanvas.transform, false);

                _coinCanvasGroup = _coinRootGO.AddComponent<CanvasGroup>();
                _coinCanvasGroup.alpha = 0f;

                RectTransform rootRT = _coinRootGO.AddComponent<RectTransform>();
                rootRT.anchorMin = new Vector2(0.5f, 0.5f);
                rootRT.anchorMax = new Vector2(0.5f, 0.5f);
                rootRT.pivot = new Vector2(0.5f, 0.5f);
                // Centered and raised 130 units at 400 by 240, which overlaps the roulette panel's
                // area; IsBusy keeps the two from showing at the same time.
                rootRT.anchoredPosition = new Vector2(0f, 130f);
                rootRT.sizeDelta = new Vector2(400f, 240f);

                Image rootBg = _coinRootGO.AddComponent<Image>();
                rootBg.color = new Color(0.06f, 0.06f, 0.10f, 0.94f);

                // The outline draws around the panel's own background image.
                Outline borderOutline = _coinRootGO.AddComponent<Outline>();
                borderOutline.effectColor = new Color(1f, 0.82f, 0.2f, 0.85f);
                borderOutline.effectDistance = new Vector2(2f, 2f);

                // Banner
                GameObject bannerGO = new GameObject("Banner");
                bannerGO.transform.SetParent(_coinRootGO.transform, false);
                _coinBannerText = bannerGO.AddComponent<TextMeshProUGUI>();
                RectTransform bannerRT = bannerGO.GetComponent<RectTransform>();
                bannerRT.anchorMin = new Vector2(0.5f, 1f);
                bannerRT.anchorMax = new Vector2(0.5f, 1f);
                bannerRT.pivot = new Vector2(0.5f, 1f);
                bannerRT.anchoredPosition = new Vector2(0f, -10f);
                bannerRT.sizeDelta = new Vector2(380f, 32f);
                _coinBannerText.fontSize = 17f;
                _coinBannerText.alignment = TextAlignmentOptions.Center;
                if (_cachedFont != null) _coinBannerText.font = _cachedFont;
                _coinBannerText.text = "<color=#FFCC00>★ JESTER'S COIN FLIP ★</color>";

                // Coin body
                GameObject coinGO = new GameObject("Coin");
                coinGO.transform.SetParent(_coinRootGO.transform, false);
                _coinRect = coinGO.AddComponent<RectTransform>();
                _coinRect.anchorMin = new Vector2(0.5f, 0.5f);
                _coinRect.anchorMax = new Vector2(0.5f, 0.5f);
                _coinRect.pivot = new Vector2(0.5f, 0.5f);
                _coinRect.anchoredPosition = new Vector2(0f, -16f);
                // 130 by 130, moved 16 units down to leave room for the banner. CoinFlipRoutine
                // squashes only its y scale to fake the spin.
                _coinRect.sizeDelta = new Vector2(130f, 130f);

                _coinBg = coinGO.AddComponent<Image>();
                _coinBg.color = new Color(0.14f, 0.14f, 0.20f, 0.95f);
                _coinOutline = coinGO.AddComponent<Outline>();
                _coinOutline.effectColor = new Color(1f, 0.85f, 0.2f, 1f);
                _coinOutline.effectDistance = new Vector2(3f, 3f);

                // Coin face text
                GameObject iconGO = new GameObject("CoinIcon");
                iconGO.transform.SetParent(coinGO.transform, false);
                _coinIconText = iconGO.AddComponent<TextMeshProUGUI>();
                RectTransform iconRT = iconGO.GetComponent<RectTransform>();
                iconRT.anchorMin = new Vector2(0.5f, 0.5f);
                iconRT.anchorMax = new Vector2(0.5f, 0.5f);
                iconRT.pivot = new Vector2(0.5f, 0.5f);
                iconRT.anchoredPosition = Vector2.zero;
                iconRT.sizeDelta = new Vector2(120f, 120f);
                _coinIconText.fontSize = 32f;
                _coinIconText.alignment = TextAlignmentOptions.Center;
                if (_cachedFont != null) _coinIconText.font = _cachedFont;
                // Initial face text. CoinFlipRoutine replaces it with the heads face before fading
                // the panel in.
                _coinIconText.text = "<color=#FFD700>🪙</color>";
            }
            catch (Exception ex)
            {
                PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] BuildCoinUI error: {ex}");
            }
        }

        /// <summary>
        /// Plays the short sound used each time the coin turns edge-on. The sound is found once by
        /// metallic or bell-like name fragments; if none matches, the tick sound is borrowed. The
        /// tick is still null if no roll has played one yet; the flip is then silent and the search
        /// repeats on the next call.
        /// </summary>
        private void PlayCoinSpinSound()
        {
            try
            {
                if (_cachedCoinSFX == null)
                {
                    var allSfx = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                    foreach (var s in allSfx)
                    {
                        if (s == null || string.IsNullOrEmpty(s.name)) continue;
                        string n = s.name.ToLowerInvariant();
                        if (n.Contains("ping") || n.Contains("bell") || n.Contains("metal") || n.Contains("coin") || n.Contains("ring") || n.Contains("clink") || n.Contains("chime"))
                        {
                            _cachedCoinSFX = s;
                            break;
                        }
                    }
                    if (_cachedCoinSFX == null) _cachedCoinSFX = _cachedTickSFX;
                }
                if (_cachedCoinSFX != null && SFX_Player.instance != null)
                {
                    Vector3 pos = MainCamera.instance != null ? MainCamera.instance.transform.position : (Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero);
                    // Played at a high random pitch between 1.4 and 1.75, at 95% volume.
                    SFX_Player.instance.PlaySFX(_cachedCoinSFX, pos, null, GetUISettings(UnityEngine.Random.Range(1.4f, 1.75f), 0.95f));
                }
            }
            catch { }
        }

        /// <summary>
        /// Same pulse as PulseWinnerCard, applied to the coin after its final face is shown. It
        /// lasts about 0.25 s, peaks at 1.22 scale for heads and 1.10 for tails, then resets to
        /// exactly 1.
        /// </summary>
        private IEnumerator PulseCoinObject(GameObject coin, bool isHeads)
        {
            if (coin == null) yield break;
            RectTransform rect = coin.GetComponent<RectTransform>();
            if (rect == null) yield break;

            float t = 0f;
            while (t < 1f && rect != null)
            {
                t += Time.deltaTime * 4f;
                float pulse = 1.0f + Mathf.Sin(t * Mathf.PI) * (isHeads ? 0.22f : 0.10f);
                rect.localScale = new Vector3(pulse, pulse, 1f);
                yield return null;
            }
            if (rect != null) rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Both panels are parented to the HUD canvas, not to this component's object. They are
        /// destroyed explicitly here; otherwise they would outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            if (_rootCanvasGO != null) UnityEngine.Object.Destroy(_rootCanvasGO);
            if (_coinRootGO != null) UnityEngine.Object.Destroy(_coinRootGO);
        }

        /// <summary>
        /// Runs one coin flip. It rolls the outcome first, fades the panel in, and spins the coin
        /// for 2.6 s with a face that follows the spin. It then reveals the outcome with colors,
        /// text and sound, pulses the coin, reports the outcome, holds 1.8 s and fades out. The
        /// spin length is derived from the outcome, so the face showing when the coin stops matches
        /// what the callback receives.
        /// </summary>
        private IEnumerator CoinFlipRoutine(Action<JesterCoinOutcome> onComplete)
        {
            IsCoinFlipping = true;
            bool resultReported = false; // SEGURIDAD: onComplete se invoca si o si al final del coroutine
            // Rolled before the try, so the finally block can report the same outcome if the
            // routine ends early.
            JesterCoinOutcome outcome = RollRandomCoinOutcome();
            try
            {
                bool isHeads = outcome == JesterCoinOutcome.Heads_InfiniteStamina;

                if (_coinBannerText != null) _coinBannerText.text = "<color=#FFCC00>★ JESTER'S COIN FLIP ★</color>";
                if (_coinBg != null) _coinBg.color = new Color(0.18f, 0.15f, 0.04f, 0.98f);
                if (_coinOutline != null) _coinOutline.effectColor = new Color(1f, 0.84f, 0.15f, 1f);
                // Resets the panel to the heads face before fading in, because the previous flip
                // left its final reveal on the coin.
                if (_coinIconText != null) _coinIconText.text = "<color=#FFD700><size=34>👑</size>\n<size=15><b>HEADS</b></size></color>";

                // Fade in while the coin spins in the air
                float alpha = 0f;
                // Alpha rises six units per second, so the fade-in takes about 1/6 s. The last
                // step can overshoot 1, which the clamp hides.
                while (alpha < 1f)
                {
                    alpha += Time.deltaTime * 6f;
                    if (_coinCanvasGroup != null) _coinCanvasGroup.alpha = Mathf.Clamp01(alpha);
                    yield return null;
                }

                // y-scale simulation: cos() goes from 1 → 0 → -1 → 0 → 1...
                int halfTurns = 16 + (isHeads ? 0 : 1); // 16 half-turns (Heads ends face-up, Tails flips over once more)
                // The coin's apparent height follows cos of this angle. Heads uses 16 half-turns
                // (16π) and ends at cos = 1 on the heads side; tails uses 17 (17π) and ends at cos
                // = -1 on the tails side.
                float totalAngle = halfTurns * Mathf.PI;
                float duration = 2.6f;
                float elapsed = 0f;
                float prevY = 1f;

                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    // Ease-out: e = 1 - (1 - t)^3.8. At half time e is about 0.93, so most turns
                    // happen early and the last ones slow down.
                    float e = 1f - Mathf.Pow(1f - t, 3.8f); // Ease-out deceleration
                    float currentY = Mathf.Cos(totalAngle * e);

                    // Height is |cos| × 0.92 + 0.08, so the coin never fully vanishes edge-on: it
                    // shrinks to 8% of its height and grows back to 100% face-on.
                    if (_coinRect != null)
                        _coinRect.localScale = new Vector3(1f, Mathf.Abs(currentY) * 0.92f + 0.08f, 1f);

                    // The sign of the cosine chooses which face is drawn: zero or positive shows
                    // heads, negative shows tails.
                    if (currentY >= 0)
                    {
                        if (_coinBg != null) _coinBg.color = new Color(0.20f, 0.16f, 0.04f, 0.98f);
                        if (_coinOutline != null) _coinOutline.effectColor = new Color(1f, 0.84f, 0.15f, 1f);
                        if (_coinIconText != null) _coinIconText.text = "<color=#FFD700><size=34>👑</size>\n<size=15><b>HEADS</b></size></color>";
                    }
                    else
                    {
                        if (_coinBg != null) _coinBg.color = new Color(0.22f, 0.06f, 0.28f, 0.98f);
                        if (_coinOutline != null) _coinOutline.effectColor = new Color(0.72f, 0.22f, 0.95f, 1f);
                        if (_coinIconText != null) _coinIconText.text = "<color=#B838F2><size=34>☠️</size>\n<size=15><b>TAILS</b></size></color>";
                    }

                    // A negative product means the cosine changed sign since the last frame, so
                    // the coin passed edge-on. A heads flip has 16 such crossings, one per
                    // half-turn, giving about 16 clinks. A single long frame can skip over two
                    // crossings and miss their sounds.
                    if (prevY * currentY < 0) PlayCoinSpinSound();
                    prevY = currentY;
                    yield return null;
                }

                // The spin ends at full height before the result is drawn.
                if (_coinRect != null) _coinRect.localScale = Vector3.one;
                Vector3 pos = MainCamera.instance != null ? MainCamera.instance.transform.position : (Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero);

                // Final result reveal
                if (outcome == JesterCoinOutcome.Heads_InfiniteStamina)
                {
                    // Heads reveal: green background and outline, the stamina text and the
                    // fanfare. Each tails branch below uses its own color scheme and the failure
                    // sound through PlayOutcomeSound(null).
                    if (_coinBg != null) _coinBg.color = new Color(0.10f, 0.28f, 0.14f, 0.98f);
                    if (_coinOutline != null) _coinOutline.effectColor = new Color(0.10f, 1.00f, 0.40f, 1f);
                    if (_coinIconText != null) _coinIconText.text = "<color=#FFD700><size=38>👑</size>\n<size=18><b>HEADS</b></size>\n<size=12><color=#00FF66>★ INFINITE STAMINA ★</color></size></color>";
                    if (_coinBannerText != null) _coinBannerText.text = "<color=#00FF66>★ HEADS: INFINITE STAMINA! (7s) ★</color>";
                    StartCoroutine(PlayJackpotFanfare(pos));
                }
                else if (outcome == JesterCoinOutcome.Tails_Poison)
                {
                    if (_coinBg != null) _coinBg.color = new Color(0.24f, 0.06f, 0.30f, 0.98f);
                    if (_coinOutline != null) _coinOutline.effectColor = new Color(0.78f, 0.22f, 0.98f, 1f);
                    if (_coinIconText != null) _coinIconText.text = "<color=#B838F2><size=38>🧪</size>\n<size=18><b>TAILS</b></size>\n<size=12><color=#B838F2>☠ POISONED (30%) ☠</color></size></color>";
                    if (_coinBannerText != null) _coinBannerText.text = "<color=#B838F2>★ TAILS: POISONED (30%)! ★</color>";
                    PlayOutcomeSound(null);
                }
                else if (outcome == JesterCoinOutcome.Tails_Exhaustion)
                {
                    if (_coinBg != null) _coinBg.color = new Color(0.28f, 0.18f, 0.04f, 0.98f);
                    if (_coinOutline != null) _coinOutline.effectColor = new Color(1f, 0.65f, 0.10f, 1f);
                    if (_coinIconText != null) _coinIconText.text = "<color=#FFAA00><size=38>⚡</size>\n<size=18><b>TAILS</b></size>\n<size=12><color=#FFAA00>⚡ EXHAUSTION ⚡</color></size></color>";
                    if (_coinBannerText != null) _coinBannerText.text = "<color=#FFAA00>★ TAILS: TOTAL EXHAUSTION! ★</color>";
                    PlayOutcomeSound(null);
                }
                else // Tails_DrowsySlip
                {
                    if (_coinBg != null) _coinBg.color = new Color(0.06f, 0.18f, 0.26f, 0.98f);
                    if (_coinOutline != null) _coinOutline.effectColor = new Color(0.00f, 0.85f, 1.00f, 1f);
                    if (_coinIconText != null) _coinIconText.text = "<color=#00D5FF><size=38>🌀</size>\n<size=18><b>TAILS</b></size>\n<size=12><color=#00D5FF>💫 DIZZY & SLIPPED 💫</color></size></color>";
                    if (_coinBannerText != null) _coinBannerText.text = "<color=#00D5FF>★ TAILS: DIZZY & SLIPPED! ★</color>";
                    PlayOutcomeSound(null);
                }

                // The pulse runs in its own coroutine alongside the hold below.
                if (_coinRect != null) StartCoroutine(PulseCoinObject(_coinRect.gameObject, isHeads));

                resultReported = true; // éxito total — el finally posterior NO debe re-invocar
                // The outcome is reported as soon as it is on screen, before the 1.8 s hold and
                // the fade-out. Exceptions from the callback are caught and logged, so they cannot
                // abort the fade.
                try { onComplete?.Invoke(outcome); } catch (Exception ex) { PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] CoinFlip onComplete error: {ex}"); }

                yield return new WaitForSeconds(1.80f);
                // The fade-out runs at three units per second, about 1/3 s, starting from whatever
                // overshoot value the fade-in reached.
                while (alpha > 0f)
                {
                    alpha -= Time.deltaTime * 3f;
                    if (_coinCanvasGroup != null) _coinCanvasGroup.alpha = Mathf.Clamp01(alpha);
                    yield return null;
                }
            }
            finally
            {
                // Always reset the state, and invoke onComplete if the happy path did not.
                if (!resultReported) {
                    // Reached only when the routine ends before the normal report, for example
                    // when an exception is thrown earlier in the try. The caller still receives
                    // the pre-rolled outcome exactly once.
                    try { onComplete?.Invoke(outcome); } catch (Exception ex) { PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] CoinFlip finally onComplete error: {ex}"); }
                }
                // Whatever path ended the routine, the panel is hidden and the busy flag cleared,
                // so the next StartRoll or StartCoinFlip is accepted.
                if (_coinCanvasGroup != null) _coinCanvasGroup.alpha = 0f;
                _coinCoroutine = null;
                IsCoinFlipping = false;
            }
        }

        /// <summary>
        /// Runs one roll. It destroys the previous cards, builds 45 new ones with the winning card
        /// in slot 38, and fades the panel in. It then slides the ribbon for 5.4 s, ticking once
        /// for each slot that passes the needle, and snaps to the winner. Finally it shows the
        /// result title, sound and pulse, reports the card, holds 1.8 s and fades out.
        /// </summary>
        private IEnumerator RollRoutine(List<Item> pool, RouletteCardData winningCard, Action<RouletteCardData> onComplete)
        {
            IsRolling = true;
            bool resultReported = false; // SEGURIDAD: onComplete se invoca si o si al final del coroutine
            try
            {
                if (_titleText != null) _titleText.text = "<color=#FFCC00>★ JESTER'S WHEEL OF FORTUNE ★</color>";

                // Clean old generated cards
                foreach (var c in _spawnedCards)
                {
                    // Cards from the previous roll stay on the ribbon, hidden by the group alpha,
                    // until this clean-up. Destroy takes effect at the end of the frame.
                    if (c != null) UnityEngine.Object.Destroy(c);
                }
                _spawnedCards.Clear();

                // Generate 45 cards (random mix of items and Jester hazards)
                List<RouletteCardData> generatedCards = new List<RouletteCardData>();
                // Every slot except WIN_INDEX is decorative: about one in five is a random hazard
                // and the rest are random pool items. The strip looks different each roll, but the
                // surrounding cards never change the result.
                for (int i = 0; i < TOTAL_CARDS; i++)
                {
                    if (i == WIN_INDEX)
                    {
                        generatedCards.Add(winningCard);
                    }
                    else if (UnityEngine.Random.value < 0.20f) // 20% chance for a random Hazard malus
                    {
                        generatedCards.Add(RouletteCardData.RandomHazard());
                    }
                    else
                    {
                        // The integer Range excludes its upper bound, so every pool index can be
                        // picked. A null or empty pool gives item cards with a null item, drawn
                        // gray and labelled "Item".
                        Item randomItem = (pool != null && pool.Count > 0) ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
                        generatedCards.Add(RouletteCardData.ItemCard(randomItem));
                    }
                }

                // Instantiate Card UI panels
                for (int i = 0; i < generatedCards.Count; i++)
                {
                    GameObject card = CreateCard(generatedCards[i], i);
                    _spawnedCards.Add(card);
                }

                // Initial ribbon positions: start slightly right of center and slide to the winning card
                float startX = 150f;
                // The winning card's center lies 38 × 122 + 55 = 4691 units from the ribbon's left
                // edge. Moving that edge 4691 units left of the viewport center puts the card's
                // center exactly under the needles. This value has to match WIN_INDEX, CARD_WIDTH
                // and CARD_SPACING.
                float endX = -4691f; // -(38 * 122 + 55) = -4691
                if (_ribbonRect != null)
                {
                    // At the start, the ribbon's left edge sits 150 units right of center. Card
                    // 0's center is then at x = 205, just right of the needle, and the left half
                    // of the viewport is empty.
                    _ribbonRect.anchoredPosition = new Vector2(startX, 0f);
                }

                // Fade in panel
                float fadeAlpha = 0f;
                // The panel fades in over about 1/6 s before the ribbon starts moving.
                while (fadeAlpha < 1f)
                {
                    fadeAlpha += Time.deltaTime * 6f;
                    if (_canvasGroup != null) _canvasGroup.alpha = Mathf.Clamp01(fadeAlpha);
                    yield return null;
                }

                // CS:GO Style easing roll lasting 5.4 seconds
                float duration = 5.4f;
                float elapsed = 0f;
                int lastTickIndex = -1;

                // Ease-out: easedT = 1 - (1 - t)^4.5. At t = 0.5, easedT is about 0.956, so x =
                // 150 - 4841 × 0.956 ≈ -4477. Slot 36 is already under the needle, and the
                // remaining 2.7 s cover less than two slots.
                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    // Ease-out -> strong initial speed and a very long, smooth final stop slide!
                    float easedT = 1f - Mathf.Pow(1f - t, 4.5f);

                    float currentX = Mathf.Lerp(startX, endX, easedT);
                    if (_ribbonRect != null) _ribbonRect.anchoredPosition = new Vector2(currentX, 0f);

                    // Calculate current index under the center needle
                    int currentIndex = Mathf.FloorToInt(-currentX / STEP);
                    // The slot under the needle is floor(-x / 122), counting card plus gap. At the
                    // start, x = 150 gives -2, which the range check skips; at the end, x = -4691
                    // gives 38. A tick plays each time the index changes.
                    if (currentIndex != lastTickIndex && currentIndex >= 0 && currentIndex < TOTAL_CARDS)
                    {
                        lastTickIndex = currentIndex;
                        PlayTickSound();
                    }

                    yield return null;
                }

                // Snap to perfect center of index 38
                if (_ribbonRect != null) _ribbonRect.anchoredPosition = new Vector2(endX, 0f);
                // On the loop's last frame t is clamped to 1, so x already equals endX. The snap
                // also fixes the position when the loop body never ran.
                PlayOutcomeSound(winningCard);

                // Update Title Message
                if (_titleText != null)
                {
                    // Title priority: hazard first, then a good item, then everything else as
                    // unlucky, including a null winning card.
                    if (winningCard != null && winningCard.isHazard)
                        _titleText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(winningCard.hazardColor)}>☠ <b>{winningCard.hazardName} MALUS!</b> ☠</color>";
                    else if (winningCard != null && IsGoodItem(winningCard.item))
                        _titleText.text = $"<color=#00FF66>★ JACKPOT! ★</color>";
                    else
                        _titleText.text = $"<color=#888888>★ UNLUCKY... ★</color>";
                }

                // Visually pulse the stopped card
                if (WIN_INDEX < _spawnedCards.Count && _spawnedCards[WIN_INDEX] != null)
                {
                    // Pulses card 38, the one now under the needles. The bounds and null checks
                    // skip the pulse when that slot holds no live card.
                    StartCoroutine(PulseWinnerCard(_spawnedCards[WIN_INDEX], winningCard));
                }

                resultReported = true; // éxito total — el finally posterior NO debe re-invocar
                // Reported right after landing, before the hold and the fade. The flag is set
                // first, so a callback that throws is logged here and not invoked a second time by
                // the finally block.
                try { onComplete?.Invoke(winningCard); } catch (Exception ex) { PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] onComplete error: {ex}"); }

                // Hold on result for 1.8 seconds
                yield return new WaitForSeconds(1.8f);

                // Fade out panel
                while (fadeAlpha > 0f)
                {
                    // Counts down from the fade-in's overshoot at three units per second, hiding
                    // the panel in about 1/3 s.
                    fadeAlpha -= Time.deltaTime * 3f;
                    if (_canvasGroup != null) _canvasGroup.alpha = Mathf.Clamp01(fadeAlpha);
                    yield return null;
                }
            }
            finally
            {
                // Always reset the state, and invoke onComplete if the happy path did not.
                if (!resultReported) {
                    // Reached only when the try ends before the normal report, such as an
                    // exception during card creation. The caller still receives winningCard
                    // exactly once.
                    try { onComplete?.Invoke(winningCard); } catch (Exception ex) { PeakClassModPlugin.Log?.LogError($"[JesterRouletteUI] RollRoutine finally onComplete error: {ex}"); }
                }
                // Every exit hides the panel and clears IsRolling so IsBusy lets the next
                // animation start. The cards stay until the next roll destroys them.
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                _rollCoroutine = null;
                IsRolling = false;
            }
        }
    }
}
