using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Scene-level singleton that tracks the last activated checkpoint and displays
/// a short on-screen notification when a new checkpoint is reached.
///
/// Place this once in a Bootstrap or Canvas GameObject.
/// </summary>
public class CheckpointManager : MonoBehaviour
{
    /// <summary>
    /// Only the first instance survives. Later duplicates destroy their whole GameObject in Awake.
    /// </summary>
    public static CheckpointManager Instance { get; private set; }

    [Header("UI")]
    [Tooltip("The TextMeshProUGUI that displays 'Checkpoint Saved'.")]
    [SerializeField] private TextMeshProUGUI notificationText;
    [Tooltip("How long the notification stays at full opacity before fading.")]
    [SerializeField] private float notificationHoldDuration = 1.5f;
    [Tooltip("Duration of the fade-out after the hold.")]
    [SerializeField] private float notificationFadeOutDuration = 0.5f;
    [Tooltip("Message shown on checkpoint activation.")]
    [SerializeField] private string notificationMessage = "Checkpoint Saved";

    private Checkpoint _lastCheckpoint;
    private Coroutine  _notificationRoutine;

    // ---------------------------------------------------------------
    void Awake()
    {
        // A duplicate destroys its entire GameObject, not just this component, so don't share its
        // object with unrelated components.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        if (notificationText != null)
        {
            notificationText.text = string.Empty;
            // The text starts invisible until the first activation.
            notificationText.alpha = 0f;
        }
    }

    /// <summary>
    /// Called by Checkpoint when it activates. Records the checkpoint reference
    /// and triggers the notification display.
    /// </summary>
    public void OnCheckpointActivated(Checkpoint checkpoint)
    {
        _lastCheckpoint = checkpoint;

        // A new activation restarts the popup from full opacity instead of running two fades at
        // once.
        if (_notificationRoutine != null)
            StopCoroutine(_notificationRoutine);
        _notificationRoutine = StartCoroutine(ShowNotification());
    }

    /// <summary>The most recently activated checkpoint, or null if none reached yet.</summary>
    public Checkpoint LastCheckpoint => _lastCheckpoint;

    // ---------------------------------------------------------------
    private IEnumerator ShowNotification()
    {
        // With no text assigned, the routine ends at once and _notificationRoutine keeps a stale
        // reference. StopCoroutine on it later has no effect.
        if (notificationText == null) yield break;

        notificationText.text = notificationMessage;

        // Fully opaque during the hold.
        notificationText.alpha = 1f;
        yield return new WaitForSeconds(notificationHoldDuration);

        // Smooth fade to zero over the fade-out duration.
        float elapsed = 0f;
        while (elapsed < notificationFadeOutDuration)
        {
            elapsed += Time.deltaTime;
            // The ratio can pass 1 on the last frame, and Lerp clamps it. Example: hold 1.5 s plus
            // fade 0.5 s gives a 2 s popup.
            notificationText.alpha = Mathf.Lerp(1f, 0f, elapsed / notificationFadeOutDuration);
            yield return null;
        }

        // The alpha is forced to zero in case the last frame's Lerp stopped short.
        notificationText.alpha = 0f;
        notificationText.text  = string.Empty;
        _notificationRoutine   = null;
    }
}
