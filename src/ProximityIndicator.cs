using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Runs after components with a lower execution order, so ability state read in Update is already
/// current this frame.
/// </summary>
[DefaultExecutionOrder(20)]
public class ProximityIndicator : MonoBehaviour
{
    public enum IndicatorMode
    {
        Black = 0,
        White = 1
    }

    [Header("Mode")]
    [SerializeField] private IndicatorMode mode = IndicatorMode.Black;

    [Header("Ring Shape")]
    [SerializeField] private int ringSegments = 48;
    [SerializeField] private float lineWidth = 0.07f;

    [Header("Homing")]
    [Tooltip("Ring radius at the far detection edge.")]
    [SerializeField] private float farRadius = 1.0f;
    [Tooltip("Ring radius multiplier at full proximity. 1 = exact surface fit.")]
    [SerializeField] private float nearScale = 1.1f;
    [Tooltip("Centre lerp speed toward the interaction point.")]
    [SerializeField] private float homingSpeed = 10f;

    [Header("Animation")]
    [SerializeField] private float rotationSpeed = 60f;
    [SerializeField] private float waveAmplitude = 0.06f;
    [SerializeField] private int   waveCount = 5;
    [SerializeField] private float waveSpeed = 4f;

    [Header("Fade")]
    [SerializeField] private float fadeSpeed = 10f;

    [Header("Colour")]
    [Tooltip("Blue — used when mode = Black.")]
    [SerializeField] private Color blackColor = new Color(0.2f, 0.8f, 3.0f, 1f);
    [Tooltip("Yellow — used when mode = White.")]
    [SerializeField] private Color whiteColor = new Color(3.0f, 2.0f, 0.2f, 1f);

    private LineRenderer   _ring;
    private Material       _mat;
    /// <summary>
    /// Shared by every instance and by both scans; a scan sees at most 16 colliders, and any beyond
    /// that are ignored.
    /// </summary>
    private static readonly Collider[] _overlap = new Collider[16];

    private float   _alpha;
    private float   _angle;
    private float   _wavePhase;
    private Vector3 _ringCenter;
    private bool    _centerInit;

    private GravityShiftAbility _shift;
    private DiggingAbility      _digging;

    /// <summary>
    /// Queue 4999 draws after the transparent queue, and ZTest Always keeps the ring visible
    /// through geometry.
    /// </summary>
    private const int OverlayQueue = 4999;
    private const int SortOrder    = 0x7FFF;

    // ── Unity ─────────────────────────────────────────────────────────────────

    private void Awake()
    {
        _shift   = GetComponent<GravityShiftAbility>();
        _digging = GetComponent<DiggingAbility>();
        BuildRing();
        // Hidden until a tick finds a target, so nothing draws at the origin before the first
        // position is set.
        _ring.enabled = false;
    }

    private void OnDestroy()
    {
        // The ring's material is made at runtime, so it is not released with the ring.
        Destroy(_mat);
    }

    private void Update()
    {
        switch (mode)
        {
            case IndicatorMode.Black: TickBlack(); break;
            case IndicatorMode.White: TickWhite(); break;
        }
    }

    // ── Black — gravity shift anchor ──────────────────────────────────────────

    private void TickBlack()
    {
        // Hide when already attached or gravity is already inverted.
        if (_shift != null && (_shift.IsClinging || _shift.IsGravityInverted))
        { Fade(0f); return; }

        float scanRange = _shift != null ? _shift.ScanRadius : 4f;
        var cs = NearestCling(scanRange, out float dist);
        if (cs == null) { Fade(0f); return; }

        // Linear closeness is 0 at the scan edge and 1 at contact. Squaring it for the fade keeps
        // the ring faint until near, e.g. raw 0.5 gives alpha target 0.25.
        float raw  = Mathf.Clamp01(1f - dist / scanRange);
        float t    = raw * raw;
        Fade(t);
        // Below this alpha the ring would be invisible, so it is disabled rather than drawn.
        if (_alpha < 0.005f) { _ring.enabled = false; return; }
        _ring.enabled = true;

        Vector3 contact = ClingContactPoint(cs);

        // At full proximity the ring fits the surface; at distance it's a big preview.
        float nearR = cs.isCircular
            ? cs.Radius * nearScale
            : Mathf.Max(cs.SurfaceHalfWidth * 0.30f, 0.4f);

        // Radius and centre use the unsquared raw value, so the ring shrinks and moves linearly
        // while its brightness grows quadratically.
        float radius   = Mathf.Lerp(farRadius, nearR, raw);
        Vector3 target = Vector3.Lerp(transform.position + Vector3.up * (farRadius * 0.4f), contact, raw);

        HomeCenter(target);
        DrawRing(_ringCenter, radius, raw, blackColor);
    }

