using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Small world-space text parented under a character that pops a short message above its head
/// (e.g. "Checkpoint Saved"), holds it, then fades it out.
///
/// Setup: a child GameObject of the character, placed above its head. Uses the TMP_Text on it or
/// its children, and adds a TextMeshPro when there is none. Checkpoint and InvisibleCheckpoint
/// call Show on activation.
/// </summary>
public class AbilityUnlockUI : MonoBehaviour
{
    [Header("Text")]
    [Tooltip("World-space text that shows the message. Found on this object or its children, or added, if empty.")]
    [SerializeField] private TMP_Text label;

    [Header("Timing")]
    [Tooltip("Seconds the message takes to fade in.")]
    [SerializeField] private float fadeInDuration = 0.2f;
    [Tooltip("Seconds the message stays at full opacity.")]
    [SerializeField] private float holdDuration = 1.5f;
    [Tooltip("Seconds the message takes to fade out after the hold.")]
    [SerializeField] private float fadeOutDuration = 0.5f;

    private Coroutine _showRoutine;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    void Awake()
    {
        if (label == null)
            label = GetComponentInChildren<TMP_Text>(true);
        if (label == null)
        {
            var tmp = gameObject.AddComponent<TextMeshPro>();
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize  = 4f;
            label = tmp;
        }

        // Hidden until the first message.
        label.text  = string.Empty;
        label.alpha = 0f;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Shows the message above the character, then fades it out. A new message restarts the
    /// popup instead of running two fades at once.
    /// </summary>
    public void Show(string message)
    {
        if (_showRoutine != null) StopCoroutine(_showRoutine);
        _showRoutine = StartCoroutine(ShowRoutine(message));
    }

    // ── Popup ─────────────────────────────────────────────────────────────────

    private IEnumerator ShowRoutine(string message)
    {
        label.text = message;

        yield return Fade(label.alpha, 1f, fadeInDuration);
        yield return new WaitForSeconds(holdDuration);
        yield return Fade(1f, 0f, fadeOutDuration);

        label.text   = string.Empty;
        _showRoutine = null;
    }

    /// <summary>Fades the label's alpha and always ends exactly at the target.</summary>
    private IEnumerator Fade(float from, float to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed    += Time.deltaTime;
            label.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }
        label.alpha = to;
    }
}
