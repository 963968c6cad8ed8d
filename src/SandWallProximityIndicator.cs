using UnityEngine;

/// <summary>
/// Draws a soft pulsing indicator world-space glow around the nearest soft wall when the
/// digging character is within range and not burrowing.
///
/// Activation is single-wall: all instances on the scene cooperate to find the single nearest
/// qualifying wall and only that one lights up.
///
/// SETUP:
///   Add this component to any GameObject that has a DiggableWall.
///   It automatically creates two nested LineRenderers at runtime.
///
/// TUNING TIPS:
///   fadeSpeed       — lower (3–5) = slow organic fade; higher (10+) = snappy
///   waveAmplitude   — 0.03–0.12 is the readable range; higher gets uncanny
///   pulseDepth      — 0.06–0.10 for a gentle breath; 0.2+ looks dangerous
/// </summary>
[RequireComponent(typeof(DiggableWall))]
public class SandWallProximityIndicator : MonoBehaviour
{
    // -------------------------------------------------------
    // Inspector — Ring Shape
    // -------------------------------------------------------

    [Header("Ring Shape")]
    [Tooltip("Radius of the outer ring in world units.")]
    [SerializeField] private float ringRadius = 0.6f;
    [Tooltip("Inner ring drawn at this fraction of ringRadius.")]
    [SerializeField] private float innerRingScale = 0.58f;
    [Tooltip("Number of vertices per ring.")]
    [SerializeField] private int ringSegments = 64;
    [Tooltip("Line width of the outer ring.")]
    [SerializeField] private float outerLineWidth = 0.08f;
    [Tooltip("Line width of the inner ring.")]
    [SerializeField] private float innerLineWidth = 0.04f;

    // -------------------------------------------------------
    // Inspector — Colour
    // -------------------------------------------------------

    [Header("Colour")]
    [Tooltip("HDR emissive colour for the ring. Values > 1 bloom through post-processing.")]
    [SerializeField] private Color ringColor = new Color(4.5f, 1.8f, 0.0f, 1f);

    // -------------------------------------------------------
    // Inspector — Visibility Distances
    // -------------------------------------------------------

    [Header("Visibility Distances")]
    [Tooltip("Distance from the nearest entry/exit zone surface at which alpha reaches 1 (fully visible).")]
    [SerializeField] private float activationDistance = 1.2f;
    [Tooltip("Distance from the nearest entry/exit zone surface at which the indicator begins fading in. Must be > activationDistance.")]
    [SerializeField] private float fadeStartDistance = 3.5f;

    // -------------------------------------------------------
    // Inspector — Animation
    // -------------------------------------------------------

    [Header("Animation")]
    [Tooltip("Outer ring rotation speed in deg/s.")]
    [SerializeField] private float outerRotSpeed = 110f;
    [Tooltip("Inner ring counter-rotation speed in deg/s.")]
    [SerializeField] private float innerRotSpeed = 75f;
    [Tooltip("Number of sine-wave crests on the primary wave.")]
    [SerializeField] private int waveCountA = 4;
    [Tooltip("Number of sine-wave crests on the secondary wave.")]
    [SerializeField] private int waveCountB = 6;
    [Tooltip("Wave travel speed in rad/s.")]
    [SerializeField] private float waveSpeed = 6.5f;
    [Tooltip("Amplitude of the wave distortion on the ring radius.")]
    [SerializeField, Range(0f, 0.35f)] private float waveAmplitude = 0.08f;
    [Tooltip("Pulse speed in rad/s.")]
    [SerializeField] private float pulseSpeed = 5.5f;
    [Tooltip("Depth of the radius pulse (0 = none, 0.55 = ±55% radius).")]
    [SerializeField, Range(0f, 0.55f)] private float pulseDepth = 0.30f;
    [Tooltip("Speed at which alpha lerps toward target (higher = snappier fade). Lower values give a smoother, more organic fade-in/out.")]
    [SerializeField] private float fadeSpeed = 4.5f;
    [Tooltip("Speed at which the ring position slides along the wall surface to track the character. Lower values = smoother glide, higher = more responsive.")]
    [SerializeField] private float trackingSpeed = 3.5f;

    // -------------------------------------------------------
    // Private state
    // -------------------------------------------------------

    private DiggableWall _wall;
    private DiggingAbility _digging;

