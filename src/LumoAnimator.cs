using System;
using UnityEngine;

/// <summary>
/// Bridges Movement events to the character's Animator.
/// Put this adjacent to Movement on the character's root object.
/// Drives locomotion (Idle/Run/Jump/Double Jump/Fall/Land/Dash) and the burrow pose. Double jump plays a rig spin.
/// </summary>
[RequireComponent(typeof(Movement))]
[RequireComponent(typeof(Animator))]
public class LumoAnimator : MonoBehaviour
{
    [Header("Run Speed Matching")]
    [Tooltip("At this horizontal speed the Run animation plays at 1x.")]
    [SerializeField] private float referenceRunSpeed = 11f;

    [Tooltip("Minimum run animation speed multiplier.")]
    [SerializeField] private float minRunSpeedMultiplier = 0.5f;

    [Tooltip("Maximum run animation speed multiplier.")]
    [SerializeField] private float maxRunSpeedMultiplier = 1.4f;

    [Tooltip("How fast the run speed multiplier smooths toward the target.")]
    [SerializeField] private float runSpeedSmoothing = 8f;

    private float _smoothedRunMultiplier = 1f;

    [Header("Double Jump Spin")]
    [Tooltip("Number of full rotations during the curled portion of the double jump.")]
    [SerializeField] private int spinRotations = 3;

    [Tooltip("Spin axis in rig local space. (1,0,0) = forward roll for -90Y models.")]
    [SerializeField] private Vector3 spinAxis = Vector3.right;

    [Tooltip("Pivot point offset in rig parent space. Should be at the ball center.")]
    [SerializeField] private Vector3 spinPivotOffset = new Vector3(0f, 0.6f, 0f);

    [Tooltip("Normalized time in the DoubleJump state when the spin begins (character is curled).")]
    [SerializeField] private float spinStartNormalized = 0.15f;

    [Tooltip("Normalized time in the DoubleJump state when the spin ends (character uncurls).")]
    [SerializeField] private float spinEndNormalized = 0.65f;

    [Tooltip("Vertical lift applied to the rig during the spin so the character reads higher in frame.")]
    [SerializeField] private float spinVerticalLift = 0.4f;

    [Header("Dash Animation")]
    [Tooltip("Playback speed of the Dash animation clip. 1 = normal speed, 0.5 = half speed, 2 = double speed.")]
    [SerializeField] private float dashAnimSpeed = 0.8f;

    [Tooltip("Seconds after any dash ends during which leavingGround is suppressed. " +
             "Prevents slope surface transitions from being misread as a jump start.")]
    [SerializeField] private float postDashProtectionDuration = 0.25f;

    [Header("Landing")]
    [Tooltip("CrossFadeInFixedTime duration when entering a landing state. " +
             "Keep this very short (0.04–0.08 s) so the fall animation is cut " +
             "immediately rather than blending through for several frames before " +
             "the state machine transition would normally fire.")]
    [SerializeField] private float landingCrossfadeDuration = 0.05f;

    [Tooltip("Crossfade duration when the player starts running while a landing " +
             "animation is still playing. Shorter = snappier cancel. " +
             "0.06–0.10 s is ideal.")]
    [SerializeField] private float landingCancelCrossfadeDuration = 0.08f;

    [Header("Idle")]
    [Tooltip("Seconds of continuous idle before the character fidgets to the other idle variant.")]
    [SerializeField] private float idleFidgetDelay = 6f;

    [Tooltip("Cross-fade duration in seconds for the idle fidget blend.")]
    [SerializeField] private float idleFidgetCrossfadeDuration = 0.6f;

    [Header("Burrow Animation")]
    [Tooltip("Cross-fade duration in seconds from any state into BurrowPose on entry.")]
    [SerializeField] private float burrowEnterCrossfadeDuration = 0.06f;

    [Tooltip("Cross-fade duration in seconds from BurrowPose into a post-exit state.")]
    [SerializeField] private float burrowExitCrossfadeDuration = 0.15f;

    [Tooltip("How long (seconds) the rig orientation lerps from the burrow-direction tilt " +
             "back to the upright rest pose after a launch exit. Set to roughly the length of " +
             "your Jump Twirl clip so the tilt unwinds naturally while the animation plays. " +
             "Has no effect on upward launches (face angle = 0 = no tilt to unwind).")]
    [SerializeField] private float burrowLaunchExitLerpDuration = 0.5f;

    [Tooltip("How fast the character spins (degrees/second) while inside the sand wall. " +
             "Tune freely — higher = faster drill spin.")]
    [SerializeField] private float burrowSpinSpeed = 720f;

    [Tooltip("Fractional spin speed bonus while the mid-burrow boost is active. " +
             "0.5 = 50% faster spin — the boost spin speed is burrowSpinSpeed * (1 + this value).")]
    [SerializeField, Range(0f, 2f)] private float burrowLaunchSpeedBoost = 0.5f;

    [Tooltip("Smooth time for spinning up and down on burrow entry/exit.")]
    [SerializeField] private float burrowSpinSmoothTime = 0.2f;

    [Header("Double Jump Transition")]
    [Tooltip("Cross-fade duration in seconds into the Double Jump state. Lower = more responsive.")]
    [SerializeField] private float doubleJumpCrossfadeDuration = 0.06f;

    [Tooltip("Cross-fade duration in seconds from Double Jump into the fall / jump-move state.")]
    [SerializeField] private float doubleJumpFallCrossfadeDuration = 0.12f;

