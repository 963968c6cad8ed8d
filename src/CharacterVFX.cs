/*
 * Spawns particle effects for a character's jumps, double jumps, dashes, landings, run footsteps
 * and burrow entry and exit, driven by events from Movement and, if present, DiggingAbility.
 * Ground jumps have no event here: Update polls the grounded state and compares it with the
 * previous frame. One-shot effects go through SpawnAtFeet or SpawnAtWorldPosition into Spawn,
 * which combines rotations, mirrors the X scale when the character faces left, and schedules
 * destruction. The double-jump and burrow loops are each tracked in one field, parented to the
 * character, and stopped by halting emission, detaching, and destroying after a delay.
 */
using UnityEngine;

/// <summary>
/// Spawns particle VFX at configurable local offsets on character action events.
/// Required on every character using Particle VFX: assign a prefab per slot and
/// set each offset in the Inspector to reposition or reangle per character.
///
/// Effects: jump, double jump, dash, land, run thrust (Animation Event), burrow entry/exit.
/// </summary>
[RequireComponent(typeof(Movement))]
public class CharacterVFX : MonoBehaviour
{
    /// <summary>
    /// Per-effect settings read by every spawn path; the offset is added along world axes, not the
    /// character's local axes.
    /// </summary>
    [System.Serializable]
    public class VFXConfig
    {
        [Tooltip("Particle prefab to spawn.")]
        public GameObject prefab;

        [Tooltip("World-space offset added to the spawn position. Use Y to raise/lower from the character pivot or wall surface.")]
        public Vector3 offset;

        [Tooltip("Euler rotation applied to the spawned instance. Use this to orient directional effects (e.g. smoke poof) to match the entry/exit angle without editing the prefab.")]
        public Vector3 rotation;

        [Tooltip("When enabled, mirrors the effect on the X axis when the character faces left. Use this for directional sprite particles like running dust.")]
        public bool mirrorWithFacing;

        [Tooltip("Auto-destroy delay in seconds after spawn. 0 = never auto-destroy.")]
        public float lifetime = 1.2f;

        [Tooltip("Uniform scale multiplier applied to the spawned instance. 1 = prefab default size.")]
        public float scale = 1f;
    }

    // ── Inspector ────────────────────────────────────────────────────────────

    [Header("Jump VFX")]
    [Tooltip("Dust cloud spawned the frame the character leaves the ground on a normal jump.")]
    [SerializeField] private VFXConfig jumpVFX = new VFXConfig { lifetime = 1.5f, scale = 1f };

    [Tooltip("Minimum downward impact speed (units/sec) required to spawn the landing VFX. 0 = always spawn. Raise only if you want to suppress very gentle landings.")]
    [SerializeField] private float landVFXMinImpactSpeed = 0f;

    [Header("Double Jump VFX")]
    [SerializeField] private VFXConfig doubleJumpVFX = new VFXConfig { lifetime = 1.5f, scale = 1f };

    /// <summary>
    /// Lifetime is never read when a loop starts; loops are destroyed only by StopDoubleJumpLoop,
    /// two seconds after it runs.
    /// </summary>
    [Tooltip("Looping VFX parented to the character for the entire double-jump airtime. Detached and stopped automatically on landing. Repositioned and rotated via Offset/Rotation. Mirrored on X when the character faces left if mirrorWithFacing is enabled.")]
    [SerializeField] private VFXConfig doubleJumpLoopVFX = new VFXConfig { lifetime = 0f, scale = 1f };

    [Header("Run Leg Thrust VFX")]
    [Tooltip("Spawned on each foot-push frame via OnRunLegThrust Animation Event.")]
    [SerializeField] private VFXConfig runThrustVFX = new VFXConfig { lifetime = 0.8f, scale = 1f };

    [Header("Dash VFX")]
    [SerializeField] private VFXConfig dashVFX = new VFXConfig { lifetime = 0.8f, scale = 1f };

    [Header("Landing VFX")]
    [Tooltip("Burst spawned at the character's feet the frame they touch the ground. Fired from Movement.OnLanded — covers normal jumps, double jumps, and aerial dashes.")]
    [SerializeField] private VFXConfig landVFX = new VFXConfig { lifetime = 1.2f, scale = 1f };

    [Header("Burrow VFX — Entry")]
    [Tooltip("One-shot burst spawned at the sand wall surface when the character enters. Use Rotation to orient the effect toward the wall face.")]
    [SerializeField] private VFXConfig burrowEnterVFX = new VFXConfig { lifetime = 1.2f, scale = 1f };

