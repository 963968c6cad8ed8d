using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The bottom character's burrow through sand walls (DiggableWall). The component being enabled
/// means the burrow is unlocked (AbilityUnlockStone enables it).
///
/// Near a wall (within DetectionRadius of it, or of one of its entry zones when it has them), the
/// Burrow action (Shift) digs in:
///   - Enter   → heads for the nearest point of the wall (LastEntryPoint) and into the sand; the
///               body turns kinematic and Movement stands aside (Movement.IsBurrowing)
///   - Travel  → through the sand at burrowSpeed along BurrowDirection; a held direction steers
///   - Exit    → once the body has left the sand the burrow ends and the character moves on along
///               BurrowDirection (OnBurrowExitNatural); straight into another wall is a
///               pass-through (OnThroughWallPassthrough) and the burrow goes on in that wall
///   - Boost   → with HasBurrowBoost, Burrow pressed again in the sand boosts (faster); once
///               charged (LaunchAvailable), leaving the sand launches the character out at
///               launchSpeed (OnBurrowLaunch)
///   - ForceExitBurrow ends the burrow at once, without exit effects (redirect freeze, death).
/// Solid ground that is not sand stops the burrow's travel. BurrowVisuals on the same character
/// gets the burrow's start, direction and end (hole and particles).
/// </summary>
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Movement))]
public class DiggingAbility : MonoBehaviour
{
    /// <summary>Idle, or burrowing (Boosting while the boost runs).</summary>
    public enum PhaseType { Idle, Burrowing, Boosting }

    [Header("Input")]
    [Tooltip("The game's input actions asset. Its Player/Burrow action digs in and, in the sand, starts the boost.")]
    [SerializeField] private InputActionAsset inputActions;

    [Header("Detection")]
    [Tooltip("A sand wall (or one of its entry zones) this close to the character's centre can be dug into.")]
    [SerializeField] private float detectionRadius = 1.5f;

    [Header("Burrow")]
    [Tooltip("Travel speed through the sand, in units/second. A natural exit leaves the sand at this speed.")]
    [SerializeField] private float burrowSpeed = 7f;
    [Tooltip("Degrees/second the travel direction turns toward a held direction while in the sand.")]
    [SerializeField] private float steerSpeed = 270f;
    [Tooltip("Seconds LastEntryPoint is kept after a burrow ends; indicators read it as 'just came out'.")]
    [SerializeField] private float exitMarkerDuration = 0.5f;
    [Tooltip("Seconds given to BurrowVisuals.BurrowDeathFade when the character dies while burrowed.")]
    [SerializeField] private float deathFadeDuration = 0.5f;

    [Header("Boost and Launch")]
    [Tooltip("The character starts with the burrow boost. AbilityUnlockStone unlocks it otherwise.")]
    [SerializeField] private bool hasBurrowBoost;
    [Tooltip("Travel speed through the sand while boosting.")]
    [SerializeField] private float boostSpeed = 12f;
    [Tooltip("Seconds of boosting before the launch is available.")]
    [SerializeField] private float boostChargeTime = 0.3f;
    [Tooltip("Speed the character is launched out of the sand with.")]
    [SerializeField] private float launchSpeed = 16f;
    [Tooltip("Seconds Movement leaves the launch velocity alone (Movement.SetLaunchImpulse).")]
    [SerializeField] private float launchControlDuration = 0.35f;

    [Header("Unlock")]
    [Tooltip("When true, this component starts disabled and must be enabled by an AbilityUnlockStone.")]
    [SerializeField] private bool startLocked;

    // ── Public state ──────────────────────────────────────────────────────────

    public PhaseType Phase            { get; private set; }
    public bool      IsBurrowing      => Phase != PhaseType.Idle;
    public bool      IsBoostBurrowing => Phase == PhaseType.Boosting;
    /// <summary>The boost is charged: leaving the sand now launches the character.</summary>
    public bool      LaunchAvailable  => Phase == PhaseType.Boosting && _boostTimer >= boostChargeTime;
    /// <summary>Travel (and launch) direction of the current or last burrow; zero before the first.</summary>
    public Vector2   BurrowDirection  { get; private set; }
    /// <summary>Where the current burrow entered its wall; kept for exitMarkerDuration after it ends, then zero.</summary>
    public Vector3   LastEntryPoint   { get; private set; }
    public float     DetectionRadius  => detectionRadius;
    /// <summary>A sand wall can be dug into from here.</summary>
    public bool      IsNearSandWall   => _nearWall != null;
    /// <summary>The burrow boost is unlocked.</summary>
    public bool      HasBurrowBoost   { get => hasBurrowBoost; set => hasBurrowBoost = value; }

