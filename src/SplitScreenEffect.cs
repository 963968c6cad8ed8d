using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The divider line between the two halves of the split screen, on the gameplay canvas.
///
/// FadeDivider(visible, duration) fades the line in to its authored alpha or out to nothing;
/// a duration of 0 applies in the same frame. Fades run on unscaled time, so they also finish
/// while the game is paused or slowed.
/// </summary>
public class SplitScreenEffect : MonoBehaviour
{
    [Header("Divider")]
    [Tooltip("The line drawn between the top and bottom halves. Its alpha in the scene is the visible alpha.")]
    [SerializeField] private Graphic divider;

    private float     _visibleAlpha = 1f;
    private Coroutine _fadeRoutine;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        if (divider != null) _visibleAlpha = divider.color.a;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Fades the divider in (visible) or out over duration seconds; 0 applies at once.</summary>
    public void FadeDivider(bool visible, float duration)
    {
        if (divider == null) return;

        // A new fade replaces a running one and starts from the alpha on screen now.
        if (_fadeRoutine != null)
        {
            StopCoroutine(_fadeRoutine);
            _fadeRoutine = null;
        }

        float target = visible ? _visibleAlpha : 0f;
        if (duration <= 0f || !isActiveAndEnabled)
        {
            SetAlpha(target);
            return;
        }
        _fadeRoutine = StartCoroutine(FadeRoutine(divider.color.a, target, duration));
    }

    // ── Fade ──────────────────────────────────────────────────────────────────

    private IEnumerator FadeRoutine(float from, float to, float duration)
    {
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            SetAlpha(Mathf.Lerp(from, to, elapsed / duration));
            yield return null;
        }
        SetAlpha(to);
        _fadeRoutine = null;
    }

    private void SetAlpha(float alpha)
    {
        Color c = divider.color;
        c.a = alpha;
        divider.color = c;
    }
}
