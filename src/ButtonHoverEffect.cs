using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Attach to any UI Button GameObject to get juicy hover + press feedback.
///
/// Hover  — smoothly grows the button to 105 % over 0.14 s.
/// Press  — squishes down to 90 % over 0.08 s so the player "feels" the click.
/// Release — springs outward to 107 % then settles at rest (a classic overshoot).
/// Exit    — returns to 100 % when the cursor leaves the button.
///
/// All animation runs on unscaled time so it still works if Time.timeScale is 0.
/// The script never touches layout components, so it is safe in Vertical/HorizontalLayoutGroups.
/// </summary>
public class ButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                                 IPointerDownHandler, IPointerUpHandler
{
    private const float HOVER_SCALE  = 1.05f;
    private const float PRESS_SCALE  = 0.90f;
    private const float BOUNCE_SCALE = 1.07f;
    private const float HOVER_DURATION   = 0.14f;
    private const float PRESS_DURATION   = 0.08f;
    private const float SPRING_DURATION  = 0.26f;

    private Vector3 _originalScale;
    private Coroutine _tween;
    private bool _isPressed;

    private void Awake()
    {
        // Every target is a multiple of this captured scale, so a button sized 2x in the editor
        // hovers at 2.1x, not 1.05x.
        _originalScale = transform.localScale;
    }

    // ---- IPointerEnterHandler / IPointerExitHandler ----

    public void OnPointerEnter(PointerEventData _)
    {
        if (!_isPressed)
            TweenTo(HOVER_SCALE, HOVER_DURATION);
    }

    public void OnPointerExit(PointerEventData _)
    {
        // While held, leaving the button keeps it squished at 90 %; release still springs it back
        // to rest from wherever it is.
        if (_isPressed) return;
        TweenTo(1f, HOVER_DURATION);
    }

    // ---- IPointerDownHandler / IPointerUpHandler ----

    public void OnPointerDown(PointerEventData _)
    {
        _isPressed = true;
        TweenTo(PRESS_SCALE, PRESS_DURATION);
    }

    public void OnPointerUp(PointerEventData _)
    {
        _isPressed = false;
        SpringBack();
    }

    // ---- Coroutine helpers ----

    /// <summary>Smoothly animates to a target scale, cancelling any in-flight tween.</summary>
    private void TweenTo(float targetScale, float duration)
    {
        // Only one tween may drive the scale at a time, or two coroutines would fight over
        // localScale each frame.
        if (_tween != null) StopCoroutine(_tween);
        _tween = StartCoroutine(ScaleCoroutine(_originalScale * targetScale, duration));
    }

    /// <summary>
    /// Springs outward past the rest scale then settles back to rest,
    /// producing a playful "bounce" on button release.
    /// </summary>
    private void SpringBack()
    {
        if (_tween != null) StopCoroutine(_tween);
        _tween = StartCoroutine(SpringCoroutine());
    }

    private IEnumerator ScaleCoroutine(Vector3 target, float duration)
    {
        var start   = transform.localScale;
        var elapsed = 0f;

        while (elapsed < duration)
        {
            // Unscaled time keeps the animation running while Time.timeScale is 0.
            elapsed      += Time.unscaledDeltaTime;
            var t         = Mathf.Clamp01(elapsed / duration);
            // SmoothStep gives ease-in-out motion that feels natural for UI
            var eased     = Mathf.SmoothStep(0f, 1f, t);
            transform.localScale = Vector3.LerpUnclamped(start, target, eased);
            yield return null;
        }

        // The loop can end just short of the target after the last frame, so the exact value is
        // set here.
        transform.localScale = target;
    }

    private IEnumerator SpringCoroutine()
    {
        // Starting from the current scale instead of PRESS_SCALE keeps the bounce continuous even
        // if the press tween was cut short.
        var start  = transform.localScale;
        var peak   = _originalScale * BOUNCE_SCALE;
        var rest   = _originalScale;

        // Phase 1 — expand outward to peak (35 % of total spring time)
        var phase1   = SPRING_DURATION * 0.35f;
        var elapsed  = 0f;
        while (elapsed < phase1)
        {
            elapsed      += Time.unscaledDeltaTime;
            var t         = Mathf.Clamp01(elapsed / phase1);
            var eased     = Mathf.SmoothStep(0f, 1f, t);
            transform.localScale = Vector3.LerpUnclamped(start, peak, eased);
            yield return null;
        }

        // Phase 2 — settle back to rest (remaining 65 % of total spring time)
        var phase2  = SPRING_DURATION * 0.65f;
        elapsed     = 0f;
        while (elapsed < phase2)
        {
            elapsed      += Time.unscaledDeltaTime;
            var t         = Mathf.Clamp01(elapsed / phase2);
            var eased     = Mathf.SmoothStep(0f, 1f, t);
            transform.localScale = Vector3.LerpUnclamped(peak, rest, eased);
            yield return null;
        }

        transform.localScale = rest;
    }

    // Restore original scale whenever the object is deactivated (e.g. menu closing)
    private void OnDisable()
    {
        // Stopping the coroutines first keeps an in-flight tween from writing a partial scale
        // after the reset; coroutines on a disabled object do not resume anyway.
        StopAllCoroutines();
        // Awake only captures the rest scale once the object has been active, so a zero here means
        // there is no captured scale yet and the transform is left as it is.
        if (_originalScale != Vector3.zero)
            transform.localScale = _originalScale;
        _isPressed = false;
    }
}
