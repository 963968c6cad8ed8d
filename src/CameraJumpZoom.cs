using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Adds a subtle FOV correction that widens the camera lens when the character
/// is moving upward, keeping the screen from feeling too zoomed-in during a jump.
///
/// Reads the character's vertical velocity via its Rigidbody. When jumping upward
/// the FOV is nudged toward maxFovAdd degrees wider than the base. When falling or
/// grounded it smoothly returns toward zero.
///
/// Works with Cinemachine package (netstandard target).
/// </summary>
[AddComponentMenu("Cinemachine/Extensions/Camera Jump Zoom")]
[DisallowMultipleComponent]
public class CameraJumpZoom : CinemachineExtension
{
    [Tooltip("Maximum FOV degrees added at peak upward velocity. Keep this very small (0.3–1.0).")]
    [SerializeField] private float maxFovAdd = 0.6f;

    [Tooltip("Upward character speed (world units/s) at which the full maxFovAdd is reached.")]
    [SerializeField] private float fullEffectSpeed = 12f;

    [Tooltip("SmoothDamp time for the FOV correction, in seconds. Higher = lazier zoom response.")]
    [SerializeField] private float smoothTime = 0.25f;

    private Rigidbody _trackedRb;
    private bool _rbResolved;
    private float _currentFovAdd;
    private float _fovAddVelocity;

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcamBase,
        CinemachineCore.Stage stage,
        ref CameraState state,
        float deltaTime)
    {
        if (stage != CinemachineCore.Stage.Finalize) return;
        // A zero deltaTime leaves the FOV offset frozen and the lens untouched for that frame.
        if (deltaTime <= 0f) return;

        ResolveRb(vcamBase);

        float targetFovAdd = 0f;

        if (_trackedRb != null)
        {
            float vy = _trackedRb.linearVelocity.y;
            // Only upward motion widens the view; falling and standing both target zero.
            if (vy > 0f)
            {
                // The floor of 0.001 avoids division by zero. With 12 u/s at full effect, 6 u/s
                // upward gives half of 0.6, which is 0.3°.
                float t = Mathf.Clamp01(vy / Mathf.Max(fullEffectSpeed, 0.001f));
                targetFovAdd = t * maxFovAdd;
            }
        }

        // maxSpeed is unlimited, so only smoothTime limits how fast the offset changes.
        _currentFovAdd = Mathf.SmoothDamp(
            _currentFovAdd, targetFovAdd, ref _fovAddVelocity,
            smoothTime, float.MaxValue, deltaTime);

        // Only write when there is something meaningful to apply.
        if (Mathf.Abs(_currentFovAdd) > 0.001f)
        {
            var lens = state.Lens;
            // This adds to whatever FOV the pipeline produced this frame, so nothing accumulates
            // from one frame to the next.
            lens.FieldOfView = lens.FieldOfView + _currentFovAdd;
            state.Lens = lens;
        }
    }

    private void ResolveRb(CinemachineVirtualCameraBase vcamBase)
    {
        if (_rbResolved) return;
        var vcam = vcamBase as CinemachineCamera;
        if (vcam != null && vcam.Follow != null)
            _trackedRb = vcam.Follow.GetComponent<Rigidbody>();
        _rbResolved = true;
    }

    public void ForceReinitialise()
    {
        // Clears the cached body, so a Follow target swap is picked up on the next frame.
        _rbResolved   = false;
        _trackedRb    = null;
    }
}
