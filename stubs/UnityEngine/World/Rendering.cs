// Stand-in for the Unity engine: rendering holders (Texture2D with its pixels, Sprite, Shader,
// Material with its named properties, Renderer bounds, Light, RenderSettings, Camera rays, Gizmos).
// They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal int _width, _height;
        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;    // row by row from the bottom-left corner, as the engine keeps them

        Texture2D() { _pixels = new Color[0]; }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture keeps full Color pixels
        /// with their alpha and has no mip levels. In Unity the format sets what is stored: an
        /// RGB24 texture, for instance, keeps no alpha channel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative");
            _width = width;
            _height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = colors[i];
        }

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        /// <summary>
        /// Pixels set through SetPixels or SetPixels32 are already the ones read back, so this does
        /// nothing. In Unity, Apply uploads the changed pixels to the graphics card, and rendering
        /// does not see the changes until it is called.
        /// </summary>
        public void Apply() { }

        /// <summary>Bilinear sample at normalized coordinates, texel centres at (i + 0.5) / size, following wrapMode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            if (_width == 0 || _height == 0) return Color.clear;
            float x = u * _width - 0.5f, y = v * _height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = Texel(x0, y0), c10 = Texel(x0 + 1, y0), c01 = Texel(x0, y0 + 1), c11 = Texel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
        }

        Color Texel(int x, int y) => _pixels[Wrap(y, _height) * _width + Wrap(x, _width)];

        int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror:
                    int period = 2 * n, m = ((i % period) + period) % period;
                    return m < n ? m : period - 1 - m;
                case TextureWrapMode.MirrorOnce: return Mathf.Clamp(i < 0 ? -i - 1 : i, 0, n - 1);
                default: return Mathf.Clamp(i, 0, n - 1);
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name,
            };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, string[]> KnownProperties = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_Cutoff" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Smoothness", "_Metallic", "_BumpMap", "_EmissionColor", "_Cutoff" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Cutoff" },
            ["Universal Render Pipeline/Terrain/Lit"] = new[] { "_Control", "_Splat0", "_Splat1", "_Splat2", "_Splat3",
                "_Smoothness0", "_Smoothness1", "_Smoothness2", "_Smoothness3", "_Metallic0", "_Metallic1", "_Metallic2", "_Metallic3" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["UI/Default"] = new[] { "_Color", "_MainTex" },
            ["Skybox/Procedural"] = new[] { "_SkyTint", "_GroundColor", "_Exposure", "_SunSize", "_AtmosphereThickness" },
        };

        internal readonly HashSet<int> _properties = new HashSet<int>();

        Shader() { }

        /// <summary>The shader of that name (the same object for the same name).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out var s) && s != null) return s;
            // Any name that has not been seen before gets a new shader here. Unity instead returns
            // null when no shader of that name exists. A name outside KnownProperties gives a
            // shader that declares no properties, so HasProperty is true only for the properties
            // set on the material.
            s = new Shader { name = name };
            if (KnownProperties.TryGetValue(name, out var props))
                foreach (var p in props) s._properties.Add(PropertyToID(p));
            s_shaders[name] = s;
            return s;
        }

        /// <summary>A stable id for a property name (the same id for the same name during the run).</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = 1000 + s_ids.Count;
            return id;
        }

        internal bool Declares(int id) => _properties.Contains(id);
    }

    public class Material : Object
    {
        Shader _shader;
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector2> _textureScales = new Dictionary<int, Vector2>();

        Material() { }
        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
            name = source.name;
        }

        internal void CopyFrom(Material source)
        {
            _shader = source._shader;
            enableInstancing = source.enableInstancing;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._textureScales) _textureScales[kv.Key] = kv.Value;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public bool enableInstancing { get; set; }

        int MainColorId => Shader.PropertyToID(_shader != null && _shader.Declares(Shader.PropertyToID("_BaseColor")) ? "_BaseColor" : "_Color");
        int MainTextureId => Shader.PropertyToID(_shader != null && _shader.Declares(Shader.PropertyToID("_BaseMap")) ? "_BaseMap" : "_MainTex");

        public Color color
        {
            get => _colors.TryGetValue(MainColorId, out var c) ? c : Color.white;
            set => SetColor(MainColorId, value);
        }
        public Texture mainTexture
        {
            get => GetTexture(MainTextureId);
            set => SetTexture(MainTextureId, value);
        }
        public Vector2 mainTextureScale
        {
            get => _textureScales.TryGetValue(MainTextureId, out var s) ? s : Vector2.one;
            set => _textureScales[MainTextureId] = value;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) =>
            (_shader != null && _shader.Declares(nameID)) || _floats.ContainsKey(nameID) || _colors.ContainsKey(nameID)
            || _vectors.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out var f) ? f : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : (nameID == MainColorId ? Color.white : Color.clear);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out var v) ? v : default;

        void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out var t) ? t : null;
    }

    public class Renderer : Component
    {
        internal Material[] _materials = new Material[0];
        [NonSerialized] Material _instance;   // the copy `material` made for this renderer

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>This renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && ReferenceEquals(shared, _instance)) return _instance;
                _instance = shared != null
                    ? new Material(shared) { name = shared.name + " (Instance)" }
                    : new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material (Instance)" };
                sharedMaterial = _instance;
                return _instance;
            }
            set { sharedMaterial = value; _instance = value; }
        }

        internal virtual Bounds LocalBoundsInternal()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>The world-space box around the mesh, following the transform's position, rotation and scale.</summary>
        public Bounds bounds => Geometry.TransformBounds(transform, LocalBoundsInternal());
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// Particle renderers report a zero-size box at the transform's position here. Unity's
        /// bounds instead follow where the particles actually are.
        /// </summary>
        internal override Bounds LocalBoundsInternal() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;

        internal override string DescribeInternal() =>
            string.Format(CultureInfo.InvariantCulture, "{0} light {1} intensity {2:0.##} range {3:0.##}", type, color, intensity, range);
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float ambientIntensity { get; set; } = 1f;
        /// <summary>A scene starts with the default procedural sky.</summary>
        public static Material skybox { get; set; } = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" };
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        float aspect => RectTransform.ScreenSize.x / RectTransform.ScreenSize.y;

        /// <summary>The first enabled camera, in an active object, tagged "MainCamera".</summary>
        public static Camera main =>
            FindAll(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));

        /// <summary>The ray from the camera through a screen point (pixels from the bottom-left of the 1920x1080 screen).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector2 screen = RectTransform.ScreenSize;
            float nx = pos.x / screen.x * 2f - 1f, ny = pos.y / screen.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            Vector3 camPos = transform.position;
            if (orthographic)
            {
                Vector3 offset = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(camPos + rot * offset, rot * Vector3.forward);
            }
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            Vector3 dir = rot * local;
            return new Ray(camPos + dir * nearClipPlane, dir);
        }

        /// <summary>Where a world point shows on the screen (pixels from the bottom-left): the inverse of ScreenPointToRay.</summary>
        internal Vector2 WorldToScreenInternal(Vector3 world)
        {
            Vector2 screen = RectTransform.ScreenSize;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = orthographic ? local.x / (orthographicSize * aspect) : local.x / (local.z * tanHalf * aspect);
            float ny = orthographic ? local.y / orthographicSize : local.y / (local.z * tanHalf);
            return new Vector2((nx + 1f) * 0.5f * screen.x, (ny + 1f) * 0.5f * screen.y);
        }

        /// <summary>Nothing is drawn; counts the requests.</summary>
        public void Render() { _renderCount++; }
        [NonSerialized] internal int _renderCount;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// The call draws nothing in this stub, whereas Unity draws a wire sphere in the scene view
        /// while gizmos are being drawn.
        /// </summary>
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>Small geometry helpers shared by renderers, colliders and meshes.</summary>
    internal static class Geometry
    {
        internal static Bounds TransformBounds(Transform t, Bounds local)
        {
            Vector3 mn = local.min, mx = local.max;
            var b = new Bounds(t.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
    }
}