    [Header("Burrow Detection")]
    [Tooltip("Layer mask used to raycast to the sand wall surface for entry/exit VFX spawn position. Must match the layer your DiggableWall GameObjects are on (e.g. SandWall).")]
    [SerializeField] private LayerMask burrowLayer;

    [Header("Burrow VFX — Loop")]
    [Tooltip("Looping effect parented to the character while inside the sand. Detached and stopped automatically when burrowing ends.")]
    [SerializeField] private VFXConfig burrowLoopVFX = new VFXConfig { lifetime = 0f, scale = 1f };

    [Header("Burrow VFX — Exit")]
    [Tooltip("One-shot burst spawned at the sand wall surface when the character exits (natural boundary crossing or launch). Use Rotation to orient the effect.")]
    [SerializeField] private VFXConfig burrowExitVFX = new VFXConfig { lifetime = 1.2f, scale = 1f };

    // ── Private ───────────────────────────────────────────────────────────────

    private Movement           _movement;
    private DiggingAbility     _digging;
    private GravityShiftAbility _gravityShift;
    private Rigidbody          _rb;
    /// <summary>
    /// Starts true, so the first Update treats the character as having been grounded on the
    /// previous frame.
    /// </summary>
    private bool               _wasGroundedLastFrame = true;
    private GameObject         _activeBurrowLoopVFX;
    private GameObject         _activeDoubleJumpLoopVFX;

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    void Awake()
    {
        _movement      = GetComponent<Movement>();
        // DiggingAbility and GravityShiftAbility are optional and null-checked wherever they are
        // used, while Movement is guaranteed by RequireComponent.
        _digging       = GetComponent<DiggingAbility>();
        _gravityShift  = GetComponent<GravityShiftAbility>();
        // Read every Update to check vertical velocity, with no null check, so the character needs
        // a Rigidbody.
        _rb            = GetComponent<Rigidbody>();
    }

    void OnEnable()
    {
        // Subscriptions rely on Awake having cached _movement, which happens before OnEnable;
        // OnDisable removes exactly these handlers so a disabled component gets no callbacks.
        _movement.OnDoubleJumpStarted += OnDoubleJump;
        _movement.OnDashStarted       += OnDash;
        _movement.OnLanded            += OnLand;

        if (_digging != null)
        {
            _digging.OnBurrowStarted   += OnBurrowEnter;
            // Launch and natural exit share one handler, so both produce the exit burst and end
            // the loop.
            _digging.OnBurrowLaunch    += OnBurrowExit;
            _digging.OnBurrowExitNatural += OnBurrowExit;
            _digging.OnBurrowForceExit += OnBurrowForceExit;
        }
    }

    void OnDisable()
    {
        _movement.OnDoubleJumpStarted -= OnDoubleJump;
        _movement.OnDashStarted       -= OnDash;
        _movement.OnLanded            -= OnLand;

        if (_digging != null)
        {
            _digging.OnBurrowStarted     -= OnBurrowEnter;
            _digging.OnBurrowLaunch      -= OnBurrowExit;
            _digging.OnBurrowExitNatural -= OnBurrowExit;
            _digging.OnBurrowForceExit   -= OnBurrowForceExit;
        }
    }

    // ── Jump VFX ──────────────────────────────────────────────────────────────

    void Update()
    {
        HandleGroundJumpVFX();
    }

    void HandleGroundJumpVFX()
    {
        bool isGrounded = _movement.isGrounded;

        // Detect the exact frame the character leaves the ground via a jump
        if (!isGrounded && _wasGroundedLastFrame && _rb.linearVelocity.y > 0f)
        {
            // Suppress jump VFX while burrowing.
            if (_digging == null || !_digging.IsBurrowing)
                SpawnAtFeet(jumpVFX);
        }

        // Updated every frame, whether or not an effect spawned, so the next frame's edge check
        // stays correct.
        _wasGroundedLastFrame = isGrounded;
    }

    // ── Double Jump & Dash VFX ────────────────────────────────────────────────

    void OnDoubleJump()
    {
        SpawnAtFeet(doubleJumpVFX);
        // The one-shot burst and the loop are independent; the loop lasts until OnLand calls
        // StopDoubleJumpLoop.
        StartDoubleJumpLoop();
    }

