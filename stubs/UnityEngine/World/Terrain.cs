// Stand-in for the Unity engine: Terrain and TerrainData (heightmap, holes, alphamaps, detail
// layers, trees) with real height sampling, steepness and normals. Nothing is drawn.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum DetailRenderMode { GrassBillboard, VertexLit, Grass }
    public enum DetailScatterMode { CoverageMode, InstanceCountMode }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public float metallic { get; set; }
        public float smoothness { get; set; }
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public bool usePrototypeMesh { get; set; }
        public bool useInstancing { get; set; }
        public DetailRenderMode renderMode { get; set; } = DetailRenderMode.Grass;
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
        public float noiseSpread { get; set; } = 0.1f;
    }

    /// <summary>One tree on a terrain; position is normalized (0..1) over the terrain's size.</summary>
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public Color32 lightmapColor;
        public int prototypeIndex;
    }

    public sealed class TerrainData : Object
    {
        int _heightRes = 33;
        float[,] _heights = new float[33, 33];          // [y, x], 0..1
        bool[,] _holes;                                  // [y, x], true = surface; null = no holes
        Vector3 _size = new Vector3(1000f, 600f, 1000f);
        int _alphaRes = 512;
        float[,,] _alphamaps = new float[512, 512, 0];   // [y, x, layer]
        TerrainLayer[] _layers = new TerrainLayer[0];
        int _detailRes = 1024, _detailPerPatch = 16;
        DetailPrototype[] _detailPrototypes = new DetailPrototype[0];
        int[][,] _detailLayers = new int[0][,];
        TreePrototype[] _treePrototypes = new TreePrototype[0];
        TreeInstance[] _trees = new TreeInstance[0];

        public TerrainData() { }

        // ---------------------------------------------------------------- heightmap
        /// <summary>Rounded to the nearest 2^n + 1 within 33..4097, as the engine does; the heights are cleared.</summary>
        public int heightmapResolution
        {
            get => _heightRes;
            set
            {
                int n = Mathf.Clamp(Mathf.RoundToInt((float)Math.Log(Math.Max(1, value - 1), 2)), 5, 12);
                _heightRes = (1 << n) + 1;
                _heights = new float[_heightRes, _heightRes];
                _holes = null;
            }
        }

        public Vector3 size { get => _size; set => _size = value; }

        /// <summary>Heights (0..1) of a block of samples, indexed [y, x].</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            CheckRange(xBase, yBase, width, height, _heightRes, _heightRes);
            var r = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) r[y, x] = _heights[yBase + y, xBase + x];
            return r;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int h = heights.GetLength(0), w = heights.GetLength(1);
            CheckRange(xBase, yBase, w, h, _heightRes, _heightRes);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) _heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }

        /// <summary>Holes are cells between height samples: true keeps the surface, false cuts a hole.</summary>
        public void SetHoles(int xBase, int yBase, bool[,] holes)
        {
            int res = _heightRes - 1, h = holes.GetLength(0), w = holes.GetLength(1);
            CheckRange(xBase, yBase, w, h, res, res);
            if (_holes == null)
            {
                _holes = new bool[res, res];
                for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) _holes[y, x] = true;
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) _holes[yBase + y, xBase + x] = holes[y, x];
        }

        static void CheckRange(int xBase, int yBase, int width, int height, int resX, int resY)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > resX || yBase + height > resY)
                throw new ArgumentException($"Trying to access out-of-bounds terrain data ({xBase},{yBase} {width}x{height} in {resX}x{resY})");
        }

        /// <summary>Height in world units above the terrain's base at normalized (u, v), bilinear between samples.</summary>
        internal float GetInterpolatedHeightInternal(float u, float v)
        {
            int last = _heightRes - 1;
            float x = Mathf.Clamp01(u) * last, y = Mathf.Clamp01(v) * last;
            int x0 = Math.Min((int)x, last - 1), y0 = Math.Min((int)y, last - 1);
            float fx = x - x0, fy = y - y0;
            float h0 = _heights[y0, x0] + (_heights[y0, x0 + 1] - _heights[y0, x0]) * fx;
            float h1 = _heights[y0 + 1, x0] + (_heights[y0 + 1, x0 + 1] - _heights[y0 + 1, x0]) * fx;
            return (h0 + (h1 - h0) * fy) * _size.y;
        }

        // World-space slope (dh/dx, dh/dz) at normalized (u, v), from the heights one sample around.
        Vector2 Gradient(float u, float v)
        {
            float du = 1f / (_heightRes - 1), dv = du;
            float u0 = Mathf.Clamp01(u - du), u1 = Mathf.Clamp01(u + du), v0 = Mathf.Clamp01(v - dv), v1 = Mathf.Clamp01(v + dv);
            float gx = u1 > u0 && _size.x > 0f ? (GetInterpolatedHeightInternal(u1, v) - GetInterpolatedHeightInternal(u0, v)) / ((u1 - u0) * _size.x) : 0f;
            float gz = v1 > v0 && _size.z > 0f ? (GetInterpolatedHeightInternal(u, v1) - GetInterpolatedHeightInternal(u, v0)) / ((v1 - v0) * _size.z) : 0f;
            return new Vector2(gx, gz);
        }

        /// <summary>Slope in degrees (0 flat, 90 vertical) at normalized (u, v).</summary>
        public float GetSteepness(float x, float y)
        {
            Vector2 g = Gradient(x, y);
            return Mathf.Atan2(g.magnitude, 1f) * Mathf.Rad2Deg;
        }

        internal Vector3 GetInterpolatedNormalInternal(float u, float v)
        {
            Vector2 g = Gradient(u, v);
            return new Vector3(-g.x, 1f, -g.y).normalized;
        }

        /// <summary>False where a hole was cut at normalized (u, v).</summary>
        internal bool IsSurfaceInternal(float u, float v)
        {
            if (_holes == null) return true;
            int res = _heightRes - 1;
            int x = Mathf.Clamp((int)(Mathf.Clamp01(u) * res), 0, res - 1), y = Mathf.Clamp((int)(Mathf.Clamp01(v) * res), 0, res - 1);
            return _holes[y, x];
        }

        // ---------------------------------------------------------------- splat maps
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                ResizeAlphamaps(_alphaRes, _layers.Length);
            }
        }

        public int alphamapResolution
        {
            get => _alphaRes;
            set
            {
                _alphaRes = Mathf.Clamp(value, 16, 2048);
                _alphamaps = new float[_alphaRes, _alphaRes, 0];
                ResizeAlphamaps(_alphaRes, _layers.Length);
            }
        }
        public int alphamapLayers => _alphamaps.GetLength(2);

        // Keeps the weights of the layers still there; a map that had none starts fully on layer 0.
        void ResizeAlphamaps(int res, int layers)
        {
            int oldLayers = _alphamaps.GetLength(2);
            if (oldLayers == layers && _alphamaps.GetLength(0) == res) return;
            var a = new float[res, res, layers];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                    for (int l = 0; l < layers; l++)
                        a[y, x, l] = l < oldLayers ? _alphamaps[y, x, l] : (oldLayers == 0 && l == 0 ? 1f : 0f);
            _alphamaps = a;
        }

        /// <summary>Layer weights of a block of the splat map, indexed [y, x, layer].</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            CheckRange(x, y, width, height, _alphaRes, _alphaRes);
            int layers = _alphamaps.GetLength(2);
            var r = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++) r[j, i, l] = _alphamaps[y + j, x + i, l];
            return r;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int h = map.GetLength(0), w = map.GetLength(1), layers = map.GetLength(2);
            CheckRange(x, y, w, h, _alphaRes, _alphaRes);
            if (layers > _alphamaps.GetLength(2)) ResizeAlphamaps(_alphaRes, layers);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    for (int l = 0; l < layers; l++) _alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        // ---------------------------------------------------------------- details
        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])_detailPrototypes.Clone();
            set
            {
                _detailPrototypes = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
                var layers = new int[_detailPrototypes.Length][,];
                for (int i = 0; i < layers.Length; i++)
                    layers[i] = i < _detailLayers.Length ? _detailLayers[i] : new int[_detailRes, _detailRes];
                _detailLayers = layers;
            }
        }

        public int detailWidth => _detailRes;
        public int detailHeight => _detailRes;
        public DetailScatterMode detailScatterMode { get; private set; } = DetailScatterMode.InstanceCountMode;

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            _detailRes = Mathf.Clamp(detailResolution, 0, 4048);
            _detailPerPatch = Mathf.Clamp(resolutionPerPatch, 8, 128);
            _detailLayers = _detailPrototypes.Select(_ => new int[_detailRes, _detailRes]).ToArray();
        }

        public void SetDetailScatterMode(DetailScatterMode mode) => detailScatterMode = mode;

        /// <summary>Densities of one detail layer over a block, indexed [y, x].</summary>
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            CheckRange(xBase, yBase, width, height, _detailRes, _detailRes);
            var src = _detailLayers[layer];
            var r = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) r[y, x] = src[yBase + y, xBase + x];
            return r;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            int h = details.GetLength(0), w = details.GetLength(1);
            CheckRange(xBase, yBase, w, h, _detailRes, _detailRes);
            var dst = _detailLayers[layer];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) dst[yBase + y, xBase + x] = Math.Max(0, details[y, x]);
        }

        // ---------------------------------------------------------------- trees
        public TreePrototype[] treePrototypes
        {
            get => (TreePrototype[])_treePrototypes.Clone();
            set => _treePrototypes = value != null ? (TreePrototype[])value.Clone() : new TreePrototype[0];
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])_trees.Clone();
            set => SetTreeInstances(value, false);
        }
        public int treeInstanceCount => _trees.Length;

        /// <summary>Keeps the trees; with <paramref name="snapToHeightmap"/> each is put on the ground (position.y normalized by size.y).</summary>
        public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap)
        {
            var trees = instances != null ? (TreeInstance[])instances.Clone() : new TreeInstance[0];
            for (int i = 0; i < trees.Length; i++)
            {
                if (trees[i].prototypeIndex < 0 || trees[i].prototypeIndex >= _treePrototypes.Length)
                    throw new ArgumentException($"Tree instance {i} uses prototype {trees[i].prototypeIndex}, out of the {_treePrototypes.Length} prototypes");
                if (snapToHeightmap && _size.y > 0f)
                    trees[i].position.y = GetInterpolatedHeightInternal(trees[i].position.x, trees[i].position.z) / _size.y;
            }
            _trees = trees;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public float detailObjectDensity { get; set; } = 1f;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public int treeMaximumFullLODCount { get; set; } = 50;

        /// <summary>
        /// Not a Unity member: Flush only adds one to it, whereas Unity's Flush pushes pending
        /// terrain changes into effect.
        /// </summary>
        [NonSerialized] internal int _flushCount;

        /// <summary>Applies pending changes; nothing is drawn, so it only counts.</summary>
        public void Flush() { _flushCount++; }

        /// <summary>The ground height under a world position, relative to the terrain's own height (bilinear between samples).</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData d = terrainData;
            if (d == null) return 0f;
            Vector3 origin = transform.position, size = d.size;
            float u = size.x > 0f ? (worldPosition.x - origin.x) / size.x : 0f;
            float v = size.z > 0f ? (worldPosition.z - origin.z) / size.z : 0f;
            return d.GetInterpolatedHeightInternal(u, v);
        }

        /// <summary>A new object holding a Terrain and a TerrainCollider on that data, with the default terrain material.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            var terrain = go.AddComponent<Terrain>();
            terrain.terrainData = assignTerrain;
            terrain.materialTemplate = new Material(Shader.Find("Universal Render Pipeline/Terrain/Lit")) { name = "TerrainLit" };
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }

        internal override string DescribeInternal()
        {
            TerrainData d = terrainData;
            if (d == null) return "terrain without data";
            float lo = 1f, hi = 0f;
            foreach (float h in d.GetHeights(0, 0, d.heightmapResolution, d.heightmapResolution)) { lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
            return string.Format(CultureInfo.InvariantCulture,
                "terrain {0}x{1}x{2}, heightmap {3}, {4} layers, {5} trees, ground y {6:0.##}..{7:0.##}", d.size.x, d.size.y, d.size.z,
                d.heightmapResolution, d.alphamapLayers, d.treeInstanceCount, transform.position.y + lo * d.size.y, transform.position.y + hi * d.size.y);
        }
    }
}
