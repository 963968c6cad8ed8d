using UnityEngine;

/// <summary>
/// Attached to character-specific door exit trigger zones.
/// When the player walks through, this registers the character as "exited"
/// to the parent DoorExitSystem.
/// </summary>
[RequireComponent(typeof(Collider))]
public class DoorExitTriggerRelay : MonoBehaviour
{
    [Tooltip("The parent DoorExitSystem that manages the overall exit state.")]
    [SerializeField] private DoorExitSystem exitSystem;
    
    [Tooltip("True if this trigger belongs to the top character (Divided_black). False for the bottom character (Divided_white).")]
    [SerializeField] private bool isTopCharacterTrigger;

    private void Awake()
    {
        // Ensure our own collider is a trigger
        GetComponent<Collider>().isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Ignore unrelated colliders
        if (!other.CompareTag("Player"))
        {
            return;
        }

        if (exitSystem == null)
        {
            return;
        }

        // Exits only count once the global co-op door is unlocked.
        if (CoopDoorSystem.Instance != null && !CoopDoorSystem.Instance.IsUnlocked)
        {
            // With no CoopDoorSystem the exit counts at once. An entry while locked is dropped and
            // not retried, so a player already inside must leave and re-enter after unlocking.
            return;
        }

        // Any Player-tagged collider entering counts as this trigger's configured character.
        exitSystem.OnCharacterExited(isTopCharacterTrigger);
    }
}