    private LineRenderer _outerRing;
    private LineRenderer _innerRing;
    private Material _outerMat;
    private Material _innerMat;

    // Animation state
    private float _outerAngle;
    private float _innerAngle;
    private float _wavePhaseA;
    private float _wavePhaseB;
    private float _alpha;

    // Smoothed ring center — lerps toward the projected nearest point on the wall face.
    private Vector3 _ringCenter;
    private bool _ringCenterInit;

    private const float IndicatorZ = -0.5f;

    // Sort order used by the overlay renderers.
    // Must be high enough to appear above all scene sprites regardless of their own sorting orders.
    private const int OverlaySortOrder = 32767;

    // -------------------------------------------------------
    // Frame-batched nearest-wall arbitration (static, resets each frame)
    // -------------------------------------------------------
    // Frame number used to detect when a new Update cycle has started.
    // Every SandWallProximityIndicator registers within a frame; the nearest of a whole frame
    // becomes the winner for the next frame, so all instances agree on one winner.
    private static int _frame = -1;
    private static float _nearestDist = float.MaxValue;
    private static SandWallProximityIndicator _nearest = null;
    private static SandWallProximityIndicator _winner = null;

    // -------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------

    private void Awake()
    {
        _wall = GetComponent<DiggableWall>();
        BuildRings();
        SetVisible(false);
        _ringCenterInit = false;
    }

    private void Start()
    {
        FindDigger();
    }

    private void OnDestroy()
    {
        // The rings and their materials are created at runtime, so they are removed together with
        // this component.
        if (_outerRing != null) DestroyImmediate(_outerRing.gameObject);
        if (_innerRing != null) DestroyImmediate(_innerRing.gameObject);
        Destroy(_outerMat);
        Destroy(_innerMat);
    }

    private void Update()
    {
        // Find digger once if not yet cached
        if (_digging == null) FindDigger();
        // With no DiggingAbility in the scene, the rings stay hidden and the lookup repeats every
        // frame.
        if (_digging == null) { SetVisible(false); return; }

        // Hide while the digger is burrowing
        if (_digging.Phase != DiggingAbility.PhaseType.Idle)
        {
            FadeToZero();
            return;
        }

        // Compute this instance's distance to the character
        float dist = DistanceToEntryZone(_digging.transform.position);

        // Register with the frame-global arbitration (resets automatically each new frame)
        RegisterNearest(dist);

        // Only the nearest wall to the character is allowed to become visible
        if (_winner != this) { FadeToZero(); return; }

        float targetAlpha = ComputeAlpha(dist);

        // Smooth alpha toward target using unscaled delta time.
        // fadeSpeed is treated as a rate constant: alpha spends ~1/fadeSpeed seconds in transit.
        _alpha = Mathf.Lerp(_alpha, targetAlpha, Time.unscaledDeltaTime * fadeSpeed);

        // Fully invisible — skip updating renderers to save a few draw calls.
        if (_alpha < 0.005f) { SetVisible(false); return; }

        // ---- Position: slide ring center toward nearest point on the wall face ----
        // Only computed when the ring is visible.
        Vector3 target = ProjectOntoWallFace(_digging.transform.position);

        // On the first visible frame of an approach, the centre snaps to the entry zone before
        // gliding toward the character. FadeToZero clears the flag again.
        if (!_ringCenterInit)
        {
            _ringCenter = GetEntryZoneCenter();
            _ringCenterInit = true;
        }

        // Lerp at trackingSpeed. Uses unscaledDeltaTime so
        // it keeps moving even if the game is paused.
        _ringCenter = Vector3.Lerp(_ringCenter, target, Time.unscaledDeltaTime * trackingSpeed);

        // ---- Animation ----
        float dt = Time.unscaledDeltaTime;
        _outerAngle += outerRotSpeed * dt;
        _innerAngle -= innerRotSpeed * dt; // counter-rotates

        _wavePhaseA += waveSpeed * dt;
        _wavePhaseB -= waveSpeed * 0.65f * dt;

        // With pulseDepth 0.30 this scale ranges from 0.7 to 1.3. Alpha above 1 is clamped in
        // DrawRing, so the pulse mostly shows on the dim side.
        float pulseScale = 1f + pulseDepth * Mathf.Sin(Time.unscaledTime * pulseSpeed);

        float outerAlpha = _alpha * pulseScale;
        // The inner ring is drawn at 30% of the outer ring's alpha.
        float innerAlpha = _alpha * pulseScale * 0.3f;

        // Pass the overlay material so DrawRing can set color without MPB
        DrawRing(_outerRing, _ringCenter, _outerAngle, ringRadius, outerLineWidth, outerAlpha, _outerMat);
        DrawRing(_innerRing, _ringCenter, _innerAngle, ringRadius * innerRingScale, innerLineWidth, innerAlpha, _innerMat);

        SetVisible(true);
    }

