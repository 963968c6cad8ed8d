using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Gentle hand-held sway for a virtual camera: a slow base wave with a faster detail wave
/// layered on top, added to the camera position after the rest of the pipeline.
///
/// The offset is a pure function of time and the settings, so CinematicCameraSway can
/// compute the same curve for a real overlay camera with GetCurrentSwayOffset.
/// </summary>
[AddComponentMenu("Cinemachine/Extensions/Camera Sway Post Process")]
[DisallowMultipleComponent]
public class CameraSwayPostProcess : CinemachineExtension
{
    [Header("Amplitude")]
    [Tooltip("Peak horizontal sway in world units.")]
    [SerializeField] private float amplitudeX = 0.08f;

    [Tooltip("Peak vertical sway in world units.")]
    [SerializeField] private float amplitudeY = 0.05f;

    [Header("Motion")]
    [Tooltip("Speed of the slow base wave (radians per second).")]
    [SerializeField] private float speed = 0.6f;

    [Tooltip("Speed of the detail wave as a multiple of Speed.")]
    [SerializeField] private float detailSpeedMultiplier = 3.2f;

    [Tooltip("Share of the detail wave in the sway. 0 = base wave only, 1 = detail wave only.")]
    [Range(0f, 1f)]
    [SerializeField] private float detailWeight = 0.25f;

    public float AmplitudeX            => amplitudeX;
    public float AmplitudeY            => amplitudeY;
    public float Speed                 => speed;
    public float DetailSpeedMultiplier => detailSpeedMultiplier;
    public float DetailWeight          => detailWeight;

    // ── Cinemachine extension entry point ───────────────────────────────────

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcam,
        CinemachineCore.Stage stage,
        ref CameraState state,
        float deltaTime)
    {
        // Added at the Noise stage, as a world-space correction on top of the followed position.
        if (stage != CinemachineCore.Stage.Noise) return;

        state.PositionCorrection += GetCurrentSwayOffset(
            amplitudeX, amplitudeY, speed, detailSpeedMultiplier, detailWeight);
    }

    // ── Sway curve ──────────────────────────────────────────────────────────

    /// <summary>
    /// World-space sway offset for the current Time.time. Each axis blends a base wave and a
    /// detail wave by detailWeight, so it stays within ±amplitude. X and Y run at different rates
    /// and phases, so the camera traces a loose loop rather than a straight line.
    /// </summary>
    public static Vector3 GetCurrentSwayOffset(
        float amplitudeX, float amplitudeY, float speed, float detailSpeedMultiplier, float detailWeight)
    {
        float w    = Mathf.Clamp01(detailWeight);
        float t    = Time.time * speed;
        float tDet = t * detailSpeedMultiplier;

        float x = Mathf.Lerp(Mathf.Sin(t),                Mathf.Sin(tDet + 1.3f),        w);
        float y = Mathf.Lerp(Mathf.Sin(t * 0.8f + 0.5f),  Mathf.Sin(tDet * 1.1f + 2.1f), w);

        return new Vector3(x * amplitudeX, y * amplitudeY, 0f);
    }
}
