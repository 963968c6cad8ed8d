using System;
using UnityEngine;

/// <summary>
/// Forwards OnTriggerEnter / OnTriggerExit events from a child collider onto named events.
/// Intended for use on small child GameObjects placed at the end of a path — since a child
/// collider with a Rigidbody on a common parent is treated as a unified rigidbody compound
/// by Unity's physics, the trigger must live on its own child GameObject to fire reliably.
/// </summary>
[RequireComponent(typeof(Collider))]
public class EndTriggerReceiver : MonoBehaviour
{
    /// <summary>
    /// The raw collider is passed on, so subscribers must filter by owner themselves.
    /// </summary>
    public event Action<Collider> TriggerEntered;
    public event Action<Collider> TriggerExited;

    private void OnTriggerEnter(Collider other) => TriggerEntered?.Invoke(other);
    private void OnTriggerExit(Collider other)  => TriggerExited?.Invoke(other);
}