    // ── Events ────────────────────────────────────────────────────────────────

    /// <summary>Raised on digging into a wall with the entry direction; true plays the burrow pose, false when passing straight on into the next wall.</summary>
    public event Action<Vector2, bool> OnBurrowStarted;
    /// <summary>Raised when a charged boost launches the character out of the sand, with the launch direction.</summary>
    public event Action<Vector2>       OnBurrowLaunch;
    /// <summary>Raised when the burrow comes out of the far side of the sand, with the exit direction.</summary>
    public event Action<Vector2>       OnBurrowExitNatural;
    /// <summary>Raised when ForceExitBurrow ends a burrow.</summary>
    public event Action                OnBurrowForceExit;
    public event Action                OnBurrowBoostActivated;
    /// <summary>Raised when the burrow leaves one wall straight into another, before that wall's OnBurrowStarted.</summary>
    public event Action<Vector2>       OnThroughWallPassthrough;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private Rigidbody     _rb;
    private Movement      _movement;
    private Collider      _collider;
    private BurrowVisuals _visuals;
    private InputAction   _burrowAction;

    private DiggableWall _nearWall;         // the wall Burrow would dig into now
    private Vector3      _nearEntryPoint;
    private DiggableWall _wall;             // the wall being burrowed through
    private bool         _inSand;           // the body's centre has been inside _wall's sand
    private bool         _wasKinematic;
    private float        _boostTimer;
    private float        _exitMarkerTimer;

    private const float InputDeadZone = 0.1f;
    private const float BodyInset     = 0.05f;   // solid ground only blocks when the body goes this far into it

    private static readonly Collider[] _overlapBuf = new Collider[16];

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        _rb       = GetComponent<Rigidbody>();
        _movement = GetComponent<Movement>();
        _collider = GetComponent<Collider>();
        _visuals  = GetComponent<BurrowVisuals>();

        if (inputActions != null)
        {
            _burrowAction = inputActions.FindAction("Player/Burrow");
            _burrowAction?.Enable();
        }

