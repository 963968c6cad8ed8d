using UnityEngine;

// =============================================================================
// InteractionIndicator.cs  -  SandOverhaul
//
// SandWall  — sand-entry chevron that fades in as the character gets close,
//             floats just in front of the nearest sand surface, and points
//             along the burrow direction when the launch window opens.
//
// Projectile — ring centred on this object, sized from the catch radius.
//
// ClingingSurface — ring centred on the cling surface.
//
// CompoundCling — ring that follows the nearest of several child cling surfaces.
// =============================================================================

/// <summary>
/// Distance-driven ring/chevron indicator. Type is chosen in the Inspector.
/// Shows from a DISTANT falloff through to INTIMATE proximity. Sand-wall arrows and
/// cling rings are shown only for the nearest instance of their kind.
/// </summary>
public class InteractionIndicator : MonoBehaviour
{
    public enum IndicatorType
    {
        SandWall,
        Projectile,
        ClingingSurface,
        CompoundCling
    }

    [Header("Indicator Type")]
    [SerializeField] private IndicatorType indicatorType;

    [Header("Visibility Distances")]
    [SerializeField] private float activationDistanceOverride;
    [SerializeField] private float fadeStartDistanceOverride;

    public enum CharacterFilter { Both, WhiteOnly, BlackOnly }
    [Header("Character Filter")]
    [SerializeField] private CharacterFilter allowedCharacters = CharacterFilter.WhiteOnly;

    [Header("Sand Arrow (SandWall only)")]
    [Tooltip("Size of the chevron — scales both arm length and separation.")]
    [SerializeField] private float arrowLength        = 0.55f;
    [Tooltip("Length of each chevron arm in world units.")]
    [SerializeField] private float arrowHeadLength    = 0.45f;
    [Tooltip("Half-angle of the chevron arms in degrees (wider = more open V shape).")]
    [SerializeField] private float arrowHeadAngle     = 35f;
    [Tooltip("Line width of the chevron segments.")]
    [SerializeField] private float arrowLineWidth     = 0.12f;
    [Tooltip("How far the chevron tip floats in front of the wall surface (world units).")]
    [SerializeField] private float surfaceOffset      = 0.12f;
    [Tooltip("Pulse speed in radians/second.")]
    [SerializeField] private float pulseSpeed         = 3.5f;
    [Tooltip("Pulse scale amplitude (0 = none, 0.15 = ±15% size).")]
    [SerializeField] private float pulseAmplitude     = 0.15f;

    [Header("Ring Shape (non-SandWall types)")]
    [SerializeField] private float ringRadiusScale    = 1.15f;
    [SerializeField] private float innerRingScale     = 0.7f;
    [SerializeField] private int   ringSegments       = 64;
    [SerializeField] private float outerLineWidth     = 0.05f;
    [SerializeField] private float innerLineWidth     = 0.03f;

    [Header("Ring Wave Animation")]
    [SerializeField] private int   waveCountA         = 3;
    [SerializeField] private int   waveCountB         = 5;
    [SerializeField] private float waveSpeedMax       = 5f;

    [Header("Colour")]
    [SerializeField] private Color whiteCharColor     = new Color(2.0f, 1.5f, 0.3f, 1f);
    [SerializeField] private Color blackCharColor     = new Color(0.2f, 1.0f, 2.2f, 1f);
    [Tooltip("Arrow colour override for the LaunchAvailable (exit) state. Alpha 0 = use same colour as entry arrow.")]
    [SerializeField] private Color launchTint         = new Color(0.3f, 2.0f, 1.2f, 1f);

    [Tooltip("Assign the IndicatorOverlay shader asset here to avoid Shader.Find() failing in builds.")]
    [SerializeField] private Shader indicatorOverlayShader;

    // -------------------------------------------------------------------------
    // Runtime
    // -------------------------------------------------------------------------
    private LineRenderer _outerRing,  _innerRing;
    private Material     _outerMat,   _innerMat;

    private LineRenderer _arrowArmL,  _arrowArmR;
    private Material     _arrowMat;

    private Collider       _ownCollider;
    private Bounds         _worldBounds;
    private bool           _boundsValid;
    private Transform      _charWhite,      _charBlack;
    private DiggingAbility _digging;
    private ClingingSurface _clingingSurface;
    private GravityShiftAbility _gravityShift;
    private bool _isMeshSandWall;
    private int  _ownColliderMask;
    private int  _occluderMask; // set in CacheBoundsAndRadius() for sand walls

    private static readonly Collider[] _solidBuf = new Collider[8];

    private float _activationRadius;
    private float _fadeStartRadius  = 10f;
    private float _baseRingRadius   = 1f;
    private float _outerAngle;
    private float _innerAngle;
    private float _wavePhaseA;
    private float _wavePhaseB;
    private float _currentAlpha;
    private Color _activeColor;
    private float _arrowAlpha;
    private float _pulsePhase;

    // Last resolved surface point and arrow direction (used while fading out)
    private Vector3 _lastSurfacePoint;
    private Vector3 _lastArrowDir;
    private bool _sandFadingOut;

    // -------------------------------------------------------------------------
    // Z-depth
    // Every vertex this script writes — arrow, outer ring, inner ring — uses the
    // same constant Z so they always share one plane.
    // -------------------------------------------------------------------------
    private const float IndicatorZ = -0.5f;

    // -------------------------------------------------------------------------
    // Animation constants
    // -------------------------------------------------------------------------
    private const float RadiusFar      = 1.10f;
    private const float RadiusNear     = 0.50f;
    private const float OuterRotFar    = 4.0f;
    private const float OuterRotNear   = 140.0f;
    private const float InnerRotFar    = 3.0f;
    private const float InnerRotNear   = 90.0f;
    private const float PulseFar       = 0.5f;
    private const float PulseNear      = 6.0f;
    private const float WaveAmpFar     = 0.01f;
    private const float WaveAmpNear    = 0.09f;

