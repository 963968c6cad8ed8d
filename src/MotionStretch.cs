using UnityEngine;

// ── MotionStretch ─────────────────────────────────────────────────────────────
// Drives squash-and-stretch on a rigged character's deform bones: the pelvis
// bones, the spine chain (DEF-spine through DEF-spine.003), both thighs and the
// tail. We capture a snapshot of every target bone's localScale in Awake and
// apply the target scale in LateUpdate, after the Animator has written the
// pose. DEF-neck receives an inverse counter-scale so the head keeps its rest
// scale.
//
// Drop this on a gameObject alongside a Movement component that exposes
// grounding, dashing, jumpForce and the double-jump event.
[RequireComponent(typeof(Movement))]
public class MotionStretch : MonoBehaviour
{
    // Motion source
    private Movement _movement;
    private Rigidbody _rb;

    // If a target bone isn't found, that channel silently no-ops.
    // Inspector-overridable in case a different rig uses other names.
    [Header("Target Bone Names")]
    [Tooltip("Pelvis left bone (leaf — no cascade).")]
    [SerializeField] private string pelvisLBone = "DEF-pelvis.L";
    [Tooltip("Pelvis right bone (leaf — no cascade).")]
    [SerializeField] private string pelvisRBone = "DEF-pelvis.R";
    [Tooltip("Root of the spine chain (DEF-spine through DEF-spine.003 are all affected).")]
    [SerializeField] private string spineBone = "DEF-spine";
    [Tooltip("Receives an inverse counter-scale every frame to block spine cascade from reaching the head.")]
    [SerializeField] private string neckBone = "DEF-neck";
    [Tooltip("Left thigh root — full leg chain to DEF-toe.L inherits the scale.")]
    [SerializeField] private string thighLBone = "DEF-thigh.L";
    [Tooltip("Right thigh root — full leg chain to DEF-toe.R inherits the scale.")]
    [SerializeField] private string thighRBone = "DEF-thigh.R";
    [Tooltip("Root of the tail chain — full tail inherits the scale.")]
    [SerializeField] private string tailBone = "DEF-tail";

    // ── Bone references ───────────────────────────────────────────────────
    private Transform _pelvisL;
    private Transform _pelvisR;
    private Transform _spine;
    private Transform _neck;
    private Transform _thighL;
    private Transform _thighR;
    private Transform _tail;

    // Original localScale before any stretch is applied, captured in Awake.
    // Every frame target scale = original * dynamicFactor.
    private Vector3 _pelvisLOrig;
    private Vector3 _pelvisROrig;
    private Vector3 _spineOrig;
    private Vector3 _neckOrig;
    private Vector3 _thighLOrig;
    private Vector3 _thighROrig;
    private Vector3 _tailOrig;

    // Current dynamic scale factor per target, tracked separately so SmoothDamp
    // velocities never cross-contaminate between bone chains.
    private Vector3 _pelvisLScale, _pelvisLVel;
    private Vector3 _pelvisRScale, _pelvisRVel;
    private Vector3 _spineScale, _spineVel;
    private Vector3 _thighLScale, _thighLVel;
    private Vector3 _thighRScale, _thighRVel;
    private Vector3 _tailScale, _tailVel;

    // Track whether the character was grounded last frame so we can detect the
    // exact moment of a landing and fire a one-shot impact squash.
    private bool _wasGrounded;
    private float _landTimer;

    // Countdown for the double jump squash-to-stretch burst.
    private float _doubleJumpBurstTimer;

    // ── Trajectory-arc lag multipliers ────────────────────────────────────
    [Header("Trajectory Arc Lag")]
    [Tooltip("Smooth time multiplier for legs relative to the spine during airborne. Higher = legs lag further behind, making the arc more pronounced.")]
    [SerializeField] private float legLagMultiplier   = 2.2f;
    [Tooltip("Smooth time multiplier for the pelvis bones during airborne.")]
    [SerializeField] private float pelvisLagMultiplier = 1.6f;
    [Tooltip("Smooth time multiplier for the tail during airborne.")]
    [SerializeField] private float tailLagMultiplier  = 1.4f;