        if (startLocked) enabled = false;
    }

    private void OnDisable()
    {
        // A disabled ability leaves no kinematic body behind.
        if (IsBurrowing) ForceExitBurrow();
        _nearWall = null;
    }

    private void Update()
    {
        FindNearestWall();

        // After a burrow, LastEntryPoint is kept for a moment and then cleared.
        if (!IsBurrowing && _exitMarkerTimer > 0f)
        {
            _exitMarkerTimer -= Time.deltaTime;
            if (_exitMarkerTimer <= 0f) LastEntryPoint = Vector3.zero;
        }

        if (_burrowAction == null || !_burrowAction.WasPressedThisFrame()) return;
        if (!_movement.inputEnabled || _movement.IsExternallyControlled) return;

        if (Phase == PhaseType.Idle && _nearWall != null)
            StartBurrow();
        else if (Phase == PhaseType.Burrowing && _inSand && hasBurrowBoost)
            StartBoost();
    }

    private void FixedUpdate()
    {
        if (!IsBurrowing) return;

        float dt = Time.fixedDeltaTime;
        if (Phase == PhaseType.Boosting) _boostTimer += dt;

        Steer(dt);
        _visuals?.SetBurrowDirection(BurrowDirection);

        float   speed = Phase == PhaseType.Boosting ? boostSpeed : burrowSpeed;
        Vector3 step  = (Vector3)BurrowDirection * (speed * dt);
        Bounds  body  = BodyBounds();
        if (!_inSand || !Blocked(body, step))
        {
            _rb.MovePosition(transform.position + step);
            body.center += step;
        }

        UpdateSand(body);
    }

    // ── Burrow ────────────────────────────────────────────────────────────────

    private void StartBurrow()
    {
        Vector2 toEntry = _nearEntryPoint - BodyBounds().center;
        Vector2 dir     = toEntry.sqrMagnitude > 0.0001f
            ? toEntry.normalized
            : new Vector2(_movement.facingDirection, 0f);

        _wall            = _nearWall;
        _inSand          = false;
        _boostTimer      = 0f;
        _exitMarkerTimer = 0f;
        LastEntryPoint   = _nearEntryPoint;
        BurrowDirection  = dir;
        Phase            = PhaseType.Burrowing;

        // Movement stands aside; the body is moved here, kinematic, through the solid sand.
        _movement.CancelDash();
        _movement.ClearBufferedInputs();
        _movement.OverrideGroundedState(false);
        _movement.IsBurrowing = true;
        _wasKinematic = _rb.isKinematic;
        if (!_rb.isKinematic) _rb.linearVelocity = Vector3.zero;
        _rb.isKinematic = true;

        OnBurrowStarted?.Invoke(dir, true);
        _visuals?.OnBurrowStart(dir, _wall);
    }

    private void StartBoost()
    {
        Phase       = PhaseType.Boosting;
        _boostTimer = 0f;
        OnBurrowBoostActivated?.Invoke();
    }

    /// <summary>A held direction turns the travel direction toward it, once in the sand.</summary>
    private void Steer(float dt)
    {
        Vector2 input = _movement.moveInput;
        if (!_inSand || input.magnitude <= InputDeadZone) return;

        float turn = Mathf.Clamp(Vector2.SignedAngle(BurrowDirection, input), -steerSpeed * dt, steerSpeed * dt);
        BurrowDirection = ((Vector2)(Quaternion.AngleAxis(turn, Vector3.forward) * (Vector3)BurrowDirection)).normalized;
    }

    /// <summary>Tracks the body against the sand: in, on into another wall, or out at the far side.</summary>
    private void UpdateSand(Bounds body)
    {
        if (InsideXY(_wall.SolidColliderBounds, body.center)) { _inSand = true; return; }
        // Still on the way to the entry point.
        if (!_inSand) return;

        DiggableWall next = WallAt(body.center);
        if (next != null) { PassThrough(next); return; }

        // Out once the whole body has left the sand.
        if (!OverlapsXY(body, _wall.SolidColliderBounds)) ExitSand();
    }

    private void PassThrough(DiggableWall next)
    {
        OnThroughWallPassthrough?.Invoke(BurrowDirection);
        _wall          = next;
        LastEntryPoint = BodyBounds().center;
        OnBurrowStarted?.Invoke(BurrowDirection, false);
        _visuals?.OnBurrowStart(BurrowDirection, next);
    }

    /// <summary>Hands the body back at the far side: launched when the boost is charged, else moving on at burrow speed.</summary>
    private void ExitSand()
    {
        Vector2 dir    = BurrowDirection;
        bool    launch = LaunchAvailable;
        EndBurrow();

        if (launch)
        {
            _movement.SetLaunchImpulse(launchControlDuration);
            if (!_rb.isKinematic) _rb.linearVelocity = (Vector3)dir * launchSpeed;
            OnBurrowLaunch?.Invoke(dir);
        }
        else
        {
            if (!_rb.isKinematic) _rb.linearVelocity = (Vector3)dir * burrowSpeed;
            OnBurrowExitNatural?.Invoke(dir);
        }
        _visuals?.OnBurrowEnd();
    }

    /// <summary>
    /// Ends a running burrow at once, without exit effects: before a redirect freeze, or with
    /// <paramref name="died"/> when the character dies while burrowed (the hole then fades through
    /// BurrowVisuals.BurrowDeathFade and the body stays where it is). Otherwise the character is
    /// put just outside the wall, at rest.
    /// </summary>
    public void ForceExitBurrow(bool died = false)
    {
        if (!IsBurrowing) return;

        if (!died) PlaceOutside(_wall.SolidColliderBounds);
        EndBurrow();
        if (!_rb.isKinematic) _rb.linearVelocity = Vector3.zero;

        OnBurrowForceExit?.Invoke();
        if (_visuals == null) return;
        if (died) _visuals.StartCoroutine(_visuals.BurrowDeathFade(deathFadeDuration));
        else      _visuals.OnBurrowEnd();
    }

    private void EndBurrow()
    {
        Phase            = PhaseType.Idle;
        _wall            = null;
        _inSand          = false;
        _boostTimer      = 0f;
        _exitMarkerTimer = exitMarkerDuration;

        _rb.isKinematic       = _wasKinematic;
        _movement.IsBurrowing = false;
        // Presses made while burrowing are not performed after it.
        _movement.ClearBufferedInputs();
    }

    // ── Walls ─────────────────────────────────────────────────────────────────

    /// <summary>Finds the wall Burrow would dig into: the nearest entry point within detectionRadius.</summary>
    private void FindNearestWall()
    {
        _nearWall = null;
        Vector3 centre = BodyBounds().center;
        float   best   = float.MaxValue;

        int count = Physics.OverlapSphereNonAlloc(centre, detectionRadius, _overlapBuf, ~0,
                                                  QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var wall = _overlapBuf[i].GetComponent<DiggableWall>();
            if (wall == null) wall = _overlapBuf[i].GetComponentInParent<DiggableWall>();
            if (wall == null || !TryGetEntryPoint(wall, centre, out Vector3 point)) continue;

            float d = Vector3.Distance(centre, point);
            if (d <= detectionRadius && d < best) { best = d; _nearWall = wall; _nearEntryPoint = point; }
        }
    }

    /// <summary>
    /// Where the character would dig into the wall: the nearest point of its sand, or, when the
    /// wall has entry zones, the point of the sand nearest to the nearest zone.
    /// </summary>
    private static bool TryGetEntryPoint(DiggableWall wall, Vector3 from, out Vector3 point)
    {
        point = from;
        if (wall.HasDesignatedEntryZones)
        {
            if (!wall.TryGetNearestEntryZone(from, out _, out Vector3 zonePoint, out _)) return false;
            from = zonePoint;
        }
        point = ClosestPointXY(wall.SolidColliderBounds, from);
        return true;
    }

    /// <summary>A wall other than the current one whose sand holds <paramref name="point"/>.</summary>
    private DiggableWall WallAt(Vector3 point)
    {
        int count = Physics.OverlapSphereNonAlloc(point, 0.01f, _overlapBuf, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var wall = _overlapBuf[i].GetComponent<DiggableWall>();
            if (wall == null) wall = _overlapBuf[i].GetComponentInParent<DiggableWall>();
            if (wall != null && wall != _wall && InsideXY(wall.SolidColliderBounds, point)) return wall;
        }
        return null;
    }

    /// <summary>Sand ends at solid ground: a step that would take the body into a solid that is not sand is not taken.</summary>
    private bool Blocked(Bounds body, Vector3 step)
    {
        Vector3 half  = body.extents - Vector3.one * BodyInset;
        int     count = Physics.OverlapBoxNonAlloc(body.center + step, half, _overlapBuf, Quaternion.identity, ~0,
                                                   QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider col = _overlapBuf[i];
            if (col.transform.IsChildOf(transform)) continue;
            var sand = col.GetComponent<DiggableWall>();
            if (sand == null) sand = col.GetComponentInParent<DiggableWall>();
            if (sand != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>Moves the body the shortest way (left, right, down or up) until it is clear of the wall.</summary>
    private void PlaceOutside(Bounds wall)
    {
        Bounds body  = BodyBounds();
        float  left  = body.max.x - wall.min.x;
        float  right = wall.max.x - body.min.x;
        float  down  = body.max.y - wall.min.y;
        float  up    = wall.max.y - body.min.y;
        float  least = Mathf.Min(Mathf.Min(left, right), Mathf.Min(down, up));
        // Clear of the wall already on some side.
        if (least <= 0f) return;

        if      (least == left)  transform.position += Vector3.left  * left;
        else if (least == right) transform.position += Vector3.right * right;
        else if (least == down)  transform.position += Vector3.down  * down;
        else                     transform.position += Vector3.up    * up;
    }

    // ── Geometry ──────────────────────────────────────────────────────────────

    private Bounds BodyBounds() =>
        _collider != null ? _collider.bounds : new Bounds(transform.position, Vector3.zero);

    private static bool InsideXY(Bounds b, Vector3 p) =>
        p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y;

    private static bool OverlapsXY(Bounds a, Bounds b) =>
        a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y;

    private static Vector3 ClosestPointXY(Bounds b, Vector3 p) =>
        new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), p.z);
}