    // -------------------------------------------------------
    // Position helpers
    // -------------------------------------------------------

    /// <summary>
    /// Returns the world-space center of the nearest entry zone (or the collider center as
    /// a fallback when no designated zones are configured). Z is offset by IndicatorZ from this object.
    /// Called once on the frame the ring first becomes visible for each approach.
    /// </summary>
    private Vector3 GetEntryZoneCenter()
    {
        if (_wall.HasDesignatedEntryZones)
        {
            Vector3 charPos = _digging != null
                ? _digging.transform.position
                : transform.position;

            if (_wall.TryGetNearestEntryZone(charPos, out BoxCollider zone, out _, out _))
            {
                Vector3 center = zone.transform.TransformPoint(zone.center);
                center.z = transform.position.z + IndicatorZ;
                return center;
            }
        }

        var col = _wall.SolidCollider;
        Vector3 fallback = col != null ? col.bounds.center : transform.position;
        fallback.z = transform.position.z + IndicatorZ;
        return fallback;
    }

    /// <summary>
    /// Distance from the character to the nearest entry/exit zone surface (nearest edge of
    /// the entry zone box). Falls back to the collider surface distance when there are no
    /// designated entry zones.
    /// </summary>
    private float DistanceToEntryZone(Vector3 charPos)
    {
        if (_wall.HasDesignatedEntryZones)
            return _wall.NearestEntryZoneDistance(charPos);

        var col = _wall.SolidCollider;
        if (col != null)
            return Vector3.Distance(charPos, col.ClosestPoint(charPos));

        return Vector3.Distance(charPos, transform.position);
    }

    /// <summary>
    /// Projects charPos onto the nearest entry zone face, giving the correct wall-surface
    /// target for the ring. Prefers designated entry zones over the full collider so the
    /// ring sits at the narrow soft patch rather than the whole wall face center.
    /// </summary>
    private Vector3 ProjectOntoWallFace(Vector3 charPos)
    {
        var col = _wall.SolidCollider;

        // Prefer the entry zone that the character is approaching from
        if (_wall.HasDesignatedEntryZones &&
            _wall.TryGetNearestEntryZone(charPos, out BoxCollider zone, out _, out _))
        {
            return ProjectOntoBoxFace(zone, charPos);
        }

        // Fall back to projecting onto the full collider face
        if (col != null)
        {
            Bounds b = col.bounds;
            Vector3 rel = charPos - b.center;
            Vector3 ext = b.extents;

            // The face is chosen on the axis where the point lies farther outside the bounds.
            // Example: extents (1,2) and rel (3,1) give dx=2 and dy=-1, so it projects onto the
            // right X face with y clamped.
            float dxPen = Mathf.Abs(rel.x) - ext.x;
            float dyPen = Mathf.Abs(rel.y) - ext.y;

            Vector3 p;
            if (dxPen >= dyPen)
            {
                p.x = b.center.x + Mathf.Sign(rel.x) * ext.x;
                p.y = Mathf.Clamp(charPos.y, b.min.y, b.max.y);
                p.z = transform.position.z + IndicatorZ;
            }
            else
            {
                p.y = b.center.y + Mathf.Sign(rel.y) * ext.y;
                p.x = Mathf.Clamp(charPos.x, b.min.x, b.max.x);
                p.z = transform.position.z + IndicatorZ;
            }
            return p;
        }

        // Last resort: centre of this GameObject
        return new Vector3(transform.position.x, transform.position.y, transform.position.z + IndicatorZ);
    }

