using System;
using UnityEngine;

/// <summary>
/// Relays OnCollisionEnter and OnCollisionExit events from a child collider
/// to any script in the parent hierarchy that wants to subscribe.
///
/// Attach this to any child GameObject that has a Collider where you need the
/// physical collision (not a trigger). It fires both enter and exit so you can
/// detect a character standing on a floor, wall interior, or ceiling platform.
/// </summary>
[RequireComponent(typeof(Collider))]
public class CollisionRelay : MonoBehaviour
{
    /// <summary>
    /// Handlers get Unity's Collision for the child collider. Non-trigger collisions fire this, and
    /// at least one body needs a Rigidbody.
    /// </summary>
    public event Action<Collision> OnRelayEnter;
    public event Action<Collision> OnRelayExit;

    private void OnCollisionEnter(Collision collision) =>
        OnRelayEnter?.Invoke(collision);

    private void OnCollisionExit(Collision collision) =>
        OnRelayExit?.Invoke(collision);
}
