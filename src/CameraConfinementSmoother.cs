using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Smooths CinemachineConfiner2D switch snaps so the camera eases into a new
/// region instead of cutting.
///
/// Each detected snap is evaluated by a gate:
///   1. Direction   — character's velocity dot snap direction must exceed a threshold.
///                    If velocity is too low, the gate is bypassed (discrete states like
///                    standing still or wind-up should always allow correction).
///   2. Proximity   — snap magnitude must be under maxSnapDistance (guards against
///                    large legitimate jumps, e.g. respawn or cutscene cuts).
///   3. Hysteresis  — after a permitted switch, a cooldown of switchCooldown seconds
///                    is started.
///
/// Uses PostPipelineStageCallback at the Finalize stage so the confiner has
/// already run. The snap displacement is accumulated as a residual and
/// SmoothDamped back to zero before Cinemachine writes the final position.
///
/// Requires Unity Cinemachine package 3.x (Unity 6).
/// </summary>
[AddComponentMenu("Cinemachine/Extensions/Camera Confinement Smoother")]
[DisallowMultipleComponent]
public class CameraConfinementSmoother : CinemachineExtension
{
    [Header("Switch Gate — Direction")]
    [Tooltip("Minimum dot product (-1..1) between character velocity and the snap direction. 0.15–0.3 is a good range.")]
    [SerializeField] private float minVelocityDot = 0.15f;

    [Tooltip("Minimum character speed (u/s) for the dot-product gate to apply. Below this speed the gate is bypassed so the camera still corrects when standing still.")]
    [SerializeField] private float directionGateMinSpeed = 2f;

    [Header("Switch Gate — Proximity")]
    [Tooltip("Maximum snap magnitude (world units) for a switch to be permitted. Large jumps are held back until the character commits far enough.")]
    [SerializeField] private float maxSnapDistance = 4f;

    [Header("Hysteresis")]
    [Tooltip("Seconds during which the reverse snap is suppressed after a permitted switch.")]
    [SerializeField] private float switchCooldown = 0.6f;

    [Header("Smoothing")]
    [Tooltip("SmoothDamp time (seconds) to ease the snap correction back to zero.")]
    [SerializeField] private float smoothTime = 0.18f;

    [Tooltip("Maximum camera speed (u/s) during smoothing.")]
    [SerializeField] private float maxSpeed = 80f;

    [Header("Snap Detection")]
    [Tooltip("Minimum displacement in world units in a single frame that qualifies as a confiner snap. " +
             "Normal camera following — even at very low damping and high character speed — should never exceed ~2 units per frame. " +
             "Real confiner region jumps are typically 4–20 units. Keep this well above your maximum per-frame camera travel speed to avoid false positives.")]
    [SerializeField] private float snapDetectionThreshold = 3.5f;

    // ---------------------------------------------------------------
    // Runtime state
    // ---------------------------------------------------------------

    private Vector3 _prevCorrectedPos;
    /// <summary>
    /// False until the first Finalize pass, and reset by ForceReinitialise to drop any residual
    /// across teleports.
    /// </summary>
    private bool _initialised;
    /// <summary>
    /// The offset still to be removed, in x and y only. A 6-unit snap starts here at 6 and decays
    /// to 0 over about smoothTime.
    /// </summary>
    private Vector3 _residual;
    private Vector3 _residualVelocity;
    /// <summary>
    /// While it runs, a further snap is not smoothed but cut.
    /// </summary>
    private float _cooldownTimer;

    // Resolved once from the vcam's Follow target.
    private Rigidbody _trackedRb;
    private bool _rbResolved;