    // -------------------------------------------------------------------------
    // Compound ClingingSurface support
    // Populated in Start() when IndicatorType == CompoundCling.
    // Each child ClingingSurface gets paired with its sibling solid Collider.
    // -------------------------------------------------------------------------
    private struct ClingPair
    {
        public ClingingSurface surface;
        public Collider solid;
    }
    private ClingPair[] _clingPairs;

    // Persistent ring center, lerped toward the nearest single surface each frame.
    // Lerping the final chosen surface point smooths transitions between surfaces.
    private Vector3 _compoundRingCenter;
    private bool    _compoundCenterInit;

    private const float FadeMultDefault = 3f;
    private const float FadeMultLong    = 8f;

    // -------------------------------------------------------------------------
    // Cached once per frame by Update() so LateUpdate() / SmoothFadeToZero()
    // can draw without re-calling FindObjectsByType or NearestAllowedDistance.
    // -------------------------------------------------------------------------
    private float     _cachedDist;
    private Transform _cachedCloser;
    private Vector3   _cachedCenter;

    private static readonly int ColorId = Shader.PropertyToID("_Color");

    // -------------------------------------------------------------------------
    // Cross-instance priority
    // -------------------------------------------------------------------------
    private static int _clingFrame              = -1;
    private static float _nearestClingDist      = float.MaxValue;
    private static InteractionIndicator _nearestClingWinner = null;

    private static int _sandFrame           = -1;
    private static float _nearestSandDist  = float.MaxValue;
    private static InteractionIndicator _nearestSand       = null;
    private static InteractionIndicator _nearestSandWinner = null;

    // 8 compass directions for mesh-face probing.
    private static readonly Vector2[] _probeDir8 =
    {
        Vector2.right, Vector2.left,  Vector2.up,    Vector2.down,
        new Vector2(0.707f,  0.707f), new Vector2(-0.707f,  0.707f),
        new Vector2(0.707f, -0.707f), new Vector2(-0.707f, -0.707f)
    };

    // -------------------------------------------------------------------------
    // 8-direction surface probes used to resolve a character's distance/point
    // against a mesh sand-wall surface (instead of Bounds).
    // -------------------------------------------------------------------------
    private static readonly Vector2[] _probeDirections =
    {
        Vector2.right, Vector2.left,  Vector2.up,    Vector2.down,
        new Vector2(0.707f,  0.707f), new Vector2(-0.707f,  0.707f),
        new Vector2(0.707f, -0.707f), new Vector2(-0.707f, -0.707f)
    };

    private void Awake()
    {
        // Own collider — skip triggers (e.g. detection spheres).
        // GetComponentsInChildren covers composite layouts where the actual
        // surface collider lives on a child.
        var allCols = GetComponentsInChildren<Collider>();
        foreach (var col in allCols)
            if (!col.isTrigger) { _ownCollider = col; break; }
        _clingingSurface = GetComponent<ClingingSurface>();
        CacheBoundsAndRadius();
        if (indicatorType == IndicatorType.SandWall) BuildArrow();
        else                                         BuildRings();
        SetVisible(false);
        _activeColor = AllowsWhite() ? whiteCharColor : blackCharColor;
    }

    private void Start()
    {
        FindCharacters();
        ReadAbilityRadii();
        // Build compound pair list AFTER FindCharacters so _charWhite/_charBlack
        // are never accessed before they're assigned.
        if (indicatorType == IndicatorType.CompoundCling)
            BuildClingPairs();
    }

    // -------------------------------------------------------------------------
    // Update — frame logic + cache. ClingingSurface rings are drawn in
    // LateUpdate (see below) once every instance has registered its distance.
    // -------------------------------------------------------------------------
    private void Update()
    {
        if (_charWhite == null || _charBlack == null)
        {
            FindCharacters();
            ReadAbilityRadii();
        }

        if (indicatorType == IndicatorType.SandWall)
        {
            UpdateSandArrow(); // draws immediately — arrow uses cross-instance fade
            return;
        }

        if (indicatorType == IndicatorType.CompoundCling)
        {
            UpdateCompoundCling();
            return;
        }

        _cachedDist   = NearestAllowedDistance(out _cachedCloser);
        _cachedCenter = GetCenter(_cachedCloser);

        if (indicatorType == IndicatorType.ClingingSurface)
        {
            RegisterNearestCling(_cachedDist);  // name the nearest cling indicator
            AdvanceAnimation(_cachedDist);      // wave phases advance every frame
        }
        else
        {
            DrawFrame(_cachedDist, _cachedCloser, _cachedCenter);
        }
    }

    // -------------------------------------------------------------------------
    // LateUpdate — ClingingSurface rings draw here, after every Update, so the
    // nearest-cling winner for this frame is known.
    // -------------------------------------------------------------------------
    private void LateUpdate()
    {
        // SandWall draws synchronously in Update.
        if (indicatorType == IndicatorType.SandWall)
            return;

        if (indicatorType == IndicatorType.ClingingSurface)
        {
            // Non-winners fade rather than hide at once, so switching the nearest cling surface
            // cross-fades between rings.
            if (_nearestClingWinner != this)
                SmoothFadeToZero();
            else
                DrawFrame(_cachedDist, _cachedCloser, _cachedCenter);
            return;
        }
    }

