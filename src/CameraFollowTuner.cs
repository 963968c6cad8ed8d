using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Companion component for a CinemachineCamera with a CinemachinePositionComposer.
///
/// Public API:
///   TriggerCatchup()       — called by other camera scripts on events that warrant a catch-up burst.
///   SnapOffset(Vector2)    — screen offset hook.
///
/// Both methods currently have no effect.
/// </summary>
[RequireComponent(typeof(CinemachineCamera))]
[RequireComponent(typeof(CinemachinePositionComposer))]
[DisallowMultipleComponent]
public class CameraFollowTuner : MonoBehaviour
{
    // ---------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------

    public void TriggerCatchup() { }

    /// <summary>
    /// Both methods are empty, so the catch-up calls made by the other camera scripts have no
    /// visible effect.
    /// </summary>
    public void SnapOffset(Vector2 offset) { }
}
