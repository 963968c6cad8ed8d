using UnityEngine;

// Wavy neon outline ring drawn on the dirt face where the launch ray exits,
// shown while a burrow launch is available.
//
// Shape: primary sine wave (3 cycles) + secondary sine wave (5 cycles),
// moving at different speeds so crests don't align.
//
// Two overlapping LineRenderers (outer full-size + inner smaller) give the layered
// neon path illustration. Both counter-rotate slowly.
public class BurrowLaunchIndicator : MonoBehaviour
{
    [Header("Ring Shape")]
    [Tooltip("Radius of the outer ring in world units.")]
    [SerializeField] private float ringRadius      = 0.7f;
    [Tooltip("Inner ring drawn at this fraction of ringRadius.")]
    [SerializeField] private float innerRingScale  = 0.6f;
    [Tooltip("Number of vertices per ring.")]
    [SerializeField] private int   ringSegments    = 64;
    [Tooltip("Line width of the outer ring.")]
    [SerializeField] private float outerLineWidth  = 0.07f;
    [Tooltip("Line width of the inner ring.")]
    [SerializeField] private float innerLineWidth  = 0.04f;

    [Header("Colour")]
    [Tooltip("HDR launch-ready colour (bright urgent yellow).")]
    [SerializeField] private Color launchColor    = new Color(3.0f, 2.2f, 0.4f, 1.0f);

    [Header("Animation")]
    [Tooltip("Outer ring rotation speed in deg/s.")]
    [SerializeField] private float outerRotSpeed   = 160f;
    [Tooltip("Inner ring counter-rotation speed in deg/s.")]
    [SerializeField] private float innerRotSpeed   = 100f;
    [Tooltip("Number of sine-wave crests on the primary wave.")]
    [SerializeField] private int   waveCountA      = 3;
    [Tooltip("Number of sine-wave crests on the secondary wave.")]
    [SerializeField] private int   waveCountB      = 5;
    [Tooltip("Wave travel speed (radians/s).")]
    [SerializeField] private float waveSpeed       = 6.0f;
    [Range(0f, 0.35f)]
    [SerializeField] private float waveAmplitude   = 0.12f;
    [SerializeField] private float pulseSpeed      = 7.0f;
    [Range(0f, 0.5f)]
    [SerializeField] private float pulseDepth      = 0.28f;

    [Header("Fade")]
    [SerializeField] private float fadeSpeed       = 12f;

    private LineRenderer   _outerRing;
    private LineRenderer   _innerRing;
    private Material       _outerMat;
    private Material       _innerMat;
    private float          _outerAngle;
    private float          _innerAngle;
    private float          _wavePhaseA;
    private float          _wavePhaseB;
    private float          _alpha;

    // Ring centre tracks toward the actual exit point rather than snapping.
    private Vector3        _ringCenter;
    private bool           _centerInit;

    // Covers World Space UI (default 0–10) and all particle layers.
    private const int OverlayQueue = 4999;

    private static Collider[] _overlapBuf = new Collider[8];

    [Header("References")]
    [Tooltip("DiggingAbility on the same character.")]
    [SerializeField] private DiggingAbility diggingAbility;

    void Awake()
    {
        BuildRings();
        SetVisible(false);
    }

    void OnDestroy()
    {
        // Both materials were created at runtime in BuildRings.
        Destroy(_outerMat);
        Destroy(_innerMat);
    }

