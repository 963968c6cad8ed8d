using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Attach alongside a Light2D to register its world position with
/// LightPositionBroadcaster, which feeds it to Light3DZTransparency.
/// The 3DZ shader uses this to compute correct depth fade direction per fragment.
///
/// Setup: add this component to any GameObject with a Light2D component.
/// LightPositionBroadcaster must exist in the scene.
/// </summary>
[RequireComponent(typeof(Light2D))]
public class LightZSource : MonoBehaviour
{
    private bool _registered;

    private void OnEnable()
    {
        TryRegister();
    }

    /// <summary>
    /// Start retries because the broadcaster may not have existed yet when OnEnable ran during
    /// scene load.
    /// </summary>
    private void Start()
    {
        // Broadcaster may not have existed yet during OnEnable in scene-load order
        TryRegister();
    }

    private void OnDisable()
    {
        // Unregistering only if the earlier Register succeeded keeps the broadcaster's bookkeeping
        // matched.
        if (_registered && LightPositionBroadcaster.Instance != null)
        {
            LightPositionBroadcaster.Instance.Unregister(this);
        }
        // Cleared even when the broadcaster is gone, so a later enable registers with a new one.
        _registered = false;
    }

    private void TryRegister()
    {
        // The _registered flag stops a double registration when both OnEnable and Start succeed.
        if (_registered) return;
        if (LightPositionBroadcaster.Instance == null) return;

        LightPositionBroadcaster.Instance.Register(this);
        _registered = true;
    }
}
