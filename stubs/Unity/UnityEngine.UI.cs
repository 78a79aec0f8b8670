// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): graphics, images, text and
// their settings are plain values on components; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// With no material set this gives null, whereas Unity's Graphic.material falls back to the
        /// default material.
        /// </summary>
        public Material material { get; set; }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class Outline : Shadow { }

    public class CanvasScaler : MonoBehaviour { }

    public class RectMask2D : MonoBehaviour { }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft, Left, Center, BottomLeft }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