    // ── Airborne / rise / fall ────────────────────────────────────────────
    [Header("Rise Stretch")]
    [Tooltip("Target scale when rising at full jump force. Tall and thin.")]
    [SerializeField] private Vector3 riseStretch = new Vector3(0.8f, 1.28f, 0.8f);
    [Tooltip("Spine smooth time blending into rise stretch. Legs use this multiplied by legLagMultiplier so they trail behind.")]
    [SerializeField] private float riseSmoothTime = 0.08f;

    [Header("Fall Stretch")]
    [Tooltip("Target scale at maximum fall speed. Tall and thin.")]
    [SerializeField] private Vector3 fallStretch = new Vector3(0.82f, 1.22f, 0.82f);
    [Tooltip("Vertical speed at which fallStretch is fully reached (m/s).")]
    [SerializeField] private float maxFallReference = 18f;
    [Tooltip("Spine smooth time blending into fall stretch.")]
    [SerializeField] private float fallSmoothTime  = 0.08f;

    // ── Landing ───────────────────────────────────────────────────────────
    [Header("Landing Squash")]
    [Tooltip("Scale at the moment of impact. Wide and flat.")]
    [SerializeField] private Vector3 landSquash = new Vector3(1.5f, 0.55f, 1.5f);
    [Tooltip("Total duration of the landing squash and recovery (seconds).")]
    [SerializeField] private float landDuration = 0.32f;
    [Tooltip("Fraction of landDuration spent at full squash before recovering.")]
    [SerializeField] private float landHoldFraction = 0.25f;
    [Tooltip("Smooth time snapping INTO the land squash. Very low = instant hard pop.")]
    [SerializeField] private float landSnapSmoothTime  = 0.015f;
    [Tooltip("Smooth time recovering FROM land squash. Higher = heavier spring-back.")]
    [SerializeField] private float landRecoverSmoothTime = 0.18f;

    // ── Dash ──────────────────────────────────────────────────────────────
    [Header("Dash")]
    [Tooltip("Scale during a dash. Slightly wide and compressed.")]
    [SerializeField] private Vector3 dashStretch = new Vector3(1.15f, 0.82f, 0.88f);
    [Tooltip("Smooth time blending into dash stretch.")]
    [SerializeField] private float dashSmoothTime = 0.04f;

    // ── Double jump burst ─────────────────────────────────────────────────
    [Header("Double Jump Burst")]
    [Tooltip("Flash squash on the frame the double jump fires. Wide and short.")]
    [SerializeField] private Vector3 doubleJumpSquash = new Vector3(1.38f, 0.62f, 1.38f);
    [Tooltip("Stretch immediately following the squash. Tall and thin.")]
    [SerializeField] private Vector3 doubleJumpStretch = new Vector3(0.7f, 1.45f, 0.7f);
    [Tooltip("Total duration of the squash-to-stretch burst in seconds.")]
    [SerializeField] private float doubleJumpBurstDuration = 0.30f;
    [Tooltip("Fraction of burst duration spent in the squash sub-phase.")]
    [Range(0f, 0.5f)]
    [SerializeField] private float doubleJumpSquashFraction  = 0.20f;
    [Tooltip("Smooth time snapping into the squash flash.")]
    [SerializeField] private float doubleJumpSnapSmoothTime    = 0.012f;
    [Tooltip("Smooth time blending into the stretch phase.")]
    [SerializeField] private float doubleJumpStretchSmoothTime = 0.05f;

    // ── Idle recovery ─────────────────────────────────────────────────────
    [Header("Idle Recovery")]
    [Tooltip("Smooth time returning to neutral scale when no effect is active.")]
    [SerializeField] private float idleRecoverSmoothTime = 0.12f;

    // ─────────────────────────────────────────────────────────────────────

