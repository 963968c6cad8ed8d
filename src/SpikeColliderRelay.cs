using UnityEngine;

/// <summary>
/// Placed on every non-root collider child of a multi-collider SpikeObstacle.
/// Routes Unity physics callbacks (which must live on the same GameObject as the
/// collider) back up to the root SpikeObstacle that owns the kill logic.
/// Added automatically by SpikeObstacle.Awake() — no manual setup needed.
/// </summary>
[DisallowMultipleComponent]
public class SpikeColliderRelay : MonoBehaviour
{
    /// <summary>Set by SpikeObstacle when it wires up its child relays.</summary>
    public SpikeObstacle Owner { get; set; }

    /// <summary>
    /// Owner stays null until SpikeObstacle.Awake sets it, and events before then are dropped. Stay
    /// is forwarded too, so a character still inside is handled on every physics step.
    /// </summary>
    private void OnTriggerEnter(Collider other) => Owner?.OnChildTrigger(other);
    private void OnTriggerStay(Collider other)  => Owner?.OnChildTrigger(other);
}
