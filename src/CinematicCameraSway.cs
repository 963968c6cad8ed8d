using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Drives a small positional camera sway on the OverlayCamera, or mirrors a target camera.
///
/// SETUP:
///   - Assign the CameraSwayPostProcess component found on one of the virtual cameras.
///   - Assign the referenced gameplay camera so sway amplitude can track its FOV.
/// </summary>
[DefaultExecutionOrder(100)]
[RequireComponent(typeof(Camera))]
[DisallowMultipleComponent]
public class CinematicCameraSway : MonoBehaviour
{
    [Tooltip("CameraSwayPostProcess on one of the virtual cameras — provides amplitude and speed settings.")]
    [SerializeField] private CameraSwayPostProcess swaySource;

    [Tooltip("The paired gameplay camera. Sway amplitude scales to match its FOV.")]
    [SerializeField] private Camera referenceCamera;

    private Camera _camera;
    private Vector3 _lastSway = Vector3.zero;

    // Set by MatchExact when matching the exact target camera.
    private Camera _matchTarget = null;

    // Set by MatchCompensated when matching with vertical compensation.
    private Camera _matchTargetCompensated = null;
    private bool   _isTopHalf              = false;

    private void Awake()
    {
        _camera = GetComponent<Camera>();
    }

    private void OnEnable()
    {
        // The sway still applied when the component was disabled is removed, so the base does not
        // drift.
        transform.position -= _lastSway;
        _lastSway = Vector3.zero;
        _matchTarget = null;
        _matchTargetCompensated = null;
    }

    /// <summary>
    /// Exactly mirrors the target camera each frame (position, rotation and FOV).
    /// </summary>
    public void MatchExact(Camera targetCam)
    {
        // Strip the sway currently applied so the transform holds its unswayed base; LateUpdate
        // then overwrites it with the target's pose every frame.
        transform.position -= _lastSway;
        _lastSway           = Vector3.zero;
        _matchTarget        = targetCam;
        _matchTargetCompensated = null;
    }

    /// <summary>
    /// Matches the "half" of a 2x taller target MainCamera.
    /// isTopHalf = true  → this camera owns the upper portion of the view.
    /// isTopHalf = false → this camera owns the lower portion.
    /// Each LateUpdate: rotation copied exactly; Y position and FOV computed via the same
    /// pinhole math a real 2x-FOV camera would use, and split for this camera's half.
    /// </summary>
    public void MatchCompensated(Camera targetCam, bool isTopHalf)
    {
        // Same as MatchExact: remove the applied sway before compensated matching takes over the
        // transform.
        transform.position -= _lastSway;
        _lastSway           = Vector3.zero;
        _matchTarget        = null;
        _matchTargetCompensated = targetCam;
        _isTopHalf              = isTopHalf;
    }

    private void LateUpdate()
    {
        if (_matchTarget != null)
        {
            transform.SetPositionAndRotation(_matchTarget.transform.position,
                                             _matchTarget.transform.rotation);
            if (_camera != null) _camera.fieldOfView = _matchTarget.fieldOfView;
            return;
        }

        if (_matchTargetCompensated != null)
        {
            // Half height of the view at the focal plane (Z=0 in world space).
            float halfHRad = _matchTargetCompensated.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // Distance to the Z=0 plane comes from the camera's Z alone. Example: Z=-10, FOV 60
            // gives 10 * tan(30°) ≈ 5.77.
            float halfH    = Mathf.Abs(_matchTargetCompensated.transform.position.z) * Mathf.Tan(halfHRad);

            // Field of view of a camera that sees the same width but is 2x as tall:
            // tanHalfNew = 2 * tanHalfOld  →  newFOV = 2 * atan(2 * tan(oldFOV/2))
            float newFOV = 2f * Mathf.Atan(2f * Mathf.Tan(halfHRad)) * Mathf.Rad2Deg;

            Vector3 pos = _matchTargetCompensated.transform.position;
            // Offset by one old half height so each half lines up with its part of the doubled
            // view; the top half moves down.
            pos.y += _isTopHalf ? -halfH : halfH;

            transform.SetPositionAndRotation(pos, _matchTargetCompensated.transform.rotation);
            if (_camera != null) _camera.fieldOfView = newFOV;
            return;
        }

        // With no sway source the transform is left as it is, including any offset applied
        // earlier.
        if (swaySource == null) return;

        // Remove last frame's individual offset.
        transform.position -= _lastSway;

        float scale = ComputeFOVScale();

        // Calculate this camera's individual sway offset independently.
        _lastSway = CameraSwayPostProcess.GetCurrentSwayOffset(
            swaySource.AmplitudeX * scale,
            swaySource.AmplitudeY * scale,
            swaySource.Speed,
            swaySource.DetailSpeedMultiplier,
            swaySource.DetailWeight);

        // Apply the new sway offset.
        transform.position += _lastSway;
    }

    /// <summary>
    /// Returns a 0..1 multiplier based on how this camera's FOV compares to the reference.
    /// Narrower camera → lower multiplier; a wider camera is capped at 1.
    /// </summary>
    private float ComputeFOVScale()
    {
        if (referenceCamera == null || _camera == null) return 1f;

        float refHalf  = Mathf.Tan(referenceCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float thisHalf = Mathf.Tan(_camera.fieldOfView         * 0.5f * Mathf.Deg2Rad);

        // Guards the division against a near-zero reference FOV.
        if (refHalf < 0.001f) return 1f;

        // Compares tangents, not angles. Example: reference 60 (0.577), this 30 (0.268) gives
        // about 0.46.
        return Mathf.Clamp01(thisHalf / refHalf);
    }
}