    private void Awake()
    {
        _movement = GetComponent<Movement>();

        // Rigidbody may sit on a parent object with the collider, so look
        // upwards first and fall back to this object.
        _rb = GetComponentInParent<Rigidbody>();
        // GetComponentInParent also checks this object first, so this fallback only matters if
        // that lookup returned null.
        if (_rb == null) _rb = GetComponent<Rigidbody>();

        // Search under the "rig_deform" child — all deform bones live there,
        // not directly on the character root. Falls back to the root transform
        // if the child wasn't found (defensive for other character types).
        Transform rigRoot = transform.Find("rig_deform");
        // With no "rig_deform" child, the whole hierarchy under this object is searched. A
        // same-named object outside the rig could then be matched.
        if (rigRoot == null) rigRoot = transform;

        // Look up all bones by name. FindDeepChild searches recursively,
        // which handles the deeply-nested bone hierarchy in rigged models.
        _pelvisL = FindDeepChild(rigRoot, pelvisLBone);
        _pelvisR = FindDeepChild(rigRoot, pelvisRBone);
        _spine   = FindDeepChild(rigRoot, spineBone);
        _neck    = FindDeepChild(rigRoot, neckBone);
        _thighL  = FindDeepChild(rigRoot, thighLBone);
        _thighR  = FindDeepChild(rigRoot, thighRBone);
        _tail    = FindDeepChild(rigRoot, tailBone);

        // Snapshot each target's original resting scale so every stretch
        // calculation is relative to the true model scale, not a hardcoded 1,1,1.
        _pelvisLOrig = CacheBone(_pelvisL, out _pelvisLScale);
        _pelvisROrig = CacheBone(_pelvisR, out _pelvisRScale);
        _spineOrig   = CacheBone(_spine,   out _spineScale);
        // The neck gets no smoothed factor of its own. Its scale comes only from the
        // counter-scale.
        _neckOrig    = CacheBone(_neck,    out Vector3 _);   // scale pinned by ApplySpineCounterScale()
        _thighLOrig  = CacheBone(_thighL,  out _thighLScale);
        _thighROrig  = CacheBone(_thighR,  out _thighRScale);
        _tailOrig    = CacheBone(_tail,    out _tailScale);

        // Starts as grounded so a character that spawns on the ground does not fire a landing
        // squash on its first frame. One that spawns in the air still gets a normal landing.
        _wasGrounded = true;
    }

    private void OnEnable()
    {
        // Awake runs before OnEnable, so _movement is already set here. The matching unsubscribe
        // in OnDisable keeps a disabled component from reacting to double jumps.
        if (_movement != null)
            _movement.OnDoubleJumpStarted += OnDoubleJump;
    }

    private void OnDisable()
    {
        if (_movement != null)
            _movement.OnDoubleJumpStarted -= OnDoubleJump;
    }

    private void OnDoubleJump()
    {
        // A new double jump restarts the full burst even if one is already playing.
        _doubleJumpBurstTimer = doubleJumpBurstDuration;
    }