    // =========================================================================
    // SandWall — chevron arrow with surface offset + pulse + exit relocation
    // =========================================================================
    private void UpdateSandArrow()
    {
        if (_digging == null) { SetVisible(false); return; }

        bool isTracking    = _digging.Phase != DiggingAbility.PhaseType.Idle;
        bool launchAvail   = _digging.LaunchAvailable;
        // An idle ability with a non-zero LastEntryPoint is treated as just having exited; a
        // recorded point exactly at the origin is indistinguishable from none.
        bool hasExitPoint  = !isTracking && _digging.LastEntryPoint != Vector3.zero;

        // Fade out while burrowing without a launch window, or once idle with a
        // recorded entry point.
        if ((isTracking && !launchAvail) || hasExitPoint)
        {
            _sandFadingOut = true;
            FadeArrow(fast: true, drawAtLast: true);
            return;
        }

        // The fade-out has ended and no launch window is open — hide the arrow.
        if (_sandFadingOut && !launchAvail)
        {
            _sandFadingOut = false;
            _arrowAlpha    = 0f;
            SetVisible(false);
            return;
        }

        _sandFadingOut = false;
        float dist = CharDist(GetCloserChar());
        // Must run before the winner check below: the first call of a frame names its winner.
        RegisterNearestSand(dist);

        // Another sand wall has a closer active character — fade this one out.
        if (_nearestSandWinner != this) { FadeArrow(fast: false, drawAtLast: false); return; }

        // This wall is the nearest active — fade in
        Transform closer = GetCloserChar();
        if (closer == null) { FadeArrow(fast: false, drawAtLast: false); return; }

        // Half a unit up so the arrow aims from the body rather than from the feet.
        Vector3 charPos = closer.position + Vector3.up * 0.5f; // upper body
        if (!TryGetSurfacePoint(charPos, launchAvail, out Vector3 surfPt, out Vector3 arrowDir))
        {
            // No visible sand face — fade this wall out.
            FadeArrow(fast: false, drawAtLast: false);
            return;
        }

        _lastSurfacePoint = surfPt;
        _lastArrowDir     = arrowDir;

        // Fade in toward target alpha
        float targetAlpha = ComputeAlpha(dist);
        // Frame-rate independent exponential approach on unscaled time, so the arrow still fades
        // while the game is paused or slowed.
        _arrowAlpha = Mathf.Lerp(_arrowAlpha, targetAlpha, Time.unscaledDeltaTime * 14f);

        // Advance pulse phase
        _pulsePhase += pulseSpeed * Time.unscaledDeltaTime;

        // Below this threshold the arrow is hidden entirely rather than drawn nearly transparent.
        if (_arrowAlpha < 0.005f) { SetVisible(false); return; }

        Color entryColor = IsWhite(closer) ? whiteCharColor : blackCharColor;
        // A launchTint with alpha at or below 0.01 means the entry colour is reused for the launch
        // state.
        Color arrowColor = launchAvail && launchTint.a > 0.01f ? launchTint : entryColor;

        DrawArrow(surfPt, arrowDir, arrowColor, _arrowAlpha);
    }

    // Two cases:
    //
    // LAUNCH EDGE (launchEdge == true and a DiggingAbility is known):
    //   The arrow sits at the character's position and points along
    //   DiggingAbility.BurrowDirection.
    //
    // ENTRY EDGE (fallback):
    //   Uses _ownCollider.ClosestPoint() to find the sand surface nearest the character
    //   (or a mesh-face probe when the character is inside the collider), and the arrow
    //   points from the character toward that surface.
    // Returns false when _ownCollider is null or no surface point could be found.
    // -------------------------------------------------------------------------
    private bool TryGetSurfacePoint(Vector3 charPos, bool launchEdge, out Vector3 surfPt, out Vector3 arrowDir)
    {
        surfPt   = Vector3.zero;
        arrowDir = Vector3.right;

        if (_ownCollider == null) return false;

        if (launchEdge && _digging != null)
        {
            // Mark the character's position and point the arrow along the burrow direction.
            Vector2 bd = _digging.BurrowDirection;
            arrowDir = new Vector3(bd.x, bd.y, 0f);
            surfPt   = new Vector3(charPos.x, charPos.y, transform.position.z);
            return true;
        }

        // Fallback: nearest point on the sand collider.
        Vector3 close = _ownCollider.ClosestPoint(charPos);
        Vector3 diff  = close - charPos;
        // ClosestPoint returns the query point itself when the character is inside or on the
        // collider; the mesh probe then finds a face to aim at instead.
        if (diff.sqrMagnitude < 0.0001f)
        {
            close = GetNearestMeshFace(charPos);
            diff = close - charPos;
            // Still zero length means no usable direction, so the caller fades the arrow.
            if (diff.sqrMagnitude < 0.0001f)
                return false;
        }
        arrowDir = diff.normalized;
        // Pull the anchor back toward the character so the chevron floats in front of the face
        // instead of inside it.
        surfPt   = close - arrowDir * surfaceOffset;
        surfPt.z = transform.position.z;
        return true;
    }

    private Vector3 GetNearestMeshFace(Vector3 from)
    {
        float bestDist = float.MaxValue;
        Vector3 result = from;
        // Falls back to the collider's own layer when no mask was cached, as for convex or
        // non-mesh sand walls.
        int mask = _ownColliderMask != 0 ? _ownColliderMask : (1 << _ownCollider.gameObject.layer);
        foreach (Vector2 d in _probeDir8)
        {
            if (Physics.Raycast(from, new Vector3(d.x, d.y, 0f), out RaycastHit hit,
                                _fadeStartRadius + 2f, mask, QueryTriggerInteraction.Ignore)
                && hit.distance < bestDist)
            {
                bestDist = hit.distance;
                result   = hit.point;
            }
        }
        return result;
    }

    // -------------------------------------------------------------------------
    private void DrawArrow(Vector3 surfPt, Vector3 dir, Color color, float alpha)
    {
        // Pulse: scale slightly toward surface, return to full
        float pulseT   = Mathf.Sin(_pulsePhase);           // -1 … +1
        // Example: amplitude 0.15 scales the chevron between 0.85 and 1.15 of its size over each
        // pulse.
        float scale    = 1f + pulseAmplitude * pulseT;
        float armL     = arrowHeadLength * scale;

        Vector3 tip    = surfPt + dir * (arrowLength * scale);
        tip.z          = IndicatorZ;

        // Two chevron arms: rotate -dir by ±arrowHeadAngle around Z (screen normal)
        float halfRad  = arrowHeadAngle * Mathf.Deg2Rad;
        Vector3 backDir = -dir;
        // Arms are the reversed direction rotated by ± the half-angle, so the chevron opens away
        // from the point it aims at.
        Vector3 armLEnd = tip + RotateAroundZ(backDir,  halfRad) * armL;
        Vector3 armREnd = tip + RotateAroundZ(backDir, -halfRad) * armL;
        armLEnd.z = IndicatorZ;
        armREnd.z = IndicatorZ;

        _arrowArmL.SetPosition(0, tip);
        _arrowArmL.SetPosition(1, armLEnd);
        _arrowArmR.SetPosition(0, tip);
        _arrowArmR.SetPosition(1, armREnd);

        Color col = color;
        col.a     = Mathf.Clamp01(alpha);
        _arrowMat.color = col;
        SetVisible(true);
    }

