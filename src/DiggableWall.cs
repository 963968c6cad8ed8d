using UnityEngine;

/// <summary>
/// A sand wall the bottom character can burrow through (DiggingAbility). Sits on the wall's solid
/// collider or on a parent of it; the wall's GameObjects are on the sand-wall layer.
///
/// Gives the burrow and the indicators the wall's shape:
///   - SolidCollider / SolidColliderBounds → the solid sand the character tunnels through
///   - SandBounds                          → the sand art (authored to the collider's size)
///   - entry zones                         → optional boxes marking the soft patches where the
///                                           wall can be dug into; none = anywhere on the wall
///
/// BurrowVisuals carves the hole that follows the character through UpdateHoles / ClearHoles /
/// SetCrackWidth; the values go to the sand renderer's material for its radial-mask shader.
/// </summary>
public class DiggableWall : MonoBehaviour
{
    [Header("Sand")]
    [Tooltip("The wall's solid (non-trigger) collider. Found on this object or its children when empty.")]
    [SerializeField] private Collider solidCollider;
    [Tooltip("Renderer of the sand; its material receives the burrow holes. Found on this object or its children when empty.")]
    [SerializeField] private Renderer sandRenderer;

    [Header("Entry Zones")]
    [Tooltip("Boxes marking the soft patches where the wall can be dug into. Leave empty to allow digging anywhere on the wall.")]
    [SerializeField] private BoxCollider[] entryZones;

    // ── Shader properties ─────────────────────────────────────────────────────

    /// <summary>Up to MaxHoles segments (x1, y1, x2, y2) in world space; the first _HoleCount are valid.</summary>
    private static readonly int HoleSegmentsId = Shader.PropertyToID("_HoleSegments");
    private static readonly int HoleCountId    = Shader.PropertyToID("_HoleCount");
    private static readonly int HoleRadiusId   = Shader.PropertyToID("_HoleRadius");
    private static readonly int CrackWidthId   = Shader.PropertyToID("_CrackWidth");

    private const int MaxHoles = 64;

    // Kept at MaxHoles so the shader array keeps one size; unused slots stay zero.
    private readonly Vector4[] _segments = new Vector4[MaxHoles];
    private Material _sandMaterial;

    // ── Public surface ────────────────────────────────────────────────────────

    public Collider SolidCollider => solidCollider;

    /// <summary>World bounds of the solid collider (the sand art's bounds when there is no collider).</summary>
    public Bounds SolidColliderBounds =>
        solidCollider != null ? solidCollider.bounds : SandBoundsOrSelf();

    /// <summary>World bounds of the sand art (the solid collider's bounds when there is no renderer).</summary>
    public Bounds SandBounds =>
        sandRenderer != null ? sandRenderer.bounds : SolidColliderBounds;

    public bool HasDesignatedEntryZones
    {
        get
        {
            if (entryZones == null) return false;
            foreach (var zone in entryZones)
                if (zone != null) return true;
            return false;
        }
    }

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        if (solidCollider == null)
            foreach (var col in GetComponentsInChildren<Collider>())
                if (!col.isTrigger) { solidCollider = col; break; }
        if (sandRenderer == null)
            sandRenderer = GetComponentInChildren<Renderer>();
    }

    // ── Entry zones ───────────────────────────────────────────────────────────

    /// <summary>
    /// Finds the entry zone whose box surface is nearest to <paramref name="pos"/>, with the
    /// nearest point on it and the distance to it (0 inside the box). False when the wall has no
    /// entry zones.
    /// </summary>
    public bool TryGetNearestEntryZone(Vector3 pos, out BoxCollider zone, out Vector3 closestPoint, out float distance)
    {
        zone         = null;
        closestPoint = pos;
        distance     = float.MaxValue;
        if (entryZones == null) return false;

        foreach (var candidate in entryZones)
        {
            if (candidate == null) continue;
            Vector3 p = candidate.ClosestPoint(pos);
            float   d = Vector3.Distance(pos, p);
            if (d < distance) { zone = candidate; closestPoint = p; distance = d; }
        }
        return zone != null;
    }

    /// <summary>Distance from <paramref name="pos"/> to the nearest entry zone's surface; float.MaxValue without zones.</summary>
    public float NearestEntryZoneDistance(Vector3 pos)
    {
        return TryGetNearestEntryZone(pos, out _, out _, out float distance) ? distance : float.MaxValue;
    }

    // ── Holes (driven by BurrowVisuals) ───────────────────────────────────────

    /// <summary>
    /// Carves the burrow path: the first <paramref name="count"/> world-space segments
    /// (x1, y1, x2, y2) are opened with the given radius.
    /// </summary>
    public void UpdateHoles(Vector4[] segments, int count, float radius)
    {
        count = Mathf.Clamp(count, 0, Mathf.Min(MaxHoles, segments != null ? segments.Length : 0));
        for (int i = 0; i < MaxHoles; i++)
            _segments[i] = i < count ? segments[i] : default;

        Material mat = SandMaterial();
        if (mat == null) return;
        mat.SetVectorArray(HoleSegmentsId, _segments);
        mat.SetFloat(HoleCountId, count);
        mat.SetFloat(HoleRadiusId, radius);
    }

    /// <summary>Closes every hole in the wall.</summary>
    public void ClearHoles()
    {
        UpdateHoles(_segments, 0, 0f);
    }

    /// <summary>Width of the crack rim the shader draws around the holes.</summary>
    public void SetCrackWidth(float width)
    {
        SandMaterial()?.SetFloat(CrackWidthId, width);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>The sand renderer's own material instance, made on first use so other walls sharing the asset keep their holes apart.</summary>
    private Material SandMaterial()
    {
        if (_sandMaterial == null && sandRenderer != null)
            _sandMaterial = sandRenderer.material;
        return _sandMaterial;
    }

    private Bounds SandBoundsOrSelf() =>
        sandRenderer != null ? sandRenderer.bounds : new Bounds(transform.position, Vector3.zero);
}
