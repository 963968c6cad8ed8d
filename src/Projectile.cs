using UnityEngine;

/// <summary>
/// Attach to the Projectile prefab. Implements IRedirectTarget so RedirectAbility
/// can intercept and reverse it. Call Launch() to fire it along a direction.
///
/// Setup: Rigidbody (no gravity — velocity is managed by code).
///
/// Assign the projectile prefab to the Redirect Ability component on the character.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class Projectile : MonoBehaviour, IRedirectTarget
{
    [Tooltip("Seconds before the projectile self-destructs if nothing is hit.")]
    [SerializeField] private float lifetime = 10f;

    // Prevents the projectile from hitting characters immediately after spawning.
    private const float SpawnGracePeriod = 0.35f;

    // Separate window opened by Redirect() so the cooldown frame can't immediately kill the caster,
    // while still allowing the redirected projectile to hit anyone else in its path.
    private const float PostRedirectGracePeriod = 1.5f;

    // ── IRedirectTarget implementation ────────────────────────────────────────

    /// <summary>False once the projectile has been redirected so it can't be caught twice.</summary>
    public bool IsCatchable => !_redirected;

    /// <summary>
    /// True while the spawn grace period is active. The Redirect ability skips portal
    /// entry for projectiles that are immune — they remain visible at the portal exit
    /// instead of silently vanishing while hidden.
    /// </summary>
    public bool IsPortalImmune => _spawnGrace > 0f;

    public Vector3 Position => transform.position;

    /// <summary>Current speed in units per second, derived from the Rigidbody's velocity.</summary>
    public float Speed => _rb.linearVelocity.magnitude;

    /// <summary>
    /// Set to true by TurretController's FireDown() before calling Launch().
    /// When true, the projectile's colliders are made triggers on launch and
    /// become solid once it is redirected by the player.
    /// All other scenarios leave this false — behaviour is unchanged.
    /// </summary>
    public bool IsTurretShot { get; set; }

    // ── Private state ─────────────────────────────────────────────────────────
    private Rigidbody _rb;
    /// <summary>
    /// This is only ever set to true, so once redirected a projectile stays uncatchable.
    /// </summary>
    private bool _redirected;
    private float _spawnGrace;
    private float _postRedirectGrace;
    private AudioSource _loopSource;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void OnEnable()
    {
        // The list holds only enabled projectiles. OnDisable also runs on Destroy, so destroyed
        // ones leave the list.
        RedirectAbility.ActiveTargets.Add(this);
    }

    private void OnDisable()
    {
        RedirectAbility.ActiveTargets.Remove(this);
    }

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _rb.useGravity = false;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Continuous detection keeps fast shots from passing through thin walls between physics
        // steps.
        _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        // Freezing Z keeps motion in the XY plane that the 2D direction describes. Frozen
        // rotations stop hits from spinning it.
        _rb.constraints = RigidbodyConstraints.FreezePositionZ
                        | RigidbodyConstraints.FreezeRotationX
                        | RigidbodyConstraints.FreezeRotationY
                        | RigidbodyConstraints.FreezeRotationZ;
        // The lifetime countdown starts at Awake, not at Launch, and Redirect or Relaunch never
        // resets it.
        Destroy(gameObject, lifetime);

        // Add redirect indicator if not already present on the prefab.
        if (!TryGetComponent<ProjectileRedirectIndicator>(out _))
            gameObject.AddComponent<ProjectileRedirectIndicator>();
    }

    private void Update()
    {
        // Timers can go below zero by up to one frame, so every check uses > 0.
        if (_spawnGrace > 0f) _spawnGrace -= Time.deltaTime;
        if (_postRedirectGrace > 0f) _postRedirectGrace -= Time.deltaTime;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Launches the projectile in the given world-space direction at the given speed.
    /// For turret shots: all colliders on the prefab start as triggers (ghost mode) and
    /// become solid when the player redirects the projectile.</summary>
    public void Launch(Vector2 direction, float speed)
    {
        // Only turret shots get spawn grace from Launch. Other launches start with no grace, so
        // they can hit on the first contact.
        if (IsTurretShot)
        {
            foreach (Collider col in GetComponentsInChildren<Collider>())
                col.isTrigger = true;
            _spawnGrace = SpawnGracePeriod;
        }

        // Direction is not normalised here, so its length scales the real speed. For example,
        // (0.6, 0.8) * 7 gives speed 7.
        _rb.linearVelocity = new Vector3(direction.x, direction.y, 0f) * speed;

        // Start the loop and store the handle.
        GameAudioManager gam = GameAudioManager.Instance;
        if (gam != null)
            _loopSource = gam.PlayLoop(gam.projectileLoop, transform);
    }

    /// <summary>Freezes the Rigidbody in place — used by the redirect indicator system
    /// while it waits for player input.</summary>
    public void FreezePhysics()
    {
        _rb.linearVelocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        // Kinematic keeps physics from moving it until Redirect or Relaunch clears the flag.
        _rb.isKinematic = true;
    }

    /// <summary>
    /// Called by RedirectAbility. Reverses the projectile and switches it to
    /// a character projectile so it can hit anyone except the new sender.
    /// </summary>
    public void Redirect(Vector2 newDirection, float speed)
    {
        _redirected = true;
        // For 1.5 s, collisions with Player-tagged objects are ignored and do not destroy the
        // projectile.
        _postRedirectGrace = PostRedirectGracePeriod;
        // Clearing the kinematic flag set by FreezePhysics lets the velocity assigned next take
        // effect.
        _rb.isKinematic = false;
        _rb.linearVelocity = new Vector3(newDirection.x, newDirection.y, 0f) * speed;

        // For turret shots, make the collider solid again so it can hit walls
        // and other characters — only the original caster is immune (via grace period).
        if (IsTurretShot)
            foreach (Collider col in GetComponentsInChildren<Collider>())
                col.isTrigger = false;

        // Character projectiles are solid so they hit walls. Destroy on any
        // wall contact via OnCollisionEnter.
    }

    /// <summary>Silently removes the projectile.</summary>
    public void SilentDestroy()
    {
        Destroy(gameObject);
    }

    /// <summary>Resumes normal velocity after being released at the other portal.
    /// Resets the spawn grace period so the character that holds the redirect key
    /// while this projectile stands in the exit portal cannot be hit the instant it fires.</summary>
    public void Relaunch(Vector2 direction, float speed)
    {
        _rb.isKinematic = false;
        _rb.linearVelocity = new Vector3(direction.x, direction.y, 0f) * speed;
        // Grace is re-armed here for every projectile, not only turret shots.
        _spawnGrace = SpawnGracePeriod;
    }

    // ── Collision / trigger handling ──────────────────────────────────────────

    private void OnTriggerEnter(Collider other)
    {
        // The tag is checked on the hit collider's own GameObject, so a Player tag only on a
        // parent does not match.
        if (!other.CompareTag("Player")) return;
        // During grace, the projectile neither kills nor is destroyed.
        if (_spawnGrace > 0f) return;   // still ghosting — pass silently through the caster

        // KillCharacter ignores a null Movement. The projectile is destroyed either way.
        KillCharacter(other.GetComponentInParent<Movement>());
        Destroy(gameObject);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Ghost-mode check: turret shots that have not been redirected pass through walls.
        if (IsTurretShot && !_redirected) return;

        // Post-redirect grace: ignore character hits for a short time after bouncing back so the
        // character who holds the portal key during the cooldown frame is not immediately destroyed.
        if (_redirected && _postRedirectGrace > 0f && collision.gameObject.CompareTag("Player")) return;

        GameAudioManager.Instance?.Play(
            GameAudioManager.Instance.projectileImpact, transform.position);

        // Movement is found from the specific collider that was hit, walking up its parents.
        if (collision.gameObject.CompareTag("Player"))
            KillCharacter(collision.collider.GetComponentInParent<Movement>());

        // Any solid contact that reaches this point ends the projectile, whether wall or
        // character.
        Destroy(gameObject);
    }

    private static void KillCharacter(Movement movement)
    {
        if (movement != null)
            CharacterRespawnManager.Instance?.Respawn(movement.gameObject);
    }
}
