using System.Collections;
using UnityEngine;

/// <summary>
/// Controls a plant turret that emerges, charges, then fires a physics-driven
/// Projectile in the turret's inspector-assigned direction. Requires a
/// TurretPlantAnimator on the same GameObject.
///
/// Suggested scene setup:
///   1. Add the plant turret Sprite to the scene.
///   2. Add TurretPlantAnimator and assign the three sprite sheets.
///   3. Add TurretController; assign the plant_bullet_prefab_preview prefab and set
///      a FireDirection that matches the sprite's facing (+X = right by default).
///   4. Optionally place a child "MuzzlePoint" Transform and assign it to redirect
///      where projectiles spawn.
///   5. Wire a LeverActivator onState UnityEvent to call TurretController.Activate().
///   6. Optionally wire LeverActivator offState UnityEvent to call TurretController.GoToDormant().
/// </summary>
[RequireComponent(typeof(TurretPlantAnimator))]
public class TurretController : MonoBehaviour
{
    // ----------------------------------------------------------------- //
    //  Inspector fields
    // ----------------------------------------------------------------- //

    [Tooltip("Prefab with a Projectile component. Acts as the physics collider body only — disable or remove any mesh/sprite renderer on it.")]
    [SerializeField] private GameObject projectilePrefab;

    [Header("Firing")]
    [Tooltip("World-space direction the turret fires. Normalised automatically.")]
    [SerializeField] private Vector2 fireDirection = Vector2.right;

    [Tooltip("Speed of each spawned projectile in world units per second.")]
    [SerializeField] private float projectileSpeed = 10f;

    [Tooltip("Optional child Transform used as the spawn point. Falls back to this Transform.")]
    [SerializeField] private Transform muzzlePoint;

    [Header("Muzzle VFX")]
    [Tooltip("Particle / VFX prefab spawned at the muzzle point the instant the shot fires.")]
    [SerializeField] private GameObject muzzleVfxPrefab;

    [Header("Impact VFX")]
    [Tooltip("Particle / VFX prefab spawned wherever the projectile hits — door, player, wall, or any surface with a collider.")]
    [SerializeField] private GameObject impactVfxPrefab;

    [Header("Aim")]
    [Tooltip("Optional. If assigned, the fire direction is computed from the muzzle point to this target every time the turret fires. Overrides the manual fireDirection field.")]
    [SerializeField] private Transform aimTarget;

    [Header("Activation")]
    [Tooltip("If true the turret activates automatically on Start without needing a lever.")]
    [SerializeField] private bool startActive;

    [Tooltip("If true, the turret fires exactly once then stops — it does NOT loop back to charge. Used with CinematicDoorSequence so the cutscene controls the return-to-dormant timing.")]
    [SerializeField] private bool singleShot;

    [Header("Proximity")]
    [Tooltip("When enabled (and singleShot is off), the turret waits until the target character is within proximityRadius before emerging and shooting. The fire loop also pauses whenever the player walks out of range and resumes when they return.")]
    [SerializeField] private bool proximityActivation;

    [Tooltip("World-space radius the target character must be within for the turret to activate and continue firing.")]
    [SerializeField] private float proximityRadius = 10f;

    [Tooltip("Name of the character GameObject that triggers this turret. Leave empty to react to any Player-tagged object. Defaults to 'Divided_white' (bottom character).")]
    [SerializeField] private string proximityTargetName = "Divided_white";

    [Tooltip("Seconds between the end of one shot and the start of the next charge. Total cycle = cooldownBetweenShots + chargeWindupDuration (from animator).")]
    [SerializeField] private float cooldownBetweenShots = 2f;

    [Tooltip("Uniform scale multiplier applied to the spawned projectile prefab. Increase this to make the VFX visually larger without touching the prefab itself.")]
    [SerializeField] private float projectileScale = 1f;

    [Tooltip("Uniform scale applied to the spawned muzzle VFX.")]
    [SerializeField] private float muzzleVfxScale = 1f;

    [Tooltip("Euler rotation offset applied on top of the fire-direction orientation. Use this to correct the VFX prefab's built-in facing if it is off-axis.")]
    [SerializeField] private Vector3 muzzleVfxRotationOffset = Vector3.zero;

    [Tooltip("Uniform scale applied to the spawned impact VFX.")]
    [SerializeField] private float impactVfxScale = 1f;