    /// <summary>
    /// Projects <paramref name="charPos"/> onto the nearest face plane of <paramref name="box"/>,
    /// returning a world-space point on that face. Z is offset by IndicatorZ from this object so
    /// the ring appears in front of the wall regardless of the collider's local Z offset.
    /// </summary>
    private Vector3 ProjectOntoBoxFace(BoxCollider box, Vector3 charPos)
    {
        // Transform character into box local space
        Vector3 local = box.transform.InverseTransformPoint(charPos) - box.center;
        Vector3 halfSize = box.size * 0.5f;

        // Penetration depth per axis (positive = outside along that axis)
        float dxOut = Mathf.Abs(local.x) - halfSize.x;
        float dyOut = Mathf.Abs(local.y) - halfSize.y;

        Vector3 faceLocal;
        if (dxOut >= dyOut)
        {
            // Project onto left or right face (X face)
            faceLocal.x = Mathf.Sign(local.x) * halfSize.x;
            faceLocal.y = Mathf.Clamp(local.y, -halfSize.y, halfSize.y);
            faceLocal.z = 0f;
        }
        else
        {
            // Project onto top or bottom face (Y face)
            faceLocal.y = Mathf.Sign(local.y) * halfSize.y;
            faceLocal.x = Mathf.Clamp(local.x, -halfSize.x, halfSize.x);
            faceLocal.z = 0f;
        }

        // The point is built in box-local space and mapped back, so the box's rotation and scale
        // are respected. Only Z is then overridden.
        Vector3 world = box.transform.TransformPoint(faceLocal + box.center);
        world.z = transform.position.z + IndicatorZ;
        return world;
    }

    // -------------------------------------------------------
    // Visibility helpers
    // -------------------------------------------------------

    private float ComputeAlpha(float dist)
    {
        if (dist <= activationDistance) return 1f;
        if (dist >= fadeStartDistance) return 0f;
        // t runs from 0 at fadeStartDistance to 1 at activationDistance. With 1.2 and 3.5, a
        // distance of 2.35 gives t=0.5 and alpha 0.5, and 1.775 gives t=0.75 and alpha about
        // 0.844. Equal distances are caught by the early returns before this division.
        float t = 1f - (dist - activationDistance) / (fadeStartDistance - activationDistance);
        return t * t * (3f - 2f * t); // smoothstep
    }

    private void FadeToZero()
    {
        _alpha = Mathf.Lerp(_alpha, 0f, Time.unscaledDeltaTime * fadeSpeed);
        if (_alpha < 0.005f)
        {
            _alpha = 0f;
            // Alpha snaps to exactly 0 here so the next approach starts from invisible.
            _ringCenterInit = false; // reset so ring snaps to wall on next approach
            SetVisible(false);
            return;
        }
        DrawRing(_outerRing, _ringCenter, _outerAngle, ringRadius, outerLineWidth, _alpha, _outerMat);
        DrawRing(_innerRing, _ringCenter, _innerAngle, ringRadius * innerRingScale, innerLineWidth, _alpha * 0.3f, _innerMat);
        SetVisible(true);
    }

    /// <summary>
    /// Compares this instance's character-distance against the current frame's minimum.
    /// The first call of each new frame makes the previous frame's nearest the winner (none when
    /// nothing registered in that frame) and starts a clean slate.
    /// </summary>
    private void RegisterNearest(float dist)
    {
        int frame = Time.frameCount;
        if (frame != _frame)
        {
            _winner = frame == _frame + 1 ? _nearest : null;
            _frame = frame;
            _nearestDist = float.MaxValue;
            _nearest = null;
        }

        // The comparison is strict, so on equal distances the instance that registered first keeps
        // the win.
        if (dist < _nearestDist)
        {
            _nearestDist = dist;
            _nearest = this;
        }
    }

    // -------------------------------------------------------
    // Drawing
    // -------------------------------------------------------