    [Header("Jump Transition")]
    [Tooltip("Cross-fade duration when forcing into a jump state from Fall (coyote jump). " +
             "Keep very short — this is a recovery crossfade, not a blend. 0.03–0.06 s.")]
    [SerializeField] private float jumpCrossfadeDuration = 0.04f;

    [Tooltip("The visual armature child to spin (e.g. rig_deform). Auto-detected if left empty.")]
    [SerializeField] private Transform rigTransform;

    public Vector3 SpinPivotOffset => spinPivotOffset;
    public float SpinVerticalLift => spinVerticalLift;

    private static readonly int SpeedHash            = Animator.StringToHash("Speed");
    private static readonly int IsGroundedHash        = Animator.StringToHash("IsGrounded");
    private static readonly int DoubleJumpHash        = Animator.StringToHash("DoubleJump");
    private static readonly int DashHash              = Animator.StringToHash("Dash");
    private static readonly int VerticalVelocityHash  = Animator.StringToHash("VerticalVelocity");
    private static readonly int RunSpeedMultiplierHash = Animator.StringToHash("RunSpeedMultiplier");
    private static readonly int LandingSpeedHash       = Animator.StringToHash("LandingSpeed");
    private static readonly int LandingHash            = Animator.StringToHash("Landing");

    private static readonly int RunStateHash          = Animator.StringToHash("Run");
    private static readonly int RunStartStateHash    = Animator.StringToHash("Run Start");
    private static readonly int RunEndStateHash      = Animator.StringToHash("Run End");
    private static readonly int DoubleJumpStateHash   = Animator.StringToHash("Double Jump");
    private static readonly int LandStateHash            = Animator.StringToHash("Land Without Movement");
    private static readonly int LandMoveStateHash        = Animator.StringToHash("Land Move");
    private static readonly int RunSwapRightStateHash    = Animator.StringToHash("Run Swap Right");
    private static readonly int RunSwapLeftStateHash     = Animator.StringToHash("Run Swap Left");
    private static readonly int IdleStateHash            = Animator.StringToHash("Idle");
    private static readonly int IdleTurnedStateHash      = Animator.StringToHash("Idle Turned");
    private static readonly int HasInputHash             = Animator.StringToHash("HasInput");
    private static readonly int DidDoubleJumpHash        = Animator.StringToHash("DidDoubleJump");
    private static readonly int IdleVariantHash          = Animator.StringToHash("IdleVariant");
    private static readonly int JumpVariantHash          = Animator.StringToHash("JumpVariant");
    private static readonly int DashStateHash            = Animator.StringToHash("Dash");
    private static readonly int BurrowPoseStateHash      = Animator.StringToHash("BurrowPose");
    private static readonly int BurrowingHash            = Animator.StringToHash("Burrowing");

    private bool _isDoubleJumping;
    private bool _isSpinning;
    private bool _wasSpinning;
    private float _spinAngle;
    private float _spinSpeed;
    private Quaternion _rigOriginalRotation;
    private Quaternion _rigRestRotation;
    private Vector3 _rigOriginalPosition;
    private bool _rigExitLerping;
    private float _rigExitLerpTimer;
    private Quaternion _rigExitLerpFrom;
    private bool _doubleJumpConsumed;
    private float _dashAnimTimer;
    private bool _dashWasGrounded;
    private float _postDashTimer;

    private bool _isLanding;
    private bool _hasMovementAtLanding;
    private bool _lastJumpWasStationary;
    private bool _wasIdle;
    private float _idleTimer;

    // Burrow spin state
    private bool _isBurrowing;
    private bool _skipBurrowPose;
    private float _burrowSpinAngle;
    private float _burrowSpinCurrentSpeed;
    private float _burrowSpinSpeedVel;

    private Movement _movement;
    private Animator _animator;
    private Rigidbody _rb;
    private FacingDirectionRotator _facingRotator;
    private RigController _rigController;
    private DiggingAbility _digging;

    private bool _wasGroundedLastFrame;
    private float _lastAirborneVelocityY;
    private bool _prevIsJumping;
    private int _nextMoveJumpVariant;

    private int _waterLayerMask;
    private bool _isInWaterCached;
    private int _waterCheckFrame;
    private const int WaterCheckInterval = 5;
    private bool _jumpVariantConsumed;
    private bool _suppressLocomotion;

    public static event Action OnAbilityCurlStart;
    public static event Action OnAbilityCurlEnd;
    public static event Action OnAbilityAnimComplete;

    /// <summary>
    /// When true, the animator stops writing Speed/IsGrounded/VerticalVelocity/HasInput
    /// parameters and zeroes them. Turning it back off lets Update() resume normal
    /// locomotion driving automatically.
    /// </summary>
    public bool SuppressLocomotion
    {
        get => _suppressLocomotion;
        set
        {
            if (_suppressLocomotion == value) return;
            _suppressLocomotion = value;
            if (_suppressLocomotion)
                ZeroLocomotionParameters();
        }
    }

    private void ZeroLocomotionParameters()
    {
        if (_animator == null) return;
        _animator.SetFloat(SpeedHash, 0f);
        _animator.SetFloat(VerticalVelocityHash, 0f);
        _animator.SetFloat(RunSpeedMultiplierHash, 1f);
        _animator.SetBool(IsGroundedHash, true);
        _animator.SetBool(HasInputHash, false);
        _animator.SetBool(LandingHash, false);
        _animator.SetBool(DashHash, false);
        _animator.SetBool(DoubleJumpHash, false);
        _isLanding = false;
        _isDoubleJumping = false;
        _doubleJumpConsumed = false;
        _jumpVariantConsumed = false;
        _idleTimer = 0f;
        _wasIdle = false;
        _wasGroundedLastFrame = true;
    }

