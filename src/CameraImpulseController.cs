/*
 * Turns character movement events into Cinemachine impulse shakes and, for some of them, follow
 * catch-up bursts. Awake finds the DiggingAbility if none is assigned, OnEnable subscribes four
 * handlers to events on Movement and DiggingAbility, and OnDisable removes the same four, so an
 * enable and disable cycle does not leave a handler attached twice. Dash start and burrow launch
 * always ask the CameraFollowTuner for a catch-up burst, landing only when its shake fires, and
 * burrow entry never does. Each shake goes through its own impulse source, and a missing source
 * skips that shake.
 */
using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Drives subtle camera impulse shakes in response to character movement events.
/// Sits on the virtual camera GameObject alongside Cinemachine.
///
/// Events listened to:
///   - Landing        → impact shake proportional to fall speed
///   - Dash start     → micro-camera nudge in the facing direction
///   - Burrow enter   → brief punch in burrow direction
///   - Burrow launch  → stronger punch at launch exit
///
/// Also fires CameraFollowTuner.TriggerCatchup() on events that warrant a lag burst.
/// </summary>
[DisallowMultipleComponent]
public class CameraImpulseController : MonoBehaviour
{
    [Header("Character")]
    [Tooltip("Movement script of the character this controller listens to.")]
    [SerializeField] private Movement character;

    /// <summary>
    /// If left empty, Awake looks for it on the character's GameObject before OnEnable subscribes.
    /// </summary>
    [Tooltip("DiggingAbility of the same character. Used for burrow impulses.")]
    [SerializeField] private DiggingAbility diggingAbility;

    /// <summary>
    /// Optional: every call to it goes through ?., so without it the shakes still fire, just with
    /// no catch-up burst.
    /// </summary>
    [Header("Camera Follow Tuner")]
    [Tooltip("CameraFollowTuner on the virtual camera that tracks this character. Used to trigger catch-up bursts on dash and burrow-launch.")]
    [SerializeField] private CameraFollowTuner followTuner;

    [Header("Impulse Sources")]
    [Tooltip("CinemachineImpulseSource used for landing shakes. Place this component on the virtual camera that follows this character.")]
    [SerializeField] private CinemachineImpulseSource landImpulseSource;

    [Tooltip("CinemachineImpulseSource used for dash nudges. Can be the same source as the landing one, or a separate one for independent tuning.")]
    [SerializeField] private CinemachineImpulseSource dashImpulseSource;

    [Tooltip("CinemachineImpulseSource used for burrow entry/launch shakes.")]
    [SerializeField] private CinemachineImpulseSource burrowImpulseSource;

    [Header("Landing Shake")]
    [Tooltip("Minimum impact speed (world units/s) required to trigger a landing shake. Soft landings from low heights are filtered out.")]
    [SerializeField] private float landShakeMinSpeed = 4f;

    /// <summary>
    /// If this equals landShakeMinSpeed, Mathf.InverseLerp returns 0 and every landing that passes
    /// the filter shakes with zero strength.
    /// </summary>
    [Tooltip("Impact speed (world units/s) that maps to maximum shake strength.")]
    [SerializeField] private float landShakeMaxSpeed = 18f;

    [Tooltip("Maximum shake impulse magnitude for a hard landing.")]
    [SerializeField] private float landShakeMaxStrength = 0.4f;

    /// <summary>
    /// Normalized before use, so only its direction matters and its length does not scale the
    /// shake.
    /// </summary>
    [Tooltip("Direction of the landing shake impulse in world space. Negative Y gives a downward thud feel.")]
    [SerializeField] private Vector3 landShakeDirection = new Vector3(0f, -1f, 0f);

    [Header("Dash Nudge")]
    [Tooltip("Strength of the lateral camera nudge when a dash begins.")]
    [SerializeField] private float dashNudgeStrength = 0.05f;

    [Tooltip("Duration of the dash nudge impulse in seconds.")]
    [SerializeField] private float dashNudgeDuration = 0.12f;

    [Header("Burrow Entry Shake")]
    [Tooltip("Strength of the camera punch when the character burrows into sand. Applied in the entry direction to sell the 'diving in' impact.")]
    [SerializeField] private float burrowEntryStrength = 0.03f;

    [Header("Burrow Launch Shake")]
    [Tooltip("Strength of the camera blast when the character boost-launches OUT of sand. Applied in the launch direction — stronger than entry for the explosive feel.")]
    [SerializeField] private float burrowLaunchStrength = 0.06f;

