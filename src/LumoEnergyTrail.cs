using UnityEngine;

// ----------------------------------------------------------------------------
// LumoEnergyTrail
//
// Attach to the LUMO ROOT (not the mesh).
// Dependencies: TrailRenderer x2 (auto-added at runtime), Movement on same
//               or parent GameObject.
//
// Two TrailRenderers (A and B) on hidden root-level emitters follow the
// spine bone with a wave offset. Width, colour and sparkle rate follow the
// movement state.
// ----------------------------------------------------------------------------

[RequireComponent(typeof(Rigidbody))]
public class LumoEnergyTrail : MonoBehaviour
{
    // -------------------------------------------------------------------------
    [Header("Spine Anchor")]
    [Tooltip("Bone the ribbon emitters track. DEF-spine.001 sits at the " +
             "character's torso.")]
    [SerializeField] private Transform spineBone;

    // -------------------------------------------------------------------------
    [Header("Trail")]
    [SerializeField] private Material ribbonMaterial;
    [Tooltip("How long (seconds) ribbon vertices persist. Longer = longer trail " +
             "behind the character.")]
    [SerializeField] private float trailTime = 0.65f;
    [Tooltip("Min world-space gap before a new vertex is added. Lower = smoother " +
             "curves, more verts.")]
    [SerializeField] private float minVertexDistance = 0.018f;
    [SerializeField] private string sortingLayer = "Default";
    [SerializeField] private int    sortingOrder = 4;
    // Z for both emitters.
    [SerializeField] private float ghostWorldZ = 0f;
    [SerializeField] private float idleWidthA;
    [SerializeField] private float idleWidthB;

    [Header("Width — Ribbon A (primary)")]
    [SerializeField] private float runWidthA  = 1.0f;
    [SerializeField] private float airWidthA  = 1.3f;
    [SerializeField] private float dashWidthA = 2.2f;

    [Header("Width — Ribbon B (secondary, thinner)")]
    [SerializeField] private float runWidthB  = 0.5f;
    [SerializeField] private float airWidthB  = 0.65f;
    [SerializeField] private float dashWidthB = 1.1f;
    [SerializeField] private float widthTransitionSpeed = 7.0f;

    // -------------------------------------------------------------------------
    [Header("Colour")]
    [Tooltip("HDR colour at the ribbon head (newest point).")]
    [SerializeField][ColorUsage(false, true)] private Color runColor  = new Color(1.4f, 0.25f, 2.8f, 0.9f);
    [SerializeField][ColorUsage(false, true)] private Color airColor  = new Color(1.6f, 0.20f, 3.2f, 1.0f);
    [SerializeField][ColorUsage(false, true)] private Color dashColor = new Color(2.0f, 0.50f, 4.0f, 1.0f);
    [SerializeField][ColorUsage(false, true)] private Color idleColor = new Color(0.0f, 0.0f,  0.0f, 0.0f);
    [SerializeField] private float colorTransitionSpeed = 9.0f;

    // -------------------------------------------------------------------------
    [Header("Emitter Vertical Offsets")]
    [Tooltip("Ribbon A sits above the spine bone by this amount.")]
    [SerializeField] private float ribbonAOffsetY =  0.25f;
    [Tooltip("Ribbon B sits below the spine bone by this amount.")]
    [SerializeField] private float ribbonBOffsetY = -0.20f;

    [Header("Wave (physical emitter oscillation)")]
    [Tooltip("Vertical oscillation amplitude. Creates the up-down sweeping " +
             "ribbon curve.")]
    [SerializeField] private float waveAmpY  =  0.30f;
    [Tooltip("Frequency of the vertical oscillation in Hz.")]
    [SerializeField] private float waveFreqY =  2.0f;
    [Tooltip("Horizontal oscillation amplitude. Creates the S-curve convergence.")]
    [SerializeField] private float waveAmpX  =  0.10f;
    [SerializeField] private float waveFreqX =  1.3f;
    [Tooltip("Speed above which oscillation is suppressed so fast movement " +
             "dominates direction.")]
    [SerializeField] private float waveSuppressionSpeed = 6.0f;

    // -------------------------------------------------------------------------
    [Header("Sparkles")]
    [Tooltip("Assign a child ParticleSystem for the sparkle dots. Configure its " +
             "shape/appearance in the Inspector — this script only drives emission rate.")]
    [SerializeField] private ParticleSystem sparkleSystem;
    [SerializeField] private float sparkleRateIdle =  0f;

    // -------------------------------------------------------------------------
    [Header("References")]
    [SerializeField] private Movement     movement;
    [Header("Run Speed Threshold")]
    [SerializeField] private float        runSpeedThreshold = 1.5f;