    void Update()
    {
        bool wantsVisible = (diggingAbility != null) && diggingAbility.LaunchAvailable;
        float targetAlpha = wantsVisible ? 1f : 0f;
        // Exponential approach with factor dt×12. At 60 fps about 20% of the remaining gap closes
        // each frame, so the ring fades in or out in roughly a quarter second.
        _alpha = Mathf.Lerp(_alpha, targetAlpha, Time.unscaledDeltaTime * fadeSpeed);

        // Below this threshold the ring hides and the next show snaps to the exit point instead of
        // sliding in from a stale spot.
        if (_alpha < 0.005f)
        {
            SetVisible(false);
            _centerInit = false;
            return;
        }
        SetVisible(true);

        Vector3 exitPoint = FindExitPoint();

        if (!_centerInit)
        {
            _ringCenter = exitPoint;
            _centerInit = true;
        }
        // Follow exit point smoothly using unscaled time so the ring still tracks during brief hit-stop pauses.
        _ringCenter = Vector3.Lerp(_ringCenter, exitPoint, Time.unscaledDeltaTime * 14f);

        float dt = Time.unscaledDeltaTime;
        _outerAngle += outerRotSpeed * dt;
        _innerAngle -= innerRotSpeed * dt;
        _wavePhaseA += waveSpeed * dt;
        _wavePhaseB -= waveSpeed * 0.65f * dt;  // offset speed keeps crests from aligning

        // pulse ranges from 1−pulseDepth to 1+pulseDepth (0.72 to 1.28 by default). Alpha above 1
        // is clamped in DrawRing.
        float pulse      = 1f + pulseDepth * Mathf.Sin(Time.unscaledTime * pulseSpeed);
        float outerAlpha = _alpha * pulse;
        float innerAlpha = _alpha * pulse * 0.45f;

        DrawRing(_outerRing, _ringCenter, _outerAngle, ringRadius,
                 outerLineWidth, outerAlpha);
        DrawRing(_innerRing, _ringCenter, _innerAngle, ringRadius * innerRingScale,
                 innerLineWidth, innerAlpha);
    }

    private Vector3 FindExitPoint()
    {
        // Use OverlapSphere instead of CircleCast. CircleCast's container shape sits at the
        // origin during sweeping, so a collider directly overlapping the player could report
        // an implausibly small hit distance. OverlapSphere finds it reliably with no distance
        // requirement.
        const float probeRadius = 8f;  // generous — covers any realistic wall distance

        // Only as many overlaps as the buffer holds are returned. A full buffer may have missed the
        // nearest wall, so the buffer doubles and the query repeats until every overlap fits.
        int hitCount = Physics.OverlapSphereNonAlloc(
            transform.position, probeRadius, _overlapBuf, ~0,
            QueryTriggerInteraction.Collide);
        while (hitCount == _overlapBuf.Length)
        {
            _overlapBuf = new Collider[_overlapBuf.Length * 2];
            hitCount = Physics.OverlapSphereNonAlloc(
                transform.position, probeRadius, _overlapBuf, ~0,
                QueryTriggerInteraction.Collide);
        }

        // Pick the DiggableWall nearest to the player centre.
        DiggableWall best    = null;
        float        bestDist = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            // Unity's == null, not ??, as the editor hands back a "null" object for a missing
            // component.
            DiggableWall wall = _overlapBuf[i].GetComponent<DiggableWall>();
            if (wall == null) wall = _overlapBuf[i].GetComponentInParent<DiggableWall>();
            if (wall == null) continue;

            float d = Vector3.Distance(transform.position,
                                       _overlapBuf[i].ClosestPoint(transform.position));
            if (d < bestDist) { bestDist = d; best = wall; }
        }

        if (best == null)
            return transform.position + Vector3.up; // fallback — no dirt wall nearby

        // Sand face = the collider's nearest corner/edge, which coincides with the
        // sand texture boundary since collider and sand are authored to the same size.
        Bounds wb = best.SandBounds;

        // Use the player's current launch direction so the ring shows where the
        // character will actually exit, not just the movement direction.
        Vector3 pos     = transform.position;
        Vector2 rayDir  = diggingAbility != null ? diggingAbility.BurrowDirection : Vector2.right;
        if (rayDir.sqrMagnitude < 0.001f) rayDir = Vector2.right;

        // Find where the launch ray exits the sand bounds.
        // Compute hit distance for each axis independently to avoid per-axis clamping.
        float tX = float.MaxValue, tY = float.MaxValue;
        // An axis with near-zero direction can never exit, so it stays at MaxValue and the other
        // axis decides.
        if (Mathf.Abs(rayDir.x) > 0.001f)
        {
            float bx = rayDir.x > 0 ? wb.max.x : wb.min.x;
            float t  = (bx - pos.x) / rayDir.x;
            // A negative t means the bound is behind the ray. This happens when the player is
            // already past that face.
            if (t >= 0f) tX = t;
        }
        if (Mathf.Abs(rayDir.y) > 0.001f)
        {
            float by = rayDir.y > 0 ? wb.max.y : wb.min.y;
            float t  = (by - pos.y) / rayDir.y;
            if (t >= 0f) tY = t;
        }