    // ---------------------------------------------------------------
    // Cinemachine extension entry point
    // ---------------------------------------------------------------

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcamBase,
        CinemachineCore.Stage stage,
        ref CameraState state,
        float deltaTime)
    {
        // Runs after the confiner, so the corrected position already includes any region snap.
        if (stage != CinemachineCore.Stage.Finalize) return;

        Vector3 currentCorrectedPos = state.GetCorrectedPosition();

        // A zero deltaTime, as when paused or on a cut, re-snapshots instead of measuring a jump
        // across the gap.
        if (!_initialised || deltaTime <= 0f)
        {
            // First frame — snapshot and skip correction.
            _prevCorrectedPos = currentCorrectedPos;
            _residual         = Vector3.zero;
            _residualVelocity = Vector3.zero;
            _cooldownTimer    = 0f;
            _initialised      = true;
            return;
        }

        // Tick hysteresis cooldown.
        _cooldownTimer = Mathf.Max(0f, _cooldownTimer - deltaTime);

        Vector3 snapDelta = currentCorrectedPos - _prevCorrectedPos;
        // Depth is ignored. For example, a move of (3, 4) gives 5, which is above the 3.5
        // threshold.
        float snapMag = new Vector2(snapDelta.x, snapDelta.y).magnitude;

        if (snapMag > snapDetectionThreshold)
        {
            // Only a snap that passes the gate outside a running cooldown is smoothed. Any other
            // snap (e.g. a respawn teleport, a cutscene cut or a reverse snap right after a switch)
            // is a cut: what is left of earlier residuals is dropped too.
            bool permitted = _cooldownTimer <= 0f && PassesGate(snapDelta, snapMag);
            if (!permitted) { _residual = Vector3.zero; _residualVelocity = Vector3.zero; }

            // Adding, rather than replacing, lets a second snap before the decay finishes keep the
            // offsets from both.
            else { _residual.x += snapDelta.x; _residual.y += snapDelta.y; }

            // A running cooldown is not extended by further permitted snaps.
            if (permitted && _cooldownTimer <= 0f)
            {
                // Start the cooldown after a permitted switch.
                _cooldownTimer = switchCooldown;
            }
        }

        // Decay residual toward zero so the camera slides to the new region.
        _residual = Vector3.SmoothDamp(_residual, Vector3.zero,
                                       ref _residualVelocity,
                                       smoothTime, maxSpeed, deltaTime);

        // Zero out z to avoid floating point drift in the depth axis.
        _residual.z = 0f;

        // Subtract any remaining residual from the position correction so the
        // final camera position still lags behind the confiner's snap.
        if (_residual.sqrMagnitude > 0.0001f)
            state.PositionCorrection -= _residual;

        // The uncorrected confiner output is stored, so the smoothing never shows up as a snap on
        // the next frame.
        _prevCorrectedPos = currentCorrectedPos;
    }

    // ---------------------------------------------------------------
    // Gate evaluation
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns true when the character is clearly committing to leave its
    /// current confiner region in the direction of the snap.
    /// </summary>
    private bool PassesGate(Vector3 snapDelta, float snapMag)
    {
        // --- Proximity gate ------------------------------------------------
        if (snapMag > maxSnapDistance)
            return false;

        // --- Direction gate ------------------------------------------------
        ResolveRb();

        // Without a body there is no velocity to test, so only the proximity check applies.
        if (_trackedRb == null)
            return true; // No rigidbody — allow all legitimate corrections.

        Vector2 velocity = _trackedRb.linearVelocity;

        // For example, at 1.5 u/s with the 2 u/s minimum, direction is not checked at all.
        if (velocity.magnitude < directionGateMinSpeed)
        {
            // Character nearly stationary — apply discrete corrections normally.
            return true;
        }

        Vector2 snapDir   = new Vector2(snapDelta.x, snapDelta.y).normalized;
        Vector2 velDir    = velocity.normalized;
        float   dot       = Vector2.Dot(velDir, snapDir);

        // With the default of 0.15, velocity must lie within about 81° of the snap direction.
        if (dot < minVelocityDot)
            return false; // Velocity pointing away from snap direction.

        return true;
    }

    // ---------------------------------------------------------------
    // Rigidbody resolution
    // ---------------------------------------------------------------

    private void ResolveRb()
    {
        // Looked up once. A Follow target changed later is not seen until ForceReinitialise runs.
        if (_rbResolved) return;

        var vcam = ComponentOwner as CinemachineCamera;
        if (vcam != null && vcam.Follow != null)
            _trackedRb = vcam.Follow.GetComponent<Rigidbody>();

        _rbResolved = true;
    }

    // ---------------------------------------------------------------
    // Public helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Forces the extension to re-snapshot on the next frame, clearing all
    /// accumulated residuals. Call this after MoveToRegion, level load, or
    /// respawn teleport so no legitimate cut gets filtered.
    /// </summary>
    public void ForceReinitialise()
    {
        // Also clears the cached body flag, so a new Follow target is picked up on the next gate
        // check.
        _initialised  = false;
        _rbResolved   = false;
    }
}
