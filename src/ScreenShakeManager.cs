using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Scene-level singleton holding the game's named camera shakes. Each shake fires one
/// Cinemachine impulse of its own strength along shakeDirection; the listeners on the split
/// cameras turn it into camera motion. Shakes at or above rumbleThreshold also play the
/// screen-shake rumble sound.
///
/// Callers: BreakableDoor (door destroyed), LeverDoorController (co-op door burst, pulses and
/// arrival), StonePistonShake (piston rumble, impact and reset thump), TurretProjectile (missile
/// impact).
///
/// Place this once in the level scene. Uses the CinemachineImpulseSource assigned below, or one
/// on its own GameObject (added when missing).
/// </summary>
public class ScreenShakeManager : MonoBehaviour
{
    public static ScreenShakeManager Instance { get; private set; }

    [Header("Impulse")]
    [Tooltip("Impulse source every shake fires through. Found or added on this GameObject if empty.")]
    [SerializeField] private CinemachineImpulseSource impulseSource;

    [Tooltip("World-space direction of every shake. Negative Y gives a downward thud feel.")]
    [SerializeField] private Vector3 shakeDirection = new Vector3(0f, -1f, 0f);

    [Header("Strengths")]
    [Tooltip("A breakable door shattering under a turret shot.")]
    [SerializeField] private float breakableDoorDestroyedStrength = 0.5f;
    [Tooltip("Heavier pulse the instant a co-op door starts moving.")]
    [SerializeField] private float coopDoorBurstStrength = 0.4f;
    [Tooltip("Lighter pulse repeated while a co-op door moves.")]
    [SerializeField] private float coopDoorPulseStrength = 0.08f;
    [Tooltip("Arrival thud — a single moderate punch when a co-op door finishes opening.")]
    [SerializeField] private float coopDoorOpenedStrength = 0.3f;
    [Tooltip("A turret shot hitting something.")]
    [SerializeField] private float missileImpactStrength = 0.25f;
    [Tooltip("Subtle rumble pulse repeated while a stone piston moves.")]
    [SerializeField] private float pistonMoveStrength = 0.03f;
    [Tooltip("Heavy thud when a piston slab slams down.")]
    [SerializeField] private float pistonImpactStrength = 0.45f;
    [Tooltip("Small reset thump when a piston slab is back at idle.")]
    [SerializeField] private float pistonRetractEndStrength = 0.1f;

    [Header("Rumble Sound")]
    [Tooltip("Shakes at or above this strength also play UISFX.PlayScreenShakeRumble.")]
    [SerializeField] private float rumbleThreshold = 0.4f;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        if (impulseSource == null)
            impulseSource = GetComponent<CinemachineImpulseSource>();
        if (impulseSource == null)
            impulseSource = gameObject.AddComponent<CinemachineImpulseSource>();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ── Named shakes ──────────────────────────────────────────────────────────

    public void ShakeBreakableDoorDestroyed() => Shake(breakableDoorDestroyedStrength);
    public void ShakeCoopDoorBurst()          => Shake(coopDoorBurstStrength);
    public void ShakeCoopDoorPulse()          => Shake(coopDoorPulseStrength);
    public void ShakeCoopDoorOpened()         => Shake(coopDoorOpenedStrength);
    public void ShakeMissileImpact()          => Shake(missileImpactStrength);
    public void ShakePistonMove()             => Shake(pistonMoveStrength);
    public void ShakePistonImpact()           => Shake(pistonImpactStrength);
    public void ShakePistonRetractEnd()       => Shake(pistonRetractEndStrength);

    // ── Internals ─────────────────────────────────────────────────────────────

    /// <summary>Fires one impulse of the given strength, with the rumble sound when it is strong.</summary>
    private void Shake(float strength)
    {
        if (impulseSource == null || strength <= 0f) return;

        impulseSource.GenerateImpulse(shakeDirection.normalized * strength);

        if (strength >= rumbleThreshold)
            UISFX.PlayScreenShakeRumble();
    }
}