    // ── White — dig entry anchor ──────────────────────────────────────────────

    private void TickWhite()
    {
        if (_digging == null) { Fade(0f); return; }
        // Any dig phase other than Idle means the player is burrowing, so the ring shows the exit
        // instead of the entry.
        if (_digging.Phase != DiggingAbility.PhaseType.Idle) { TickWhiteExit(); return; }

        // The scan reaches 2.5 times the detection radius, but closeness is measured against the
        // detection radius alone, so walls beyond it clamp to zero.
        float range = _digging.DetectionRadius * 2.5f;
        var wall = NearestWall(range, out float dist);
        if (wall == null || !_digging.IsNearSandWall) { Fade(0f); return; }

        float raw = Mathf.Clamp01(1f - dist / _digging.DetectionRadius);
        float t   = raw * raw;
        Fade(t);
        if (_alpha < 0.005f) { _ring.enabled = false; return; }
        _ring.enabled = true;

        Vector3 entry = WallEntry(wall);
        Bounds  b     = wall.SolidColliderBounds;
        // Fits the ring to the wall's smaller half-extent, never below 0.3, e.g. extents 2 by 0.5
        // with nearScale 1.1 gives 0.55.
        float   solidR = Mathf.Min(b.extents.x, b.extents.y) * nearScale;
        solidR = Mathf.Max(solidR, 0.3f);
        float radius   = Mathf.Lerp(farRadius, solidR, raw);
        Vector3 target = Vector3.Lerp(transform.position, entry, raw);

        HomeCenter(target);
        DrawRing(_ringCenter, radius, raw, whiteColor);
    }

    // ── White — exit anchor (while burrowing, fade in as launch charges) ────

    private void TickWhiteExit()
    {
        // The exit ring appears only once launch is available, and then fades toward full
        // strength.
        if (!_digging.LaunchAvailable) { Fade(0f); return; }
        Fade(1f); _ring.enabled = true;

        // Find the wall we entered through — it will be the one we exit from.
        var wall = NearestWall(6f, out _);
        if (wall == null) return;

        Vector3 exit = WallExit(wall);
        Bounds  b    = wall.SolidColliderBounds;
        float   r    = Mathf.Min(b.extents.x, b.extents.y) * nearScale;
        r = Mathf.Max(r, 0.3f);

        HomeCenter(exit);
        DrawRing(_ringCenter, r, 1f, whiteColor);
    }

    // ── Anchor helpers ────────────────────────────────────────────────────────

    /// Closest surface point on the collider nearest to the player.
    private Vector3 ClingContactPoint(ClingingSurface cs)
    {
        if (cs.isCircular)
        {
            var dir = transform.position - cs.Center;
            dir.z = 0f;
            // When the player sits on the centre the direction is undefined, so it falls back to
            // the bottom of the circle.
            var norm = dir.magnitude > 0.001f ? dir.normalized : Vector3.down;
            return cs.Center + norm * cs.Radius;
        }

        // Box mode: clamp player X onto the surface line.
        var sp = cs.transform.position;
        return new Vector3(
            Mathf.Clamp(transform.position.x, sp.x - cs.SurfaceHalfWidth, sp.x + cs.SurfaceHalfWidth),
            sp.y,
            transform.position.z);
    }

