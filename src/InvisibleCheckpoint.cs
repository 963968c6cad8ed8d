using UnityEngine;

/// <summary>
/// This is the new Checkpoint script. It is an invisible game object that platformers will walk over to activate.
/// Once an invisible checkpoint has been activated for one of the characters, that character's CharacterRespawnManager records
/// this transform's position (plus the spawn offset) as the most recent checkpoint.
/// The checkpoint stays dormant until a character is within <see cref="detectionRadius"/> world units.
/// </summary>
public class InvisibleCheckpoint : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Which character this checkpoint saves for.")]
    [SerializeField] private CharacterTarget targetCharacter = CharacterTarget.Top;

    [Header("Detection")]
    [Tooltip("World-space radius within which the character activates this checkpoint.")]
    [SerializeField] private float detectionRadius = 4f;

    [Header("Popup")]
    [Tooltip("Message shown above the character's head on activation.")]
    [SerializeField] private string message = "Checkpoint Saved";

    [Header("Spawn Offset")]
    [Tooltip("Offset from this transform's position used as the respawn point.")]
    [SerializeField] private Vector3 spawnOffset = new Vector3(0f, 0.5f, 0f);

    // Resolved once in Start.
    private Movement _character;
    private AbilityUnlockUI _ui;

    private bool _activated;

    private void Start()
    {
        ResolveCharacterAndUI();
    }

    private void Update()
    {
        // Once activated, or when no matching character was found in Start, the checkpoint does
        // nothing more.
        if (_activated || _character == null) return;

        float sqrRadius = detectionRadius * detectionRadius;
        // Comparing squared distances avoids a square root each frame; with the default radius of
        // 4 the check is against 16.
        if ((_character.transform.position - transform.position).sqrMagnitude > sqrRadius) return;

        Activate();
    }

    private void Activate()
    {
        // Set before the manager call so a checkpoint can never save twice, even when no manager
        // exists.
        _activated = true;

        var manager = CharacterRespawnManager.Instance;
        if (manager != null)
        {
            bool isTop = targetCharacter == CharacterTarget.Top;
            // The saved point is the checkpoint position plus the offset, so by default a
            // character respawns half a unit above it.
            manager.SetCheckpoint(isTop, transform.position + spawnOffset);
        }

        // The popup above the character's head, when it has an AbilityUnlockUI.
        _ui?.Show(message);

        // Disabling the component stops Update for good, because nothing here turns it back on.
        enabled = false;
    }

    /// <summary>
    /// Looks up the Movement for the target character (top characters sit at or above y = 0)
    /// and the AbilityUnlockUI parented under it.
    /// </summary>
    private void ResolveCharacterAndUI()
    {
        var characters = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        foreach (var c in characters)
        {
            if (!c.CompareTag("Player")) continue;
            // Top and bottom are told apart by the sign of the world Y position at Start, so a
            // character at exactly y = 0 counts as top.
            bool isTop = c.transform.position.y >= 0f;
            if ((targetCharacter == CharacterTarget.Top && isTop) ||
                (targetCharacter == CharacterTarget.Bottom && !isTop))
            {
                _character = c;
                // Only the first matching Player is taken; the order FindObjectsByType returns is
                // unsorted.
                break;
            }
        }

        if (_character != null)
        {
            var uis = FindObjectsByType<AbilityUnlockUI>(FindObjectsSortMode.None);
            foreach (var ui in uis)
            {
                // IsChildOf also matches any deeper descendant, and it matches the character's own
                // transform.
                if (ui.transform.IsChildOf(_character.transform))
                {
                    _ui = ui;
                    break;
                }
            }
        }
    }

    public enum CharacterTarget { Top, Bottom }
}