    private void Awake()
    {
        _movement             = GetComponent<Movement>();
        _animator             = GetComponent<Animator>();
        _rb                   = GetComponent<Rigidbody>();
        _facingRotator        = GetComponent<FacingDirectionRotator>();
        _rigController        = GetComponent<RigController>();
        _digging              = GetComponent<DiggingAbility>();
        // Cache the water layer mask once in Awake — LayerMask.GetMask uses string lookup.
        _waterLayerMask       = LayerMask.GetMask("Water");

        if (rigTransform == null)
            rigTransform = transform.Find("rig_deform");
        if (rigTransform != null)
        {
            _rigOriginalRotation = rigTransform.localRotation;
            _rigRestRotation = rigTransform.localRotation;
            _rigOriginalPosition = rigTransform.localPosition;
        }
    }

    private void OnEnable()
    {
        _movement.OnDoubleJumpStarted    += OnDoubleJump;
        _movement.OnDashStarted          += OnDash;
        _movement.OnFacingDirectionChanged += OnFacingChanged;
        if (_digging != null)
        {
            _digging.OnBurrowStarted += OnBurrowEnter;
            _digging.OnBurrowLaunch  += OnBurrowLaunchExit;
            _digging.OnBurrowExitNatural += OnBurrowNaturalExit;
            _digging.OnBurrowForceExit += OnBurrowForcedExit;
            _digging.OnThroughWallPassthrough += OnThroughWallPassthrough;
        }
    }

    private void OnDisable()
    {
        _movement.OnDoubleJumpStarted    -= OnDoubleJump;
        _movement.OnDashStarted          -= OnDash;
        _movement.OnFacingDirectionChanged -= OnFacingChanged;
        if (_digging != null)
        {
            _digging.OnBurrowStarted -= OnBurrowEnter;
            _digging.OnBurrowLaunch  -= OnBurrowLaunchExit;
            _digging.OnBurrowExitNatural -= OnBurrowNaturalExit;
            _digging.OnBurrowForceExit -= OnBurrowForcedExit;
            _digging.OnThroughWallPassthrough -= OnThroughWallPassthrough;
        }
    }

