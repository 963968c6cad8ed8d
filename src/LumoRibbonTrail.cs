/*
 * Draws a glowing ribbon behind a Rigidbody character through a TrailRenderer on a separate,
 * hidden, world-space emitter object built in Awake. Each LateUpdate first moves the emitter to an
 * anchor point plus a Lissajous wobble that shrinks with speed. It then picks a state (dashing,
 * airborne, running, idle) and eases the current width and colour toward that state's targets,
 * then pushes them to the trail. Emission is on only while the eased width exceeds 0.01, and the
 * two-key gradient is rebuilt only when the colour has shifted noticeably. The emitter object is
 * destroyed together with this component.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class LumoRibbonTrail : MonoBehaviour
{
    // ─── States ───────────────────────────────────────────────────────────────
    private enum RibbonState { Idle, Running, Airborne, Dashing }

    [Header("Material")]
    [Tooltip("Must use Custom/LumoRibbonTrail shader.")]
    [SerializeField] private Material trailMaterial;

    [Header("Anchor")]
    [Tooltip("Optional bone to follow. If null, uses a fixed height offset on the character root.")]
    [SerializeField] private Transform anchorBone;

    [Tooltip("Height offset above the character root when no anchor bone is set.")]
    [SerializeField] private float anchorHeight = 1.1f;

    [Tooltip("World-space Z. Lock this to the character's camera plane.")]
    [SerializeField] private float ghostWorldZ = 0f;

    [Header("Ribbon")]
    [Tooltip("How long (seconds) the trail persists. Shorter = sharper, more comet-like tail.")]
    [SerializeField] private float trailTime         = 0.35f;
    [Tooltip("Min world-space distance before a new trail vertex is added. Lower = more vertices = smoother wave.")]
    [SerializeField] private float minVertexDistance = 0.02f;

    [Header("Sorting")]
    [SerializeField] private string sortingLayer = "Default";
    [SerializeField] private int    sortingOrder = 4; // just below player body (assumed 5)

    [Header("Width")]
    [Tooltip("Trail width at the newest point. Should be wide enough to cover the character body.")]
    [SerializeField] private float runWidth   = 2.0f;
    [SerializeField] private float airWidth   = 2.4f;
    [SerializeField] private float dashWidth  = 0f;
    [SerializeField] private float idleWidth  = 0f;
    [Tooltip("How quickly width lerps between states.")]
    [SerializeField] private float widthTransitionSpeed = 6f;

    [Header("Colour")]
    [SerializeField, ColorUsage(false, true)] private Color runColor  = new Color(2.5f, 0.7f, 0.1f, 0.8f);
    [SerializeField, ColorUsage(false, true)] private Color airColor  = new Color(2.8f, 0.85f, 0.1f, 0.9f);
    [SerializeField, ColorUsage(false, true)] private Color dashColor = new Color(0f, 0f, 0f, 0f);
    [SerializeField, ColorUsage(false, true)] private Color idleColor = new Color(0f, 0f, 0f, 0f);
    [Tooltip("How quickly colour lerps between states.")]
    [SerializeField] private float colorTransitionSpeed = 8f;

    [Header("Run Threshold")]
    [SerializeField] private float runSpeedThreshold = 1.5f;

    [Header("Wave (Lissajous emitter motion)")]
    [Tooltip("Maximum world-unit offset the emitter oscillates from the anchor. Set to 0 to disable the wave motion entirely.")]
    [SerializeField] private float waveAmplitudeX   = 0.18f;
    [SerializeField] private float waveAmplitudeY   = 0.09f;
    [Tooltip("X oscillation frequency. Use a value co-prime to WaveFreqY for a non-repeating figure-eight.")]
    [SerializeField] private float waveFreqX        = 1.4f;
    [Tooltip("Y oscillation frequency.")]
    [SerializeField] private float waveFreqY        = 0.9f;
    [Tooltip("Phase offset so X and Y are out of step at t=0 (gives an ellipse rather than a line).")]
    [SerializeField] private float wavePhaseY       = 1.1f;
    [Tooltip("Speed (units/s) above which the wave amplitude is suppressed. This prevents the oscillation from fighting fast-movement direction.")]
    [SerializeField] private float waveSuppressionSpeed = 4f;

    [Header("References")]
    [SerializeField] private Movement movement;

    // ─── Components ───────────────────────────────────────────────────────────
    private Rigidbody      _rb;
    private GameObject     _emitterGO;
    private Transform      _emitter;
    private TrailRenderer  _trail;

    // ─── Runtime ──────────────────────────────────────────────────────────────
    private float _currentWidth;
    private Color _currentColor = Color.clear;
    /// <summary>
    /// All components are -1, so it differs from any colour reached by lerping non-negative
    /// colours, and the first visible frame always rebuilds the gradient.
    /// </summary>
    private Color _lastGradColor = new Color(-1, -1, -1, -1);

    /// <summary>
    /// The gradient and its two key arrays are refilled in place by ApplyGradient rather than
    /// recreated on each colour change.
    /// </summary>
    private readonly Gradient           _gradient  = new Gradient();
    private readonly GradientColorKey[] _colorKeys = new GradientColorKey[2];
    private readonly GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[2];

    // ─── Unity ────────────────────────────────────────────────────────────────

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();

        if (movement == null)
            movement = GetComponent<Movement>();

        BuildTrail();
    }

    // ─── Build ────────────────────────────────────────────────────────────────

    private void BuildTrail()
    {
        // HideAndDontSave keeps the emitter out of the hierarchy and out of saved scenes, so
        // OnDestroy has to remove it explicitly.
        _emitterGO = new GameObject("__RibbonEmitter")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Do NOT parent to transform – emitter must live at world space.

        TrailRenderer tr         = _emitterGO.AddComponent<TrailRenderer>();
        tr.material              = trailMaterial;
        // trailTime and minVertexDistance are copied only here, so editing them at runtime has no
        // effect on the existing trail.
        tr.time                  = trailTime;
        tr.minVertexDistance     = minVertexDistance;
        tr.alignment             = LineAlignment.View;
        tr.textureMode           = LineTextureMode.Stretch;
        tr.generateLightingData  = false;
        tr.receiveShadows        = false;
        tr.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.sortingLayerName      = sortingLayer;
        tr.sortingOrder          = sortingOrder;

        // Width curve: full at head, tapers to a rounded tip.
        // Wide at body, quickly narrows to a nipped tip over the final 40% of the
        // trail so it reads as an organic cape rather than a flag or ribbon.
        tr.widthCurve = new AnimationCurve(
            new Keyframe(0f,    1f),
            new Keyframe(0.12f, 0.7f),
            new Keyframe(0.30f, 0.3f),
            new Keyframe(0.55f, 0.08f),
            new Keyframe(1f,    0f));

        // Start disabled — we drive width manually so the trail emits only when visible.
        tr.widthMultiplier = 0f;
        // _currentWidth also starts at 0, so the ribbon grows in from nothing instead of appearing
        // at full width on the first frame.
        tr.emitting      = false;

        _emitter = _emitterGO.transform;
        _trail   = tr;

        // Start with a fully transparent gradient.
        ApplyGradient(Color.clear);
    }

    // ─── Update ───────────────────────────────────────────────────────────────

    // Move emitter BEFORE trail records position to eliminate the one-frame lag.
    private void LateUpdate()
    {
        if (_emitter == null) return;

        // Order matters: the emitter is placed first, then the state sets this frame's width and
        // colour, and ApplyToTrail pushes those values in the same frame.
        MoveEmitter();
        UpdateState();
        ApplyToTrail();
    }

    private void OnDestroy()
    {
        if (_emitterGO != null) Destroy(_emitterGO);
    }

    // ─── Emitter ──────────────────────────────────────────────────────────────

    private void MoveEmitter()
    {
        Vector3 anchor;
        if (anchorBone != null)
        {
            anchor    = anchorBone.position;
            anchor.z  = ghostWorldZ;
        }
        else
        {
            // The z term replaces the root's z with ghostWorldZ; for example, a root at (3, 0, 2)
            // with height 1.1 and plane 0 gives an anchor of (3, 1.1, 0).
            anchor = transform.position + new Vector3(0f, anchorHeight, ghostWorldZ - transform.position.z);
        }

        // ── Organic wave ──────────────────────────────────────────────────────
        // Emitter drifts in a Lissajous figure around the anchor so the tail
        // becomes a continuously shifting, organic spline rather than a line.
        // Amplitude fades to zero above waveSuppressionSpeed so the oscillation
        // does not fight the emitter's own forward movement at high dash speeds.
        float speed     = _rb.linearVelocity.magnitude;
        // Suppression scales linearly with speed: 2 units/s with the default of 4 gives 0.5, half
        // the wobble, and any speed of 4 or more gives 0. The Max keeps a zero setting from
        // dividing by zero.
        float suppression = Mathf.Clamp01(1f - speed / Mathf.Max(waveSuppressionSpeed, 0.001f));
        // Time.time drives the phase, so the wobble continues smoothly across state changes; with
        // the defaults, X swings within ±0.18 and Y within ±0.09.
        float t         = Time.time;
        float waveX     = Mathf.Sin(t * waveFreqX) * waveAmplitudeX * suppression;
        float waveY     = Mathf.Sin(t * waveFreqY + wavePhaseY) * waveAmplitudeY * suppression;

        _emitter.position = anchor + new Vector3(waveX, waveY, 0f);
    }

    // ─── State ────────────────────────────────────────────────────────────────

    private void UpdateState()
    {
        RibbonState state = GetState();

        float targetWidth = state switch
        {
            RibbonState.Running   => runWidth,
            RibbonState.Airborne  => airWidth,
            RibbonState.Dashing   => dashWidth,
            _                     => idleWidth
        };

        Color targetColor = state switch
        {
            RibbonState.Running   => runColor,
            RibbonState.Airborne  => airColor,
            RibbonState.Dashing   => dashColor,
            _                     => idleColor
        };

        // The lerp factor depends on frame time: at 60 fps with a speed of 6, each frame closes
        // about 10% of the remaining gap. Mathf.Lerp clamps the factor at 1, so very long frames
        // snap straight to the target.
        _currentWidth = Mathf.Lerp(_currentWidth, targetWidth,
            Time.deltaTime * widthTransitionSpeed);

        _currentColor = Color.Lerp(_currentColor, targetColor,
            Time.deltaTime * colorTransitionSpeed);
    }

    private void ApplyToTrail()
    {
        // Easing toward a zero width never reaches zero exactly, so a small cutoff is needed; from
        // 2.0 at 10% per frame, width drops below 0.01 after about 51 frames.
        bool visible = _currentWidth > 0.01f;

        // emitting=false means no new vertices are added; trail vertices already present
        // still fade out naturally via trailTime and the gradient alpha=0.
        _trail.emitting   = visible;
        _trail.widthMultiplier = _currentWidth;

        if (visible)
        {
            // Only rebuild gradient if colour actually shifted by a meaningful amount.
            if (((Vector4)_currentColor - (Vector4)_lastGradColor).sqrMagnitude > 0.00001f)
            {
                ApplyGradient(_currentColor);
                _lastGradColor = _currentColor;
            }
        }
    }

    /// <summary>
    /// Head colour sits at the start of the trail, and its alpha fades linearly to 0 at the tail;
    /// for example, run colour alpha 0.8 falls to 0.4 halfway along the trail's age.
    /// </summary>
    private void ApplyGradient(Color headColor)
    {
        // Transparent version of the head colour for the tail gradient tip.
        Color tailColor = new Color(headColor.r, headColor.g, headColor.b, 0f);

        _colorKeys[0] = new GradientColorKey(headColor, 0f);
        _colorKeys[1] = new GradientColorKey(tailColor, 1f);
        _alphaKeys[0] = new GradientAlphaKey(headColor.a, 0f);
        _alphaKeys[1] = new GradientAlphaKey(0f, 1f);

        _gradient.SetKeys(_colorKeys, _alphaKeys);
        _trail.colorGradient = _gradient;
    }

    // ─── State detection ──────────────────────────────────────────────────────

    private RibbonState GetState()
    {
        // Priority is dash, then airborne, then running. Without a Movement reference, only
        // horizontal speed is checked, so a character falling straight down reads as Idle.
        if (movement != null && movement.IsDashing)
            return RibbonState.Dashing;

        if (movement != null && !movement.isGrounded)
            return RibbonState.Airborne;

        // Only |x| velocity counts, so with the 1.5 threshold, vx = -2 means Running and vx = 1
        // means Idle, whatever the vertical speed.
        if (Mathf.Abs(_rb.linearVelocity.x) >= runSpeedThreshold)
            return RibbonState.Running;

        return RibbonState.Idle;
    }
}