    private static Vector3 RotateAroundZ(Vector3 v, float rad)
    {
        float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
        // Standard 2D rotation; Z is discarded because callers set the indicator plane afterwards.
        return new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, 0f);
    }

    private void FadeArrow(bool fast, bool drawAtLast)
    {
        float speed = fast ? 20f : 10f;
        _arrowAlpha = Mathf.Lerp(_arrowAlpha, 0f, Time.unscaledDeltaTime * speed);
        if (_arrowAlpha < 0.005f) { _arrowAlpha = 0f; SetVisible(false); return; }

        // A zero surface point means none was ever recorded, so only the alpha is faded without
        // moving the arms.
        if (drawAtLast && _lastSurfacePoint != Vector3.zero)
        {
            // No launchTint — drawAtLast is only used to fade out ENTRY arrows.
            Color entryColor = AllowsWhite() ? whiteCharColor : blackCharColor;
            DrawArrow(_lastSurfacePoint, _lastArrowDir, entryColor, _arrowAlpha);
        }
        else
        {
            // Re-enable if hidden at this alpha
            if (_arrowMat != null)
            {
                Color c = _arrowMat.color;
                c.a = Mathf.Clamp01(_arrowAlpha);
                _arrowMat.color = c;
                SetVisible(true);
            }
        }
    }

    // =========================================================================
    // Compound ClingingSurface — distance-to-nearest-surface ring
    //
    // Finds every ClingingSurface under this root, picks the one whose closest
    // point is nearest the active character, then centres the ring on that point
    // and advances the normal animation.
    // =========================================================================
    private void UpdateCompoundCling()
    {
        // With no child surfaces there is nothing to aim at; fade any visible ring out.
        if (_clingPairs == null || _clingPairs.Length == 0) { SmoothFadeToZero(); return; }

        // Hide while character is clinging
        if (_gravityShift != null && _gravityShift.IsClinging) { SmoothFadeToZero(); return; }

        float distWhite = AllowsWhite() ? CharDist(_charWhite) : float.MaxValue;
        float distBlack = AllowsBlack() ? CharDist(_charBlack) : float.MaxValue;
        // Ties go to the white character; both distances are MaxValue when the filter excludes
        // both, which still selects the white transform.
        Transform closer = (distWhite <= distBlack) ? _charWhite : _charBlack;
        if (closer == null) { SmoothFadeToZero(); return; }

        Vector3 charPos = closer.position;
        Vector3 bestCenter = transform.position; // safe fallback: object origin
        float   bestDist   = float.MaxValue;

        // Pick the exact nearest SURFACE point and use it directly as the ring center.
        foreach (var pair in _clingPairs)
        {
            if (pair.surface == null) continue;
            Vector3 p = FindClosestPointOnSurface(pair, charPos);
            float d = Vector3.Distance(charPos, p);
            if (d < bestDist) { bestDist = d; bestCenter = p; }
        }

        // Flatten to this object's plane so lerping does not drift in depth.
        bestCenter.z = transform.position.z;

        // First-frame snap: set the ring centre immediately before any lerp runs.
        if (!_compoundCenterInit)
        {
            _compoundRingCenter = bestCenter;
            _compoundCenterInit = true;
        }

        // Smooth the ring center toward the chosen surface.
        _compoundRingCenter = Vector3.Lerp(_compoundRingCenter, bestCenter, Time.deltaTime * 16f);
        _cachedCenter       = _compoundRingCenter;

        AdvanceAnimation(bestDist);
        DrawCompoundFrame(bestDist, closer, _compoundRingCenter);
    }

    /// Returns the closest point to charPos on the surface represented by the given
    /// (surface, solid) pair. Circular surfaces give the point on the circle toward the
    /// character; otherwise the paired solid collider's closest point is used, or the
    /// surface's origin when there is no solid collider.
    private static Vector3 FindClosestPointOnSurface(ClingPair pair, Vector3 charPos)
    {
        ClingingSurface s = pair.surface;

        if (s.isCircular)
        {
            Vector3 toChar = new Vector3(charPos.x - s.Center.x, charPos.y - s.Center.y, 0f);
            float   m      = toChar.magnitude;
            // A character exactly at the centre has no direction; point straight up to avoid
            // dividing by zero.
            Vector3 dir    = m > 0.001f ? toChar / m : Vector3.up;
            return s.Center + dir * s.Radius;
        }

        // Use the solid collider when present.
        if (pair.solid != null)
            return pair.solid.ClosestPoint(charPos);

        // No solid collider — fall back to the surface origin
        return s.transform.position;
    }

    /// Builds _clingPairs from all ClingingSurface components under this root.
    /// For each surface, finds the sibling non-trigger Collider on the same GameObject.
    private void BuildClingPairs()
    {
        // Inactive children are included, so surfaces enabled later are already paired.
        var surfaces = GetComponentsInChildren<ClingingSurface>(includeInactive: true);
        _clingPairs = new ClingPair[surfaces.Length];

        for (int i = 0; i < surfaces.Length; i++)
        {
            Collider solid = null;
            // Only the first non-trigger collider on the same GameObject is paired; children's
            // colliders are not considered.
            foreach (var col in surfaces[i].GetComponents<Collider>())
                if (!col.isTrigger) { solid = col; break; }

            _clingPairs[i] = new ClingPair { surface = surfaces[i], solid = solid };
        }

    }

    /// Advances ring animation phases using dist — called once per frame from Update.
    private void AdvanceAnimation(float dist)
    {
        // Normalised closeness: 1 at the activation radius or nearer, 0 at the fade radius or
        // beyond. Example: activation 2, fade 5, dist 3.5 gives absT 0.5, and the smoothstep gives
        // proxT 0.5; dist 4.4 gives absT 0.2 and proxT 0.104.
        float absT  = Mathf.Clamp01(1f - (dist - _activationRadius)
                      / Mathf.Max(_fadeStartRadius - _activationRadius, 0.001f));
        // Smoothstep (3t² − 2t³) so rotation and wave speed ease in and out instead of changing
        // linearly with distance.
        float proxT = absT * absT * (3f - 2f * absT);
        float dt    = Time.unscaledDeltaTime;
        // Waves run at one tenth of the maximum speed when far and at full speed when near.
        float waveS = Mathf.Lerp(waveSpeedMax * 0.1f, waveSpeedMax, proxT);
        _outerAngle += Mathf.Lerp(OuterRotFar, OuterRotNear, proxT) * dt;
        _innerAngle -= Mathf.Lerp(InnerRotFar, InnerRotNear, proxT) * dt;
        _wavePhaseA += waveS        * dt;
        // Opposite sign and 0.65 ratio keep the two wave patterns from moving in lockstep.
        _wavePhaseB -= waveS * 0.65f * dt;
    }

    /// Draws the compound ring — called from UpdateCompoundCling.
    private void DrawCompoundFrame(float dist, Transform closer, Vector3 cen)
    {
        float target       = ComputeAlpha(dist);
        _currentAlpha      = Mathf.Lerp(_currentAlpha, target, Time.unscaledDeltaTime * 14f);
        if (_currentAlpha < 0.005f) { SetVisible(false); return; }

        SetVisible(true);
        _activeColor = IsWhite(closer) ? whiteCharColor : blackCharColor;
        cen.z        = IndicatorZ;

        // The compound ring draws at a fixed radius and the near wave amplitude, unlike DrawFrame
        // which scales both by proximity.
        DrawRing(_outerRing, cen, _outerAngle, _baseRingRadius,
                 outerLineWidth, WaveAmpNear, _currentAlpha);
        DrawRing(_innerRing, cen, _innerAngle, _baseRingRadius * innerRingScale,
                 innerLineWidth, WaveAmpNear, _currentAlpha * 0.4f);
    }

    // =========================================================================
    private void DrawFrame(float dist, Transform closer, Vector3 cen)
    {
        float target       = ComputeAlpha(dist);
        _currentAlpha      = Mathf.Lerp(_currentAlpha, target, Time.unscaledDeltaTime * 12f);
        if (_currentAlpha < 0.005f) { SetVisible(false); return; }

        SetVisible(true);
        _activeColor = IsWhite(closer) ? whiteCharColor : blackCharColor;

        float absT  = Mathf.Clamp01(1f - (dist - _activationRadius)
                     / Mathf.Max(_fadeStartRadius - _activationRadius, 0.001f));
        float proxT = absT * absT * (3f - 2f * absT);
        float dt    = Time.unscaledDeltaTime;
        float waveS = Mathf.Lerp(waveSpeedMax * 0.1f, waveSpeedMax, proxT);

        // ClingingSurface rings advanced their phases in Update already (AdvanceAnimation).
        if (indicatorType != IndicatorType.ClingingSurface)
        {
            _outerAngle += Mathf.Lerp(OuterRotFar, OuterRotNear, proxT) * dt;
            _innerAngle -= Mathf.Lerp(InnerRotFar, InnerRotNear, proxT)  * dt;
            _wavePhaseA += waveS          * dt;
            _wavePhaseB -= waveS * 0.65f  * dt;
        }

        cen.z = IndicatorZ;
        float radius    = _baseRingRadius * Mathf.Lerp(RadiusFar,  RadiusNear,  proxT);
        // Alpha pulse whose depth (5% to 20%) and rate both rise as the character approaches.
        float pulse     = 1f + Mathf.Lerp(0.05f, 0.20f, proxT) * Mathf.Sin(Time.unscaledTime * Mathf.Lerp(PulseFar, PulseNear, proxT));
        float amp       = Mathf.Lerp(WaveAmpFar, WaveAmpNear, proxT);
        float outerW    = Mathf.Lerp(outerLineWidth * 0.4f, outerLineWidth, proxT);
        float innerW    = Mathf.Lerp(innerLineWidth * 0.4f, innerLineWidth, proxT);

        DrawRing(_outerRing, cen, _outerAngle, radius,                  outerW, amp, _currentAlpha         * pulse);
        DrawRing(_innerRing, cen, _innerAngle, radius * innerRingScale, innerW, amp, _currentAlpha * pulse * 0.4f);
    }

    private void DrawRing(LineRenderer lr, Vector3 cen,
                          float angleDeg, float r, float w, float amp, float alpha)
    {
        float ar = angleDeg * Mathf.Deg2Rad;
        // ringSegments + 1 points, matching positionCount set in MakeRing; the last point repeats
        // the first angle to close the loop.
        for (int i = 0; i <= ringSegments; i++)
        {
            float angle = ar + (i / (float)ringSegments) * Mathf.PI * 2f;
            // Two sine waves weighted 0.6 and 0.4 wobble the radius; with amp 0.09 the radius
            // varies at most ±9%.
            float rd    = r * (1f + amp * (
                Mathf.Sin(angle * waveCountA + _wavePhaseA) * 0.6f +
                Mathf.Sin(angle * waveCountB - _wavePhaseB) * 0.4f));
            Vector3 pt  = cen + new Vector3(Mathf.Cos(angle) * rd, Mathf.Sin(angle) * rd, 0f);
            pt.z = IndicatorZ;
            lr.SetPosition(i, pt);
        }
        lr.startWidth = w;
        lr.endWidth   = w;
        Color col     = _activeColor;
        col.a         = Mathf.Clamp01(alpha);
        // Reading lr.material gives this renderer its own material instance, so colour changes do
        // not affect other renderers.
        lr.material.color = col;
    }

    private void SmoothFadeToZero()
    {
        _currentAlpha = Mathf.Lerp(_currentAlpha, 0f, Time.unscaledDeltaTime * 10f);
        if (_currentAlpha < 0.005f) { SetVisible(false); _currentAlpha = 0f; return; }
        // default Color is all zero; it means no colour was assigned yet, so pick one by filter.
        if (_activeColor == default) _activeColor = AllowsWhite() ? whiteCharColor : blackCharColor;
        // A zero centre means none was cached, so the object position is used.
        Vector3 cen = _cachedCenter != Vector3.zero ? _cachedCenter : transform.position;
        cen.z = IndicatorZ;
        DrawRing(_outerRing, cen, _outerAngle, _baseRingRadius,
                 outerLineWidth, WaveAmpNear, _currentAlpha);
        DrawRing(_innerRing, cen, _innerAngle, _baseRingRadius * innerRingScale,
                 innerLineWidth, WaveAmpNear, _currentAlpha * 0.4f);
        SetVisible(true);
    }

    /// Quadratic proximity curve — isolated here so ring and arrow share one formula.
    private float ComputeAlpha(float dist)
    {
        // Example: activation 2, fade 5, dist 3.5 gives t 0.5 and alpha 0.25; any dist at or
        // inside the activation radius is fully opaque.
        if (dist <= _activationRadius) return 1f;
        if (dist >= _fadeStartRadius)  return 0f;
        float t = 1f - (dist - _activationRadius) / (_fadeStartRadius - _activationRadius);
        // Squaring keeps the cue faint across most of the fade band and brightens it sharply near
        // the activation radius.
        return t * t; // quadratic ease-in: alpha = t²
    }

    // -------------------------------------------------------------------------
    // Cross-instance nearest tracker for SandWall arrows.
    // -------------------------------------------------------------------------
    private void RegisterNearestSand(float dist)
    {
        // The first call of each new frame makes the previous frame's nearest the winner, so every
        // instance this frame sees the same one, decided over all walls; a wall that stops calling
        // simply drops out.
        int f = Time.frameCount;
        if (f != _sandFrame)
        {
            _nearestSandWinner = f == _sandFrame + 1 ? _nearestSand : null;
            _sandFrame         = f;
            _nearestSandDist   = float.MaxValue;
            _nearestSand       = null;
        }
        // Strict less-than: on a tie the instance that registered first keeps the win.
        if (dist < _nearestSandDist)
        {
            _nearestSandDist   = dist;
            _nearestSand       = this;
        }
    }

    // -------------------------------------------------------------------------
    // Cross-instance nearest tracker for ClingingSurface rings.
    // -------------------------------------------------------------------------
    private void RegisterNearestCling(float dist)
    {
        // Same per-frame reset as the sand tracker; LateUpdate reads the result only after every
        // cling instance has registered in Update.
        int f = Time.frameCount;
        if (f != _clingFrame)
        {
            _clingFrame         = f;
            _nearestClingDist   = float.MaxValue;
            _nearestClingWinner = null;
        }
        if (dist < _nearestClingDist)
        {
            _nearestClingDist   = dist;
            _nearestClingWinner = this;
        }
    }

    // -------------------------------------------------------------------------
    /// Scans 8 compass directions out to _fadeStartRadius+2 and returns the nearest
    /// visible collider surface point. Used for mesh sand walls, where Bounds-based
    /// detection is unreliable for scaled or rotated meshes.
    private bool TryGetMeshSurfacePoint(Vector3 from, out Vector3 surfacePoint)
    {
        float probeDist = _fadeStartRadius + 2f;
        float bestDist  = float.MaxValue;
        bool  found     = false;
        Vector3 best    = Vector3.zero;

        foreach (Vector2 dir in _probeDirections)
        {
            if (Physics.Raycast(from, new Vector3(dir.x, dir.y, 0f),
                                out RaycastHit hit, probeDist, _ownColliderMask,
                                QueryTriggerInteraction.Ignore))
            {
                // LoS gate: a surface separated from the character by other
                // geometry must not light the indicator.
                if (hit.distance >= bestDist) continue;
                // Nearer hits are gated by line of sight, so a closer face behind geometry cannot
                // replace a farther visible one.
                if (!HasLineOfSightToSand(from, hit.point)) continue;
                bestDist  = hit.distance;
                best      = hit.point;
                found     = true;
            }
        }

        if (found) { surfacePoint = best; return true; }

        // Fallback: closest point on the collider's bounds (or the probe origin).
        surfacePoint = _ownCollider != null
            ? _ownCollider.bounds.ClosestPoint(from)
            : from;
        return false;
    }

    // Return the world position the ring should be centred on each frame.
    // Generic rings → object position. ClingingSurface rings → object XY + character Z.
    // -------------------------------------------------------------------------
    private Vector3 GetCenter(Transform closer)
    {
        if (indicatorType == IndicatorType.ClingingSurface)
        {
            // Match character Z so ring sits in the same Z-plane as the character.
            float z = closer != null ? closer.position.z : transform.position.z;
            return new Vector3(transform.position.x, transform.position.y, z);
        }

        return transform.position;
    }

    // Return the nearest allowed-character Transform.
    // -------------------------------------------------------------------------
    private Transform GetCloserChar()
    {
        float wCharDist = AllowsWhite() ? CharDist(_charWhite) : float.MaxValue;
        float bCharDist = AllowsBlack() ? CharDist(_charBlack) : float.MaxValue;
        return wCharDist <= bCharDist ? _charWhite : _charBlack;
    }

    // -------------------------------------------------------------------------
    private float NearestAllowedDistance(out Transform closer)
    {
        float wCharDist = AllowsWhite() ? CharDist(_charWhite) : float.MaxValue;
        float bCharDist = AllowsBlack() ? CharDist(_charBlack) : float.MaxValue;

        if (wCharDist <= bCharDist) { closer = _charWhite; return wCharDist; }
        closer = _charBlack; return bCharDist;
    }

    private float CharDist(Transform c)
    {
        if (c == null) return float.MaxValue;

        switch (indicatorType)
        {
            case IndicatorType.SandWall:
                if (_boundsValid && _isMeshSandWall)
                {
                    if (TryGetMeshSurfacePoint(c.position, out Vector3 mp) &&
                        HasLineOfSightToSand(c.position, mp))
                        return (mp - c.position).magnitude;

                    // Any value past the fade radius makes ComputeAlpha return zero.
                    return _fadeStartRadius + 1f;
                }
                else if (_boundsValid)
                {
                    // XY distance from character position to the bounding box.
                    float gapX = Mathf.Max(0f, _worldBounds.min.x - c.position.x,
                                               c.position.x       - _worldBounds.max.x);
                    float gapY = Mathf.Max(0f, _worldBounds.min.y - c.position.y,
                                               c.position.y       - _worldBounds.max.y);
                    float d = Mathf.Sqrt(gapX * gapX + gapY * gapY);

                    // Gate: if there is geometry between the character and the
                    // nearest point of the wall's bounds, report a distance past
                    // the fade range so the indicator fades.
                    if (_occluderMask != 0)
                    {
                        // Nearest point of the bounds in XY at the character's depth, used as the
                        // ray target.
                        Vector3 targetPoint = new Vector3(
                            Mathf.Clamp(c.position.x, _worldBounds.min.x, _worldBounds.max.x),
                            Mathf.Clamp(c.position.y, _worldBounds.min.y, _worldBounds.max.y),
                            c.position.z);
                        if (!HasLineOfSightToSand(c.position, targetPoint))
                            return _fadeStartRadius + 1f;
                    }

                    return d;
                }
                else
                {
                    // No bounds: distance to the collider's closest point, or to the object origin.
                    return _ownCollider != null
                        ? Vector3.Distance(c.position, _ownCollider.ClosestPoint(c.position))
                        : Vector3.Distance(transform.position, c.position);
                }

            case IndicatorType.ClingingSurface:
                // Distance from object origin to character, ignoring Z difference.
                float ccDx = c.position.x - transform.position.x;
                float ccDy = c.position.y - transform.position.y;
                return Mathf.Sqrt(ccDx * ccDx + ccDy * ccDy);

            case IndicatorType.CompoundCling:
                return Vector3.Distance(transform.position, c.position);

            default:
                return Vector3.Distance(transform.position, c.position);
        }
    }

    private bool HasLineOfSightToSand(Vector3 from, Vector3 to)
    {
        Vector3 diff = to - from;
        float dist = diff.magnitude;
        // Points closer than the 0.05 margin are always visible.
        if (dist < 0.05f) return true;

        int opaque = _occluderMask;
        if (opaque == 0) return true;
        // The ray stops 0.05 short of the target so the target surface itself does not count as an
        // occluder.
        return !Physics.Raycast(from, diff / dist, dist - 0.05f, opaque,
                                QueryTriggerInteraction.Ignore);
    }

    // -------------------------------------------------------------------------
    private bool AllowsWhite() => allowedCharacters == CharacterFilter.Both
                               || allowedCharacters == CharacterFilter.WhiteOnly;
    private bool AllowsBlack() => allowedCharacters == CharacterFilter.Both
                               || allowedCharacters == CharacterFilter.BlackOnly;
    private bool IsWhite(Transform t) => t == _charWhite;

    // -------------------------------------------------------------------------
    private void CacheBoundsAndRadius()
    {
        if (_clingingSurface != null)
        {
            // The larger half-extent sets the ring so it encloses the whole cling surface.
            float halfMax    = Mathf.Max(_clingingSurface.SurfaceHalfWidth,
                                         _clingingSurface.SurfaceHalfHeight);
            _baseRingRadius  = halfMax * ringRadiusScale;
            return;
        }

        if (indicatorType == IndicatorType.CompoundCling)
        {
            // Compound surfaces carry their own radii; fall back to a unit ring.
            _baseRingRadius = 1f * ringRadiusScale;
            return;
        }

        // Use the own collider's bounds when present, otherwise the renderer bounds.
        if (_ownCollider != null)
        {
            _worldBounds = _ownCollider.bounds;
            _boundsValid = true;

            // Mesh sand walls (non-convex MeshCollider) use per-frame raycasts because
            // their Bounds may not reflect the true surface face.
            _isMeshSandWall = indicatorType == IndicatorType.SandWall &&
                             _ownCollider is MeshCollider mc && !mc.convex;
            if (_isMeshSandWall)
            {
                _ownColliderMask = 1 << _ownCollider.gameObject.layer;
                _baseRingRadius  = 1.5f * ringRadiusScale;
                // Occluders: everything except the Ignore Raycast layer and the
                // wall's own layer, so the wall doesn't obstruct its own arrow.
                _occluderMask = Physics.DefaultRaycastLayers & ~_ownColliderMask;
                return;
            }
        }
        else
        {
            var rend = GetComponentInChildren<Renderer>(true);
            if (rend != null) { _worldBounds = rend.bounds; _boundsValid = true; }
        }

        if (_boundsValid)
        {
            float halfX = _worldBounds.extents.x;
            float halfY = _worldBounds.extents.y;
            // Sand walls use the smaller extent, other types the larger one so the ring surrounds
            // the object.
            _baseRingRadius = indicatorType == IndicatorType.SandWall
                ? Mathf.Min(halfX, halfY) * ringRadiusScale
                : Mathf.Max(halfX, halfY) * ringRadiusScale;

            // Occluders for the line-of-sight check: everything except the
            // Ignore Raycast layer and this wall's own layer.
            if (indicatorType == IndicatorType.SandWall && _ownCollider != null)
            {
                int wallLayer     = _ownCollider.gameObject.layer;
                int wallLayerMask = 1 << wallLayer;
                _occluderMask     = Physics.DefaultRaycastLayers & ~wallLayerMask;
            }
        }
        else
        {
            _baseRingRadius = ringRadiusScale;
        }
    }

    private void ReadAbilityRadii()
    {
        _digging = null;
        switch (indicatorType)
        {
            case IndicatorType.SandWall:
                // Only the white character's DiggingAbility drives sand arrows, even when the
                // filter also allows black.
                _digging = _charWhite?.GetComponent<DiggingAbility>();
                if (_digging != null)
                {
                    _activationRadius = _digging.DetectionRadius;
                    // The fade band is always 3 units wide beyond the detection radius unless
                    // overridden.
                    _fadeStartRadius  = _digging.DetectionRadius + 3f;
                }
                break;
            case IndicatorType.Projectile:
                var redirect = _charWhite?.GetComponent<RedirectAbility>();
                if (redirect != null)
                {
                    _activationRadius = redirect.CatchRadius;
                    // The fade ends at 1.5× the maximum catch distance.
                    _fadeStartRadius  = redirect.MaxCatchDistance * 1.5f;
                }
                break;
            case IndicatorType.ClingingSurface:
            case IndicatorType.CompoundCling:
                var gs = _charBlack?.GetComponent<GravityShiftAbility>();
                if (gs != null)
                {
                    _gravityShift     = gs;
                    _activationRadius = gs.ScanRadius;
                    _fadeStartRadius  = gs.ScanRadius + 3f;
                }
                break;
        }

        // Inspector overrides win over ability-based values
        if (activationDistanceOverride > 0f) _activationRadius = activationDistanceOverride;
        if (fadeStartDistanceOverride  > 0f) _fadeStartRadius  = fadeStartDistanceOverride;
    }

    // Uses FindObjectsByType lazily (also from Update) because characters
    // can spawn after the indicator.
    // -------------------------------------------------------------------------
    private void FindCharacters()
    {
        DiggingAbility[]    digs = FindObjectsByType<DiggingAbility>(FindObjectsSortMode.None);
        GravityShiftAbility[] gs = FindObjectsByType<GravityShiftAbility>(FindObjectsSortMode.None);
        // Only the first found instance of each ability is used; which one that is with several is
        // not defined since results are unsorted.
        if (digs.Length > 0) _charWhite = digs[0].transform;
        if (gs.Length   > 0) _charBlack = gs[0].transform;
    }

    // =========================================================================
    // Geometry / material helpers
    // =========================================================================
    private void BuildArrow()
    {
        _arrowMat      = MakeMat();
        _arrowArmL     = MakeSegment("Arrow_ArmL", _arrowMat);
        _arrowArmR     = MakeSegment("Arrow_ArmR", _arrowMat);
    }

    private void BuildRings()
    {
        _outerMat  = MakeMat(); _innerMat  = MakeMat();
        _outerRing = MakeRing("Indicator_Outer", _outerMat, outerLineWidth);
        _innerRing = MakeRing("Indicator_Inner", _innerMat, innerLineWidth);
    }

    private const int OverlayQueue     = 4000;
    private const int OverlaySortOrder = 32767;

    private Material MakeMat()
    {
        Shader sh = indicatorOverlayShader != null
                    ? indicatorOverlayShader
                    : Shader.Find("Custom/IndicatorOverlay");
        if (sh == null)
        {
            Debug.LogWarning("[InteractionIndicator] Shader 'Custom/IndicatorOverlay' not found. "
                + "Indicator will not render above geometry. "
                + "Make sure IndicatorOverlay.shader is in Assets/Materials/.", this);
            sh = Shader.Find("Sprites/Default");
        }
        // Queue 4000 is Unity's Overlay range, so the lines render after scene geometry.
        return new Material(sh) { renderQueue = OverlayQueue };
    }

    private LineRenderer MakeSegment(string goName, Material mat)
    {
        var go = new GameObject(goName); go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2; lr.startWidth = arrowLineWidth; lr.endWidth = arrowLineWidth;
        lr.useWorldSpace = true; lr.loop = false;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows  = false;
        // Top short value so the lines sort after every other renderer in the same layer.
        lr.sortingOrder    = OverlaySortOrder;
        lr.material        = mat;
        return lr;
    }

    private LineRenderer MakeRing(string goName, Material mat, float w)
    {
        var go = new GameObject(goName); go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = ringSegments + 1; lr.startWidth = w; lr.endWidth = w;
        // loop is set while the last point also duplicates the first, so the closing segment is
        // drawn with zero length.
        lr.useWorldSpace = true; lr.loop = true;
        // Draw above scene geometry via the overlay queue and top sorting order.
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows  = false;
        lr.sortingOrder    = OverlaySortOrder;
        lr.material        = mat;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white,0f), new GradientColorKey(Color.white,1f) },
            new[] { new GradientAlphaKey(1f,0f),          new GradientAlphaKey(1f,1f)          });
        // White gradient so the material colour alone controls the line's colour and alpha.
        lr.colorGradient = g;
        return lr;
    }

    private void SetVisible(bool v)
    {
        if (_arrowArmL)    _arrowArmL.enabled    = v;
        if (_arrowArmR)    _arrowArmR.enabled    = v;
        if (_outerRing)    _outerRing.enabled    = v;
        if (_innerRing)    _innerRing.enabled    = v;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.08f);
        // Gizmo uses the cached radius, which is only filled after Start; in edit mode it falls
        // back to 10.
        Gizmos.DrawWireSphere(transform.position, _fadeStartRadius > 0f ? _fadeStartRadius : 10f);

        var cs = GetComponent<ClingingSurface>();
        if (cs != null && !cs.isCircular)
        {
            float hw = cs.SurfaceHalfWidth  > 0f ? cs.SurfaceHalfWidth  : 1.0f;
            float hh = cs.SurfaceHalfHeight > 0f ? cs.SurfaceHalfHeight : 0.5f;
            Vector3 p = transform.position;
            Gizmos.color = new Color(0.4f, 0.9f, 1f, 0.6f);
            Gizmos.DrawLine(p + new Vector3(-hw,-hh,0), p + new Vector3(hw,-hh,0));
            Gizmos.DrawLine(p + new Vector3( hw,-hh,0), p + new Vector3(hw, hh,0));
            Gizmos.DrawLine(p + new Vector3( hw, hh,0), p + new Vector3(-hw, hh,0));
            Gizmos.DrawLine(p + new Vector3(-hw, hh,0), p + new Vector3(-hw,-hh,0));
        }
    }
}