    // LateUpdate runs after the Animator's pose has been committed to the
    // bones, so the stretch multiplies on top of the animated pose instead of
    // being overwritten by it.
    private void LateUpdate()
    {
        float yVel    = _rb != null ? _rb.linearVelocity.y : 0f;
        bool  grounded = _movement.isGrounded;

        // Detect the landing frame — airborne last frame, grounded this frame.
        if (!_wasGrounded && grounded)
            _landTimer = landDuration;

        // ── Select target scale and smooth speed ─────────────────────────
        Vector3 targetScale  = Vector3.one;
        // Grounded with no active effect, the target is neutral (1,1,1), so every bone springs
        // back to its cached rest scale.
        float   smoothTime   = idleRecoverSmoothTime;
        bool    isAirborne   = false; // used below to select per-bone smooth times

        // Landing is checked first, so an impact squash overrides dash, double-jump and airborne
        // targets until it ends. The double-jump timer keeps counting only while its own branch is
        // taken.
        if (_landTimer > 0f)
        {
            // Impact squash: snap to flat, hold briefly, recover slowly.
            float t    = _landTimer / landDuration;
            float hold = 1f - landHoldFraction;
            if (t > hold)
            {
                targetScale = landSquash;
                smoothTime  = landSnapSmoothTime;
            }
            else
            {
                // recoverT falls from 1 to 0 over the rest of the duration. Squaring it makes the
                // squash ease out: at recoverT 0.5 only a quarter of the squash offset remains.
                float recoverT = t / hold;
                targetScale = Vector3.Lerp(Vector3.one, landSquash, recoverT * recoverT);
                smoothTime  = landRecoverSmoothTime;
            }
            // The timer is decremented after the target is chosen, so it may end slightly below
            // zero. The "> 0" check above treats that as finished.
            _landTimer -= Time.deltaTime;
        }
        else if (_movement.IsDashing)
        {
            targetScale = dashStretch;
            smoothTime  = dashSmoothTime;
        }
        else if (_doubleJumpBurstTimer > 0f)
        {
            // Burst: squash for the first fraction, then switch into stretch.
            float t = _doubleJumpBurstTimer / doubleJumpBurstDuration;
            // t runs from 1 down to 0. With doubleJumpSquashFraction 0.2 and
            // doubleJumpBurstDuration 0.30, the squash holds for the first 0.06 s and the stretch
            // for the remaining 0.24 s. The same comparison picks the smooth time on the next
            // line, so the two must stay in sync.
            targetScale = t > (1f - doubleJumpSquashFraction) ? doubleJumpSquash : doubleJumpStretch;
            smoothTime  = t > (1f - doubleJumpSquashFraction) ? doubleJumpSnapSmoothTime : doubleJumpStretchSmoothTime;
            _doubleJumpBurstTimer -= Time.deltaTime;
        }
        else if (!grounded)
        {
            // Airborne — stretch scales with vertical speed, rising against
            // jump force and falling against maxFallReference.
            isAirborne = true;
            // With no Rigidbody, yVel is 0 and this falls into the fall branch with norm 0, which
            // gives a neutral target.
            if (yVel > 0f)
            {
                // Rise stretch is scaled by how much of the jump force is left. yVel equal to
                // jumpForce gives the full riseStretch, and half of it gives the halfway point.
                // The norm is clamped, so LerpUnclamped never overshoots here.
                float norm  = Mathf.Clamp01(yVel / _movement.jumpForce);
                targetScale = Vector3.LerpUnclamped(Vector3.one, riseStretch, norm);
                smoothTime  = riseSmoothTime;
            }
            else
            {
                // With maxFallReference 18, a fall at 9 m/s reaches half of fallStretch. Any speed
                // of 18 m/s or more gives the full fallStretch.
                float norm  = Mathf.Clamp01(Mathf.Abs(yVel) / maxFallReference);
                targetScale = Vector3.LerpUnclamped(Vector3.one, fallStretch, norm);
                smoothTime  = fallSmoothTime;
            }
        }

        // ── Per-bone smooth times (arc lag) ──────────────────────────────
        // While airborne each group gets a slower multiplier so the
        // transition trails through the body — spine leads, legs lag last —
        // producing a visible trajectory wave along the skeleton. Otherwise
        // all bones share the same smooth time.
        float spineSmooth   = smoothTime;
        // With riseSmoothTime 0.08 the airborne smooth times are spine 0.08, tail 0.112, pelvis
        // 0.128 and legs 0.176. The order in which the groups catch up follows the multipliers:
        // spine, tail, pelvis, then legs.
        float pelvisSmooth  = isAirborne ? smoothTime * pelvisLagMultiplier : smoothTime;
        float legSmooth     = isAirborne ? smoothTime * legLagMultiplier    : smoothTime;
        float tailSmooth    = isAirborne ? smoothTime * tailLagMultiplier   : smoothTime;

        // ── Pelvis (leaf bones, independent chain velocities) ─────────────
        ApplyToBone(_pelvisL, _pelvisLOrig, ref _pelvisLScale, ref _pelvisLVel, targetScale, pelvisSmooth);
        ApplyToBone(_pelvisR, _pelvisROrig, ref _pelvisRScale, ref _pelvisRVel, targetScale, pelvisSmooth);

        // ── Spine — cascades through DEF-spine.001–003 ────────────────────
        ApplyToBone(_spine,  _spineOrig,  ref _spineScale,  ref _spineVel,  targetScale, spineSmooth);

        // Block the spine's cascade at DEF-neck so the head stays normal.
        ApplySpineCounterScale();

        // ── Tail & legs ───────────────────────────────────────────────────
        ApplyToBone(_thighL, _thighLOrig, ref _thighLScale, ref _thighLVel, targetScale, legSmooth);
        ApplyToBone(_thighR, _thighROrig, ref _thighRScale, ref _thighRVel, targetScale, legSmooth);
        ApplyToBone(_tail,   _tailOrig,   ref _tailScale,   ref _tailVel,   targetScale, tailSmooth);

        // Updated last, so the next frame's landing check compares against this frame's state.
        _wasGrounded = grounded;
    }