    /// <summary>
    /// Draws a circular ring of radius <paramref name="radius"/> centred at
    /// <paramref name="center"/>, offset by <paramref name="baseAngleDeg"/>.
    /// The ring vertices are perturbed by two overlapping sine waves for a
    /// "gooey" organic boundary. Fading is done through the alpha of the
    /// material colour; the HDR colour values (> 1.0) drive bloom.
    ///
    /// Rendering is done via a LineRenderer, which keeps the ring readable
    /// when the camera is tilted a few degrees above the horizontal.
    /// </summary>
    private void DrawRing(LineRenderer lr, Vector3 center, float baseAngleDeg,
                          float radius, float lineWidth, float alpha,
                          Material mat = null)
    {
        float baseRad = baseAngleDeg * Mathf.Deg2Rad;

        // This writes ringSegments + 1 points, the last one repeating the first angle. The loop
        // bound must stay equal to the positionCount set in MakeRing.
        for (int i = 0; i <= ringSegments; i++)
        {
            float theta = baseRad + (i / (float)ringSegments) * Mathf.PI * 2f;

            // Two-wave superposition produces the characteristic "gobby" membrane boundary
            float wave = waveAmplitude * (
                Mathf.Sin(theta * waveCountA + _wavePhaseA) * 0.6f +
                Mathf.Sin(theta * waveCountB - _wavePhaseB) * 0.4f
            );
            float r = radius * (1f + wave);

            Vector3 pt = center + new Vector3(Mathf.Cos(theta) * r, Mathf.Sin(theta) * r, 0f);
            // Z stays at the Z carried by center, IndicatorZ in front of this wall.
            pt.z = center.z;
            lr.SetPosition(i, pt);
        }

        lr.startWidth = lineWidth;
        lr.endWidth = lineWidth;

        // Use the dedicated overlay material directly — no MPB lazy-instancing issues.
        // Fall back to lr.sharedMaterial if mat is null.
        Color col = ringColor;
        col.a = Mathf.Clamp01(alpha);
        if (mat != null)
        {
            mat.color = col;
        }
        else
        {
            lr.sharedMaterial.color = col;
        }
    }

    // -------------------------------------------------------
    // Renderer construction
    // -------------------------------------------------------

    private void BuildRings()
    {
        _outerMat = MakeMat();
        _innerMat = MakeMat();
        _outerRing = MakeRing("SandIndicator_Outer", _outerMat, outerLineWidth);
        _innerRing = MakeRing("SandIndicator_Inner", _innerMat, innerLineWidth);
    }

    private Material MakeMat()
    {
        Shader shader = Shader.Find("Custom/IndicatorOverlay");
        if (shader == null)
        {
            // Fallback: Sprites/Default
            Debug.LogWarning("[SandWallProximityIndicator] Shader 'Custom/IndicatorOverlay' not found. Indicator will not render above geometry. Make sure IndicatorOverlay.shader is in Assets/Materials/.", this);
            shader = Shader.Find("Sprites/Default");
        }
        // If the fallback shader is used too, the overlay queue still orders the draw but gives no
        // guarantee of appearing above geometry.
        return new Material(shader) { renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay };
    }

    private LineRenderer MakeRing(string goName, Material mat, float w)
    {
        var go = new GameObject(goName);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        // This count must match the ringSegments + 1 points written in DrawRing. Changing
        // ringSegments at runtime breaks that match.
        lr.positionCount = ringSegments + 1;
        lr.startWidth = w;
        lr.endWidth = w;
        lr.useWorldSpace = true;
        lr.loop = true;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.sortingOrder = OverlaySortOrder;
        lr.material = mat;

        // Fixed white gradient so the per-instance color lives only in the material
        var grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        );
        lr.colorGradient = grad;

        for (int i = 0; i <= ringSegments; i++)
            lr.SetPosition(i, Vector3.zero);

        return lr;
    }

    // -------------------------------------------------------
    // Character lookup
    // -------------------------------------------------------

    private void FindDigger()
    {
        // With SortMode.None, which DiggingAbility comes first is unspecified when several exist.
        var all = FindObjectsByType<DiggingAbility>(FindObjectsSortMode.None);
        if (all.Length == 0) return;
        // Just grab any DiggingAbility in the scene
        _digging = all[0];
    }

    // -------------------------------------------------------
    // Visibility toggle
    // -------------------------------------------------------

    private void SetVisible(bool v)
    {
        if (_outerRing != null) _outerRing.enabled = v;
        if (_innerRing != null) _innerRing.enabled = v;
    }

    // -------------------------------------------------------
    // Gizmos for scene editing
    // -------------------------------------------------------

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.45f, 0.05f, 0.12f);
        // These spheres are centred on this transform, while the distances at runtime are measured
        // from the entry zone or collider surface.
        Gizmos.DrawWireSphere(transform.position, fadeStartDistance);
        Gizmos.color = new Color(1f, 0.45f, 0.05f, 0.35f);
        Gizmos.DrawWireSphere(transform.position, activationDistance);
    }
}
