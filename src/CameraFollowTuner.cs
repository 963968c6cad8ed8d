using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Companion component for a CinemachineCamera with a CinemachinePositionComposer.
///
/// Public API:
///   TriggerCatchup()       — called by other camera scripts on events that warrant a catch-up burst:
///                            the composer's damping drops to catchupDampingScale of its normal value,
///                            so the camera closes the gap to the character at once, then eases back
///                            over catchupDuration.
///   SnapOffset(Vector2)    — sets the composer's target offset (x, y) at once.
/// </summary>
[RequireComponent(typeof(CinemachineCamera))]
[RequireComponent(typeof(CinemachinePositionComposer))]
[DisallowMultipleComponent]
public class CameraFollowTuner : MonoBehaviour
{
    [Header("Catch-up Burst")]
    [Tooltip("Fraction of the composer's normal damping used at the start of a catch-up burst (0 = no lag at all).")]
    [SerializeField, Range(0f, 1f)] private float catchupDampingScale = 0.2f;

    [Tooltip("Seconds the damping takes to ease back to its normal value after a burst.")]
    [SerializeField] private float catchupDuration = 0.4f;

    // ---------------------------------------------------------------
    // Runtime state
    // ---------------------------------------------------------------

    private CinemachinePositionComposer _composer;
    // The composer's damping as authored, restored when a burst ends.
    private Vector3 _baseDamping;
    private float _catchupTimer;

    // ---------------------------------------------------------------
    // Unity lifecycle
    // ---------------------------------------------------------------

    private void Awake()
    {
        _composer    = GetComponent<CinemachinePositionComposer>();
        _baseDamping = _composer.Damping;
    }

    private void Update()
    {
        if (_catchupTimer <= 0f) return;

        _catchupTimer -= Time.deltaTime;
        // Eases from the reduced damping back to the authored damping; ends exactly on it.
        float t = catchupDuration > 0f ? Mathf.Clamp01(1f - _catchupTimer / catchupDuration) : 1f;
        _composer.Damping = Vector3.Lerp(_baseDamping * catchupDampingScale, _baseDamping, t);
    }

    private void OnDisable()
    {
        // A burst cut short by disabling leaves the authored damping in place.
        if (_catchupTimer > 0f && _composer != null) _composer.Damping = _baseDamping;
        _catchupTimer = 0f;
    }

    // ---------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------

    /// <summary>Starts (or restarts) a catch-up burst.</summary>
    public void TriggerCatchup()
    {
        _catchupTimer     = catchupDuration;
        _composer.Damping = _baseDamping * catchupDampingScale;
    }

    /// <summary>Sets the composer's target offset in x and y at once; z is kept.</summary>
    public void SnapOffset(Vector2 offset)
    {
        _composer.TargetOffset = new Vector3(offset.x, offset.y, _composer.TargetOffset.z);
    }
}
