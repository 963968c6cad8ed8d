// Stand-in for Unity's renderer components: material slots, property blocks, sorting and bounds (no drawing).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer keeps material slots, a property sheet and sorting values. Subclasses override
    /// ComputeBounds, mostly by mapping a mesh, sprite or point box through ToWorld, and both
    /// bounds and isVisible build on that. Reading material swaps slot 0 for a per-renderer copy,
    /// tracked in m_Own, which sharedMaterial, sharedMaterials and cloning reset. Nothing is drawn.
    /// </summary>
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Stretch = 0 }

    public class Renderer : Component
    {
        Material[] m_Mats = new Material[0];
        bool[] m_Own = new bool[0];
        PropertySheet m_Block = new PropertySheet();
        int m_SortingLayer;
        static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int> { ["Default"] = 0 };

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get => m_SortingLayer; set => m_SortingLayer = value; }
        public string sortingLayerName
        {
            get { foreach (var kv in s_Layers) if (kv.Value == m_SortingLayer) return kv.Key; return ""; }
            set { var n = value ?? ""; if (!s_Layers.TryGetValue(n, out m_SortingLayer)) s_Layers[n] = m_SortingLayer = s_Layers.Count; }
        }

        // Reading .material gives this renderer its own copy of the assigned material, once.
        public Material material
        {
            get
            {
                if (m_Mats.Length == 0 || m_Mats[0] == null) return null;
                if (!m_Own[0]) { m_Mats[0] = new Material(m_Mats[0]) { name = m_Mats[0].name + " (Instance)" }; m_Own[0] = true; }
                return m_Mats[0];
            }
            set => sharedMaterial = value;
        }
        public Material sharedMaterial
        {
            get => m_Mats.Length > 0 ? m_Mats[0] : null;
            set
            {
                if (m_Mats.Length == 0) { m_Mats = new Material[1]; m_Own = new bool[1]; }
                m_Mats[0] = value; m_Own[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Mats.Clone();
            set { m_Mats = value == null ? new Material[0] : (Material[])value.Clone(); m_Own = new bool[m_Mats.Length]; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = new PropertySheet(properties?.m_Props);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); foreach (var kv in m_Block.values) dest.m_Props.values[kv.Key] = kv.Value; }

        public Bounds bounds => ComputeBounds();
        internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);

        // Visible when enabled on an active object and inside the frustum of some enabled camera.
        public bool isVisible
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
                // Visibility here is a frustum test of the bounds against each camera, with no
                // rendering behind it. Unity instead reports whether the renderer was actually
                // drawn by any camera, including the scene view and shadow passes.
                var planes = new Plane[6];
                var b = bounds;
                foreach (var cam in Camera.allCameras)
                {
                    GeometryUtility.CalculateFrustumPlanes(cam, planes);
                    if (GeometryUtility.TestPlanesAABB(planes, b)) return true;
                }
                return false;
            }
        }

        // A clone shares the source's materials but owns none of them, so its first .material read copies.
        protected internal override void OnAfterClone() { m_Block = new PropertySheet(m_Block); m_Own = new bool[m_Mats.Length]; }

        // World AABB of a local box under this renderer's transform.
        internal Bounds ToWorld(Bounds local)
        {
            var t = transform;
            Vector3 mn = local.min, mx = local.max;
            var b = new Bounds(t.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }

        static Material s_SpriteDefault;
        internal static Material SpriteDefault => s_SpriteDefault != null ? s_SpriteDefault
            : (s_SpriteDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" });

        internal static void ResetState() { s_SpriteDefault = null; GL.invertCulling = false; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ComputeBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? ToWorld(mesh.bounds) : base.ComputeBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // No skinning: the pose is the bind pose, in this renderer's local space (scaled by its transform when asked).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.CopyFrom(sharedMesh);
            if (!useScale) return;
            var verts = mesh.vertices;
            var s = transform.lossyScale;
            for (int i = 0; i < verts.Length; i++) verts[i] = Vector3.Scale(verts[i], s);
            mesh.vertices = verts;
            mesh.RecalculateBounds();
        }

        internal override Bounds ComputeBounds() => sharedMesh != null ? ToWorld(sharedMesh.bounds) : base.ComputeBounds();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        protected internal override void OnAddedInternal() => sharedMaterial = SpriteDefault;
        internal override Bounds ComputeBounds() => sprite != null ? ToWorld(sprite.bounds) : base.ComputeBounds();
    }

    public class SpriteMask : Renderer
    {
        public bool isCustomRangeActive { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingOrder { get; set; }
        public int frontSortingLayerID { get; set; }
        public int backSortingLayerID { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();

        internal override Bounds ComputeBounds()
        {
            if (m_Positions.Length == 0) return base.ComputeBounds();
            // Only the points are boxed and the line's widths add nothing, unlike Unity's line
            // bounds.
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            return useWorldSpace ? b : ToWorld(b);
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }

        // No trail points are kept, so there is nothing to erase.
        public void Clear() { }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteShapeRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }
}