    private void Update()
    {
        // Tick the dash animation protection window regardless of suppress state,
        // so re-enabling after a hold doesn't resume with a stale timer.
        if (_postDashTimer > 0f)
            _postDashTimer -= Time.deltaTime;

        // Suppression: stop all animator writes.
        if (_suppressLocomotion)
            return;

        // If the burrow ended externally without going through
        // OnBurrowLaunchExit or OnBurrowNaturalExit, reset the burrow state so the
        // spin stops and _wasGroundedLastFrame is cleared for clean landing detection.
        if (_isBurrowing && _digging != null && !_digging.IsBurrowing)
        {
            _isBurrowing = false;
            _burrowSpinCurrentSpeed = 0f;
            _burrowSpinAngle = 0f;
            _wasGroundedLastFrame = false;
            _animator.SetBool(BurrowingHash, false);
            if (rigTransform != null)
            {
                rigTransform.localRotation = _rigRestRotation;
                rigTransform.localPosition = _rigOriginalPosition;
            }
        }

        // Smooth the burrow spin speed so burrow entry/exit speeds the spin up and slows it down gracefully.
        // LateUpdate relies on the smoothly eased _burrowSpinCurrentSpeed to decide when the spin is visible.
        float burrowSpinTargetSpeed = 0f;
        // The target speed is zero when not burrowing or when the burrow skips its pose, so
        // SmoothDamp spins down rather than stopping dead. With a 0.2 s smooth time, 720 deg/s
        // takes a few tenths of a second to settle. With boost at 0.5 the target is 720 * 1.5 =
        // 1080.
        if (_isBurrowing && !_skipBurrowPose)
        {
            bool boostActive = _digging != null && _digging.IsBoostBurrowing;
            burrowSpinTargetSpeed = boostActive
                ? burrowSpinSpeed * (1f + burrowLaunchSpeedBoost)
                : burrowSpinSpeed;
        }
        _burrowSpinCurrentSpeed = Mathf.SmoothDamp(
            _burrowSpinCurrentSpeed, burrowSpinTargetSpeed, ref _burrowSpinSpeedVel, burrowSpinSmoothTime);
        _burrowSpinAngle += _burrowSpinCurrentSpeed * Time.deltaTime;

        // Burrow suppression: while actively burrowing, skip all locomotion
        // animation logic — BurrowPose and post-exit states are driven by
        // callbacks and we must not stomp them with stale Speed/IsGrounded
        // parameter writes or landing state transitions.
        if (_isBurrowing && !_skipBurrowPose)
        {
            _wasGroundedLastFrame = _movement.isGrounded;
            return;
        }

        // Source speed from AnimationSpeedOverride when set.
        // This allows external controllers to drive the animation independent of RB velocity.
        float speed  = _movement.AnimationSpeedOverride >= 0f
            ? _movement.AnimationSpeedOverride
            : Mathf.Abs(_rb.linearVelocity.x);
        float velY   = _rb.linearVelocity.y;
        // Cached water volume check — refreshes every WaterCheckInterval frames instead of
        // running a physics sphere check every Update.
        if (Time.frameCount >= _waterCheckFrame + WaterCheckInterval)
        {
            _waterCheckFrame   = Time.frameCount;
            _isInWaterCached   = _waterLayerMask != 0
                                  && Physics.CheckSphere(transform.position, 1f, _waterLayerMask,
                                                         QueryTriggerInteraction.Collide);
        }
        bool isInWater       = _isInWaterCached;
        bool grounded    = _movement.isGrounded;

        _animator.SetFloat(SpeedHash, speed);
        _animator.SetBool(IsGroundedHash, grounded);
        // In water while grounded, vertical velocity is reported as zero so buoyancy bobbing does
        // not drive jump or fall blends.
        float animVelY = (isInWater && grounded) ? 0f : velY;
        _animator.SetFloat(VerticalVelocityHash, animVelY);
        _animator.SetBool(HasInputHash, Mathf.Abs(_movement.moveInput.x) > 0.1f);

        if (!grounded) _lastAirborneVelocityY = velY;
        if (!grounded)
        {
            _animator.SetFloat(LandingSpeedHash, 0f);
        }

        // Dash-grounded flag: true when the dash started on the ground, the dash animation
        // timer has not started yet and the character is grounded.
        bool dashIsGrounded = _movement.DashIsGrounded && _dashAnimTimer == 0f && _movement.isGrounded;

        // Landing detection. Dash-on-ground is excluded because the surface check
        // and the grounded flag can transiently disagree at dash start/end, causing false triggers.
        bool landingRequested = false;
        if (grounded && !_wasGroundedLastFrame && !_movement.IsDashing && !dashIsGrounded)
        {
            _animator.SetBool(DidDoubleJumpHash, false);
            _isDoubleJumping = false;
            _doubleJumpConsumed = false;
            _jumpVariantConsumed = false;
            ResetSpin();
            _rigController?.RegisterLanding(Mathf.Abs(_lastAirborneVelocityY));
            // Landing state is entered only once per landing. A second grounded edge while a land
            // clip is still playing resets the jump bookkeeping but does not restart the clip.
            if (!_isLanding)
            {
                _hasMovementAtLanding = Mathf.Abs(_movement.moveInput.x) > 0.1f;

                float landingSpeed = Mathf.Abs(_lastAirborneVelocityY);
                _animator.SetFloat(LandingSpeedHash, landingSpeed);
                _animator.SetBool(LandingHash, true);
                _isLanding = true;
                string landState = _hasMovementAtLanding ? "Land Move" : "Land Without Movement";
                // The state is crossfaded in directly, not left to the Landing transition, so Fall
                // is cut within landingCrossfadeDuration.
                _animator.CrossFadeInFixedTime(landState, landingCrossfadeDuration);
                landingRequested = true;
            }
        }

        // Allow running to immediately cancel any in-progress landing animation.
        // The Animator takes up a crossfade only at its next update, so the frame that requests
        // the landing is skipped rather than read as a finished landing.
        if (_isLanding && !landingRequested)
        {
            // Check both the current state and any in-progress transition so the
            // window is not missed when the transition hasn't settled yet.
            bool inLandState      = IsInAnyLandState();
            bool hasHorizontalInp = Mathf.Abs(_movement.moveInput.x) > 0.1f;

            if (inLandState && hasHorizontalInp)
            {
                // Cancel via crossfade so the transition is animated, not snapped.
                _animator.CrossFadeInFixedTime("Run", landingCancelCrossfadeDuration);
                _animator.SetBool(LandingHash, false);
                _isLanding = false;
            }
            else if (!inLandState)
            {
                // The Land state already finished — exit cleanly.
                _animator.SetBool(LandingHash, false);
                _isLanding = false;
            }
        }

        // Pick the jump variant when the character leaves the ground or starts a jump.
        // Only an actual jump start forces a crossfade into the jump state.
        bool        leavingGround         = !grounded && _wasGroundedLastFrame && velY > 0f;
        // A rising edge of IsJumping catches jumps whose velocity or grounded flag does not flip
        // this frame. It is blocked while a double jump runs so the second jump cannot be read as
        // a new first jump.
        bool        enterJumpFromControl  = _movement.IsJumping && !_prevIsJumping && !_isDoubleJumping && !_movement.HasDoubleJumped;
        bool        enterJump             = _movement.JustJumped && !_movement.HasDoubleJumped;
        // _jumpVariantConsumed allows only one variant pick per airborne stretch; it is cleared on
        // landing, cling detach and suppression. The post-dash timer keeps a slope lip passed
        // during a dash from counting as a jump start.
        if (((leavingGround && _postDashTimer <= 0f) || enterJumpFromControl || enterJump) && !_movement.IsDashing && !_jumpVariantConsumed && !_movement.HasDoubleJumped)
        {
            _lastJumpWasStationary = speed < 0.5f;
            _doubleJumpConsumed = false;
            _jumpVariantConsumed = true;

            string jumpState;
            if (_lastJumpWasStationary)
            {
                _animator.SetInteger(JumpVariantHash, 0);
                jumpState = "Jump";
            }
            else
            {
                _animator.SetInteger(JumpVariantHash, _nextMoveJumpVariant);
                jumpState = _nextMoveJumpVariant == 0 ? "Jump Move" : "Jump Twirl";
                // Moving jumps alternate between Jump Move and Jump Twirl: 0 gives Jump Move and
                // flips to 1, then 1 gives Jump Twirl and flips back to 0.
                _nextMoveJumpVariant = 1 - _nextMoveJumpVariant;
            }
            // A plain leavingGround, such as walking off a ledge or being pushed up, only sets
            // JumpVariant and lets the state machine transition. An explicit jump start forces the
            // crossfade so a coyote jump from Fall still shows a jump.
            if (enterJump || enterJumpFromControl)
                _animator.CrossFadeInFixedTime(jumpState, jumpCrossfadeDuration);
        }
        _prevIsJumping = _movement.IsJumping;

        // While dashing, the grounded history is frozen so that ground contact flickering during
        // the dash produces neither a landing nor a leavingGround once the dash ends.
        if (!_movement.IsDashing)
            _wasGroundedLastFrame = grounded;

        // Idle/fidget logic.
        bool isIdle = speed < 0.5f && grounded && !_isLanding;

        if (isIdle && !_wasIdle)
        {
            // Entering idle right after a stationary jump picks the turned variant half the time;
            // any other entry into idle always starts on the plain variant.
            int initialVariant = (_lastJumpWasStationary && UnityEngine.Random.value < 0.5f) ? 1 : 0;
            _animator.SetInteger(IdleVariantHash, initialVariant);
            _lastJumpWasStationary = false;
        }
        _wasIdle = isIdle;

        // The fidget timer only runs while settled in one of the two idle states, not mid-blend,
        // so a fidget crossfade cannot stack on another transition. Each fidget flips to the other
        // variant and restarts the delay.
        if (isIdle && !_animator.IsInTransition(0))
        {
            int currentHash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (currentHash == IdleStateHash || currentHash == IdleTurnedStateHash)
            {
                _idleTimer += Time.deltaTime;
                if (_idleTimer >= idleFidgetDelay)
                {
                    _idleTimer = 0f;
                    if (currentHash == IdleStateHash)
                    {
                        _animator.SetInteger(IdleVariantHash, 1);
                        _animator.CrossFadeInFixedTime("Idle Turned", idleFidgetCrossfadeDuration);
                    }
                    else
                    {
                        _animator.SetInteger(IdleVariantHash, 0);
                        _animator.CrossFadeInFixedTime("Idle", idleFidgetCrossfadeDuration);
                    }
                }
            }
        }
        else if (!isIdle)
        {
            _idleTimer = 0f;
        }

        // Run animation speed matching.
        // Scales the Run animation's playback speed proportionally to the
        // character's actual horizontal velocity so the legs sync with
        // ground movement. Clamped to min/max bounds and smoothed over time.
        float targetMultiplier = Mathf.Clamp(speed / referenceRunSpeed, minRunSpeedMultiplier, maxRunSpeedMultiplier);
        _smoothedRunMultiplier = Mathf.Lerp(_smoothedRunMultiplier, targetMultiplier, runSpeedSmoothing * Time.deltaTime);
        _animator.SetFloat(RunSpeedMultiplierHash, _smoothedRunMultiplier);

        // Dash animation speed & exit handling.
        if (_movement.IsDashing)
        {
            _dashAnimTimer += Time.deltaTime;
            // dashAnimSpeed sets the speed of the whole Animator, not only the Dash clip, until
            // the dash ends.
            _animator.speed = dashAnimSpeed;
            _postDashTimer = postDashProtectionDuration;
            _dashWasGrounded = _movement.DashIsGrounded;
        }
        else if (_dashAnimTimer > 0f)
        {
            _animator.speed = 1f;
            _dashAnimTimer = 0f;
            if (_dashWasGrounded)
            {
                if (Mathf.Abs(_movement.moveInput.x) > 0.1f)
                    _animator.CrossFadeInFixedTime("Run Start", 0.1f);
                else
                    _animator.CrossFadeInFixedTime("Idle", 0.1f);
            }
            else if (!grounded)
            {
                _animator.CrossFadeInFixedTime("Fall without Movement", 0.15f);
            }
        }

        // While a double jump is active and the character is falling, leave the
        // Double Jump state once it is past the end of the spin.
        if (_isDoubleJumping && _doubleJumpConsumed && !grounded && velY < -0.5f && !_movement.IsDashing)
        {
            var    dJumpState  = _animator.GetCurrentAnimatorStateInfo(0);
            bool   inDoubleJump = dJumpState.shortNameHash == DoubleJumpStateHash;
            bool   pastSpinEnd  = dJumpState.normalizedTime >= spinEndNormalized;

            if (inDoubleJump && pastSpinEnd && !_animator.IsInTransition(0))
            {
                string fallState = Mathf.Abs(_rb.linearVelocity.x) > 0.5f ? "Fall Move" : "Fall";
                _animator.CrossFadeInFixedTime(fallState, doubleJumpFallCrossfadeDuration);
            }
        }

        // Programmatic rig spin for the double jump.
        UpdateDoubleJumpSpin();
    }