    void StartDoubleJumpLoop()
    {
        if (doubleJumpLoopVFX.prefab == null) return;

        // Stops any running instance first, so a repeated double jump before landing doesn't leave
        // an untracked loop behind.
        StopDoubleJumpLoop();

        Vector3 localPos = ResolveOffset(doubleJumpLoopVFX);
        Quaternion prefabRot = doubleJumpLoopVFX.prefab.transform.rotation;
        // The product runtimeRot * prefabRot applies the prefab's own rotation first, then the
        // configured Euler rotation on world axes.
        Quaternion runtimeRot = Quaternion.Euler(doubleJumpLoopVFX.rotation);

        // Position and rotation are given in world space, but the localScale set afterwards is
        // relative to the character's scale.
        _activeDoubleJumpLoopVFX = Instantiate(
            doubleJumpLoopVFX.prefab,
            transform.position + localPos,
            runtimeRot * prefabRot,
            transform);

        // Mirroring is decided once at spawn, so turning around mid-air doesn't flip the running
        // loop.
        bool facingLeft = _movement.facingDirection == -1;
        float scaleX = (doubleJumpLoopVFX.mirrorWithFacing && facingLeft)
            ? -doubleJumpLoopVFX.scale
            : doubleJumpLoopVFX.scale;
        _activeDoubleJumpLoopVFX.transform.localScale = new Vector3(scaleX, doubleJumpLoopVFX.scale, doubleJumpLoopVFX.scale);
    }

    void StopDoubleJumpLoop()
    {
        if (_activeDoubleJumpLoopVFX == null) return;

        // StopEmitting lets particles already emitted finish. Detaching with worldPositionStays
        // true leaves them where they are instead of dragging them along with the character.
        foreach (var ps in _activeDoubleJumpLoopVFX.GetComponentsInChildren<ParticleSystem>())
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        _activeDoubleJumpLoopVFX.transform.SetParent(null, true);
        // The fixed two-second delay, not the config's lifetime, sets when the detached loop is
        // removed.
        Destroy(_activeDoubleJumpLoopVFX, 2f);
        _activeDoubleJumpLoopVFX = null;
    }

    void OnDash()
    {
        SpawnAtFeet(dashVFX);
    }

    void OnLand(float impactSpeed)
    {
        // Runs before the impact threshold check, so the double-jump loop ends even on landings
        // too soft for the burst.
        StopDoubleJumpLoop();
        // A strict less-than comparison, so an impact equal to the threshold still spawns; with
        // the default of 0, every non-negative speed passes.
        if (impactSpeed < landVFXMinImpactSpeed) return;
        SpawnAtFeet(landVFX);
    }

    /// <summary>
    /// Call from an Animation Event on the legThrustRun clip at each foot-push frame.
    /// </summary>
    public void OnRunLegThrust()
    {
        // Animation Events fire whenever the clip plays, so airborne frames and clinging are
        // filtered out here.
        if (!_movement.isGrounded) return;
        if (_gravityShift != null && _gravityShift.IsClinging) return;
        SpawnAtFeet(runThrustVFX);
    }

    // ── Burrow VFX ────────────────────────────────────────────────────────────

    void OnBurrowEnter(Vector2 entryDir, bool playsBurrowPose)
    {
        Vector3 surfacePoint = FindWallSurface(entryDir);
        Debug.Log($"[CharacterVFX] OnBurrowEnter — dir={entryDir}  surface={surfacePoint}  prefab={burrowEnterVFX.prefab}");
        // The surface point gets the config offset added on top, mirrored on X if configured.
        SpawnAtWorldPosition(burrowEnterVFX, surfacePoint);
        StartBurrowLoop();
    }

    void OnBurrowExit(Vector2 exitDir)
    {
        Vector3 surfacePoint = FindWallSurface(exitDir);
        Debug.Log($"[CharacterVFX] OnBurrowExit — dir={exitDir}  surface={surfacePoint}  prefab={burrowExitVFX.prefab}");
        SpawnAtWorldPosition(burrowExitVFX, surfacePoint);
        StopBurrowLoop();
    }

    void OnBurrowForceExit()
    {
        // Only the loop is ended; no burst is spawned at a surface.
        StopBurrowLoop();
        // No one-shot burst on a forced exit.
    }