    [SerializeField] private float sparkleRateRun  = 18f;
    [SerializeField] private float sparkleRateAir  = 22f;
    [SerializeField] private float sparkleRateDash = 55f;

    // -------------------------------------------------------------------------

    private Rigidbody        _rb;
    private GravityShiftAbility _gravityShift;

    // GameObjects instantiated internally for each TrailRenderer.
    // Not serialized — no scene pollution, regenerated at runtime.
    private GameObject    _emitterA;
    private GameObject    _emitterB;
    private TrailRenderer _trailA;
    private TrailRenderer _trailB;

    private Color _currentColor    = Color.clear;
    private Color _lastGradColor   = new Color(-1f, -1f, -1f, -1f);
    private float _widthA;
    private float _widthB;

    // Gradient reused every frame to avoid per-frame allocations.
    private readonly Gradient       _gradientA = new Gradient();
    private readonly Gradient       _gradientB = new Gradient();
    private readonly GradientColorKey[] _colorKeys = new GradientColorKey[2];
    private readonly GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[2];

    private enum TrailState { Idle, Running, Airborne, Dashing }

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        if (movement == null) movement = GetComponent<Movement>();

        // GravityShiftAbility lives on this object or on the Movement object.
        _gravityShift = GetComponent<GravityShiftAbility>();
        if (_gravityShift == null && movement != null)
            _gravityShift = movement.GetComponent<GravityShiftAbility>();

