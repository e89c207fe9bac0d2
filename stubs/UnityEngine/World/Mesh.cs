// Stand-in for the Unity engine: Mesh (vertices, triangles, sub-meshes, normals, bounds, combining
// meshes through each instance's matrix), the built-in primitive meshes, CombineInstance and MeshFilter.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
        public int subMeshIndex { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        Bounds _bounds;

        public Mesh() { }

        /// <summary>
        /// Always true in this stub. In Unity, a mesh imported without Read/Write enabled reports
        /// false, and scripts cannot read its data.
        /// </summary>
        public bool isReadable => true;
        internal int vertexCount => _vertices.Length;
        internal int subMeshCount => _subMeshes.Count;
        internal int[] GetTrianglesInternal(int subMesh) => _subMeshes[subMesh];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (_normals.Length != _vertices.Length) _normals = new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        /// <summary>The triangles of every sub-mesh, one after the other; setting them makes one sub-mesh.</summary>
        public int[] triangles
        {
            get => _subMeshes.SelectMany(s => s).ToArray();
            set
            {
                int[] tris = value ?? new int[0];
                if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= _vertices.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                _subMeshes = new List<int[]> { (int[])tris.Clone() };
                RecalculateBounds();
            }
        }

        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            _bounds = b;
        }

        /// <summary>Each vertex normal is the area-weighted average of the normals of the triangles using it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Puts the instances' meshes into this one, each moved by its matrix when <paramref name="useMatrices"/>;
        /// one sub-mesh in all when <paramref name="mergeSubMeshes"/>, else one per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool allNormals = true;
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                int offset = verts.Count;
                foreach (var v in m._vertices) verts.Add(mat.MultiplyPoint3x4(v));
                if (m._normals.Length == m._vertices.Length)
                    foreach (var n in m._normals)
                        norms.Add((mat.rotation * new Vector3(Div(n.x, mat.scale.x), Div(n.y, mat.scale.y), Div(n.z, mat.scale.z))).normalized);
                else allNormals = false;

                int[] src = ci.subMeshIndex >= 0 && ci.subMeshIndex < m._subMeshes.Count ? m._subMeshes[ci.subMeshIndex] : new int[0];
                bool flip = mat.scale.x * mat.scale.y * mat.scale.z < 0f;
                var tris = new int[src.Length];
                for (int i = 0; i + 2 < src.Length; i += 3)
                {
                    tris[i] = src[i] + offset;
                    tris[i + 1] = src[flip ? i + 2 : i + 1] + offset;
                    tris[i + 2] = src[flip ? i + 1 : i + 2] + offset;
                }
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            _vertices = verts.ToArray();
            _normals = allNormals ? norms.ToArray() : new Vector3[0];
            _subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }

        static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        internal Mesh CopyInternal()
        {
            var m = new Mesh { name = name };
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = (Vector3[])_normals.Clone();
            m._subMeshes = _subMeshes.Select(s => (int[])s.Clone()).ToList();
            m._bounds = _bounds;
            return m;
        }

        // ---------------------------------------------------------------- built-in primitives
        /// <summary>The engine's primitive shapes: unit cube, sphere of diameter 1, capsule and cylinder 2 high and 1 wide,
        /// 10x10 plane facing up, 1x1 quad facing -Z.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var b = new MeshBuilder();
            const int Sides = 24;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 v = Vector3.Cross(n, u);
                        Vector3 c = n * 0.5f;
                        u *= 0.5f; v *= 0.5f;
                        b.Quad(c - u - v, c + u - v, c + u + v, c - u + v, n);
                    }
                    break;
                case PrimitiveType.Sphere:
                    b.Lathe(Arc(0f, 0.5f, -90f, 90f, 12), Sides);
                    break;
                case PrimitiveType.Capsule:
                    b.Lathe(Arc(-0.5f, 0.5f, -90f, 0f, 6).Concat(Arc(0.5f, 0.5f, 0f, 90f, 6)).ToList(), Sides);
                    break;
                case PrimitiveType.Cylinder:
                    b.Lathe(new List<(float, float, Vector2)> { (0f, -1f, new Vector2(0, -1)), (0.5f, -1f, new Vector2(0, -1)) }, Sides);
                    b.Lathe(new List<(float, float, Vector2)> { (0.5f, -1f, new Vector2(1, 0)), (0.5f, 1f, new Vector2(1, 0)) }, Sides);
                    b.Lathe(new List<(float, float, Vector2)> { (0.5f, 1f, new Vector2(0, 1)), (0f, 1f, new Vector2(0, 1)) }, Sides);
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z < 10; z++)
                        for (int x = 0; x < 10; x++)
                            b.Quad(new Vector3(x - 5, 0, z - 5), new Vector3(x - 4, 0, z - 5), new Vector3(x - 4, 0, z - 4), new Vector3(x - 5, 0, z - 4), Vector3.up);
                    break;
                case PrimitiveType.Quad:
                    b.Quad(new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0), Vector3.back);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh._vertices = b.Vertices.ToArray();
            mesh._normals = b.Normals.ToArray();
            mesh._subMeshes = new List<int[]> { b.Triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        // Points of a circular arc in the (radius, y) profile plane, centred at height cy.
        static List<(float r, float y, Vector2 n)> Arc(float cy, float radius, float fromDeg, float toDeg, int steps)
        {
            var pts = new List<(float, float, Vector2)>();
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(fromDeg, toDeg, i / (float)steps) * Mathf.Deg2Rad;
                var n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                pts.Add((Mathf.Max(0f, n.x * radius), cy + n.y * radius, n));
            }
            return pts;
        }

        sealed class MeshBuilder
        {
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<int> Triangles = new List<int>();

            int Add(Vector3 p, Vector3 n) { Vertices.Add(p); Normals.Add(n); return Vertices.Count - 1; }

            // Two triangles facing `outward` (the engine's front faces are clockwise seen from the front).
            void QuadIndices(int i0, int i1, int i2, int i3, Vector3 outward)
            {
                Vector3 p0 = Vertices[i0], p1 = Vertices[i1], p2 = Vertices[i2], p3 = Vertices[i3];
                if (Vector3.Dot(Vector3.Cross(p2 - p0, p3 - p1), outward) < 0f) { int t = i1; i1 = i3; i3 = t; }
                Triangles.AddRange(new[] { i0, i1, i2, i0, i2, i3 });
            }

            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n) =>
                QuadIndices(Add(a, n), Add(b, n), Add(c, n), Add(d, n), n);

            // Turns a profile (distance from the Y axis, height, profile normal) around the Y axis.
            internal void Lathe(List<(float r, float y, Vector2 n)> profile, int sides)
            {
                int start = Vertices.Count;
                foreach (var (r, y, n) in profile)
                    for (int j = 0; j < sides; j++)
                    {
                        float a = j * 2f * Mathf.PI / sides;
                        float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                        Add(new Vector3(r * cos, y, r * sin), new Vector3(n.x * cos, n.y, n.x * sin).normalized);
                    }
                for (int i = 0; i + 1 < profile.Count; i++)
                    for (int j = 0; j < sides; j++)
                    {
                        int j1 = (j + 1) % sides;
                        int a = start + i * sides + j, b = start + i * sides + j1, c = start + (i + 1) * sides + j1, d = start + (i + 1) * sides + j;
                        QuadIndices(a, b, c, d, Normals[a] + Normals[b] + Normals[c] + Normals[d]);
                    }
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        [NonSerialized] Mesh _instance;

        /// <summary>This filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) return null;
                if (!ReferenceEquals(sharedMesh, _instance))
                {
                    _instance = sharedMesh.CopyInternal();
                    _instance.name = sharedMesh.name + " Instance";
                    sharedMesh = _instance;
                }
                return _instance;
            }
            set { sharedMesh = value; _instance = value; }
        }
    }
}