    /// <summary>
    /// Counts as landing when either the current state or the state being blended into is a land
    /// state, so the run-cancel check cannot miss the first frames of the crossfade.
    /// </summary>
    private bool IsInAnyLandState()
    {
        var state = _animator.GetCurrentAnimatorStateInfo(0);
        int hash  = state.shortNameHash;
        if (hash == LandStateHash || hash == LandMoveStateHash)
            return true;

        if (_animator.IsInTransition(0))
        {
            int next = _animator.GetNextAnimatorStateInfo(0).shortNameHash;
            if (next == LandStateHash || next == LandMoveStateHash)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Advances the double-jump rig spin.
    ///
    /// Spins between <see cref="spinStartNormalized"/> and <see cref="spinEndNormalized"/> of the DoubleJump clip; a dash stops the spin.
    /// </summary>
    private void UpdateDoubleJumpSpin()
    {
        if (!_isDoubleJumping) return;

        // Halt spin entirely if the player enters a dash midway through the jump — the dash should snap the character upright, not continue the roll.
        if (_movement.IsDashing)
        {
            ResetSpin();
            return;
        }

        bool          inTrans = _animator.IsInTransition(0);
        AnimatorStateInfo state   = _animator.GetCurrentAnimatorStateInfo(0);

        bool inDoubleJumpClip = state.shortNameHash == DoubleJumpStateHash;

        // Mid-transition: verify next state is DoubleJump (guards against dash crossfade interference).
        if (inTrans && _animator.GetNextAnimatorStateInfo(0).shortNameHash != DoubleJumpStateHash)
        {
            ResetSpin();
            return;
        }

        // Trigger the spin once the character has curled.
        if (!_isSpinning)
        {
            bool pastCurlThreshold = state.normalizedTime >= spinStartNormalized;
            if (inDoubleJumpClip && pastCurlThreshold)
            {
                if (rigTransform != null)
                {
                    // The rig pose is captured at spin start, after the Animator has posed the
                    // curl, so ResetSpin restores this pose rather than the Awake pose.
                    _rigOriginalRotation = rigTransform.localRotation;
                    _rigOriginalPosition = rigTransform.localPosition;
                }
                _isSpinning = true;
                _spinAngle = 0f;
                // The Double Jump state is current only now, so the spin speed set at the trigger
                // from the fallback length is fitted here to the state's own length.
                float spinWindowSeconds = GetDoubleJumpClipLength() * (spinEndNormalized - spinStartNormalized);
                if (spinWindowSeconds > 0f) _spinSpeed = (spinRotations * 360f) / spinWindowSeconds;
            }
        }

        // Advance the spin, stopping cleanly once the character has fully uncurled
        // (past spinEndNormalized) or left the Double Jump state entirely.
        if (_isSpinning)
        {
            bool pastUncurledThreshold = state.normalizedTime >= spinEndNormalized;
            if (!inDoubleJumpClip || pastUncurledThreshold)
            {
                ResetSpin();
                return;
            }
            _spinAngle += _spinSpeed * Time.deltaTime;
        }
    }

    /// <summary>
    /// Stops any active rig spin, restores the original transform, and clears all spin state.
    /// </summary>
    private void ResetSpin()
    {
        // The rig is restored only if a spin actually applied transforms, so calling this from
        // landing or cling detach does not overwrite Animator poses.
        if (_isSpinning && rigTransform != null)
        {
            rigTransform.localPosition = _rigOriginalPosition;
            rigTransform.localRotation = _rigOriginalRotation;
        }
        _isSpinning = false;
        _spinAngle = 0f;
    }

    /// <summary>
    /// Applies the programmatic rig transform after the Animator has written its pose.
    /// The burrow exit lerp, the burrow spin and the double-jump spin are applied here;
    /// RigController is told to hold off its own overrides while they are active.
    ///
    /// Burrow: the visual tilt is computed purely from BurrowDirection, so diagonals, cardinals
    /// and any other direction all face the correct way without explicit axis choices.
    /// </summary>
    private void LateUpdate()
    {
        if (rigTransform == null) return;

        // The launch exit lerp takes priority over both spins and holds RigController's rotation
        // override until it completes. A zero burrowLaunchExitLerpDuration gives a division by
        // zero; with it positive, the timer divided by the duration is clamped so the final frame
        // lands exactly on the rest rotation.
        if (_rigExitLerping)
        {
            _rigExitLerpTimer += Time.deltaTime;
            float t = Mathf.Clamp01(_rigExitLerpTimer / burrowLaunchExitLerpDuration);
            rigTransform.localRotation = Quaternion.Slerp(
                _rigExitLerpFrom, _rigRestRotation, t);
            if (_rigController != null)
                _rigController.RotationOverrideActive = true;
            if (t >= 1f)
            {
                _rigExitLerping = false;
                if (_rigController != null)
                    _rigController.RotationOverrideActive = false;
            }
            return;
        }

        // Keep the spin applied for as long as _burrowSpinCurrentSpeed is still visibly ramping down,
        // rather than snapping off the moment _isBurrowing clears.
        bool burrowSpinVisible = _burrowSpinCurrentSpeed > 1f;

        // Signal both flags when either spin branch is about to execute so the position override is also suppressed, not just the rotation override.
        if (_rigController != null)
        {
            _rigController.RotationOverrideActive = _isSpinning || burrowSpinVisible;
            _rigController.PositionOverrideActive = _isSpinning || burrowSpinVisible;
        }

        if (burrowSpinVisible)
        {
            // Burrow spin — directional.
            //
            // How the tilt is computed:
            //   Vector2.SignedAngle(Vector2.up, BurrowDirection) gives the signed angle from "up" to the travel direction in the XY plane.
            //   Multiplying by the character's facing sign makes a right-facing character and a left-facing character produce mirrored faces.
            //   At (0,±1) the angle is 0/±180 (face up/down); at (±1,0) it's ±90 (face left/right); at (±1,±1) it's ±45 (face diagonal).
            //
            //   The tilt is then combined with the spin around the rig's up axis.


            float facing = _facingRotator != null ? Mathf.Sign(_facingRotator.flipTarget.localScale.z) : 1f;
            Vector2 dir  = _digging != null ? _digging.BurrowDirection : Vector2.right;

            // Tilt around X so the face stays in the X/Y vertical plane.
            Quaternion tiltRot   = Quaternion.AngleAxis(-Vector2.SignedAngle(Vector2.up, dir) * facing, Vector3.right);
            Quaternion spinRot    = Quaternion.AngleAxis(_burrowSpinAngle * facing, Vector3.up);
            Quaternion combined      = tiltRot * spinRot;
            // The burrow pivot is a fixed 1 unit above the rig's original position, independent of
            // spinPivotOffset. Rotating the offset about it keeps the body spinning in place.
            Vector3 pivotInParent = _rigOriginalPosition + new Vector3(0f, 1f, 0f);
            Vector3 offset           = _rigOriginalPosition - pivotInParent;
            rigTransform.localPosition = pivotInParent + combined * offset;
            rigTransform.localRotation = combined * _rigRestRotation;
            _wasSpinning = false;
            return;
        }
        else if (_isSpinning)
        {
            // Double-jump spin.
            Quaternion rot = Quaternion.AngleAxis(_spinAngle, spinAxis);
            // The double-jump pivot is spinPivotOffset raised by spinVerticalLift, so the rig
            // orbits this point and reads higher in frame during the spin.
            Vector3 pivotInParent = spinPivotOffset
                                  + new Vector3(0f, spinVerticalLift, 0f);
            Vector3 offsetFromPivot = _rigOriginalPosition - pivotInParent;
            Vector3 rotatedOffset   = rot * offsetFromPivot;
            rigTransform.localPosition = pivotInParent + rotatedOffset;
            rigTransform.localRotation = rot * _rigOriginalRotation;
        }
        else if (_wasSpinning)
        {
            rigTransform.localPosition = _rigOriginalPosition;
        }
        _wasSpinning = _isSpinning;
    }


    private void OnDoubleJump()
    {
        // A second double-jump event in the same airborne stretch is ignored until landing or
        // cling detach clears the flag.
        if (_doubleJumpConsumed) return;
        TriggerDoubleJumpAnimation();
    }

    /// <summary>
    /// Programmatically start the double jump animation (Double Jump state and spin).
    /// </summary>
    public void TriggerDoubleJumpAnimation()
    {
        _doubleJumpConsumed = true;

        _animator.CrossFadeInFixedTime("Double Jump", doubleJumpCrossfadeDuration);
        _animator.SetBool(DidDoubleJumpHash, true);
        _isDoubleJumping = true;
        _isSpinning = false;
        _spinAngle = 0f;

        // Set the spin speed to match the spinStartNormalized to spinEndNormalized window.
        float jumpClipLength = GetDoubleJumpClipLength();
        float spinWindowSeconds = jumpClipLength * (spinEndNormalized - spinStartNormalized);
        // Worked example: a 0.8 s clip with the 0.15 to 0.65 window gives 0.4 s of spin, so 3
        // rotations run at 1080 / 0.4 = 2700 degrees per second. If the window is zero or
        // negative, the full rotation count is applied per second instead, so no division by zero
        // happens.
        _spinSpeed = spinWindowSeconds > 0f
            ? (spinRotations * 360f) / spinWindowSeconds
            : spinRotations * 360f;

        // DidDoubleJump is set and cleared in the same call, so the Animator never samples it as
        // true from here; the Double Jump state is entered only through the crossfade above.
        _animator.SetBool(DidDoubleJumpHash, false);
    }

    private float GetDoubleJumpClipLength()
    {
        var state = _animator.GetCurrentAnimatorStateInfo(0);
        if (state.shortNameHash == DoubleJumpStateHash && state.length > 0f)
            return state.length;
        return 0.8f;
    }

    /// <summary>
    /// Called when a wall cling detaches while the character is airborne.
    /// Clears landing and double-jump state and forces the animator into the Fall state.
    /// </summary>
    public void NotifyClingDetached()
    {
        // Clearing grounded history makes the next ground contact play a landing. The jump variant
        // flag is left set, so leaving the cling does not pick a new jump variant.
        _wasGroundedLastFrame = false;
        _isLanding = false;
        _isDoubleJumping = false;
        _doubleJumpConsumed = false;
        ResetSpin();
        _animator.SetBool(LandingHash, false);
        _animator.SetBool(DidDoubleJumpHash, false);
        _animator.SetBool(IsGroundedHash, false);
        _animator.CrossFadeInFixedTime("Fall", 0.1f);
    }

    private void OnDash()
    {
        _animator.CrossFadeInFixedTime("Dash", 0.08f);
        _dashAnimTimer = 0f;
    }

    private void OnFacingChanged(int newDirection)
    {
        // Turn-around swaps play only on the ground and never interrupt a landing.
        if (!_movement.isGrounded || _isLanding) return;
        string swapState = newDirection > 0 ? "Run Swap Right" : "Run Swap Left";
        _animator.CrossFadeInFixedTime(swapState, 0.05f);
    }

    #region Digging Animation Control

    private void OnBurrowEnter(Vector2 entryDir, bool playsBurrowPose)
    {
        _isBurrowing = true;
        _burrowSpinAngle = 0f;
        // _burrowSpinCurrentSpeed is eased in Update via SmoothDamp.
        _skipBurrowPose = !playsBurrowPose;
        // Burrows without a pose still mark _isBurrowing, which keeps the external-end check
        // active, but they leave the rig and Animator untouched and the spin target at zero.
        if (_skipBurrowPose) return;

        // Cancel any in-progress exit lerp so the burrow spin takes full control.
        _rigExitLerping = false;
        _rigExitLerpTimer = 0f;
        if (_rigController != null)
            _rigController.RotationOverrideActive = false;

        // Reset rig to upright before burrow spin begins.
        if (rigTransform != null)
        {
            rigTransform.localRotation = _rigRestRotation;
            rigTransform.localPosition = _rigOriginalPosition;
        }
        ResetSpin();
        // DashHash is the same hash as the Dash state and bool; the trigger is reset so a queued
        // dash does not pull the Animator out of BurrowPose.
        _animator.ResetTrigger(DashHash);
        _animator.SetBool(BurrowingHash, true);
        _animator.CrossFadeInFixedTime("BurrowPose", burrowEnterCrossfadeDuration);
    }

    private void OnBurrowLaunchExit(Vector2 exitDir)
    {
        _isBurrowing = false;
        _burrowSpinCurrentSpeed = 0f;
        _burrowSpinSpeedVel = 0f;
        _burrowSpinAngle = 0f;
        _wasGroundedLastFrame = false;

        _animator.SetBool(BurrowingHash, false);
        if (_skipBurrowPose)
        {
            _skipBurrowPose = false;
            if (rigTransform != null)
            {
                rigTransform.localRotation = _rigRestRotation;
                rigTransform.localPosition = _rigOriginalPosition;
            }
            string airState = Mathf.Abs(exitDir.x) > 0.3f ? "Fall Move" : "Fall";
            _animator.CrossFadeInFixedTime(airState, burrowExitCrossfadeDuration);
            return;
        }
        if (rigTransform != null)
        {
            float facing;
            // A mostly horizontal exit sets the facing sign from its own x so the starting tilt
            // matches the direction of travel; near-vertical exits use the current model facing.
            if (Mathf.Abs(exitDir.x) > 0.5f)
                facing = exitDir.x > 0f ? 1f : -1f;
            else
                facing = _facingRotator != null
                    ? Mathf.Sign(_facingRotator.flipTarget.localScale.z)
                    : 1f;

            // Use the same signed-angle tilt the active-burrow spin computes so the exit lerp
            // starts from the same visual frame as the burrow.
            Quaternion tiltRot = Quaternion.AngleAxis(-Vector2.SignedAngle(Vector2.up, exitDir) * facing, Vector3.right);
            // The lerp starts from the burrow tilt without the spin, and LateUpdate unwinds it to
            // rest over burrowLaunchExitLerpDuration. A straight-up exit gives a 0 degree tilt, so
            // there is nothing to unwind.
            _rigExitLerpFrom = tiltRot * _rigRestRotation;
            _rigExitLerping = true;
            _rigExitLerpTimer = 0f;
            rigTransform.localRotation = _rigExitLerpFrom;
            rigTransform.localPosition = _rigOriginalPosition;

        }
        _animator.SetBool(BurrowingHash, false);
        _animator.CrossFadeInFixedTime("Jump Twirl", burrowExitCrossfadeDuration);
    }

    private void OnBurrowNaturalExit(Vector2 exitDir)
    {
        _isBurrowing = false;
        _skipBurrowPose = false;
        _burrowSpinCurrentSpeed = 0f;
        _burrowSpinSpeedVel = 0f;
        _burrowSpinAngle = 0f;
        _wasGroundedLastFrame = false;

        if (rigTransform != null)
        {
            rigTransform.localRotation = _rigRestRotation;
            rigTransform.localPosition = _rigOriginalPosition;
        }

        _animator.SetBool(BurrowingHash, false);
        string state = _movement != null && Mathf.Abs(_movement.moveInput.x) > 0.1f ? "Run Start" : "Idle";
        _animator.CrossFadeInFixedTime(state, burrowExitCrossfadeDuration);
    }

    private void OnBurrowForcedExit()
    {
        _isBurrowing = false;
        _skipBurrowPose = false;
        _burrowSpinCurrentSpeed = 0f;
        _burrowSpinSpeedVel = 0f;
        _burrowSpinAngle = 0f;
        _wasGroundedLastFrame = false;

        _animator.SetBool(BurrowingHash, false);
        if (rigTransform != null)
        {
            rigTransform.localRotation = _rigRestRotation;
            rigTransform.localPosition = _rigOriginalPosition;
        }
        bool groundedForced = _movement != null && _movement.isGrounded;
        _animator.CrossFadeInFixedTime(groundedForced ? "Idle" : "Fall", burrowExitCrossfadeDuration);
    }

    /// <summary>Called when the character passes through a burrow wall mid-burrow.
    /// Clears the burrow spin state without the launch-exit lerp.</summary>
    private void OnThroughWallPassthrough(Vector2 passDir)
    {
        // This only runs if a burrow is active. It leaves _skipBurrowPose and the grounded history
        // as they are, and it does not play an exit animation.
        if (!_isBurrowing) return;
        _isBurrowing = false;
        _burrowSpinCurrentSpeed = 0f;
        _burrowSpinAngle = 0f;
        _animator.SetBool(BurrowingHash, false);
    }

    #endregion

    #region Support-loop contract — public API for ability scripts

    /// <summary>
    /// Called by ability scripts to signal animation support loop start.
    /// </summary>
    public void AbilityCurlStart()
    {
        OnAbilityCurlStart?.Invoke();
    }

    /// <summary>
    /// Called by ability scripts to signal animation support loop end.
    /// </summary>
    public void AbilityCurlEnd()
    {
        OnAbilityCurlEnd?.Invoke();
    }

    /// <summary>
    /// Called to signal that an ability's animation has completed.
    /// Fires the completion event directly.
    /// </summary>
    public void AbilityAnimComplete()
    {
        OnAbilityAnimComplete?.Invoke();
    }

    #endregion
}
