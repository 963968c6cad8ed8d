using UnityEngine;

/// <summary>
/// Attach to any GameObject with a trigger Collider to load the next level when the
/// Player enters it. Legacy single-zone helper; new levels should prefer LevelExit.cs.
/// </summary>
[RequireComponent(typeof(Collider))]
public class LevelExitTrigger : MonoBehaviour
{
    private bool _triggered;

    private void OnTriggerEnter(Collider other)
    {
        // Guards against a second Player entering, or re-entering, and loading twice.
        if (_triggered) return;
        if (!other.CompareTag("Player")) return;

        _triggered = true;
        // If there is no LevelManager, the trigger is still used up and nothing loads.
        LevelManager.Instance?.LoadNextLevel();
    }
}