    /// For the white diggable wall: find the closest entry point on its bounds.
    private Vector3 WallEntry(DiggableWall wall)
    {
        Bounds b   = wall.SolidColliderBounds;
        Vector3 pos = transform.position;

        float cx = Mathf.Clamp(pos.x, b.min.x, b.max.x);
        float cy = Mathf.Clamp(pos.y, b.min.y, b.max.y);

        // If player is fully inside, project onto the shortest axis face.
        if (pos.x > b.min.x && pos.x < b.max.x && pos.y > b.min.y && pos.y < b.max.y)
        {
            float dl = pos.x - b.min.x, dr = b.max.x - pos.x;
            float dd = pos.y - b.min.y, du = b.max.y - pos.y;
            float m  = Mathf.Min(dl, dr, dd, du);
            if      (m == dl) cx = b.min.x;
            else if (m == dr) cx = b.max.x;
            else if (m == dd) cy = b.min.y;
            else              cy = b.max.y;
        }

        return new Vector3(cx, cy, transform.position.z);
    }

    /// For the white diggable wall: where the player will break through while burrowing.
    /// Ray-cast from the player's current position along burrow direction to find the
    /// far wall face.
    private Vector3 WallExit(DiggableWall wall)
    {
        Bounds b  = wall.SolidColliderBounds;
        Vector3 pos = transform.position;
        Vector2 dir = _digging.BurrowDirection;

        // Fallback to entry if dir is zero.
        if (dir.sqrMagnitude < 0.001f) return WallEntry(wall);

        // Ray-vs-AABB intersection (2D, XY plane): distance to the exit face on each axis.
        float tx = float.MaxValue;
        float ty = float.MaxValue;
        // Distance along dir to the face the ray moves toward. A negative value means the face is
        // behind, so that axis stays at MaxValue.
        if (Mathf.Abs(dir.x) > 0.001f) { float tc = ((dir.x > 0f ? b.max.x : b.min.x) - pos.x) / dir.x; if (tc >= 0f) tx = tc; }
        if (Mathf.Abs(dir.y) > 0.001f) { float tc = ((dir.y > 0f ? b.max.y : b.min.y) - pos.y) / dir.y; if (tc >= 0f) ty = tc; }

        // Pick the closest exit face; fall back to the entry point if none lies ahead.
        float t = Mathf.Min(tx, ty);
        if (t >= float.MaxValue || float.IsInfinity(t)) return WallEntry(wall);

        Vector3 exit = pos + new Vector3(dir.x, dir.y, 0f) * t;
        exit.z = transform.position.z;
        return exit;
    }

    // ── Proximity scans ───────────────────────────────────────────────────────

