using UnityEngine;

/// <summary>
/// Kills any character that touches this obstacle by teleporting it to the last
/// checkpoint. All colliders on this object (and its children) are forced to
/// trigger mode so characters pass through rather than physically colliding.
///
/// Supports multi-collider prefabs automatically:
///   • When the root already has a Collider, it claims it directly.
///   • Child colliders each receive a <see cref="SpikeColliderRelay"/> that
///     forwards their trigger events back here.
///
/// Setup:
///   1. Attach to the spike obstacle GameObject or prefab.
///   2. Any collider on the object (or its children) will be set to trigger at
///      runtime — no need to configure this in the prefab.
///
/// Box colliders are depth-corrected automatically.
/// </summary>
public class SpikeObstacle : MonoBehaviour
{
    /// <summary>
    /// This is total depth, so the box reaches 100 units in front of z = 0 and 100 behind it.
    /// </summary>
    private const float ColliderZSpan = 200f;

    private void Awake()
    {
        // Passing true includes inactive children, so their relays are in place before they
        // activate.
        foreach (Collider col in GetComponentsInChildren<Collider>(true))
        {
            // Trigger mode lets characters pass through instead of being stopped by the spike.
            col.isTrigger = true;

            // Fix box colliders to span the full play-space depth.
            if (col is BoxCollider box)
                DepthCorrect(box);

            // Child colliders need a relay so physics callbacks are routed here.
            if (col.gameObject != gameObject)
            {
                // An existing relay is reused, which [DisallowMultipleComponent] on the relay
                // requires.
                SpikeColliderRelay relay = col.gameObject.GetComponent<SpikeColliderRelay>();
                if (relay == null)
                    relay = col.gameObject.AddComponent<SpikeColliderRelay>();

                relay.Owner = this;
            }
        }
    }

    // Callbacks from a collider on this GameObject (the root collider).
    private void OnTriggerEnter(Collider other) => OnChildTrigger(other);
    private void OnTriggerStay(Collider other)  => OnChildTrigger(other);

    /// <summary>
    /// Shared handler — invoked by relays on child colliders and by the root
    /// collider's own Unity callbacks directly.
    /// </summary>
    public void OnChildTrigger(Collider other)
    {
        Movement movement = other.GetComponentInParent<Movement>();
        // Colliders with no Movement in their parents are ignored.
        if (movement == null) return;

        CharacterRespawnManager.Instance?.Respawn(movement.gameObject);
    }

    /// <summary>
    /// Redistributes the collider so it spans ColliderZSpan units total,
    /// centred on z = 0.
    /// </summary>
    private static void DepthCorrect(BoxCollider box)
    {
        // Only the world Z of the centre is zeroed, and X and Y stay where they were.
        Vector3 worldCenter = box.transform.TransformPoint(box.center);
        worldCenter.z = 0f;
        box.center = box.transform.InverseTransformPoint(worldCenter);

        Vector3 size = box.size;
        // Size is in local units, so the world depth is ColliderZSpan times the object's Z scale.
        size.z = ColliderZSpan;
        box.size = size;
    }
}