    [Tooltip("Euler rotation offset applied to the impact VFX. Use this to align the prefab's built-in orientation to the hit surface.")]
    [SerializeField] private Vector3 impactVfxRotationOffset = Vector3.zero;

    // ----------------------------------------------------------------- //
    //  Private state
    // ----------------------------------------------------------------- //

    private TurretPlantAnimator _animator;
    private bool _isActive;
    private Coroutine _fireLoopCoroutine;
    private Coroutine _chargeCoroutine;

    // ----------------------------------------------------------------- //
    //  Lifecycle
    // ----------------------------------------------------------------- //

    void Awake()
    {
        _animator = GetComponent<TurretPlantAnimator>();
    }

    void Start()
    {
        RefreshFireDirection();

        // In proximity mode, startActive is ignored and activation comes only from range checks.
        // Single-shot turrets never use proximity.
        if (proximityActivation && !singleShot)
        {
            StartCoroutine(ProximityWatch());
            return;
        }

        if (startActive)
            Activate();
    }

    void RefreshFireDirection()
    {
        if (aimTarget == null) return;

        Vector3 origin = muzzlePoint != null ? muzzlePoint.position : transform.position;
        Vector2 toTarget = aimTarget.position - origin;

        // A target within about 0.03 units of the muzzle leaves the previous direction unchanged,
        // avoiding normalising a zero vector.
        if (toTarget.sqrMagnitude > 0.001f)
            fireDirection = toTarget.normalized;
    }

    // ----------------------------------------------------------------- //
    //  Public API
    // ----------------------------------------------------------------- //

    /// <summary>
    /// Hooks exposed in the LeverActivator's OnStateEntered UnityEvent.
    /// </summary>
    public void Activate()
    {
        // The early return makes repeated Activate calls harmless, so proximity and lever hooks
        // can both call it.
        if (_isActive) return;
        _isActive = true;

        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.turretEmerge, null);

        RefreshFireDirection();
        // Only the X sign of the direction is passed on. The animator receives it to choose the
        // emerge facing.
        _animator.PlayEmerge(fireDirection.x);

