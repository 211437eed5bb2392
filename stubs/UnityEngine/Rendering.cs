// Stand-in for UnityEngine's rendering types: renderers and their world bounds, meshes, materials, shaders, textures (PNG size from the header) and Camera projection.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        // Like Unity, reading material/materials gives this renderer its own copies of the shared materials.
        public Material[] materials { get { Instance(); return (Material[])mats.Clone(); } set { sharedMaterials = value; instanced = true; } }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; } }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
        }
        internal override void OnCloned() { mats = (Material[])mats.Clone(); instanced = false; }
        internal virtual Bounds LocalBounds { get { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one); } }
        public Bounds bounds => WorldBox(transform, LocalBounds);

        // The world axis-aligned box around a local box placed by the transform's position, rotation and lossy scale.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 pos = t.position, scale = t.lossyScale; Quaternion rot = t.rotation;
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                var w = pos + rot * Vector3.Scale(scale, corner);
                min = Vector3.Min(min, w); max = Vector3.Max(max, w);
            }
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh ?? (sharedMesh = new Mesh()); set => sharedMesh = value; }
    }
    public class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();
        Shader() { }
        // Every shader exists here.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!cache.TryGetValue(name, out var s) || IsNull(s)) cache[name] = s = new Shader { name = name };
            return s;
        }
        internal static void Reset() => cache.Clear();
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyFrom(source); }
        void CopyFrom(Material s) { colors = new Dictionary<string, Color>(s.colors); textures = new Dictionary<string, Texture>(s.textures); keywords = new HashSet<string>(s.keywords); }
        internal override void OnCloned() => CopyFrom(this);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// HasProperty answers yes for these three names whatever the shader and no for every other
        /// name, unlike Unity, which asks the material's shader.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_MainTex" || name == "_EmissionColor";
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : Color.clear;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Resize(width, height); }
        void Resize(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); pixels = new Color[w * h]; }
        internal override void OnCloned() => pixels = (Color[])pixels.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge in this stub, whatever wrapMode
        /// says, while Unity clamps or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? Color.clear : pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = c; }
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        // Only PNG is understood: the size comes from the IHDR header and the pixels start clear (no decoding).
        public bool LoadImage(byte[] data)
        {
            if (!TryPngSize(data, out int pw, out int ph)) return false;
            Resize(pw, ph);
            return true;
        }
        internal static bool TryPngSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d == null || d.Length < 24 || !sig.SequenceEqual(d.Take(8)) || d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            width = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
            height = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
            return width > 0 && height > 0;
        }
        internal static Texture2D FromPng(byte[] data)
        {
            if (!TryPngSize(data, out int pw, out int ph)) return null;
            return new Texture2D(pw, ph);
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// aspect is read-only here and always the screen's width over height, while Unity's
        /// Camera.aspect can also be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public static Camera main
        {
            get
            {
                // With no camera tagged MainCamera this stub falls back to the first live camera,
                // while Unity returns null.
                var live = allCameras;
                return live.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? live.FirstOrDefault();
            }
        }
        public static Camera[] allCameras => Engine.objects.OfType<Camera>().Where(c => !c.destroyed && c.isActiveAndEnabled).ToArray();

        // Pinhole projection: x, y in pixels with (0,0) bottom-left, z the depth along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float halfH = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            return new Vector3((v.x / (halfH * aspect) + 1f) * 0.5f, (v.y / halfH + 1f) * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
    }
}