    /// <summary>
    /// Raycasts from the character's current position to find the wall surface in
    /// the given direction. Falls back to the character pivot if nothing is hit.
    /// Assign <see cref="burrowLayer"/> in the Inspector to match your sand wall layer.
    /// </summary>
    Vector3 FindWallSurface(Vector2 dir)
    {
        Vector3 origin   = transform.position;
        // Z is dropped, so the search happens in the XY plane; normalizing a zero vector yields
        // zero, which the next line catches.
        Vector3 direction = new Vector3(dir.x, dir.y, 0f).normalized;

        if (direction == Vector3.zero) return origin;

        // Cast from character origin outward.
        if (Physics.Raycast(origin, direction, out RaycastHit hit, 5f, burrowLayer))
            return hit.point;

        // Fallback: cast from just inside the wall back toward the character,
        // which catches cases where the character is already past the surface.
        if (Physics.Raycast(origin + direction * 1f, -direction, out RaycastHit hit2, 5f, burrowLayer))
            return hit2.point;

        // With no hit, the burst appears at the character pivot.
        return origin;
    }

    void StartBurrowLoop()
    {
        if (burrowLoopVFX.prefab == null) return;

        StopBurrowLoop(); // clear any stale instance

        // Combine the prefab's stored rotation with the configured runtime rotation.
        Quaternion prefabRot  = burrowLoopVFX.prefab.transform.rotation;
        Quaternion runtimeRot = Quaternion.Euler(burrowLoopVFX.rotation);
        // Uses the raw offset instead of ResolveOffset, and the following line applies uniform
        // scale, so the burrow loop is never mirrored.
        _activeBurrowLoopVFX  = Instantiate(
            burrowLoopVFX.prefab,
            transform.position + burrowLoopVFX.offset,
            runtimeRot * prefabRot,
            transform);           // parented to character — follows through sand
        _activeBurrowLoopVFX.transform.localScale = Vector3.one * burrowLoopVFX.scale;
    }

    void StopBurrowLoop()
    {
        if (_activeBurrowLoopVFX == null) return;

        // Stop emission on all particle systems, then detach so they disappear naturally
        // rather than freezing in the sand when we destroy the parent.
        foreach (var ps in _activeBurrowLoopVFX.GetComponentsInChildren<ParticleSystem>())
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        _activeBurrowLoopVFX.transform.SetParent(null, true);
        // The delay is fixed at two seconds, whatever the burrowLoopVFX lifetime is set to.
        Destroy(_activeBurrowLoopVFX, 2f); // give the longest particles time to finish
        _activeBurrowLoopVFX = null;
    }

    // ── Spawn Helper ──────────────────────────────────────────────────────────

    void SpawnAtFeet(VFXConfig config)
    {
        // Each spawn path checks for a null prefab, because Spawn reads prefab.transform without
        // checking; an empty slot silently disables that effect.
        if (config.prefab == null) return;
        Spawn(config, transform.position + ResolveOffset(config));
    }

    /// <summary>Spawns an effect at an explicit world-space position (used for burrow entry/exit).</summary>
    void SpawnAtWorldPosition(VFXConfig config, Vector3 worldPos)
    {
        if (config.prefab == null) return;
        Spawn(config, worldPos + ResolveOffset(config));
    }

    Vector3 ResolveOffset(VFXConfig config)
    {
        // Only a facingDirection of -1 counts as left. For example, an offset of (0.3, -0.5, 0)
        // facing left with mirroring becomes (-0.3, -0.5, 0).
        if (config.mirrorWithFacing && _movement.facingDirection == -1)
            return new Vector3(-config.offset.x, config.offset.y, config.offset.z);
        return config.offset;
    }

    void Spawn(VFXConfig config, Vector3 position)
    {
        Quaternion prefabRot  = config.prefab.transform.rotation;
        Quaternion runtimeRot = Quaternion.Euler(config.rotation);
        // One-shots get no parent, so they stay where they spawned while the character moves on.
        GameObject instance   = Instantiate(config.prefab, position, runtimeRot * prefabRot);

        bool facingLeft = _movement.facingDirection == -1;
        float scaleX    = (config.mirrorWithFacing && facingLeft) ? -config.scale : config.scale;
        // For example, a scale of 1.5 facing left with mirroring gives (-1.5, 1.5, 1.5).
        instance.transform.localScale = new Vector3(scaleX, config.scale, config.scale);

        // A lifetime of zero or less leaves the instance in the scene indefinitely.
        if (config.lifetime > 0f)
            Destroy(instance, config.lifetime);
    }
}
