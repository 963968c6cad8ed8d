using UnityEngine;

/// <summary>
/// Moves itself along a fixed velocity instead of using physics, and registers with RedirectAbility
/// while enabled so it can be caught or redirected.
/// </summary>
public class TurretProjectile : MonoBehaviour, IRedirectTarget
{
    Vector3 _velocity;
    bool _hit;
    bool _frozen;
    bool _redirected;
    const float RedirectGracePeriod = 1.5f;
    const float SpawnGracePeriod = 0.35f;
    float _postRedirectGrace;
    float _spawnGrace;

    GameObject _impactVfxPrefab;
    float _impactVfxScale;
    Quaternion _impactVfxRotation;
    AudioSource _loopSource;

    // IRedirectTarget
    public bool IsTurretShot => true;
    /// <summary>
    /// Can be caught once; after a redirect it can no longer be caught.
    /// </summary>
    public bool IsCatchable => !_redirected;
    /// <summary>
    /// Portals ignore a newly spawned or relaunched shot until the spawn grace runs out.
    /// </summary>
    public bool IsPortalImmune => _spawnGrace > 0f;
    public Vector3 Position => transform.position;
    public float Speed => _velocity.magnitude;

    public void FreezePhysics()
    {
        _frozen = true;
        _velocity = Vector3.zero;
    }

    public void Redirect(Vector2 newDirection, float speed)
    {
        _redirected = true;
        _frozen = false;
        // Clearing the spawn grace lets a redirected shot hit things and enter portals right away.
        _spawnGrace = 0f;
        _postRedirectGrace = RedirectGracePeriod;
        _velocity = new Vector3(newDirection.x, newDirection.y, 0f) * speed;

        Vector3 dir = _velocity.normalized;
        // LookRotation needs an up vector that is not parallel to the direction, so straight up or
        // down flight uses forward instead.
        Vector3 up = Mathf.Abs(dir.y) > 0.99f ? Vector3.forward : Vector3.up;
        transform.rotation = Quaternion.LookRotation(dir, up);
    }

    public void SilentDestroy()
    {
        _hit = true;
        _velocity = Vector3.zero;
        Destroy(gameObject);
    }

    // Like Redirect, but restarts the spawn grace and lifetime instead of the redirect grace.
    public void Relaunch(Vector2 direction, float speed)
    {
        _hit = false;
        _frozen = false;
        _postRedirectGrace = 0f;
        _spawnGrace = SpawnGracePeriod;
        _velocity = new Vector3(direction.x, direction.y, 0f) * speed;

        Vector3 dir = _velocity.normalized;
        Vector3 up = Mathf.Abs(dir.y) > 0.99f ? Vector3.forward : Vector3.up;
        transform.rotation = Quaternion.LookRotation(dir, up);
        // Adds another timed destroy; any earlier timed destroy from Initialize still applies, so
        // the first to expire removes the object.
        Destroy(gameObject, 12f);
    }

    public void CopySettingsFromSource(TurretProjectile source)
    {
        _impactVfxPrefab = source._impactVfxPrefab;
        _impactVfxScale = source._impactVfxScale;
        _impactVfxRotation = source._impactVfxRotation;

        var audio = GameAudioManager.Instance;
        if (audio != null) _loopSource = audio.PlayLoop(audio.projectileLoop, transform);
    }

    void OnEnable()
    {
        RedirectAbility.ActiveTargets.Add(this);
    }

    void OnDisable()
    {
        RedirectAbility.ActiveTargets.Remove(this);
    }

