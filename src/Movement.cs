using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The character controller. Sits on each character's root next to its Rigidbody and collider
/// (tag "Player").
///
/// While <see cref="inputEnabled"/> it reads the "Player" actions of the game's input asset
/// (Move, Jump, Dash) and drives the Rigidbody in FixedUpdate:
///   - Run      → horizontal speed moves toward moveInput.x * moveSpeed
///   - Jump     → from the ground (or just after leaving it), a second one in the air with HasDoubleJump
///   - Dash     → a short burst in the facing direction with HasDash, once per airborne stretch
///
/// Keeps isGrounded / groundNormal from a sphere probe under the collider and raises OnLanded
/// with the impact speed on touching ground. Other scripts take over the body through
/// IsExternallyControlled (gravity shift) and IsBurrowing (burrow), during which Movement stands aside.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class Movement : MonoBehaviour
{
    [Header("Input")]
    [Tooltip("The game's input actions asset. Its Player/Move, Player/Jump and Player/Dash actions drive this character.")]
    [SerializeField] private InputActionAsset inputActions;
    [Tooltip("When false, input is ignored: the character gets no move, jump or dash input.")]
    public bool inputEnabled = true;

    [Header("Run")]
    [Tooltip("Top horizontal speed in units/second.")]
    public float moveSpeed = 8f;
    [Tooltip("Units/second² toward the target speed while a direction is held.")]
    public float groundAcceleration = 60f;
    [Tooltip("Units/second² toward rest when no direction is held.")]
    public float groundDeceleration = 70f;
    [Tooltip("Share of the ground acceleration/deceleration available in the air (0–1).")]
    [SerializeField] private float airControl = 0.6f;

    [Header("Jump")]
    [Tooltip("Upward speed set at take-off, in units/second.")]
    public float jumpForce = 9f;
    [Tooltip("Upward speed set at the start of the double jump.")]
    [SerializeField] private float doubleJumpForce = 8f;
    [Tooltip("Seconds after walking off a ledge during which a jump still counts as a ground jump.")]
    [SerializeField] private float coyoteTime = 0.1f;
    [Tooltip("Seconds a jump or dash press is remembered before it can be performed.")]
    [SerializeField] private float inputBufferTime = 0.15f;

    [Header("Dash")]
    [Tooltip("Horizontal speed during a dash.")]
    [SerializeField] private float dashSpeed = 20f;
    [Tooltip("How long a dash lasts, in seconds.")]
    [SerializeField] private float dashDuration = 0.18f;
    [Tooltip("Seconds after a dash before the next one can start.")]
    [SerializeField] private float dashCooldown = 0.3f;

    [Header("Abilities")]
    [Tooltip("The character starts with the double jump. AbilityUnlockStone unlocks it otherwise.")]
    [SerializeField] private bool hasDoubleJump;
    [Tooltip("The character starts with the dash. AbilityUnlockStone unlocks it otherwise.")]
    [SerializeField] private bool hasDash;

    [Header("Water")]
    [Tooltip("Upward push in water, as a share of gravity; above 1 the character rises to the surface.")]
    [SerializeField] private float waterBuoyancy = 1.2f;
    [Tooltip("Share of the velocity lost per second in water.")]
    [SerializeField] private float waterDrag = 3f;

    [Header("Ground Check")]
    [Tooltip("Layers that count as ground.")]
    [SerializeField] private LayerMask groundLayers = Physics.DefaultRaycastLayers;
    [Tooltip("How far below the collider's bottom ground is still detected.")]
    [SerializeField] private float groundCheckDistance = 0.15f;
    [Tooltip("Steepest surface (degrees from flat) that counts as ground.")]
    [SerializeField] private float maxGroundAngle = 50f;

    // ── Public state ──────────────────────────────────────────────────────────

    /// <summary>Current move input; x is the horizontal direction. GravityShiftAbility writes it while clinging.</summary>
    [NonSerialized] public Vector2 moveInput;

    /// <summary>+1 facing right, −1 facing left.</summary>
    public int facingDirection = 1;

    public bool    isGrounded   { get; private set; }
    public Vector3 groundNormal { get; private set; } = Vector3.up;

    public bool IsJumping       { get; private set; }
    public bool JustJumped      => _jumpFrame == Time.frameCount;
    public bool HasDoubleJumped { get; private set; }
    public bool IsDashing       { get; private set; }
    /// <summary>True while a dash that started on the ground runs; false when no dash runs.</summary>
    public bool DashIsGrounded  => IsDashing && _dashStartedGrounded;

    /// <summary>The double jump is unlocked.</summary>
    public bool HasDoubleJump { get => hasDoubleJump; set => hasDoubleJump = value; }
    /// <summary>The dash is unlocked.</summary>
    public bool HasDash       { get => hasDash; set => hasDash = value; }

    /// <summary>Set by the burrow ability while the character travels through sand; Movement leaves the body alone meanwhile.</summary>
    public bool IsBurrowing { get; set; }
    /// <summary>Set by WaterZone while the character is inside a water volume; Movement buoys and slows it meanwhile.</summary>
    public bool IsInWater   { get; set; }
    /// <summary>While true another script (GravityShiftAbility) moves the body; Movement does not touch it.</summary>
    public bool IsExternallyControlled { get; set; }
    /// <summary>Animator speed to use instead of the body's speed; negative means off.</summary>
    public float AnimationSpeedOverride { get; set; } = -1f;

    // ── Events ────────────────────────────────────────────────────────────────

    public event Action        OnDoubleJumpStarted;
    /// <summary>Raised when a dash starts; facingDirection already holds the dash direction.</summary>
    public event Action        OnDashStarted;
    /// <summary>Raised on touching ground, with the downward speed just before contact (CameraImpulseController shakes on it).</summary>
    public event Action<float> OnLanded;
    /// <summary>Raised with the new facing when it flips.</summary>
    public event Action<int>   OnFacingDirectionChanged;

    /// <summary>Raised when a character's Movement is enabled (spawned or reset).</summary>
    public static event Action<Movement> OnMovementEnabled;
    /// <summary>Raised when a character's Movement is disabled.</summary>
    public static event Action<Movement> OnMovementDisabled;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private Rigidbody   _rb;
    private Collider    _collider;
    private InputAction _moveAction;
    private InputAction _jumpAction;
    private InputAction _dashAction;

    private float _jumpBufferTimer;
    private float _dashBufferTimer;
    private float _coyoteTimer;
    private float _groundLockTimer;   // after a jump, the ground probe is skipped so take-off is not undone
    private float _launchTimer;       // SetLaunchImpulse: horizontal movement is left alone
    private float _dashTimer;
    private float _dashCooldownTimer;
    private bool  _dashStartedGrounded;
    private bool  _airDashUsed;
    private int   _jumpFrame = -1;
    private float _lastVelocityY;

    private const float JumpGroundLock = 0.1f;
    private const float GroundSkin     = 0.05f;
    private const float InputDeadZone  = 0.1f;

    private static readonly RaycastHit[] _hitBuf = new RaycastHit[8];

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        _rb       = GetComponent<Rigidbody>();
        _collider = GetComponent<Collider>();

        if (inputActions != null)
        {
            // The asset is shared by both characters, so its actions are enabled here and never
            // disabled by one of them.
            _moveAction = inputActions.FindAction("Player/Move");
            _jumpAction = inputActions.FindAction("Player/Jump");
            _dashAction = inputActions.FindAction("Player/Dash");
            _moveAction?.Enable();
            _jumpAction?.Enable();
            _dashAction?.Enable();
        }
    }

    private void OnEnable()  => OnMovementEnabled?.Invoke(this);
    private void OnDisable() => OnMovementDisabled?.Invoke(this);

    private void Update()
    {
        // GravityShiftAbility writes moveInput itself while it controls the body.
        if (IsExternallyControlled) return;

        if (!inputEnabled)
        {
            moveInput = Vector2.zero;
            return;
        }

        moveInput = _moveAction != null ? _moveAction.ReadValue<Vector2>() : Vector2.zero;

        // Presses are buffered here and performed on the next physics steps.
        if (_jumpAction != null && _jumpAction.WasPressedThisFrame()) _jumpBufferTimer = inputBufferTime;
        if (_dashAction != null && _dashAction.WasPressedThisFrame()) _dashBufferTimer = inputBufferTime;

        if (!IsDashing && !IsBurrowing) FaceInputDirection();
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (_launchTimer > 0f)       _launchTimer -= dt;
        if (_dashCooldownTimer > 0f) _dashCooldownTimer -= dt;

        // The gravity shift or the burrow moves the body and owns the grounded state meanwhile.
        if (IsExternallyControlled || IsBurrowing) return;

        // The body's vertical speed from the step before contact is the landing's impact speed.
        float velocityY = _rb.linearVelocity.y;
        CheckGround(dt, _lastVelocityY);
        _lastVelocityY = velocityY;

        if (!_rb.isKinematic)
        {
            if (!IsDashing) TryStartDash();
            if (IsDashing) UpdateDash(dt);
            else
            {
                TryJump();
                HandleHorizontalMovement(dt);
            }
            if (IsInWater) ApplyWater(dt);
        }

        if (_jumpBufferTimer > 0f) _jumpBufferTimer -= dt;
        if (_dashBufferTimer > 0f) _dashBufferTimer -= dt;
    }

    // ── Ground ────────────────────────────────────────────────────────────────

    private void CheckGround(float dt, float impactVelocityY)
    {
        bool    found  = false;
        Vector3 normal = Vector3.up;

        if (_groundLockTimer > 0f) _groundLockTimer -= dt;
        else found = ProbeGround(out normal);

        bool wasGrounded = isGrounded;
        isGrounded   = found;
        groundNormal = found ? normal : Vector3.up;

        if (isGrounded) _coyoteTimer = coyoteTime;
        else if (_coyoteTimer > 0f) _coyoteTimer -= dt;

        if (isGrounded && !wasGrounded)
            Land(Mathf.Max(0f, -impactVelocityY));
    }

    /// <summary>Casts a sphere down from just inside the collider's bottom; own colliders and steep faces don't count.</summary>
    private bool ProbeGround(out Vector3 normal)
    {
        normal = Vector3.up;
        Bounds  b      = _collider != null ? _collider.bounds : new Bounds(transform.position, Vector3.one);
        float   radius = Mathf.Max(0.01f, b.extents.x * 0.9f);
        Vector3 origin = new Vector3(b.center.x, b.min.y + radius + GroundSkin, b.center.z);

        int   count  = Physics.SphereCastNonAlloc(origin, radius, Vector3.down, _hitBuf,
                           GroundSkin + groundCheckDistance, groundLayers, QueryTriggerInteraction.Ignore);
        float minY   = Mathf.Cos(maxGroundAngle * Mathf.Deg2Rad);
        float best   = float.MaxValue;
        bool  found  = false;
        for (int i = 0; i < count; i++)
        {
            Collider col = _hitBuf[i].collider;
            if (col == null || col.isTrigger || col.transform.IsChildOf(transform)) continue;
            if (_hitBuf[i].normal.y < minY || _hitBuf[i].distance >= best) continue;
            best   = _hitBuf[i].distance;
            normal = _hitBuf[i].normal;
            found  = true;
        }
        return found;
    }

    /// <summary>Ends the airborne stretch: resets the jump state and reports the landing.</summary>
    private void Land(float impactSpeed)
    {
        IsJumping       = false;
        HasDoubleJumped = false;
        _airDashUsed    = false;

        OnLanded?.Invoke(impactSpeed);
    }

    // ── Run ───────────────────────────────────────────────────────────────────

    private void FaceInputDirection()
    {
        if (moveInput.x > InputDeadZone)       SetFacing(1);
        else if (moveInput.x < -InputDeadZone) SetFacing(-1);
    }

    private void SetFacing(int direction)
    {
        if (direction == facingDirection) return;
        facingDirection = direction;
        OnFacingDirectionChanged?.Invoke(direction);
    }

    private void HandleHorizontalMovement(float dt)
    {
        // A redirect launch keeps its velocity until the launch time runs out.
        if (_launchTimer > 0f) return;

        float input  = Mathf.Abs(moveInput.x) > InputDeadZone ? moveInput.x : 0f;
        float target = input * moveSpeed;
        float rate   = input != 0f ? groundAcceleration : groundDeceleration;
        if (!isGrounded) rate *= airControl;

        Vector3 v = _rb.linearVelocity;
        v.x = Mathf.MoveTowards(v.x, target, rate * dt);
        v.z = 0f;
        _rb.linearVelocity = v;
    }

    /// <summary>While IsInWater (set by WaterZone): buoyancy against gravity, then water drag.</summary>
    private void ApplyWater(float dt)
    {
        Vector3 v = _rb.linearVelocity;
        v.y -= Physics.gravity.y * waterBuoyancy * dt;
        _rb.linearVelocity = v * Mathf.Max(0f, 1f - waterDrag * dt);
    }

    // ── Jump ──────────────────────────────────────────────────────────────────

    private void TryJump()
    {
        if (_jumpBufferTimer <= 0f) return;

        if (isGrounded || _coyoteTimer > 0f)
        {
            SetVerticalSpeed(jumpForce);
            IsJumping  = true;
            _jumpFrame = Time.frameCount;
        }
        else if (hasDoubleJump && !HasDoubleJumped)
        {
            SetVerticalSpeed(doubleJumpForce);
            HasDoubleJumped = true;
            OnDoubleJumpStarted?.Invoke();
        }
        else return;

        _jumpBufferTimer = 0f;
        _coyoteTimer     = 0f;
        _groundLockTimer = JumpGroundLock;
        isGrounded       = false;
        groundNormal     = Vector3.up;
    }

    private void SetVerticalSpeed(float speed)
    {
        Vector3 v = _rb.linearVelocity;
        v.y = speed;
        _rb.linearVelocity = v;
    }

    // ── Dash ──────────────────────────────────────────────────────────────────

    private void TryStartDash()
    {
        if (_dashBufferTimer <= 0f || !hasDash || _dashCooldownTimer > 0f) return;
        if (!isGrounded && _airDashUsed) return;

        _dashBufferTimer     = 0f;
        _dashStartedGrounded = isGrounded;
        if (!isGrounded) _airDashUsed = true;

        // A held direction picks the dash direction, so facing is current before OnDashStarted.
        FaceInputDirection();
        IsDashing  = true;
        _dashTimer = dashDuration;
        OnDashStarted?.Invoke();
    }

    private void UpdateDash(float dt)
    {
        // Straight horizontal burst: vertical speed is held at zero for the dash.
        _rb.linearVelocity = new Vector3(facingDirection * dashSpeed, 0f, 0f);

        _dashTimer -= dt;
        if (_dashTimer > 0f) return;

        EndDash();
        // A finished dash leaves the character at run speed.
        _rb.linearVelocity = new Vector3(facingDirection * Mathf.Min(dashSpeed, moveSpeed), 0f, 0f);
    }

    private void EndDash()
    {
        IsDashing          = false;
        _dashTimer         = 0f;
        _dashCooldownTimer = dashCooldown;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Drops the held input so a held direction doesn't stay latched.</summary>
    public void ClearInput()
    {
        moveInput = Vector2.zero;
    }

    /// <summary>Drops jump and dash presses that have not been performed yet.</summary>
    public void ClearBufferedInputs()
    {
        _jumpBufferTimer = 0f;
        _dashBufferTimer = 0f;
    }

    /// <summary>Ends a running dash at once; the body keeps its current velocity.</summary>
    public void CancelDash()
    {
        if (IsDashing) EndDash();
    }

    /// <summary>Stops the character and turns its input off. Setting inputEnabled true hands control back.</summary>
    public void FreezeInPlace()
    {
        CancelDash();
        ClearInput();
        ClearBufferedInputs();
        _launchTimer  = 0f;
        inputEnabled  = false;
        if (!_rb.isKinematic)
        {
            _rb.linearVelocity  = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Sets isGrounded directly; GravityShiftAbility holds it true while clinging.</summary>
    public void OverrideGroundedState(bool grounded)
    {
        isGrounded   = grounded;
        groundNormal = Vector3.up;
        if (grounded) _coyoteTimer = coyoteTime;
    }

    /// <summary>Reports a landing of the given impact speed, as touching ground does.</summary>
    public void NotifyLanded(float impactSpeed)
    {
        Land(impactSpeed);
    }

    /// <summary>Leaves horizontal movement alone for the given seconds so a launch velocity is not braked.</summary>
    public void SetLaunchImpulse(float seconds)
    {
        _launchTimer = seconds;
    }
}
