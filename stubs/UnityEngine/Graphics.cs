// Stand-in for Unity's UnityEngine graphics types (the engine, not rebuilt here): textures that keep their
// pixels, render textures and Blit as pixel copies, sprites, shaders and materials as named properties,
// meshes as plain data, renderers, lights, cameras and canvases. Nothing is ever drawn.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps bytes in its format's layout and RenderTexture keeps Color values, and both
    /// answer Px. ReadPixels and Blit read Px to move pixels between them, with
    /// RenderTexture.active as the shared slot both calls use. Materials and meshes keep only what
    /// is set on them, and a copy gets its own arrays through OnCopied.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        /// <summary>
        /// The wrap mode is thrown away and has no getter, unlike Unity, which keeps it and uses it
        /// when sampling.
        /// </summary>
        public TextureWrapMode wrapMode { set { } }
        internal virtual Color Px(int x, int y) => Color.clear;
    }

    public class Texture2D : Texture
    {
        private byte[] _raw;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored and only one level is allocated. Raw data is therefore
        /// always the level-0 size, unlike Unity, where a mip chain adds its levels to
        /// GetRawTextureData.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _raw = new byte[width * height * Bpp(textureFormat)];
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        private static int Bpp(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RGBAFloat => 16, _ => 4
        };

        protected override void OnCopied() { _raw = (byte[])_raw.Clone(); }

        private void Readable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable."); }

        internal override Color Px(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return Color.clear;
            int i = (y * width + x) * Bpp(format);
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, _raw[i] / 255f);
                case TextureFormat.RGB24: return new Color(_raw[i] / 255f, _raw[i + 1] / 255f, _raw[i + 2] / 255f, 1f);
                case TextureFormat.ARGB32: return new Color(_raw[i + 1] / 255f, _raw[i + 2] / 255f, _raw[i + 3] / 255f, _raw[i] / 255f);
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(_raw, i), BitConverter.ToSingle(_raw, i + 4), BitConverter.ToSingle(_raw, i + 8), BitConverter.ToSingle(_raw, i + 12));
                default: return new Color32(_raw[i], _raw[i + 1], _raw[i + 2], _raw[i + 3]);
            }
        }

        private void Put(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = (y * width + x) * Bpp(format);
            Color32 k = c;
            switch (format)
            {
                case TextureFormat.Alpha8: _raw[i] = k.a; break;
                case TextureFormat.RGB24: _raw[i] = k.r; _raw[i + 1] = k.g; _raw[i + 2] = k.b; break;
                case TextureFormat.ARGB32: _raw[i] = k.a; _raw[i + 1] = k.r; _raw[i + 2] = k.g; _raw[i + 3] = k.b; break;
                case TextureFormat.RGBAFloat:
                    float[] f = { c.r, c.g, c.b, c.a };
                    Buffer.BlockCopy(f, 0, _raw, i, 16);
                    break;
                default: _raw[i] = k.r; _raw[i + 1] = k.g; _raw[i + 2] = k.b; _raw[i + 3] = k.a; break;
            }
        }

        public void SetPixel(int x, int y, Color color) { Readable(); Put(x, y, color); }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Readable();
            if (colors.Length < width * height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < width * height; i++) Put(i % width, i / width, colors[i]);
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            Readable();
            var o = new Color32[width * height];
            for (int i = 0; i < o.Length; i++) o[i] = Px(i % width, i / width);
            return o;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Copies a block of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture src = RenderTexture.active;
            // With no active render texture this stub copies nothing, unlike Unity, which then
            // reads from the screen.
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    if (sx + i < src.width && sy + j < src.height) Put(destX + i, destY + j, src.Px(sx + i, sy + j));
        }

        public Il2CppStructArray<byte> GetRawTextureData() { Readable(); return (byte[])_raw.Clone(); }

        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            Readable();
            if (data.Length < _raw.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _raw.Length; i++) _raw[i] = data[i];
        }
    }

    public class RenderTexture : Texture
    {
        private Color[] _px;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            _px = new Color[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Every call makes a new texture and ignores format and readWrite, unlike Unity, which
        /// reuses pooled temporaries of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Destroy(temp); }

        protected override void OnCopied() { _px = (Color[])_px.Clone(); }

        internal override Color Px(int x, int y) => x < 0 || y < 0 || x >= width || y >= height ? Color.clear : _px[y * width + x];

        /// <summary>Fills the whole texture from another, stretched with nearest sampling.</summary>
        internal void CopyFrom(Texture src)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    _px[y * width + x] = src.Px(x * src.width / Math.Max(1, width), y * src.height / Math.Max(1, height));
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// With dest null this writes to RenderTexture.active and leaves active unchanged. Unity
        /// instead blits to the screen when dest is null, and leaves dest as the active target
        /// afterwards.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) return;
            (dest ?? RenderTexture.active)?.CopyFrom(source);
        }

        /// <summary>
        /// Draws nothing, unlike Unity, which draws the texture during GUI rendering.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public sealed class Shader : Object
    {
        // The shaders Shader.Find knows, with the properties each declares.
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_EmissionColor", "_EmissionMap" },
            ["Universal Render Pipeline/Simple Lit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Smoothness", "_SpecColor", "_EmissionColor" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap" },
        };
        private static readonly Dictionary<string, Shader> Made = new Dictionary<string, Shader>();

        internal HashSet<string> Properties { get; private set; } = new HashSet<string>();

        /// <summary>
        /// Only the three names in Known are ever found, unlike Unity, which finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out string[] props)) return null;
            if (Made.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name, Properties = new HashSet<string>(props) };
            Made[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private HashSet<string> _keywords = new HashSet<string>();
        private static Material _default;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            Take(source);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
        }

        private void Take(Material s)
        {
            _colors = new Dictionary<string, Color>(s._colors);
            _floats = new Dictionary<string, float>(s._floats);
            _keywords = new HashSet<string>(s._keywords);
        }

        protected override void OnCopied() => Take(this);

        /// <summary>The material new primitives get.</summary>
        internal static Material Default => _default != null ? _default
            : (_default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" });

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get; set; } = 2000;

        private string MainColor => shader != null && shader.Properties.Contains("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);
        /// <summary>
        /// An unset colour gives white, or black when the name contains Emission, unlike Unity,
        /// which gives the default the shader declares.
        /// </summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : (name.Contains("Emission") ? Color.black : Color.white);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    /// <summary>Mesh data as plain arrays, one index list per sub-mesh (isReadable is always true here; normals are
    /// not kept: nothing reads them back).</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private List<int[]> _subs = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }

        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat { set { } }
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            set { while (_subs.Count < value) _subs.Add(new int[0]); if (value >= 1) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])_v.Clone(); set => _v = value?.ToArray() ?? new Vector3[0]; }
        public Il2CppStructArray<Vector3> normals { set { } }
        public Il2CppStructArray<Vector2> uv { get => (Vector2[])_uv.Clone(); set => _uv = value?.ToArray() ?? new Vector2[0]; }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => _subs[submesh] = triangles?.ToArray() ?? new int[0];
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subs[submesh].Clone();

        protected override void OnCopied()
        {
            _v = (Vector3[])_v.Clone(); _uv = (Vector2[])_uv.Clone();
            _subs = _subs.ConvertAll(t => (int[])t.Clone());
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (Vector3 p in _v) b.Encapsulate(p);
            bounds = b;
        }

        public void RecalculateNormals() { }

        /// <summary>Appends every part's vertices (moved by its matrix when useMatrices) into this mesh: one
        /// sub-mesh in all when mergeSubMeshes, else one per part.</summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var subs = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int at = v.Count;
                Matrix4x4 mx = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (Vector3 p in m._v) v.Add(mx.MultiplyPoint3x4(p));
                for (int i = 0; i < m._v.Length; i++) uv.Add(i < m._uv.Length ? m._uv[i] : Vector2.zero);
                // Each part adds only its sub-mesh 0, unlike Unity, which takes the sub-mesh named
                // by CombineInstance.subMeshIndex.
                int[] src = m._subs[0];
                subs.Add(Array.ConvertAll(src, i => at + i));
            }
            if (mergeSubMeshes || subs.Count == 0)
            {
                var all = new List<int>();
                foreach (int[] t in subs) all.AddRange(t);
                subs = new List<int[]> { all.ToArray() };
            }
            _v = v.ToArray(); _uv = uv.ToArray(); _subs = subs;
            RecalculateBounds();
        }

        /// <summary>Unity's built-in shapes: a unit cube, or a cylinder 2 tall and 1 wide.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int s = v.Count;
                v.AddRange(new[] { a, b, c, d });
                uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
                t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
            if (type == PrimitiveType.Cylinder)
            {
                const int seg = 20;
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * 2f * Mathf.PI / seg, a1 = (i + 1) * 2f * Mathf.PI / seg;
                    var p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0f, Mathf.Sin(a0) * 0.5f);
                    var p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0f, Mathf.Sin(a1) * 0.5f);
                    Quad(p0 + Vector3.down, p1 + Vector3.down, p1 + Vector3.up, p0 + Vector3.up);
                    Quad(Vector3.up, p0 + Vector3.up, p1 + Vector3.up, Vector3.up);
                    Quad(Vector3.down, p1 + Vector3.down, p0 + Vector3.down, Vector3.down);
                }
            }
            else
            {
                foreach (Vector3 f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up, r = Vector3.Cross(u, f);
                    Vector3 c = f * 0.5f; u *= 0.5f; r *= 0.5f;
                    Quad(c - r - u, c + r - u, c + r + u, c - r + u);
                }
            }
            var m = new Mesh { name = type.ToString(), _v = v.ToArray(), _uv = uv.ToArray(), _subs = new List<int[]> { t.ToArray() } };
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>A struct here like Unity's; the interop array of it is relaxed to any struct in this stand-in.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }
        /// <summary>A copy of the renderer's array, as in Unity: assign it back to change the renderer.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])_mats.Clone();
            set => _mats = value?.ToArray() ?? new Material[0];
        }
        protected override void OnCopied() { _mats = (Material[])_mats.Clone(); }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// sharedMesh is read-only and always null here, unlike Unity, where it can be set and read.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; } }
    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { set { } }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { set { } }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Always 60 and read-only, unlike Unity, where the field of view can be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>The first live, enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in All<Camera>())
                    if (c.enabled && c.gameObject is not null && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>Pixels from the bottom-left of the screen; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float th = Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            float nx = l.x / (z * th * aspect), ny = l.y / (z * th);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// renderMode and worldCamera can't be set, so they always stay ScreenSpaceOverlay and
        /// null, unlike Unity, where both can be assigned.
        /// </summary>
        public RenderMode renderMode { get; }
        public float scaleFactor { get; } = 1f;
        public Camera worldCamera { get; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.All<T>().ToArray());
    }
}
