using UnityEngine;

/// <summary>
/// Marks a GameObject as a surface the character can cling to and walk upside-down on.
///
/// Place on clingable_ceiling, clingable_wall_left, or clingable_wall_right.
///
/// Flat mode  — character runs along the top face; SurfaceNormal points away from surface.
/// Circular mode — character orbits the surface like a globe; only displacement direction
///   determines gravity, so the surface can be a ring, dome interior, or corner fillet.
/// </summary>
[DisallowMultipleComponent]
public class ClingingSurface : MonoBehaviour
{
    [Tooltip("Enable for cylindrical/circular surfaces — gravity orbits the centre for a full 360° walk-around. Disable for flat ceilings and floors where gravity simply flips.")]
    public bool isCircular = false;

    [Tooltip("Only used when isCircular is true.\nEnable when the character runs on the INSIDE (concave) arc of the surface, e.g. a corner bevel connecting a ceiling to a wall.\nThe surface normal will point inward (toward the sphere centre) so tilt angles match the adjoining flat surfaces seamlessly at every tangent point.\nDisable for a convex sphere the character walks around the outside of.")]
    public bool concaveSurface = false;

    [Header("Surface Size")]
    [Tooltip("Half-width of the surface in world units (X axis). Leave at 0 to auto-detect from the collider or renderer bounds.\nUse this to match an oval/stretched shape exactly.")]
    [SerializeField] private float surfaceWidth = 0f;

    [Tooltip("Half-height of the surface in world units (Y axis). Leave at 0 to auto-detect from the collider or renderer bounds.\nUse this to match an oval/stretched shape exactly.")]
    [SerializeField] private float surfaceHeight = 0f;

    [Tooltip("Radius of a circular surface in world units. Used by GravityShiftAbility to aim gravity toward the centre. Auto-detected from a SphereCollider when left at 0. Ignored when surfaceWidth/surfaceHeight are set.")]
    [SerializeField] private float surfaceRadius = 0f;

    [Tooltip("Direction pointing FROM the surface TOWARD the character while clinging.\nOnly used in flat (non-circular) mode.\n• (0,-1,0) = ceiling  • (0,1,0) = floor  • (±1,0,0) = left/right wall")]
    [SerializeField] private Vector3 surfaceNormal = Vector3.down;

    [Tooltip("Radius around this object's pivot within which a character can initiate a gravity shift.")]
    public float detectionRadius = 3f;

    [Tooltip("When enabled the character walks on the TOP (outside) of the surface and stays upright.\nUse this for curved roads, hills, or ramps where the player approaches from above.\nSet the authored SurfaceNormal to (0,1,0) so it points away from the surface toward the character.\n\nWhen disabled (default) the character clings to the UNDERSIDE and is visually inverted — the classic ceiling/wall-walk behaviour.")]
    [SerializeField] public bool walkTopSide = false;

    [Header("Mesh Conform")]
    [Tooltip("When enabled, the surface normal is derived each frame by raycasting against the mesh collider instead of using the static authored SurfaceNormal. Use this for uneven or strongly curved meshes (e.g. the GRAVITY surfaces). The authored SurfaceNormal is still used as the initial entry hint, so set it to the approximate outward direction (e.g. Vector3.down for a ceiling).")]
    [SerializeField] private bool useMeshConform = false;

    [Tooltip("Max distance of the inward raycast used in Mesh Conform mode. Increase if detection is lost mid-surface; decrease to exit sooner at edges.")]
    [SerializeField] private float meshConformRayDistance = 2.5f;

    // ------------------------------------------------------------------
    public bool WalkTopSide => walkTopSide;
    public Vector3 Center => transform.position;

    /// <summary>Half-width in world units. Uses serialized value, then SphereCollider, then renderer bounds.</summary>
    public float SurfaceHalfWidth =>
        surfaceWidth > 0f ? surfaceWidth : Radius;

    /// <summary>Half-height in world units. Uses serialized value, then SphereCollider, then renderer bounds.</summary>
    public float SurfaceHalfHeight =>
        surfaceHeight > 0f ? surfaceHeight : Radius;

    /// <summary>
    /// Priority order: explicit half-sizes, then surfaceRadius, then the SphereCollider, then the
    /// renderer, then half of detectionRadius.
    /// </summary>
    public float Radius
    {
        get
        {
            // Explicit oval size takes priority over everything.
            if (surfaceWidth > 0f || surfaceHeight > 0f)
                return Mathf.Max(surfaceWidth, surfaceHeight);

            if (surfaceRadius > 0f) return surfaceRadius;

            // Fall back to a SphereCollider on this object.
            if (TryGetComponent<SphereCollider>(out var col))
                return col.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y);

            // Fall back to the renderer bounds — covers large meshes like clingable_top_wide.
            var r = GetComponentInChildren<Renderer>(true);
            // Renderer bounds are world-space, axis-aligned extents, so rotating the mesh changes
            // this value. Because inactive children are included, a hidden renderer can supply the
            // size.
            if (r != null) return Mathf.Max(r.bounds.extents.x, r.bounds.extents.y);

            // The last resort needs no components. With the default detectionRadius 3, this
            // returns 1.5.
            return detectionRadius * 0.5f;
        }
    }

    /// <summary>
    /// The normal is normalised on read, so authored values need not be unit length. A zero vector
    /// stays zero.
    /// </summary>
    public Vector3 SurfaceNormal => surfaceNormal.normalized;

    public bool UseMeshConform => useMeshConform;
    public float MeshConformRayDistance => meshConformRayDistance;
}