    void Awake()
    {
        // Set in Awake so the shot cannot hit the turret it spawns inside before Initialize is
        // even called.
        _spawnGrace = SpawnGracePeriod;
        // Guarantee collider + kinematic Rigidbody exist so OnTriggerEnter always fires
        // and no 3D gravity is inherited from the prefab.
        if (!TryGetComponent<Rigidbody>(out var rb))
            rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        // Must stay true for OnTriggerEnter to fire on a moving kinematic body.
        rb.detectCollisions = true;
        // Freezing Z keeps the shot on the 2D gameplay plane; Update also forces Z to 0.
        rb.constraints = RigidbodyConstraints.FreezePositionZ
                       | RigidbodyConstraints.FreezeRotationX
                       | RigidbodyConstraints.FreezeRotationY
                       | RigidbodyConstraints.FreezeRotationZ;

        // Disable any mesh-built Rigidbody2D — projectiles are 3D physics objects.
        if (TryGetComponent<Rigidbody2D>(out var rb2d)) rb2d.simulated = false;

        // Disable every pre-baked collider on the prefab hierarchy so primitive models
        // (e.g. Sphere mesh) don't add a second capsule/sphere collider on top of ours.
        foreach (var col in GetComponentsInChildren<Collider>()) col.enabled = false;

        // Add a single trigger sphere as the only collision surface.
        var trigger = gameObject.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        trigger.radius = 0.3f;
    }

    public void Initialize(Vector2 direction, float speed, GameObject impactVfxPrefab = null, float impactVfxScale = 1f, Quaternion impactVfxRotation = default, float lifetime = 12f)
    {
        _velocity = new Vector3(direction.x, direction.y, 0f) * speed;
        _impactVfxPrefab = impactVfxPrefab;
        _impactVfxScale = impactVfxScale;
        // Treats the default all-zero quaternion, which is not a valid rotation, as no rotation. It is
        // matched field by field, as == compares rotations and never finds the zero one equal.
        _impactVfxRotation = impactVfxRotation.Equals(default(Quaternion)) ? Quaternion.identity : impactVfxRotation;
        Destroy(gameObject, lifetime);

        // Attach flight loop to this instance.
        var audio = GameAudioManager.Instance;
        if (audio != null) _loopSource = audio.PlayLoop(audio.projectileLoop, transform);

        // Ensure the indicator component exists as sibling MonoBehaviour.
        if (!gameObject.TryGetComponent<ProjectileRedirectIndicator>(out _))
            gameObject.AddComponent<ProjectileRedirectIndicator>();
    }

    void Update()
    {
        // While frozen, the grace timers pause too.
        if (_hit || _frozen) return;

        float dt = Time.deltaTime;
        if (_spawnGrace > 0f) _spawnGrace -= dt;
        if (_postRedirectGrace > 0f) _postRedirectGrace -= dt;
        Vector3 newPos = transform.position + _velocity * dt;
        newPos.z = 0f;
        transform.position = newPos;
    }

    void OnTriggerEnter(Collider other)
    {
        if (_hit) return;
        if (_spawnGrace > 0f) return;
        // Portal colliders never count as a hit, so the shot passes through them.
        if (other.GetComponentInParent<ProjectilePortal>() != null) return;
        // Brief invulnerability after player parry/redirect — prevents instant self-damage.
        if (_redirected && _postRedirectGrace > 0f && other.CompareTag("Player")) return;
        // Set before any side effects so a second trigger in the same frame cannot spawn another
        // impact or respawn.
        _hit = true;

        Vector3 impactPoint = other.ClosestPoint(transform.position);
        impactPoint.z = 0f;
        SpawnImpactVfx(impactPoint);
        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.projectileImpact);
        ScreenShakeManager.Instance?.ShakeMissileImpact();

        if (other.CompareTag("Player"))
        {
            var player = other.GetComponentInParent<Movement>();
            if (player != null)
                CharacterRespawnManager.Instance?.Respawn(player.gameObject);
        }

        _velocity = Vector3.zero;
        Destroy(gameObject);
    }

    void SpawnImpactVfx(Vector3 position)
    {
        if (_impactVfxPrefab == null) return;
        var go = Object.Instantiate(_impactVfxPrefab, position, _impactVfxRotation);
        go.transform.localScale = Vector3.one * _impactVfxScale;
        // The effect is removed after 5 seconds whether it has finished or not.
        Destroy(go, 5f);
    }
}