    // ── Spine counter-cascade ─────────────────────────────────────────────
    // Scale propagates down the parent chain, so DEF-neck inherits the spine's
    // factor. This inverse scale cancels it each frame so the head keeps its
    // rest scale. Called after ApplyToBone for _spine so the cancel always
    // uses the current spine scale for this frame and never lags.
    private void ApplySpineCounterScale()
    {
        // The neck's counter-scale only undoes the DEF-spine factor tracked in _spineScale. It is
        // written directly each frame without smoothing, so it matches the spine on the same
        // frame.
        if (_spine == null || _neck == null) return;

        // Inverse of the current spine scale, guarded against zero or
        // negative components producing a division by zero.
        Vector3 inv = new Vector3(
            _spineScale.x > 0f ? 1f / _spineScale.x : 1f,
            _spineScale.y > 0f ? 1f / _spineScale.y : 1f,
            _spineScale.z > 0f ? 1f / _spineScale.z : 1f
        );

        // Example: a spine factor of (0.8, 1.28, 0.8) gives the neck (1.25, 0.78125, 1.25) times
        // its rest scale, so the product through the chain returns to rest.
        _neck.localScale = new Vector3(
            _neckOrig.x * inv.x,
            _neckOrig.y * inv.y,
            _neckOrig.z * inv.z
        );
    }

    // ─────────────────────────────────────────────────────────────────────

    private static Vector3 CacheBone(Transform bone, out Vector3 currentScale)
    {
        // Every dynamic factor starts at 1, meaning the bone begins at exactly its captured rest
        // scale.
        currentScale = Vector3.one;
        // A missing bone yields (1,1,1). ApplyToBone skips null bones, so that value is never
        // written.
        return bone != null ? bone.localScale : Vector3.one;
    }

    private static void ApplyToBone(
        Transform bone,
        Vector3   originalScale,
        ref Vector3 currentScale,
        ref Vector3 velocity,
        Vector3   targetScale,
        float     smoothTime)
    {
        if (bone == null) return;

        // Smooth the scale factor per axis, then multiply into the bone's
        // original resting scale.
        currentScale.x = Mathf.SmoothDamp(currentScale.x, targetScale.x, ref velocity.x, smoothTime);
        currentScale.y = Mathf.SmoothDamp(currentScale.y, targetScale.y, ref velocity.y, smoothTime);
        currentScale.z = Mathf.SmoothDamp(currentScale.z, targetScale.z, ref velocity.z, smoothTime);

        // The result is written as an absolute localScale from the cached rest scale, not
        // multiplied onto the current value. Repeated frames therefore never compound.
        bone.localScale = new Vector3(
            originalScale.x * currentScale.x,
            originalScale.y * currentScale.y,
            originalScale.z * currentScale.z
        );
    }

    /// <summary>
    /// Depth-first search for a transform by name under <paramref name="parent"/>.
    /// Returns null if not found.
    /// </summary>
    private static Transform FindDeepChild(Transform parent, string boneName)
    {
        // Depth-first: a child's whole subtree is searched before its later siblings. If names
        // repeat, the first match in that order wins.
        foreach (Transform child in parent)
        {
            if (child.name == boneName) return child;
            Transform found = FindDeepChild(child, boneName);
            if (found != null) return found;
        }
        return null;
    }
}
