/*
 * Lets a Rigidbody character attach to ClingingSurface objects, walk along them, and let go again,
 * with every position forced onto the z = 0 plane. Update watches input: a fresh upward press
 * opens a short window in which FindNearbySurface scans nearby colliders, and EnterCling makes the
 * body kinematic, takes control away from Movement and starts a timed approach. FixedUpdate then
 * runs three phases driven by the shared flags. First an approach lerp, then per-step walking
 * along the surface tangent with a raycast that re-snaps to the surface, then a timed exit lerp
 * that ends in CompleteExit, which undoes the entry changes. Contact points and normals come from
 * GetSurfaceData, which treats circular, mesh-conforming and flat surfaces differently, and every
 * physics query reuses the static hit buffers.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Allows the character to gravity-shift and cling to clingable surfaces
/// (walls and ceilings tagged with <see cref="ClingingSurface"/>).
///
/// Activation: press Up (W) while near a ClingingSurface. The character is
/// smoothly pulled onto the nearest contact point of the surface.
///
/// While clinging:
///   - Left/Right = walk along the surface
///   - Jump = release (smoothly undocks back to upright)
/// </summary>
[DefaultExecutionOrder(10)]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Movement))]
public class GravityShiftAbility : MonoBehaviour
{
    /// <summary>
    /// The move action is read as a Vector2. Its y above 0.5 counts as "up" for entry, and its x
    /// drives walking along the surface. The jump action is only checked while clinging, to start
    /// the exit.
    /// </summary>
    [Header("Input")]
    [SerializeField] private InputActionReference moveAction;
    [SerializeField] private InputActionReference jumpAction;

    /// <summary>
    /// scanRadius sets the overlap-sphere size for surface searches. It is also the acceptance
    /// distance for non-circular surfaces in EnterCling, and half the ray length of the entry hint
    /// burst.
    /// </summary>
    [Header("Detection")]
    [Tooltip("Overlap-sphere radius used to scan for nearby cling surfaces.")]
    [SerializeField] private float scanRadius = 4f;

    [Header("Physics")]
    [Tooltip("Max tangential speed while walking along any cling surface.")]
    [SerializeField] public float clingMoveSpeed = 4f;
    /// <summary>
    /// The re-snap ray starts 1 unit outside the surface and is 1 + escapeThreshold long. With the
    /// default 2 it finds surface points up to 2 units behind the walking target; anything farther
    /// ends the cling.
    /// </summary>
    [Tooltip("If the character is this many units beyond the surface radius, exit cling.")]
    [SerializeField] private float escapeThreshold = 2f;

    /// <summary>
    /// The value is scaled by the fixed step. For example, 540 deg/s with a 0.02 s step turns at
    /// most 10.8 degrees per physics step.
    /// </summary>
    [Header("Visual Rotation")]
    [Tooltip("Degrees/second to smoothly interpolate the tilt toward the surface normal.")]
    [SerializeField] private float rotationSmoothSpeed = 540f;

    /// <summary>
    /// Eased with SmoothStep over fixed steps. With 0.22 s and a 0.02 s step, the approach
    /// completes on the 11th step.
    /// </summary>
    [Header("Approach")]
    [Tooltip("Duration of the smooth magnetise-in transition when W is pressed.")]
    [SerializeField] private float approachDuration = 0.22f;

    /// <summary>
    /// Same easing as the approach. A duration of 0 makes the ratio infinite, which SmoothStep
    /// clamps to 1, so the exit finishes on its first step.
    /// </summary>
    [Header("Exit")]
    [Tooltip("Duration of the smooth undock animation when releasing from a surface.")]
    [SerializeField] private float exitDuration = 0.2f;


    /// <summary>
    /// Awake disables the component when this is set, so nothing runs until something turns enabled
    /// back on. OnEnable then resets the entry state.
    /// </summary>
    [Header("Ability Unlock")]
    [Tooltip("When checked the ability begins disabled. AbilityUnlockStone will enable it when the player interacts.")]
    [SerializeField] private bool startLocked = false;

    // ── Component references ──────────────────────────────────────────────────

    private Rigidbody _rb;
    /// <summary>
    /// Movement is guaranteed by RequireComponent. The capsule, rotator and animator are fetched
    /// with GetComponent and may be null, so every use of them is guarded.
    /// </summary>
    private Movement            _movement;
    private CapsuleCollider     _capsule;
    private FacingDirectionRotator _facingRotator;
    private LumoAnimator        _lumoAnimator;

    // ── Cling state ───────────────────────────────────────────────────────────

    private bool              _isClinging;
    /// <summary>
    /// These identify which colliders count as "the surface" in the per-step re-snap raycast. Only
    /// the active solid collider and children of the active surface are accepted. Both are cleared
    /// on exit.
    /// </summary>
    private ClingingSurface   _activeSurface;
    private Collider          _activeSolidCollider;
    /// <summary>
    /// The outward surface normal used for the tangent, the probe ray and the tilt. The walking
    /// step replaces it with each raycast hit normal, flipped if needed to stay on the same side as
    /// before.
    /// </summary>
    private Vector3           _clingNormal = Vector3.up;
    /// <summary>
    /// Eased toward the target angle each step rather than set directly, so changes in curvature
    /// turn the character gradually.
    /// </summary>
    private float             _currentTiltAngle;

    // ── Approach (smooth magnetise-in) ────────────────────────────────────────

    private bool    _isApproaching;
    /// <summary>
    /// The start pose is captured in EnterCling. The target position and normal fields are declared
    /// beside UpdateApproach.
    /// </summary>
    private float   _approachTimer;
    private Vector3 _approachStartPos;
    private Quaternion _approachStartRot;

    // ── Exit (smooth undock) ──────────────────────────────────────────────────

    private bool      _isExiting;
    /// <summary>
    /// Captured once in BeginExit. UpdateExitPhysics interpolates from start to target, and the
    /// normal is kept so the target is fixed even after the surface references are cleared.
    /// </summary>
    private float     _exitTimer;
    private Vector3   _exitStartPos;
    private Vector3   _exitTargetPos;
    private Quaternion _exitStartRot;
    private Vector3   _exitNormal;

    // ── Entry gesture: keydown detection ─────────────────────────────────────
    private bool _wasUpLastFrame;

    // ── Tangential speed (m/s, signed by surface tangent direction) ──────────
    // Not to be confused with rb.linearVelocity, which is 0 while clinging.
    private float _tangVelCling;

    // ── Shared buffers (avoids per-frame GC) ──────────────────────────────────

    private static readonly Collider[]  _overlapBuf = new Collider[24];
    /// <summary>
    /// Static, so all instances share both buffers. Each query reads its results immediately,
    /// before the next query reuses the buffer. Raycasts keep at most 8 hits and overlaps at most
    /// 24 colliders; extra results are dropped.
    /// </summary>
    private static readonly RaycastHit[] _hitBuf    = new RaycastHit[8];

    // ── Public surface ────────────────────────────────────────────────────────

    /// <summary>Gate property: input is only processed while this is true.</summary>
    public bool ReceiveInput { get; set; }

    /// <summary>Scan radius, exposed so other components can use the same value.</summary>
    public float ScanRadius => scanRadius;

    /// <summary>
    /// True during the approach as well as while walking. It is already false during the exit
    /// animation, because BeginExit clears it before the undock starts.
    /// </summary>
    public bool  IsClinging            => _isClinging;
    /// <summary>
    /// Signed along the current surface tangent, not along world x. It is reset to 0 on entry and
    /// on CompleteExit.
    /// </summary>
    public float ClingSpeed            => _tangVelCling;
    public bool  IsGravityInverted     => false;

    /// <summary>
    /// Fired when the character starts clinging to a surface.
    /// </summary>
    public event Action OnClingStarted;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        // The optional components come back null when absent, which the guards elsewhere rely on.
        _rb            = GetComponent<Rigidbody>();
        _movement      = GetComponent<Movement>();
        _capsule       = GetComponent<CapsuleCollider>();
        _facingRotator = GetComponent<FacingDirectionRotator>();
        _lumoAnimator  = GetComponent<LumoAnimator>();

        if (startLocked)
            enabled = false;
    }

    private void OnEnable()
    {
        // Seeds the edge detector with the current stick state, so holding up while the component
        // is enabled does not count as a new press. Any pending press window is also cleared.
        _wPressBuffer =0f;
        _wasUpLastFrame = moveAction != null && moveAction.action.ReadValue<Vector2>().y > 0.5f;
    }

    /// <summary>
    /// The exit animation is skipped here. CompleteExit restores physics and Movement at once,
    /// whether the character was clinging or already undocking.
    /// </summary>
    private void OnDisable()
    {
        // Safety: if the ability is disabled mid-cling, restore rb.isKinematic = false
        // and stop controlling the character. Otherwise the character freezes at the
        // wall position forever.
        if (_isClinging || _isExiting)
            CompleteExit();
    }

    private void Update()
    {
        // Not polled during the approach or exit either, since _isClinging is already true while
        // approaching.
        if (ReceiveInput && !_isClinging && !_isExiting)
            PollEntry();

        // Exit cling on jump
        if (ReceiveInput && _isClinging && jumpAction != null && jumpAction.action.WasPressedThisFrame())
            BeginExit();
    }

    /// <summary>
    /// When the walking step loses the surface it calls ExitCling, which sets _isExiting. The
    /// second line therefore starts the undock in that same fixed step.
    /// </summary>
    private void FixedUpdate()
    {
        if (_isClinging) UpdateClingPhysics();
        if (_isExiting)  UpdateExitPhysics();
    }

    // ── Entry polling ─────────────────────────────────────────────────────────

    private float _wPressBuffer;

    /// <summary>Detects a W (UP) keydown near a cling surface.</summary>
    private void PollEntry()
    {
        // Without a move action no entry is possible, and the edge detector is never updated.
        if (moveAction == null) return;
        bool isUp    = moveAction.action.ReadValue<Vector2>().y > 0.5f;
        // A rising edge only: up held on this frame but not on the previous polled frame.
        bool upPressed = isUp && !_wasUpLastFrame;
        _wasUpLastFrame = isUp;

        // A press arms a 0.2 s window, and every frame inside it rescans. A press made just before
        // coming into range can still attach; at 60 fps that is about 12 scans.
        if (upPressed) _wPressBuffer = 0.2f;
        if (_wPressBuffer <= 0f) return;
        _wPressBuffer -= Time.deltaTime;

        ClingingSurface surface = FindNearbySurface(out Collider solidCol);
        if (surface != null)
        {
            // The window is cleared before EnterCling runs. If EnterCling then rejects the surface
            // on distance, no further scans happen until up is pressed again.
            _wPressBuffer = 0f;
            EnterCling(surface, solidCol);
        }
    }

    // ── Enter cling ───────────────────────────────────────────────────────────

    private void EnterCling(ClingingSurface surface, Collider solidCol)
    {
        // The hint normal steers which side or face of the surface is chosen. localPt is the
        // contact point the approach will move to.
        GetSurfaceData(surface, solidCol, transform.position, InitHintNormal(surface),
            out Vector3 localPt, out Vector3 localNormal);

        float distToSurface = Vector3.Distance(transform.position, localPt);
        // Circular surfaces are measured to the rim: a circle of radius 3 whose centre is 5 away
        // gives |5 - 3| = 2, which is within 2.5 and accepted. Other surfaces allow up to
        // scanRadius.
        float maxAcceptDist = surface.isCircular
            ? 2.5f
            : scanRadius;
        if (distToSurface > maxAcceptDist)
            return;

        _isClinging          = true;
        _activeSurface       = surface;
        _activeSolidCollider = solidCol;
        _isExiting           = false;
        
        // Listeners run before the Rigidbody and Movement are switched over, so they still see the
        // free-moving state.
        OnClingStarted?.Invoke();

        _rb.linearVelocity  = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        _rb.useGravity      = false;
        // Kinematic with gravity off, so the later MovePosition calls fully decide the path.
        // Disabling the capsule stops it colliding with the surface it hugs.
        _rb.isKinematic     = true;
        _tangVelCling       = 0f;

        if (_capsule != null) _capsule.enabled = false;

        // Hands the character over to this component: Movement's input and buffers are cleared,
        // and it is told the character is grounded for the duration of the cling.
        _movement.IsExternallyControlled = true;
        _movement.AnimationSpeedOverride = 0f;
        _movement.ClearInput();
        _movement.ClearBufferedInputs();

        _movement.OverrideGroundedState(true);
        _movement.CancelDash();
        _movement.NotifyLanded(0f);

        _approachStartPos = _rb.position;

        // ComputeStandoff returns 0, so the target is the contact point itself, flattened onto z =
        // 0.
        _approachTargetPos = localPt + localNormal * ComputeStandoff(localNormal);
        _approachTargetPos.z = 0f;
        _approachTargetNormal = localNormal;

        _isApproaching      = true;
        _approachTimer      = 0f;
        // Without a rotator, the start rotation defaults to the same upright Euler(0, 90, 0) that
        // the exit returns to.
        _approachStartRot   = _facingRotator != null
            ? _facingRotator.LockedRotation
            : Quaternion.Euler(0f, 90f, 0f);
    }

    // ── Exit ──────────────────────────────────────────────────────────────────

    /// <summary>Begin the smooth undock animation to the player's current upright position.</summary>
    private void BeginExit()
    {
        // Only acts while clinging, approach included, so a second jump during the undock does
        // nothing.
        if (!_isClinging) return;

        // Play detach SFX (cling → free transition).
        GameAudioManager.Instance?.PlayCharacter(
            GameAudioManager.Instance.clingDetach);

        // The normal is copied before the flags change, because the target below and
        // UpdateExitPhysics both depend on it.
        _exitNormal = _clingNormal;
        _isClinging = false;
        _isApproaching = false;
        _isExiting  = true;
        _exitTimer  = 0f;

        _exitStartPos = _rb.position;

        _exitStartRot = _facingRotator != null
            ? _facingRotator.LockedRotation
            : Quaternion.Euler(0f, 90f, 0f);

        // Compute upright standoff based on the surface normal, packaged as “how far
        // should the character be from the contact surface point” using the capsule collider.
        float uprightStandoff = ComputeUprightStandoff(_exitNormal);

        // Target is determined relative to CURRENT position, not the original hit point.
        Vector3 target = _rb.position + _exitNormal * uprightStandoff;
        target.z       = 0f;          // enforce 2.5D plane
        _exitTargetPos = target;

        _movement.CancelDash();
        _movement.ClearBufferedInputs();

        // Release surface references
        _activeSurface       = null;
        _activeSolidCollider = null;
    }

    private void UpdateExitPhysics()
    {
        _exitTimer += Time.fixedDeltaTime;
        // SmoothStep clamps its input to 0..1, so t reaches exactly 1 once the timer passes
        // exitDuration, and the completion check below fires.
        float t = Mathf.SmoothStep(0f, 1f, _exitTimer / exitDuration);

        Vector3 currentTarget = Vector3.Lerp(_exitStartPos, _exitTargetPos, t);
        currentTarget.z = 0f;
        _rb.MovePosition(currentTarget);

        // Rotate to neutral upright
        if (_facingRotator != null)
        {
            // Rotates from the rotation captured at BeginExit back to the neutral upright, along
            // the same eased curve as the position.
            _facingRotator.OverrideBaseRotation(
                Quaternion.Slerp(_exitStartRot, Quaternion.Euler(0f, 90f, 0f), t));
        }

        if (t >= 1f)
        {
            CompleteExit();
        }
    }

    /// <summary>
    /// Reverses every change EnterCling made: the rotator goes upright, the body becomes dynamic
    /// with gravity, Movement regains control with grounded forced off, the capsule is re-enabled
    /// and the surface references are cleared. It is also called directly from OnDisable.
    /// </summary>
    private void CompleteExit()
    {
        _isClinging        = false;
        _isExiting         = false;

        if (_facingRotator != null)
            _facingRotator.OverrideBaseRotation(Quaternion.Euler(0f, 90f, 0f));

        // isKinematic is cleared before the velocity is written, so the zero velocity applies to a
        // dynamic body. The character then falls from rest.
        _rb.isKinematic    = false;
        _rb.useGravity     = true;
        _rb.linearVelocity = Vector3.zero;
        _tangVelCling      = 0f;

        _movement.IsExternallyControlled = false;
        _movement.AnimationSpeedOverride = -1f;
        _movement.ClearBufferedInputs();
        _movement.OverrideGroundedState(false);
        _movement.NotifyLanded(0f);

        // Notify the animator so it leaves the wall-cling animation.
        _lumoAnimator?.NotifyClingDetached();

        if (_capsule != null) _capsule.enabled = true;

        _activeSurface       = null;
        _activeSolidCollider = null;
    }

    /// <summary>Unified exit for leaving the surface. Smoothly undock.</summary>
    private void ExitCling()
    {
        // The path taken when the per-step raycast loses the surface. It goes through the same
        // smooth undock as a jump.
        BeginExit();
    }

    // ── Clinging physics ──────────────────────────────────────────────────────

    private void UpdateClingPhysics()
    {
        // While magnetising in, walking, blocking checks and re-snapping are all suspended.
        if (_isApproaching)
        {
            UpdateApproach();
            return;
        }

        bool walkTopSide = _activeSurface != null && _activeSurface.WalkTopSide;

        float horizontalInput = ReceiveInput && moveAction != null
            ? moveAction.action.ReadValue<Vector2>().x
            : 0f;

        // ── Tangent ───────────────────────────────────────────────────────
        // Walk-top-side surfaces and normal walls / ceilings use opposite
        // tangent orientations relative to the surface normal.
        Vector2 n = new Vector2(_clingNormal.x, _clingNormal.y).normalized;
        // The tangent is the normal rotated a quarter turn, in opposite directions for the two
        // surface kinds. Floor normal (0,1): top-side gives (1,0), others give (-1,0). Wall normal
        // (1,0): the non-top-side tangent is (0,1), so positive input climbs. Ceiling normal
        // (0,-1): the tangent is (1,0).
        Vector2 tangent = walkTopSide ? new Vector2(n.y, -n.x) : new Vector2(-n.y, n.x);

        // ── Integrate tangential speed ────────────────────────────────────
        float accelForTangInput = Mathf.Abs(horizontalInput) > 0.1f
            ? _movement.groundAcceleration
            : _movement.groundDeceleration;
        _tangVelCling = Mathf.MoveTowards(
            _tangVelCling,
            horizontalInput * clingMoveSpeed,
            accelForTangInput * Time.fixedDeltaTime);

        // Stop if something solid blocks the path ahead.
        if (Mathf.Abs(_tangVelCling) > 0.01f)
        {
            // The sweep direction follows the sign of the speed, not the input. A character that
            // is still sliding is checked in the direction it is actually moving.
            Vector3 moveDir3 = new Vector3(tangent.x, tangent.y, 0f).normalized * Mathf.Sign(_tangVelCling);

            // Origin offset outward along the surface normal so it's safely outside the surface colliders
            Vector3 castOrigin = _rb.position + _clingNormal * 0.8f;
            
            // Use character capsule width/radius if attached, otherwise use a safe default
            float playerRadius = _capsule != null ? _capsule.radius * 0.85f : 0.25f;
            
            // How far to sweep forward every frame: current velocity + a deep physical buffer (half player radius)
            float checkDist = Mathf.Abs(_tangVelCling) * Time.fixedDeltaTime + playerRadius * 0.5f;

            // Only non-cling geometry counts as a blocker. When something is hit, the speed drops
            // to 0 at once, and the step below then only re-snaps in place.
            if (IsMovementBlocked(castOrigin, moveDir3, playerRadius, checkDist))
            {
                _tangVelCling = 0f;
            }
        }

        // ── Apply tangential displacement ─────────────────────────────────
        float  dispTang = _tangVelCling * Time.fixedDeltaTime;
        // The move is a straight step along the tangent. The raycast below projects it back onto
        // the surface, which is how the character follows curves.
        Vector3 target  = _rb.position + new Vector3(tangent.x, tangent.y, 0f) * dispTang;
        target.z        = 0f;

        // ── Sweep in the surface normal direction ─────────────────────────
        Ray  probe       = new Ray(target + _clingNormal * 1f, -_clingNormal);
        float castRange  = 1f + escapeThreshold;
        // The normal is not flattened to z = 0, so the probe follows whatever z component the last
        // hit normal had.
        int  count       = Physics.RaycastNonAlloc(probe, _hitBuf, castRange,
                               ~0, QueryTriggerInteraction.Ignore);

        bool      found   = false;
        RaycastHit best   = default;
        float     bestDst = float.MaxValue;

        // Keeps the nearest hit among non-trigger colliders that are the active solid collider or
        // children of the active surface. The character's own colliders and unrelated geometry are
        // ignored.
        for (int i = 0; i < count; i++)
        {
            Collider col = _hitBuf[i].collider;
            if (col == null || col.isTrigger) continue;
            if (col.transform.IsChildOf(transform)) continue;
            bool isActive = col == _activeSolidCollider;
            bool isChild  = _activeSurface != null &&
                            col.transform.IsChildOf(_activeSurface.transform);
            if (!isActive && !isChild) continue;
            if (_hitBuf[i].distance < bestDst) { best = _hitBuf[i]; bestDst = _hitBuf[i].distance; found = true; }
        }

        // No accepted hit means the target has walked off an edge or moved more than
        // escapeThreshold away, so the cling ends.
        if (!found)
        {
            ExitCling();
            return;
        }

        Vector3 refNormal = best.normal;
        // Keeps the new normal on the same side as the previous one, so a hit normal facing into
        // the surface cannot turn the character around.
        if (Vector3.Dot(_clingNormal, refNormal) < 0f) refNormal = -refNormal;
        _clingNormal = refNormal;

        Vector3 snappedTarget = best.point;
        snappedTarget.z = 0f;
        // The character's pivot is placed exactly on the hit point, matching the zero standoff
        // used on entry.
        _rb.MovePosition(snappedTarget);

        // ── Drive animation and facing direction ──────────────────────────
        _movement.moveInput = new Vector2(horizontalInput, 0f);

        // Normalises the cling speed against clingMoveSpeed, then scales it by Movement's own
        // speed. With speed 2 and clingMoveSpeed 4, the override is half of moveSpeed. A
        // clingMoveSpeed of 0 yields 0 instead of dividing.
        float clingAnimSpeed = clingMoveSpeed > 0f
            ? Mathf.Abs(_tangVelCling) / clingMoveSpeed
            : 0f;
        _movement.AnimationSpeedOverride = clingAnimSpeed * _movement.moveSpeed;

        // Facing is only updated on mostly horizontal surfaces, where |normal.x| ≤ 0.5, such as
        // floors and ceilings. tangent.x times the speed gives the screen-x direction of travel:
        // on a ceiling the tangent is (1,0), so moving with positive speed faces right.
        if (Mathf.Abs(horizontalInput) > 0.1f && Mathf.Abs(_clingNormal.x) <= 0.5f)
        {
            float facingSign = tangent.x * _tangVelCling;
            if (facingSign > 0.05f)  _movement.facingDirection =  1;
            else if (facingSign < -0.05f) _movement.facingDirection = -1;
        }

        _movement.OverrideGroundedState(true);

        // ── Smooth tilt ───────────────────────────────────────────────────
        float targetAngle    = walkTopSide
            ? TopSideTiltAngleFromNormal(_clingNormal)
            : TiltAngleFromNormal(_clingNormal);
        // MoveTowardsAngle steps the shorter way around, so going from 170° to -170° passes
        // through 180° rather than sweeping 340°.
        _currentTiltAngle    = Mathf.MoveTowardsAngle(_currentTiltAngle, targetAngle,
                                   rotationSmoothSpeed * Time.fixedDeltaTime);
        // The two surface kinds use different base rotations, (x, 90, 0) and (x, 90, 180). These
        // match the approach target rotations, so the hand-off from approach to walking does not
        // jump.
        if (walkTopSide)
        {
            ApplyTiltTopSide(_currentTiltAngle);
        }
        else
        {
            ApplyTilt(_currentTiltAngle);
        }
    }

    // ── Approach animation (smooth magnetise-in) ──────────────────────────────

    private Vector3 _approachTargetPos;
    private Vector3 _approachTargetNormal;

    private void UpdateApproach()
    {
        _approachTimer += Time.fixedDeltaTime;
        // The same eased 0..1 curve as the exit, and it likewise finishes in one step if
        // approachDuration is 0.
        float t = Mathf.SmoothStep(0f, 1f, _approachTimer / approachDuration);

        Vector3 currentPos = Vector3.Lerp(_approachStartPos, _approachTargetPos, t);
        currentPos.z = 0f;
        _rb.MovePosition(currentPos);

        bool walkTopSide = _activeSurface != null && _activeSurface.WalkTopSide;
        // The target rotation is built exactly as ApplyTilt or ApplyTiltTopSide would build it for
        // the target normal.
        Quaternion targetRot = walkTopSide
            ? Quaternion.Euler(TopSideTiltAngleFromNormal(_approachTargetNormal), 90f, 0f)
            : Quaternion.Euler(TiltAngleFromNormal(_approachTargetNormal), 90f, 180f);

        if (_facingRotator != null)
        {
            _facingRotator.OverrideBaseRotation(Quaternion.Slerp(_approachStartRot, targetRot, t));
        }

        // On completion the body is placed exactly on the target. The normal and tilt angle are
        // also set from it, so the first walking step starts already settled with no easing left
        // to do.
        if (t >= 1f)
        {
            _rb.MovePosition(_approachTargetPos);
            _clingNormal = _approachTargetNormal;
            _currentTiltAngle = walkTopSide
                ? TopSideTiltAngleFromNormal(_clingNormal)
                : TiltAngleFromNormal(_clingNormal);
            _isApproaching = false;
        }
    }

    // ── Physics probe helpers ─────────────────────────────────────────────────

    private bool IsMovementBlocked(Vector3 origin, Vector3 dir, float radius, float maxDist)
    {
        // Uses the default raycast layers and ignores triggers. The sphere starts 0.8 units off
        // the surface along the normal.
        int count = Physics.SphereCastNonAlloc(origin, radius, dir, _hitBuf, maxDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider col = _hitBuf[i].collider;
            if (col == null || col.transform.IsChildOf(transform) || col.isTrigger) continue;
            
            // Ignore cling surfaces
            var cs = col.GetComponent<ClingingSurface>();
            if (cs == null) cs = col.GetComponentInParent<ClingingSurface>();
            if (cs != null) continue;
            
            // Found something substantial blocking the path
            return true;
        }
        
        return false;
    }

    /// <summary>Returns the nearest cling surface and the world-space nearest contact point/normal.</summary>
    private ClingingSurface FindNearestClingPoint(Vector3 charPos, Vector3 hintNormal,
                                                   out Vector3 nearestPt, out Vector3 nearestNormal,
                                                   out Collider nearestCol)
    {
        // Triggers are included so that trigger volumes on cling surfaces are found too. Each one
        // is then resolved to a solid collider.
        int count = Physics.OverlapSphereNonAlloc(charPos, scanRadius, _overlapBuf,
                        ~0, QueryTriggerInteraction.Collide);

        ClingingSurface best    = null;
        float           bestDst = float.MaxValue;
        nearestPt = charPos; nearestNormal = Vector3.up; nearestCol = null;

        for (int i = 0; i < count; i++)
        {
            Collider col = _overlapBuf[i];
            if (col.transform.IsChildOf(transform)) continue;

            ClingingSurface cs = col.GetComponent<ClingingSurface>();
            if (cs == null) cs = col.GetComponentInParent<ClingingSurface>();
            if (cs == null) continue;

            // GetSolidCollider can return null. GetSurfaceData then falls back to the surface
            // transform.
            Collider solidCol = col.isTrigger
                ? GetSolidCollider(cs)
                : col;

            float   dist = GetSurfaceData(cs, solidCol, charPos, hintNormal,
                                          out Vector3 pt, out Vector3 nor);
            if (dist < bestDst)
            {
                bestDst        = dist;
                best           = cs;
                nearestPt      = pt;
                nearestNormal  = nor;
                nearestCol     = solidCol;
            }
        }
        return best;
    }

    /// <summary>Simple nearest-surface search for scanning (enter cling).</summary>
    private ClingingSurface FindNearbySurface(out Collider solidCol)
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, scanRadius, _overlapBuf,
                        ~0, QueryTriggerInteraction.Collide);

        ClingingSurface best    = null;
        float           bestDst = float.MaxValue;
        solidCol = null;

        for (int i = 0; i < count; i++)
        {
            Collider col = _overlapBuf[i];
            if (col.transform.IsChildOf(transform)) continue;

            ClingingSurface cs = col.GetComponent<ClingingSurface>();
            if (cs == null) cs = col.GetComponentInParent<ClingingSurface>();
            if (cs == null) continue;

            Collider sc     = col.isTrigger ? GetSolidCollider(cs) : col;
            Collider proxy  = sc ?? col;

            // Circles measure the distance to the rim, clamped so that being inside counts as 0. A
            // centre 5 away with radius 3 gives 2; a centre 1 away gives 0.
            float dist = cs.isCircular
                ? Mathf.Max(0f, Vector3.Distance(transform.position, cs.Center) - cs.Radius)
                : Vector3.Distance(transform.position, proxy.ClosestPoint(transform.position));

            if (dist < bestDst) { bestDst = dist; best = cs; solidCol = sc; }
        }
        return best;
    }

    // ── Standoff / tilt math ──────────────────────────────────────────────────

    /// <summary>Minimum character-centre-to-contact-point distance (flush with surface).</summary>
    private static float ComputeStandoff(Vector3 surfaceNormal) => 0f;

    /// <summary>
    /// Returns how far to offset the final upright position so the player's collider
    /// is flush against the surface plane defined by the outward <paramref name="normal"/>.
    /// Used by <see cref="BeginExit"/> to compute the landing target.
    /// </summary>
    private float ComputeUprightStandoff(Vector3 normal)
    {
        // Without a capsule, a fixed offset of 2 is used.
        if (_capsule == null) return 2f;

        float colliderCentreY = _capsule.center.y;
        float radius          = _capsule.radius;
        float halfCylinder    = _capsule.height * 0.5f - radius;

        // With radius 0.5, height 2 and centre y 1, the half-cylinder is 0.5. A floor (normal.y =
        // 1) gives 0.5 - 1 + 0.5 = 0. A ceiling (-1) gives 0.5 + 1 + 0.5 = 2, which puts the
        // capsule top at the contact point. A side wall (normal.y = 0) gives the radius, 0.5.
        return radius - colliderCentreY * normal.y + halfCylinder * Mathf.Abs(normal.y);
    }

    /// <summary>
    /// Returns the contact point, the outward normal facing the character, and the distance to that
    /// point. Circles, mesh-conforming surfaces and flat surfaces each use their own rules.
    /// </summary>
    private static float GetSurfaceData(ClingingSurface cs, Collider solidCol,
                                         Vector3 charPos, Vector3 hintNormal,
                                         out Vector3 pt, out Vector3 normal)
    {
        if (cs.isCircular)
        {
            // Works radially in the xy plane. With centre (0,0), radius 3 and the character at
            // (0,5), the point is (0,3), the normal is up and the distance is 2. A character at
            // the centre gets the up normal.
            Vector3 dir  = new Vector3(charPos.x - cs.Center.x, charPos.y - cs.Center.y, 0f);
            float   d    = dir.magnitude;
            Vector3 norm = d > 0.001f ? dir / d : Vector3.up;
            pt      = new Vector3(cs.Center.x, cs.Center.y, 0f) + norm * cs.Radius;
            normal  = norm;
            return Mathf.Abs(d - cs.Radius);
        }

        // Mesh conforming first looks along the guide normal and then along its reverse. Each ray
        // starts 0.05 beyond the character and points back toward the surface.
        if (cs.UseMeshConform && solidCol != null)
        {
            Vector3 guideNormal;
            if (hintNormal.sqrMagnitude > 0.01f)
                guideNormal = hintNormal.normalized;
            else
            {
                guideNormal = cs.SurfaceNormal.normalized;
            }

            float castLength = cs.MeshConformRayDistance + 8f;

            for (int attempt = 0; attempt < 2; attempt++)
            {
                Vector3 dir = attempt == 0 ? guideNormal : -guideNormal;
                Ray probe    = new Ray(charPos + dir * 0.05f, -dir);
                int  count   = Physics.RaycastNonAlloc(probe, _hitBuf, castLength,
                                   ~0, QueryTriggerInteraction.Ignore);

                float best = float.MaxValue; RaycastHit bestHit = default; bool found = false;
                for (int i = 0; i < count; i++)
                {
                    Collider c = _hitBuf[i].collider;
                    if (c == null) continue;
                    // Only the solid collider or children of the surface count. The nearest of
                    // those hits is used.
                    if (c != solidCol && !c.transform.IsChildOf(cs.transform)) continue;
                    if (_hitBuf[i].distance < best) { bestHit = _hitBuf[i]; best = _hitBuf[i].distance; found = true; }
                }

                if (found)
                {
                    pt     = bestHit.point;
                    normal = bestHit.normal;
                    // The normal is flipped to face the character, whichever side the ray hit.
                    if (Vector3.Dot(charPos - pt, normal) < 0f) normal = -normal;
                    return Vector3.Distance(charPos, pt);
                }
            }

            // If neither direction hits, the surface transform and the guide normal are used
            // instead.
            pt = cs.transform.position; normal = guideNormal;
            return Vector3.Distance(charPos, cs.transform.position);
        }

        // The authored normal is flipped to the side the character is on. The flip is skipped when
        // ClosestPoint returns the character's own position, for example when inside the collider.
        Vector3 plane = cs.SurfaceNormal.normalized;
        if (solidCol != null)
        {
            Vector3 clp = solidCol.ClosestPoint(charPos);
            Vector3 fromSurf = charPos - clp;
            if (fromSurf.sqrMagnitude > 0.0001f && Vector3.Dot(fromSurf, plane) < 0f) plane = -plane;
        }
        else if (Vector3.Dot(charPos - cs.transform.position, plane) < 0f) plane = -plane;

        Vector3 closest = solidCol != null ? solidCol.ClosestPoint(charPos) : cs.transform.position;
        normal = plane; pt = closest;
        return Vector3.Distance(charPos, closest);
    }

    /// <summary>
    /// Preference order: the first non-trigger MeshCollider, then the first non-trigger collider of
    /// any kind. A trigger is returned only for mesh-conforming surfaces; otherwise the result is
    /// null.
    /// </summary>
    private static Collider GetSolidCollider(ClingingSurface cs)
    {
        Collider fallbackNonTrigger = null;
        Collider bestTrigger        = null;
        foreach (Collider c in cs.GetComponentsInChildren<Collider>())
        {
            if (!c.isTrigger)
            {
                if (c is MeshCollider) return c;
                fallbackNonTrigger ??= c;
            }
            else
                bestTrigger ??= c;
        }
        if (fallbackNonTrigger != null) return fallbackNonTrigger;
        if (!cs.UseMeshConform) return null;
        return bestTrigger;
    }

    /// <summary>
    /// Returns only the normal part of GetSurfaceData's result.
    /// </summary>
    private static Vector3 ComputeSurfaceNormal(ClingingSurface cs, Collider solidCol,
                                                 Vector3 charPos, Vector3 hintNormal)
    {
        GetSurfaceData(cs, solidCol, charPos, hintNormal, out _, out Vector3 n);
        return n;
    }

    /// <summary>
    /// Produces the hint normal that EnterCling passes into GetSurfaceData, choosing the face the
    /// character is on.
    /// </summary>
    private Vector3 InitHintNormal(ClingingSurface cs)
    {
        if (cs.isCircular)
        {
            Vector3 fromCenter = new Vector3(
                transform.position.x - cs.Center.x,
                transform.position.y - cs.Center.y, 0f);
            if (fromCenter.sqrMagnitude > 0.001f) return fromCenter.normalized;
            return Vector3.up;
        }

        if (cs.UseMeshConform)
        {
            // Use an omnidirectional burst of rays to find the normal "straight ahead" of the character.
            // This prevents grabbing a random inner corner of a complex mesh when approaching a ledge.
            Collider sc = GetSolidCollider(cs);
            if (sc != null)
            {
                // The directions are tried in this fixed order and the first accepted hit returns.
                // A surface found straight below therefore takes priority over one beside or
                // above.
                Vector3[] burst = new Vector3[] {
                    Vector3.down,
                    Vector3.up,
                    Vector3.right,
                    Vector3.left,
                    (Vector3.down + Vector3.right).normalized,
                    (Vector3.down + Vector3.left).normalized,
                    (Vector3.up + Vector3.right).normalized,
                    (Vector3.up + Vector3.left).normalized
                };

                foreach (Vector3 dir in burst)
                {
                    // The origin is pulled 0.05 back from the ray direction, and each ray reaches
                    // twice the scan radius.
                    Ray ray = new Ray(transform.position - dir * 0.05f, dir);
                    int count = Physics.RaycastNonAlloc(ray, _hitBuf, scanRadius * 2f, ~0, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < count; i++)
                    {
                        Collider c = _hitBuf[i].collider;
                        if (c == null) continue;
                        if (c != sc && !c.transform.IsChildOf(cs.transform)) continue;

                        Vector3 n = _hitBuf[i].normal;
                        // The hit normal is flipped to point toward the character.
                        if (Vector3.Dot(transform.position - _hitBuf[i].point, n) < 0f) n = -n;
                        return n;
                    }
                }
            }
        }

        // The fallback matches GetSurfaceData's flat branch: the normal is flipped toward the
        // character using the solid collider, or the surface transform when the character is
        // inside the collider or there is none.
        Vector3 mainNormal = cs.SurfaceNormal.normalized;
        Collider solidCol = GetSolidCollider(cs);
        if (solidCol != null)
        {
            Vector3 closestPt = solidCol.ClosestPoint(transform.position);
            Vector3 fromSurf = transform.position - closestPt;
            if (fromSurf.sqrMagnitude > 0.0001f)
            {
                if (Vector3.Dot(fromSurf, mainNormal) < 0f) mainNormal = -mainNormal;
                return mainNormal;
            }
        }

        if (Vector3.Dot(transform.position - cs.transform.position, mainNormal) < 0f)
            mainNormal = -mainNormal;
            
        return mainNormal;
    }

    /// <summary>
    /// Returns the X angle (degrees) to tilt the character root so it is
    /// perpendicular to a surface with outward <paramref name="normal"/>.
    /// </summary>
    private static float TiltAngleFromNormal(Vector3 normal)
    {
        // The angle is measured from world down to the normal about the z axis, then negated. A
        // ceiling normal (down) gives 0, a normal pointing +x gives -90, and a floor normal gives
        // 180 in magnitude.
        return -Vector3.SignedAngle(Vector3.down, normal, Vector3.forward);
    }

    /// <summary>
    /// Returns the root X rotation to tilt the character onto a <c>walkTopSide</c>
    /// surface, based on the normal projected onto the 2.5D plane.
    /// A pure-vertical normal (flat top) gives 0°.
    /// </summary>
    private static float TopSideTiltAngleFromNormal(Vector3 normal)
    {
        Vector2 horiz = new Vector2(normal.x, normal.y).normalized;
        Vector3 horizNormal = new Vector3(horiz.x, horiz.y, 0f);
        // The angle is measured from world up, using the normal flattened to xy. A floor gives 0,
        // a normal pointing +x gives -90, and a normal pointing -x gives +90.
        return Vector3.SignedAngle(Vector3.up, horizNormal, Vector3.forward);
    }

    private void ApplyTilt(float xAngle)
    {
        if (_facingRotator != null)
        {
            // The extra 180° roll is part of the wall and ceiling base rotation, and
            // UpdateApproach uses it as well.
            _facingRotator.OverrideBaseRotation(Quaternion.Euler(xAngle, 90f, 180f));
        }
    }

    private void ApplyTiltTopSide(float xAngle)
    {
        if (_facingRotator != null)
        {
            // The top-side base has no roll, matching the top-side approach target.
            _facingRotator.OverrideBaseRotation(Quaternion.Euler(xAngle, 90f, 0f));
        }
    }
}