    // ---------------------------------------------------------------
    // Internal references
    // ---------------------------------------------------------------

    private Rigidbody _rb;

    // ---------------------------------------------------------------
    // Unity lifecycle
    // ---------------------------------------------------------------

    private void Awake()
    {
        // A character without a Rigidbody leaves this null; nothing in this class reads it.
        if (character != null)
            _rb = character.GetComponent<Rigidbody>();

        // Awake runs before the first OnEnable, so this fallback reference is already in place
        // when the burrow events are subscribed.
        if (diggingAbility == null && character != null)
            diggingAbility = character.GetComponent<DiggingAbility>();
    }

    private void OnEnable()
    {
        if (character != null)
        {
            character.OnDashStarted += HandleDashStarted;
            // TriggerLandShake is the handler itself, so the event hands it the impact speed
            // directly.
            character.OnLanded      += TriggerLandShake;
        }

        if (diggingAbility != null)
        {
            diggingAbility.OnBurrowStarted += HandleBurrowEntry;
            diggingAbility.OnBurrowLaunch  += HandleBurrowLaunch;
        }
    }

    /// <summary>
    /// Removes exactly the handlers OnEnable added, so a disabled controller receives no further
    /// events.
    /// </summary>
    private void OnDisable()
    {
        if (character != null)
        {
            character.OnDashStarted -= HandleDashStarted;
            character.OnLanded      -= TriggerLandShake;
        }

        if (diggingAbility != null)
        {
            diggingAbility.OnBurrowStarted -= HandleBurrowEntry;
            diggingAbility.OnBurrowLaunch  -= HandleBurrowLaunch;
        }
    }

    // ---------------------------------------------------------------
    // Public API — driven by Movement.OnLanded (subscribed in OnEnable)
    // ---------------------------------------------------------------

    /// <summary>
    /// Called from Movement's landing logic (its OnLanded event) to drive the landing shake.
    /// The impactSpeed parameter is the vertical velocity magnitude captured
    /// just before the ground contact was registered.
    /// </summary>
    public void TriggerLandShake(float impactSpeed)
    {
        if (landImpulseSource == null) return;

        // Strict less-than: an impact exactly at landShakeMinSpeed passes but maps to t = 0, so it
        // requests the catch-up and sends a zero-strength impulse.
        if (impactSpeed < landShakeMinSpeed) return;

        // Reached only after both checks, so soft landings and a missing landing source give no
        // catch-up burst either.
        followTuner?.TriggerCatchup();

        // With the defaults, an impact of 11 gives t = (11 − 4) / (18 − 4) = 0.5 and strength 0.2;
        // an impact of 25 clamps to t = 1 and strength 0.4.
        float t = Mathf.InverseLerp(landShakeMinSpeed, landShakeMaxSpeed, impactSpeed);
        float strength = Mathf.Lerp(0f, landShakeMaxStrength, t);
        landImpulseSource.GenerateImpulse(landShakeDirection.normalized * strength);
    }

    // ---------------------------------------------------------------
    // Event handlers
    // ---------------------------------------------------------------

    private void HandleDashStarted()
    {
        // Runs before the source and character checks, so a dash still bursts the follow when no
        // dash source is set.
        followTuner?.TriggerCatchup();

        if (dashImpulseSource == null) return;
        if (character == null) return;

        float facing = character.facingDirection;

        // Horizontal only: the sign of facingDirection picks left or right, and its size scales
        // dashNudgeStrength.
        Vector3 direction = new Vector3(facing * dashNudgeStrength, 0f, 0f);
        dashImpulseSource.GenerateImpulse(direction);
    }

    private void HandleBurrowEntry(Vector2 entryDir, bool playsPoseAnimation)
    {
        if (burrowImpulseSource == null) return;

        // The impulse length is entryDir's length times burrowEntryStrength, so a non-unit
        // direction also changes the strength.
        Vector3 impulse = new Vector3(entryDir.x, entryDir.y, 0f) * burrowEntryStrength;
        burrowImpulseSource.GenerateImpulse(impulse);
    }

    private void HandleBurrowLaunch(Vector2 launchDir)
    {
        // Unlike entry, launch also requests a catch-up, and its default strength is twice the
        // entry's.
        followTuner?.TriggerCatchup();

        if (burrowImpulseSource == null) return;

        Vector3 impulse = new Vector3(launchDir.x, launchDir.y, 0f) * burrowLaunchStrength;
        burrowImpulseSource.GenerateImpulse(impulse);
    }
}