        _fireLoopCoroutine = StartCoroutine(FireLoop());
    }

    /// <summary>
    /// Hooks exposed in the LeverActivator's OnStateExited UnityEvent.
    /// Stops firing as Retract does and returns to the dormant closed sprite, so a later Activate
    /// starts afresh.
    /// </summary>
    public void GoToDormant()
    {
        if (_fireLoopCoroutine != null) { StopCoroutine(_fireLoopCoroutine); _fireLoopCoroutine = null; }
        if (_chargeCoroutine    != null) { StopCoroutine(_chargeCoroutine);    _chargeCoroutine    = null; }
        _isActive = false;
        _animator.CancelCharge();
        _animator.PlayDormant();
    }

    /// <summary>Stops the fire loop, starts the dormant transition, then re-arms proximity watch once the turret is fully hidden.</summary>
    private void Retract()
    {
        // Both the loop and any charge running inside it are stopped, so neither can fire after a
        // retract.
        if (_fireLoopCoroutine != null) { StopCoroutine(_fireLoopCoroutine); _fireLoopCoroutine = null; }
        if (_chargeCoroutine    != null) { StopCoroutine(_chargeCoroutine);    _chargeCoroutine    = null; }

        _isActive = false;
        _animator.CancelCharge();
        _animator.PlayDormant();

        // Delay the proximity watch until the dormant transition completes
        StartCoroutine(DelayedProximityWatch(_animator.EmergeDuration + 0.3f));
    }

    private IEnumerator DelayedProximityWatch(float delay)
    {
        yield return new WaitForSeconds(delay);
        // The old watch ends after calling Retract, so this starts a fresh one and keeps only one
        // running at a time.
        StartCoroutine(ProximityWatch());
    }

    /// <summary>Background coroutine that watches for the target entering/leaving radius and activates or retracts the turret accordingly.</summary>
    private IEnumerator ProximityWatch()
    {
        // Wait until the player first enters range
        while (!IsTargetInRange())
            yield return new WaitForSeconds(0.15f);

        Activate();

        // Watch continuously and retract when they leave, then loop back to waiting
        while (IsTargetInRange())
            yield return new WaitForSeconds(0.15f);

        Retract();
    }

    /// <summary>Returns true if the proximity target is within proximityRadius of this turret.</summary>
    private bool IsTargetInRange()
    {
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        foreach (GameObject p in players)
        {
            // An empty name matches any Player-tagged object. Otherwise only the object with
            // exactly that name counts.
            if (!string.IsNullOrEmpty(proximityTargetName) && p.name != proximityTargetName)
                continue;
            // Distance ignores Z.
            if (Vector2.Distance(transform.position, p.transform.position) <= proximityRadius)
                return true;
        }
        return false;
    }

    /// <summary>Emerge-wait then charge-shoot loop. Pauses charging if proximity is enabled and the player leaves range.</summary>
    private IEnumerator FireLoop()
    {
        yield return new WaitForSeconds(_animator.EmergeDuration + 0.3f);

        while (true)
        {
            GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.turretCharge, null);
            _chargeCoroutine = StartCoroutine(_animator.PlayCharge());
            // Waiting on the stored coroutine lets Retract stop the charge mid-way and clear the
            // handle.
            yield return _chargeCoroutine;
            _chargeCoroutine = null;

            // Range is checked after the charge, so a player who leaves during the charge is not
            // fired at. The turret then cools down and charges again.
            if (proximityActivation && !IsTargetInRange())
            {
                _animator.CancelCharge();
                yield return new WaitForSeconds(cooldownBetweenShots);
                continue;
            }

            Fire();
            _animator.PlayShoot();

            if (singleShot)
                yield break;

            yield return new WaitForSeconds(cooldownBetweenShots);
        }
    }

    /// <summary>Spawns a muzzle flash, instantiates the projectile prefab, and launches it in the fire direction.</summary>
    private void Fire()
    {
        if (projectilePrefab == null) return;

        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.turretFire, null);

        RefreshFireDirection();
        Vector3 spawnPos = (muzzlePoint != null ? muzzlePoint : transform).position;
        // Z is forced to 0 so the shot and VFX spawn in the 2D gameplay plane whatever the
        // muzzle's depth.
        spawnPos.z = 0f;

        Vector3 dir2D = new Vector3(fireDirection.x, fireDirection.y, 0f).normalized;
        // LookRotation needs an up vector that is not parallel to the forward direction. For
        // near-vertical shots it switches to forward.
        Vector3 upVec = Mathf.Abs(dir2D.y) > 0.99f ? Vector3.forward : Vector3.up;
        Quaternion baseRot = Quaternion.LookRotation(dir2D, upVec);

        // Spawn muzzle VFX at muzzle point, rotated to face fire direction + offset
        if (muzzleVfxPrefab != null)
        {
            Quaternion vfxRot = baseRot * Quaternion.Euler(muzzleVfxRotationOffset);
            GameObject flash = Object.Instantiate(muzzleVfxPrefab, spawnPos, vfxRot);
            // Scale is floored at 0.01 so a zero or negative inspector value cannot collapse or
            // mirror the VFX.
            flash.transform.localScale = Vector3.one * Mathf.Max(0.01f, muzzleVfxScale);
            Object.Destroy(flash, 5f);
        }

        GameObject shot = Object.Instantiate(projectilePrefab, spawnPos, baseRot);

        // The scale multiplies the prefab's own scale rather than replacing it. A factor of 1 is
        // skipped.
        if (!Mathf.Approximately(projectileScale, 1f))
            shot.transform.localScale *= projectileScale;

        // Use the real Projectile if the prefab has one; otherwise fall back to
        // a TurretProjectile added at runtime, for VFX prefabs without a Projectile component.
        if (shot.TryGetComponent<Projectile>(out Projectile projectile))
        {
            projectile.IsTurretShot = true;
            projectile.Launch(fireDirection.normalized, projectileSpeed);
        }
        else
        {
            // Disable any embedded scripts
            foreach (MonoBehaviour m in shot.GetComponentsInChildren<MonoBehaviour>())
                m.enabled = false;

            TurretProjectile tp = shot.AddComponent<TurretProjectile>();
            tp.Initialize(
                fireDirection.normalized,
                projectileSpeed,
                impactVfxPrefab,
                Mathf.Max(0.01f, impactVfxScale),
                Quaternion.Euler(impactVfxRotationOffset),
                12f);
        }
    }
}