    private ClingingSurface NearestCling(float radius, out float dist)
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, radius,
                                                   _overlap, ~0,
                                                   QueryTriggerInteraction.Collide);
        ClingingSurface best = null;
        float bestD = float.MaxValue;

        for (int i = 0; i < count; i++)
        {
            var col = _overlap[i];
            // Skips the player's own colliders so its body never counts as a surface.
            if (col.transform.IsChildOf(transform)) continue;

            var cs = col.GetComponent<ClingingSurface>();
            if (cs == null) cs = col.GetComponentInParent<ClingingSurface>();
            if (cs == null) continue;

            // A circular surface is measured from its rim, clamped to 0 when inside. Other shapes
            // use the collider's closest point.
            float d = cs.isCircular
                ? Mathf.Max(0f, Vector3.Distance(transform.position, cs.Center) - cs.Radius)
                : Vector3.Distance(transform.position, col.ClosestPoint(transform.position));

            if (d < bestD) { bestD = d; best = cs; }
        }

        dist = bestD;
        return best;
    }

    private DiggableWall NearestWall(float radius, out float dist)
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, radius,
                                                   _overlap, ~0,
                                                   QueryTriggerInteraction.Collide);
        DiggableWall best = null;
        float bestD = float.MaxValue;

        for (int i = 0; i < count; i++)
        {
            var col  = _overlap[i];
            var wall = col.GetComponent<DiggableWall>();
            if (wall == null) wall = col.GetComponentInParent<DiggableWall>();
            if (wall == null) continue;

            var b  = wall.SolidColliderBounds;
            Vector3 pos = transform.position;
            // Gap to the XY bounds on each axis, zero when inside on that axis, so a point inside
            // the box has distance 0.
            float dx = Mathf.Max(0f, Mathf.Max(b.min.x - pos.x, pos.x - b.max.x));
            float dy = Mathf.Max(0f, Mathf.Max(b.min.y - pos.y, pos.y - b.max.y));
            float d  = Mathf.Sqrt(dx * dx + dy * dy);

            if (d < bestD) { bestD = d; best = wall; }
        }

        dist = bestD;
        return best;
    }

    // ── Ring drawing ──────────────────────────────────────────────────────────

    private void HomeCenter(Vector3 target)
    {
        // The first call after a full fade snaps to the target, so the ring does not sweep in from
        // a stale position.
        if (!_centerInit) { _ringCenter = target; _centerInit = true; }
        // Unscaled time keeps homing, spin and fade running while timeScale is 0. The factor is
        // not clamped, so with a long frame dt*speed reaches 1 or more and the centre snaps to the
        // target.
        _ringCenter = Vector3.Lerp(_ringCenter, target, Time.unscaledDeltaTime * homingSpeed);
    }

    private void DrawRing(Vector3 center, float radius, float t, Color color)
    {
        float dt = Time.unscaledDeltaTime;
        // Spins at 30% speed when far and full speed when close.
        _angle      += rotationSpeed * Mathf.Lerp(0.3f, 1f, t) * dt;
        _wavePhase  += waveSpeed * dt;

        float amp = waveAmplitude * t;

        float baseAngle = _angle * Mathf.Deg2Rad;
        // Writes ringSegments+1 points to fill positionCount. The last point repeats the first
        // angle plus a full turn.
        for (int i = 0; i <= ringSegments; i++)
        {
            float a    = baseAngle + (i / (float)ringSegments) * Mathf.PI * 2f;
            // Radius oscillates by amp times itself with waveCount lobes around the circle.
            // Amplitude is zero when far and full at contact.
            float wave = radius * (1f + amp * Mathf.Sin(a * waveCount + _wavePhase));
            _ring.SetPosition(i, center + new Vector3(Mathf.Cos(a) * wave,
                                                       Mathf.Sin(a) * wave, 0f));
        }

        float w = Mathf.Lerp(lineWidth * 0.4f, lineWidth, t);
        _ring.startWidth = w;
        _ring.endWidth   = w;

        // With additive One/One blending, multiplying by alpha dims the colour. HDR components
        // above 1 allow a bloom-style glow. URP Unlit reads _BaseColor and the sprite shader _Color,
        // so both are set.
        Color lit = color * _alpha;
        _mat.SetColor("_Color", lit);
        _mat.SetColor("_BaseColor", lit);
    }

    private void Fade(float target)
    {
        _alpha = Mathf.Lerp(_alpha, target, Time.unscaledDeltaTime * fadeSpeed);
        // The ring is dimmed here too, so early returns that only fade still dim it in place.
        Color lit = (mode == IndicatorMode.Black ? blackColor : whiteColor) * _alpha;
        _mat.SetColor("_Color", lit);
        _mat.SetColor("_BaseColor", lit);
        // Only snaps to zero while fading out, and then hides the ring. Resetting _centerInit here
        // makes the next appearance re-snap its centre.
        if (_alpha < 0.005f && target < 0.005f)
        {
            _alpha      = 0f;
            _centerInit = false;
            _ring.enabled = false;
        }
    }

    // ── Build ─────────────────────────────────────────────────────────────────

    private void BuildRing()
    {
        // Shader.Find returns null rather than a fake object, so ?? falls back to the built-in
        // sprite shader when URP Unlit is absent.
        var shader = Shader.Find("Universal Render Pipeline/Unlit")
                  ?? Shader.Find("Sprites/Default");
        _mat = new Material(shader);
        _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _mat.SetInt("_ZWrite",   0);
        _mat.SetInt("_ZTest",    (int)UnityEngine.Rendering.CompareFunction.Always);
        _mat.renderQueue = OverlayQueue;

        var go = new GameObject("ProxRing");
        // Parented to the player so it is destroyed with it. Positions are world-space, so parent
        // movement does not offset them.
        go.transform.SetParent(transform, false);
        _ring                    = go.AddComponent<LineRenderer>();
        _ring.positionCount      = ringSegments + 1;
        _ring.loop               = true;
        _ring.useWorldSpace      = true;
        _ring.shadowCastingMode  = ShadowCastingMode.Off;
        _ring.receiveShadows     = false;
        _ring.sortingOrder       = SortOrder;
        _ring.material           = _mat;
        _ring.startWidth         = lineWidth;
        _ring.endWidth           = lineWidth;
    }
}
