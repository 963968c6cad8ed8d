/*
 * Fires the Projectile prefab from this object's position at a target on a fixed timer, with no
 * input. Start resolves the target by the "Player" tag when none is assigned and schedules the
 * first shot after initialDelay. Update fires once Time.time reaches that time and schedules the
 * next one fireInterval later. Fire aims in the XY plane, adds an optional random spread and calls
 * Launch on the spawned Projectile.
 */
using UnityEngine;

/// <summary>
/// Shoots the Projectile prefab at the player on a timer, continuously,
/// without requiring any player input.
/// </summary>
public class ProjectileSpawner : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Prefab with a Projectile component to spawn.")]
    [SerializeField] private GameObject projectilePrefab;

    [Tooltip("Target to aim at. Left empty when Auto Find Player is enabled.")]
    [SerializeField] private Transform target;

    [Tooltip("Automatically locate the GameObject tagged 'Player' at start.")]
    [SerializeField] private bool autoFindPlayer = true;
    
    [Header("Timing")]
    [Tooltip("Seconds between each shot.")]
    [SerializeField] private float fireInterval     = 3f;

    [Tooltip("Seconds before the first shot fires after the scene loads.")]
    [SerializeField] private float initialDelay     = 1.5f;

    [Header("Projectile")]
    [Tooltip("Speed of each fired projectile in world units per second.")]
    [SerializeField] private float projectileSpeed  = 7f;

    [Tooltip("Random angle offset (degrees) added to each shot to make the pattern less predictable.")]
    [SerializeField] private float spreadAngle      = 0f;

    private float _nextFireTime;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Start()
    {
        if (autoFindPlayer && target == null)
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) target = player.transform;
            else Debug.LogWarning("[ProjectileSpawner] Auto-find failed: no GameObject tagged 'Player' found.", this);
        }

        _nextFireTime = Time.time + initialDelay;
    }

    private void Update()
    {
        if (target == null || projectilePrefab == null) return;
        if (Time.time < _nextFireTime) return;

        Fire();
        // The next shot is scheduled from the current time, not the old schedule, so a late frame
        // delays later shots instead of firing catch-up shots.
        _nextFireTime = Time.time + fireInterval;
    }

    // ── Firing ────────────────────────────────────────────────────────────────

    private void Fire()
    {
        // Z is dropped, so aiming is purely in the XY plane. If the target shares this XY
        // position, normalized yields a zero vector and the shot has no velocity.
        Vector2 dir = ((Vector2)target.position - (Vector2)transform.position).normalized;

        if (spreadAngle > 0f)
        {
            // With spreadAngle 10 the offset lies between -5 and 5 degrees, so the whole cone is
            // spreadAngle wide.
            float offset = Random.Range(-spreadAngle * 0.5f, spreadAngle * 0.5f);
            dir = RotateVector(dir, offset);
        }

        GameObject go = Instantiate(projectilePrefab, transform.position, Quaternion.identity);
        // A prefab without a Projectile component is still spawned but never launched.
        if (go.TryGetComponent(out Projectile proj))
            proj.Launch(dir, projectileSpeed);
    }

    private static Vector2 RotateVector(Vector2 v, float degrees)
    {
        float rad = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad);
        float sin = Mathf.Sin(rad);
        // This is a 2D rotation, counter-clockwise for positive degrees: rotating (1, 0) by 90
        // gives (0, 1).
        return new Vector2(cos * v.x - sin * v.y, sin * v.x + cos * v.y);
    }

    // ── Editor visualisation ──────────────────────────────────────────────────

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, 0.25f);

        if (target != null)
        {
            Gizmos.color = new Color(1f, 0.3f, 0.3f, 0.5f);
            Gizmos.DrawLine(transform.position, target.position);
        }
    }
}
