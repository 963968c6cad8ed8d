// Stand-in for Unity's Mesh (vertex data, submeshes, computed bounds and normals) and Terrain height data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps vertex, normal, UV and per-submesh index arrays in memory, computing bounds and
    /// normals on request and building simple primitives; TerrainData holds a heightmap sampled
    /// bilinearly.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[][] m_UVs = new Vector2[8][];
        int[][] m_SubMeshes = { new int[0] };

        public Mesh() { }

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(t => t).ToArray();
            set { m_SubMeshes = new[] { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set { int old = m_SubMeshes.Length; Array.Resize(ref m_SubMeshes, Math.Max(1, value)); for (int i = old; i < m_SubMeshes.Length; i++) m_SubMeshes[i] = new int[0]; }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = (Vector3[])inVertices.Clone();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetUVs(int channel, Vector2[] uvs) => m_UVs[channel] = (Vector2[])uvs.Clone();
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= m_SubMeshes.Length) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex (Unity's clockwise front faces).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    var f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        protected internal override void OnAfterClone()
        {
            m_SubMeshes = (int[][])m_SubMeshes.Clone();
            m_UVs = (Vector2[][])m_UVs.Clone();
        }

        // Arrays are replaced, never written in place, so only the outer slot arrays need their own copy.
        internal void CopyFrom(Mesh src)
        {
            m_Vertices = src != null ? src.m_Vertices : new Vector3[0];
            m_Normals = src != null ? src.m_Normals : new Vector3[0];
            m_UVs = src != null ? (Vector2[][])src.m_UVs.Clone() : new Vector2[8][];
            m_SubMeshes = src != null ? (int[][])src.m_SubMeshes.Clone() : new[] { new int[0] };
            bounds = src != null ? src.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        // Unity's built-in primitive shapes at their usual sizes (cube 1, sphere d 1, capsule/cylinder h 2, quad 1, plane 10).
        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            // These shapes have far fewer vertices than Unity's primitives, and only Quad and
            // Plane get UVs, whereas every Unity primitive has UVs; Unity's Plane is a 10 by 10
            // grid rather than 4 corners.
            var m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Quad: m.Grid(new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f)); break;
                case PrimitiveType.Plane: m.Grid(new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 10f)); break;
                // The 8 corners are shared between faces, so RecalculateNormals gives diagonal
                // corner normals, unlike Unity's cube with 24 vertices and flat face normals.
                case PrimitiveType.Cube:
                    var v = new List<Vector3>();
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    m.m_Vertices = v.ToArray();
                    m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
                    break;
                default:
                    var profile = new List<Vector2>();
                    if (type == PrimitiveType.Cylinder) profile.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    else
                    {
                        float half = type == PrimitiveType.Capsule ? 0.5f : 0f;
                        for (int i = 0; i <= 8; i++)
                        {
                            float a = Mathf.PI * (i / 8f - 0.5f);
                            var p = new Vector2(0.5f * MathF.Cos(a), 0.5f * MathF.Sin(a));
                            if (i <= 4) profile.Add(p - new Vector2(0f, half));
                            if (i > 4 || (i == 4 && half > 0f)) profile.Add(p + new Vector2(0f, half));
                        }
                    }
                    m.Lathe(profile, 16);
                    break;
            }
            m.RecalculateNormals();
            return m;
        }

        void Grid(Vector3 u, Vector3 w)
        {
            m_Vertices = new[] { (-u - w) * 0.5f, (-u + w) * 0.5f, (u + w) * 0.5f, (u - w) * 0.5f };
            SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }

        void Lathe(List<Vector2> profile, int segments)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            foreach (var p in profile)
                for (int s = 0; s < segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(p.x * MathF.Cos(a), p.y, p.x * MathF.Sin(a)));
                }
            for (int r = 0; r + 1 < profile.Count; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * segments + s, b = r * segments + (s + 1) % segments, c = a + segments, d = b + segments;
                    t.AddRange(new[] { a, c, d, a, d, b });
                }
            m_Vertices = v.ToArray();
            triangles = t.ToArray();
        }
    }

    public sealed class TerrainData : Object
    {
        float[,] m_Heights = new float[33, 33];

        public TerrainData() { }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        // heights[y, x] are normalised 0..1 heights (times size.y), as in Unity.
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    m_Heights[yBase + y, xBase + x] = heights[y, x];
        }

        // Bilinear height at normalised (x, y) in 0..1, in world units relative to the terrain.
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = m_Heights.GetLength(0) - 1;
            float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
            int x0 = Math.Min((int)fx, Math.Max(n - 1, 0)), y0 = Math.Min((int)fy, Math.Max(n - 1, 0));
            int x1 = Math.Min(x0 + 1, n), y1 = Math.Min(y0 + 1, n);
            float tx = fx - x0, ty = fy - y0;
            float h = Mathf.Lerp(Mathf.Lerp(m_Heights[y0, x0], m_Heights[y0, x1], tx), Mathf.Lerp(m_Heights[y1, x0], m_Heights[y1, x1], tx), ty);
            return h * size.y;
        }

        protected internal override void OnAfterClone() => m_Heights = (float[,])m_Heights.Clone();
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