        // Build emitter A and B. Each is an independent root-level GameObject
        // so that TrailRenderer vertex origin is exactly where the emitter sits.
        // Using world-space TrailRenderers means vertices stay where they were
        // emitted — Lumo's motion does not stretch or shorten the trail.
        _emitterA = BuildEmitter("__RibbonA");
        _emitterB = BuildEmitter("__RibbonB");
        _trailA   = _emitterA.GetComponent<TrailRenderer>();
        _trailB   = _emitterB.GetComponent<TrailRenderer>();
    }

    private GameObject BuildEmitter(string goName)
    {
        // HideAndDontSave keeps the emitters out of the hierarchy and out of scene saves; they are
        // unparented so Lumo's transform never moves existing trail vertices.
        var go = new GameObject(goName) { hideFlags = HideFlags.HideAndDontSave };
        var tr = go.AddComponent<TrailRenderer>();

        tr.material            = ribbonMaterial;
        tr.time                = trailTime;
        tr.minVertexDistance   = minVertexDistance;
        tr.alignment           = LineAlignment.View;
        tr.textureMode         = LineTextureMode.Stretch;
        tr.generateLightingData = false;
        tr.receiveShadows      = false;
        tr.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.sortingLayerName    = sortingLayer;
        tr.sortingOrder        = sortingOrder;

        // Taper: full width at origin, zero at tip. Applied once at build time;
        // never changed, since widthMultiplier scales this curve.
        tr.widthCurve = new AnimationCurve(
            new Keyframe(0f,    1f),
            new Keyframe(0.2f,  0.65f),
            new Keyframe(0.45f, 0.28f),
            new Keyframe(0.72f, 0.07f),
            new Keyframe(1f,    0f));

        // Emitters start with zero width and emission turned off; ApplyToTrails brings them up as
        // the width lerps in.
        tr.widthMultiplier = 0f;
        tr.emitting   = false;
        return go;
    }

    private void LateUpdate()
    {
        PositionEmitters();

        TrailState state = UpdateState();
        ApplyToTrails();
        UpdateSparkles(state);
    }

    private void OnDestroy()
    {
        // HideAndDontSave flags prevent scene saving, but clean up anyway
        // so play-mode stops don't leave orphaned GameObjects.
        if (_emitterA) Destroy(_emitterA);
        if (_emitterB) Destroy(_emitterB);
    }

    // -------------------------------------------------------------------------
    // Emitter positioning
    // -------------------------------------------------------------------------

    private void PositionEmitters()
    {
        // Use world-space bone position so the origin is correct regardless of
        // whether Lumo has been reparented into world space.
        Vector3 origin = spineBone != null
            ? spineBone.position
            : transform.position + Vector3.up * 0.9f;

        // Both emitters are forced onto one Z so the ribbons draw on a single depth plane whatever
        // depth the bone has.
        origin.z = ghostWorldZ;

        // Suppress wave oscillation under fast movement so the ribbon
        // trails cleanly when Lumo dashes rather than wiggling.
        float speed = (_gravityShift != null && _gravityShift.IsClinging)
            ? Mathf.Abs(_gravityShift.ClingSpeed)
            : _rb.linearVelocity.magnitude;

        // Suppression falls off linearly with speed. With the default threshold of 6, a speed of 3
        // gives 0.5 and a speed of 6 or more gives 0. The Max guard stops a division by zero when
        // the threshold is zero.
        float suppress = Mathf.Clamp01(1f - speed / Mathf.Max(waveSuppressionSpeed, 0.001f));

        float t = Time.time;
        float yOsc = Mathf.Sin(t * waveFreqY) * waveAmpY * suppress;
        float xOsc = Mathf.Sin(t * waveFreqX) * waveAmpX * suppress;

        // Ribbon A — upper line; ribbon B — lower line, mirrored.
        _emitterA.transform.position = origin + new Vector3( xOsc, ribbonAOffsetY + yOsc, 0f);
        // B mirrors A's wave on both axes, so the two ribbons swing apart and then meet again.
        _emitterB.transform.position = origin + new Vector3(-xOsc, ribbonBOffsetY - yOsc, 0f);
    }

    // -------------------------------------------------------------------------
    // State & visuals
    // -------------------------------------------------------------------------

    private TrailState UpdateState()
    {
        TrailState state = GetState();

        float tWA, tWB;
        Color tC;

        switch (state)
        {
            case TrailState.Dashing:
                tWA = dashWidthA; tWB = dashWidthB; tC = dashColor; break;
            case TrailState.Airborne:
                tWA = airWidthA;  tWB = airWidthB;  tC = airColor;  break;
            case TrailState.Running:
                tWA = runWidthA;  tWB = runWidthB;  tC = runColor;  break;
            default:
                tWA = idleWidthA; tWB = idleWidthB; tC = idleColor; break;
        }

        float dt = Time.deltaTime;
        // This is a frame-rate dependent exponential ease. At 60 fps and speed 7, each frame
        // closes about 12% of the gap. If dt times speed reaches 1 or more, the value snaps
        // straight to the target.
        _widthA       = Mathf.Lerp(_widthA,       tWA, dt * widthTransitionSpeed);
        _widthB       = Mathf.Lerp(_widthB,        tWB, dt * widthTransitionSpeed);
        _currentColor = Color.Lerp(_currentColor,  tC,  dt * colorTransitionSpeed);

        return state;
    }

    private void ApplyToTrails()
    {
        // Stop emitting at near-zero width.
        bool aLive = _widthA > 0.01f;
        bool bLive = _widthB > 0.01f;

        _trailA.emitting   = aLive;
        _trailA.widthMultiplier = _widthA;

        _trailB.emitting   = bLive;
        _trailB.widthMultiplier = _widthB;

        // Rebuild the gradient object only when colour has changed meaningfully
        // (every frame during a lerp, zero frames at rest).
        if (((Vector4)_currentColor - (Vector4)_lastGradColor).sqrMagnitude > 0.00001f)
        {
            // A gradient is rewritten only while its ribbon is live. A dead ribbon keeps its old
            // keys, and its last colour is never re-sent after it comes back unless the colour
            // changes again.
            if (aLive) WriteGradient(_gradientA, _currentColor);
            _trailA.colorGradient = _gradientA;

            if (bLive) WriteGradient(_gradientB, _currentColor);
            _trailB.colorGradient = _gradientB;

            _lastGradColor = _currentColor;
        }
    }

    private void WriteGradient(Gradient gradient, Color head)
    {
        // The tail keeps the head's hue and fades alpha to zero.
        Color tail = new Color(head.r, head.g, head.b, 0f);

        _colorKeys[0] = new GradientColorKey(head, 0f);
        _colorKeys[1] = new GradientColorKey(tail, 1f);
        _alphaKeys[0] = new GradientAlphaKey(head.a, 0f);
        _alphaKeys[1] = new GradientAlphaKey(0f,     1f);

        gradient.SetKeys(_colorKeys, _alphaKeys);
    }

    private void UpdateSparkles(TrailState state)
    {
        if (sparkleSystem == null) return;

        float rate = state switch
        {
            TrailState.Dashing  => sparkleRateDash,
            TrailState.Airborne => sparkleRateAir,
            TrailState.Running  => sparkleRateRun,
            _                   => sparkleRateIdle
        };

        var emission = sparkleSystem.emission;
        // Only the emission rate is set here; the shape and look of the sparkle system are left
        // untouched.
        emission.rateOverTime = rate;
    }

    private TrailState GetState()
    {
        if (movement != null && movement.IsDashing)          return TrailState.Dashing;

        // During a wall cling rb.linearVelocity.x is not a reliable speed,
        // so use ClingSpeed instead.
        if (_gravityShift != null && _gravityShift.IsClinging)
            return Mathf.Abs(_gravityShift.ClingSpeed) >= runSpeedThreshold
                ? TrailState.Running
                : TrailState.Idle;

        if (movement != null && !movement.isGrounded)        return TrailState.Airborne;
        if (Mathf.Abs(_rb.linearVelocity.x) >= runSpeedThreshold) return TrailState.Running;
        return TrailState.Idle;
    }
}