        float tMin = Mathf.Min(tX, tY);
        // MaxValue is reached only when neither axis yields a forward exit. The ring then sits on
        // the player.
        if (float.IsInfinity(tMin) || tMin == float.MaxValue)
            return pos; // ray doesn't exit through sand bounds from current position

        // Example: at pos.x = 2, direction (1, 0), and max.x = 5, tMin is 3 and the exit is at x =
        // 5.
        Vector3 exitPoint = pos + ((Vector3)rayDir) * tMin;
        exitPoint.z = transform.position.z; // keep ring at the player's z
        return exitPoint;
    }

    private void DrawRing(LineRenderer lr, Vector3 center, float baseAngleDeg,
                          float baseRadius, float lineWidth, float alpha)
    {
        float baseRad = baseAngleDeg * Mathf.Deg2Rad;
        // The loop uses ringSegments + 1 points (0 to 64), which matches positionCount in
        // MakeRing. The last point repeats the first angle.
        for (int i = 0; i <= ringSegments; i++)
        {
            float t = baseRad + ((float)i / ringSegments) * Mathf.PI * 2f;
            // Two sine waves with different crest counts, moving in opposite
            // phase directions, create asymmetric, organic bulges.
            float wave =
                Mathf.Sin(t * waveCountA + _wavePhaseA) * 0.6f +  // primary (0.6 weight)
                Mathf.Sin(t * waveCountB - _wavePhaseB) * 0.4f;   // secondary (0.4 weight, counter-phase)
            // The wave sum lies in −1 to 1, so the radius stays within baseRadius × (1 ±
            // waveAmplitude). For the outer ring that is 0.7 × (0.88 to 1.12).
            float r = baseRadius * (1f + waveAmplitude * wave);
            lr.SetPosition(i, center + new Vector3(Mathf.Cos(t) * r, Mathf.Sin(t) * r, 0));
        }
        lr.startWidth = lineWidth;
        lr.endWidth   = lineWidth;

        Color c = launchColor;
        c.a = Mathf.Clamp01(alpha);
        // The shared material is this ring's own _outerMat or _innerMat, so tinting it makes no
        // per-renderer copy.
        lr.sharedMaterial.color = c;
    }

    private void BuildRings()
    {
        _outerMat  = MakeMat();
        _innerMat  = MakeMat();
        _outerRing = MakeRing("BurrowIndicator_Outer", _outerMat, outerLineWidth);
        _innerRing = MakeRing("BurrowIndicator_Inner", _innerMat, innerLineWidth);
    }

    private Material MakeMat()
    {
        var m = new Material(Shader.Find("Sprites/Default"));
        m.renderQueue = OverlayQueue;
        // SrcAlpha with One gives additive blending, so overlapping rings brighten instead of
        // covering each other.
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        m.SetInt("_ZWrite",   0);
        return m;
    }

    private LineRenderer MakeRing(string goName, Material mat, float w)
    {
        var go = new GameObject(goName);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        // ringSegments is read only here. Changing it at runtime would make DrawRing write past
        // positionCount.
        lr.positionCount   = ringSegments + 1;
        lr.startWidth      = w;
        lr.endWidth        = w;
        lr.useWorldSpace   = true;
        lr.loop            = true;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows    = false;
        lr.sortingOrder      = 32767; // in-front-of-everything; queue 4999 handles occlusion
        lr.material          = mat;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f),          new GradientAlphaKey(1f, 1f) });
        lr.colorGradient = grad;
        for (int i = 0; i <= ringSegments; i++) lr.SetPosition(i, Vector3.zero);
        return lr;
    }

    private void SetVisible(bool v)
    {
        if (_outerRing != null) _outerRing.enabled = v;
        if (_innerRing != null) _innerRing.enabled = v;
    }
}
