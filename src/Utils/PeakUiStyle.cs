/*
 * Shared palette, font and generated textures for the lobby UI, each built once and then cached.
 * GetDarumaFont borrows a font from TextMeshPro texts already loaded in the game. ApplyCrispDaruma
 * sets that font on a text along with a material copy tuned for plain glyphs.
 * GetStitchedPatchSprite draws a nine-sliced patch with a border and a dashed stitch ring.
 * GetBingBongPolkaTexture draws a tiling dot pattern.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace PeakClassMod.Utils
{
    /// <summary>
    /// Shared palette, stitched patch sprites and fonts for the lobby UI.
    /// </summary>
    public static class PeakUiStyle
    {
        public static readonly Color PanelNavyBg = new Color(0.094f, 0.137f, 0.212f, 0.96f);
        public static readonly Color BadgeNavyBg = new Color(0.106f, 0.165f, 0.267f, 0.95f);

        // Stardew-style solid patch colors
        public static readonly Color PeakRibbonBlue = new Color(0.157f, 0.447f, 0.678f, 1f); // #2872AD
        public static readonly Color PureWhite = Color.white;
        public static readonly Color StitchCream = new Color(1f, 0.98f, 0.92f, 0.88f);
        public static readonly Color TextGold = new Color(1f, 0.878f, 0.4f, 1f);
        public static readonly Color TextSubtleBlue = new Color(0.839f, 0.91f, 1f, 1f);

        /// <summary>
        /// Keyed by the three colours, so each distinct combination is drawn only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _patchSpriteCache = new Dictionary<string, Sprite>();

        private static TMP_FontAsset _cachedDarumaFont;
        private static Texture2D _cachedPolkaTexture;

        public static TMP_FontAsset GetDarumaFont()
        {
            if (_cachedDarumaFont != null)
                return _cachedDarumaFont;

            try
            {
                TMP_FontAsset peakFont = null;
                // Includes inactive texts. A font whose name contains "Daruma" returns at once;
                // otherwise the first font containing "Peak" is kept as a fallback.
                foreach (TextMeshProUGUI tmp in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (tmp == null || tmp.font == null) continue;
                    string fontName = tmp.font.name;
                    if (fontName.IndexOf("Daruma", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _cachedDarumaFont = tmp.font;
                        return _cachedDarumaFont;
                    }
                    if (peakFont == null && fontName.IndexOf("Peak", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        peakFont = tmp.font;
                }

                // With neither font found the cache stays null, so the next call scans again.
                if (peakFont != null)
                    _cachedDarumaFont = peakFont;
            }
            catch { }

            return _cachedDarumaFont;
        }

        public static void ApplyCrispDaruma(TextMeshProUGUI tmp, float fontSize, TextAlignmentOptions alignment)
        {
            if (tmp == null) return;

            // When no font is found, the text keeps the font it already had.
            TMP_FontAsset font = GetDarumaFont();
            if (font != null)
                tmp.font = font;

            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.fontStyle = FontStyles.Normal;
            tmp.characterSpacing = 0.5f;
            tmp.textWrappingMode = TextWrappingModes.Normal;

            try
            {
                if (tmp.fontSharedMaterial != null)
                {
                    // A copy, so that zeroing dilation and outline does not change other texts
                    // sharing the same material.
                    Material mat = new Material(tmp.fontSharedMaterial);
                    if (mat.HasProperty("_FaceDilate"))
                        mat.SetFloat("_FaceDilate", 0f);
                    if (mat.HasProperty("_OutlineWidth"))
                        mat.SetFloat("_OutlineWidth", 0f);
                    mat.DisableKeyword("OUTLINE_ON");
                    mat.DisableKeyword("UNDERLAY_ON");
                    tmp.fontMaterial = mat;
                }
            }
            catch (System.Exception ex)
            {
                PeakClassModPlugin.Log?.LogWarning("[PeakUiStyle] Material tune warning: " + ex.Message);
            }
        }

        public static Sprite GetStitchedPatchSprite(Color fill, Color stitchColor, Color outerBorder)
        {
            // RGBA hex strings join into the key, so colours that differ only in alpha get
            // separate sprites.
            string key = ColorUtility.ToHtmlStringRGBA(fill) + "_" + ColorUtility.ToHtmlStringRGBA(stitchColor) + "_" + ColorUtility.ToHtmlStringRGBA(outerBorder);
            if (_patchSpriteCache.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;

            int size = 96;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are distances to the nearest vertical and horizontal edge. The
                    // smaller of the two decides the band a pixel falls in.
                    int dx = Mathf.Min(x, size - 1 - x);
                    int dy = Mathf.Min(y, size - 1 - y);
                    int distToEdge = Mathf.Min(dx, dy);
                    // dx + dy <= 1 clears three pixels at each corner, which also covers dx == dy
                    // == 0.
                    if ((dx == 0 && dy == 0) || (dx + dy <= 1)) // Crop corners
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                    else if (distToEdge < 2)
                    {
                        // Two pixels deep on every side.
                        tex.SetPixel(x, y, outerBorder);
                    }
                    else
                    {
                        // Dashed stitch thread inset 6-7px from the edge
                        bool isStitchRing = (distToEdge == 6 || distToEdge == 7) && dx >= 6 && dy >= 6;
                        
                        // Horizontal runs step along x and vertical runs along y. A period of 10
                        // gives 6 pixels of stitch and 4 of fill: x = 13 stitches (13 % 10 = 3), x
                        // = 17 does not (7).
                        if (isStitchRing && (((dy == 6 || dy == 7) ? x : y) % 10 < 6))
                        {
                            // The stitch colour's alpha sets the blend: with StitchCream's 0.88,
                            // the thread is 88% cream over the fill.
                            tex.SetPixel(x, y, Color.Lerp(fill, stitchColor, stitchColor.a));
                        }
                        else
                        {
                            tex.SetPixel(x, y, fill);
                        }
                    }
                }
            }

            tex.Apply();
            // The 20-pixel borders keep the corners, the outer border and the stitch ring at 6 or
            // 7 pixels from the edge unstretched when the sprite is sliced.
            Sprite sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(20, 20, 20, 20)
            );
            _patchSpriteCache[key] = sprite;
            return sprite;
        }

        public static Image CreatePeakPatchPanel(Transform parent, string name, Color fillColor, Color? borderColor = null, Color? stitchColor = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            // Defaults are StitchCream thread and a white border. A white Image colour shows the
            // sprite's colours unchanged.
            image.sprite = GetStitchedPatchSprite(fillColor, stitchColor ?? StitchCream, borderColor ?? PureWhite);
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            return image;
        }

        public static Texture2D GetBingBongPolkaTexture()
        {
            if (_cachedPolkaTexture != null)
                return _cachedPolkaTexture;

            // Repeat wrapping lets this 32-pixel tile be stretched over a large area with uvRect,
            // as the overlay does.
            int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };

            Color baseBlue = new Color(0.106f, 0.518f, 0.839f, 1f);      // Vibrant Freedom Blue
            Color lighterDot = new Color(0.165f, 0.584f, 0.902f, 1f);    // Lighter dot for visibility

            // One dot per diagonal quarter. Tiling then staggers the dots from row to row.
            Vector2 c1 = new Vector2(8f, 8f);
            Vector2 c2 = new Vector2(24f, 24f);
            float radius = 4.6f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float dist = Mathf.Min(Vector2.Distance(p, c1), Vector2.Distance(p, c2));

                    // Pixels within 3.6 of a dot centre get the full dot colour and pixels beyond
                    // 5.0 get the base colour. At a distance of 4.3, t = 1 − 0.7 / 1.4 = 0.5,
                    // giving the midpoint.
                    float t = 1f - Mathf.Clamp01((dist - (radius - 1f)) / 1.4f);
                    Color blend = Color.Lerp(baseBlue, lighterDot, t);
                    tex.SetPixel(x, y, blend);
                }
            }
            tex.Apply();
            _cachedPolkaTexture = tex;
            return _cachedPolkaTexture;
        }
    }
}
