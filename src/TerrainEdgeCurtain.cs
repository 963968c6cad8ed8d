/*
 * Generates a strip mesh that hangs from one terrain edge down to a fixed world height. Rebuild
 * runs on every enable, in edit mode as well as play mode, and from the context menu. It samples
 * the terrain height at evenly spaced points along the chosen edge and makes a top and a bottom
 * vertex for each sample. It then joins neighbouring pairs into quads and replaces the mesh made
 * by the previous rebuild on the MeshFilter.
 */
using UnityEngine;

/// <summary>
/// Runtime visual helper that builds a vertical curtain mesh hanging from one
/// edge of a Terrain down to a fixed world-space height.
///
/// The mesh is generated at runtime from the terrain heightmap so no manual
/// mesh authoring is required.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class TerrainEdgeCurtain : MonoBehaviour
{
    public enum TerrainEdge
    {
        Front,
        Back,
        Left,
        Right,
    }

    [Header("Source")]
    [SerializeField] private Terrain _terrain;

    [Header("Edge")]
    [Tooltip("Which terrain edge the curtain follows. Front = minimum Z, Back = maximum Z, Left = minimum X, Right = maximum X.")]
    [SerializeField] private TerrainEdge _edge = TerrainEdge.Front;
    /// <summary>
    /// Positive values push the curtain outward on every edge: Front subtracts it from Z, Back adds
    /// it to Z, Left subtracts it from X and Right adds it to X.
    /// </summary>
    [Tooltip("Moves the curtain along its normal (positive = toward camera for Front edge).")]
    [SerializeField] private float _forwardOffset = 0f;

    [Header("Shape")]
    [Tooltip("Number of horizontal samples. Higher = more faithful to the terrain heightmap.")]
    [SerializeField, Range(8, 512)] private int _sampleCount = 128;
    /// <summary>
    /// This is an absolute world Y, not relative to the terrain, so every bottom vertex shares it
    /// whatever the terrain height above.
    /// </summary>
    [Tooltip("World-space Y the curtain hangs down to.")]
    [SerializeField] private float _bottomY = -5f;

    [Header("Rendering")]
    [Tooltip("Sorting layer name. Must match an existing sorting layer in the project.")]
    [SerializeField] private string _sortingLayerName = "Default";
    [Tooltip("Order within the sorting layer. Higher values render on top.")]
    [SerializeField] private int _sortingOrder = 0;

    private MeshFilter _meshFilter;
    private MeshRenderer _meshRenderer;
    private Mesh _mesh;

    private void OnEnable()
    {
        _meshFilter = GetComponent<MeshFilter>();
        _meshRenderer = GetComponent<MeshRenderer>();
        Rebuild();
    }

    [ContextMenu("Rebuild")]
    public void Rebuild()
    {
        if (_terrain == null)
        {
            Debug.LogWarning("[TerrainEdgeCurtain] No Terrain assigned.", this);
            return;
        }

        if (_meshFilter == null) _meshFilter = GetComponent<MeshFilter>();
        if (_meshRenderer == null) _meshRenderer = GetComponent<MeshRenderer>();

        var data = _terrain.terrainData;
        Vector3 origin = _terrain.transform.position;
        Vector3 size = data.size;

        // At least two columns keeps columns - 1 above zero, so the division below is valid and
        // there is at least one quad; 128 columns give 256 vertices, 127 quads and 762 triangle
        // indices.
        int columns = Mathf.Max(2, _sampleCount);
        // The top row fills indices 0 to columns - 1 and the bottom row fills columns to 2 *
        // columns - 1, in the same order.
        Vector3[] vertices = new Vector3[columns * 2];
        Vector2[] uvs = new Vector2[columns * 2];
        int[] triangles = new int[(columns - 1) * 6];

        for (int i = 0; i < columns; i++)
        {
            // t runs from 0 to 1 inclusive, so the first and last samples land exactly on the
            // terrain corners; with 128 columns, i = 64 gives 64 / 127, about 0.504.
            float t = (float)i / (columns - 1);

            // Sample the terrain height along the chosen edge.
            float u, v;
            Vector3 topPos;
            switch (_edge)
            {
                case TerrainEdge.Front:
                    u = t; v = 0f;
                    topPos = new Vector3(origin.x + t * size.x, 0f, origin.z - _forwardOffset);
                    break;
                case TerrainEdge.Back:
                    u = t; v = 1f;
                    topPos = new Vector3(origin.x + t * size.x, 0f, origin.z + size.z + _forwardOffset);
                    break;
                case TerrainEdge.Left:
                    u = 0f; v = t;
                    topPos = new Vector3(origin.x - _forwardOffset, 0f, origin.z + t * size.z);
                    break;
                default:
                    u = 1f; v = t;
                    topPos = new Vector3(origin.x + size.x + _forwardOffset, 0f, origin.z + t * size.z);
                    break;
            }

            // GetInterpolatedHeight takes normalized coordinates and returns height relative to
            // the terrain, so the terrain's Y position is added to get world height.
            topPos.y = origin.y + data.GetInterpolatedHeight(u, v);

            Vector3 bottomPos = new Vector3(topPos.x, _bottomY, topPos.z);
            // Vertices are stored in this object's local space, so moving this object or the
            // terrain afterwards misaligns the curtain until the next rebuild.
            vertices[i] = transform.InverseTransformPoint(topPos);
            vertices[i + columns] = transform.InverseTransformPoint(bottomPos);

            // V is 1 along the top and 0 along the bottom, while U follows t along the edge.
            uvs[i] = new Vector2(t, 1f);
            uvs[i + columns] = new Vector2(t, 0f);
        }

        int triangleIndex = 0;
        for (int i = 0; i < columns - 1; i++)
        {
            int topA = i;
            int topB = i + 1;
            int botA = i + columns;
            int botB = i + 1 + columns;

            // Each quad is split into two triangles with the same winding, so the whole strip
            // faces one way; reversing the vertex order would flip which side is front-facing.
            triangles[triangleIndex++] = topA;
            triangles[triangleIndex++] = botA;
            triangles[triangleIndex++] = topB;

            triangles[triangleIndex++] = topB;
            triangles[triangleIndex++] = botA;
            triangles[triangleIndex++] = botB;
        }

        // Each rebuild allocates a new mesh and destroys the one the previous rebuild made.
        if (_mesh != null)
        {
            // Destroy is deferred and only works in play mode, so edit mode needs
            // DestroyImmediate; skipping this would leave a new unused mesh behind after every
            // rebuild.
            if (Application.isPlaying) Destroy(_mesh);
            else DestroyImmediate(_mesh);
        }
        var mesh = new Mesh { name = "TerrainEdgeCurtain" };
        _mesh = mesh;
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        _meshFilter.sharedMesh = mesh;
        _meshRenderer.sortingLayerName = _sortingLayerName;
        _meshRenderer.sortingOrder = _sortingOrder;
    }
}
