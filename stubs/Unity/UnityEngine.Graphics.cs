// Stand-in for the Unity engine (rendering, physics queries, web requests, scenes): textures,
// sprites, materials, canvases, cameras, line renderers, colliders found by plain distance, and
// file:// texture requests that read the PNG's size. Nothing is drawn.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        /// <summary>
        /// Empty in this stub, so nothing is uploaded, unlike Unity, which sends the pixel changes
        /// to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// This stub always gives a new shader with that name, unlike Unity, which returns null
        /// when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// Always false in this stub, unlike Unity, which reports whether the material's shader has
        /// the property.
        /// </summary>
        public bool HasProperty(string name) => false;

        public void SetFloat(string name, float value) { }

        public void DisableKeyword(string keyword) { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.tag == "MainCamera");

        /// <summary>
        /// Returns the position unchanged in this stub, unlike Unity, which projects it into pixel
        /// coordinates.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
        /// <summary>
        /// Here both properties share one material, unlike Unity, where reading material gives the
        /// renderer its own copy.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component { }

    public class Animator : Behaviour
    {
        public void SetBool(string name, bool value) { }
    }

    public static class Physics
    {
        /// <summary>Every enabled collider whose object lies within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
        }

        /// <summary>There is no level geometry here, so nothing ever blocks the line.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Sets one low bit per name given, unlike Unity, which sets the bit of each named layer's
        /// index.
        /// </summary>
        public static int GetMask(params string[] layerNames) => (1 << layerNames.Length) - 1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal Texture2D texture;

        public string url { get; internal set; }
        public Result result { get; internal set; } = Result.InProgress;
        public string error { get; internal set; }

        /// <summary>Reads a file:// url and reads the PNG's size from its header.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Finishes at once, so result is final on return, unlike Unity, which completes later.
            try
            {
                string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length < 24 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G')
                    throw new InvalidDataException("not a PNG");
                int w = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
                int h = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
                texture = new Texture2D(w, h);
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.DataProcessingError;
            }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>Nothing native to release here; the texture already handed out stays valid.</summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www) => www.texture;
    }
}
