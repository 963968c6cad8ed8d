/*
 * Fades a button's label alpha and scales the button's own transform when the pointer enters or
 * leaves it, and plays UI sounds on hover and click. Pointer events call AnimateTo, which stops
 * any running fade and starts FadeRoutine. The routine eases from the current alpha and scale
 * toward the target. Awake records the base scale that every scale target multiplies.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Drives label alpha and button scale based on pointer hover.
/// Add to each button in the pause menu.
/// </summary>
[RequireComponent(typeof(Button))]
public class PauseMenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("The TextMeshProUGUI label whose color will be animated.")]
    [SerializeField] private TextMeshProUGUI label;

    [Tooltip("Alpha when the button is idle.")]
    [SerializeField] private float normalAlpha = 0.6f;

    [Tooltip("Alpha when the cursor hovers or the button is selected.")]
    [SerializeField] private float hoveredAlpha = 1f;

    [Tooltip("Scale factor applied to the label on hover.")]
    [SerializeField] private float hoveredScale = 1.06f;

    /// <summary>
    /// Fade length in seconds of unscaled time.
    /// </summary>
    private const float FadeDuration = 0.12f;
    private Coroutine _fadeCoroutine;
    /// <summary>
    /// A base of 1 with hoveredScale 1.06 gives 1.06 on hover, and exit's factor of 1 returns to
    /// the base.
    /// </summary>
    private Vector3 _baseScale;

    private void Awake()
    {
        _baseScale = transform.localScale;
        SetAlphaImmediate(normalAlpha);

        Button btn = GetComponent<Button>();
        if (btn != null)
            btn.onClick.AddListener(() => UISFX.PlayConfirm());
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        UISFX.PlayNavigate();
        AnimateTo(hoveredAlpha, hoveredScale);
    }

    public void OnPointerExit(PointerEventData eventData) => AnimateTo(normalAlpha, 1f);

    // ------------------------------------------------------------------ //
    //  Animation
    // ------------------------------------------------------------------ //

    private void AnimateTo(float targetAlpha, float targetScale)
    {
        // Stopping the old routine keeps two fades from writing at once, so the new fade starts
        // from wherever the last one stopped.
        if (_fadeCoroutine != null)
            StopCoroutine(_fadeCoroutine);

        _fadeCoroutine = StartCoroutine(FadeRoutine(targetAlpha, targetScale));
    }

    private IEnumerator FadeRoutine(float targetAlpha, float targetScale)
    {
        float startAlpha = label != null ? label.color.a : normalAlpha;
        Vector3 startScale = transform.localScale;
        Vector3 endScale = _baseScale * targetScale;

        float elapsed = 0f;
        while (elapsed < FadeDuration)
        {
            // Unscaled time keeps the fade running even when Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases in and out, so at 0.03 seconds t is about 0.156 rather than 0.25.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / FadeDuration);

            SetAlphaImmediate(Mathf.Lerp(startAlpha, targetAlpha, t));
            transform.localScale = Vector3.Lerp(startScale, endScale, t);

            yield return null;
        }

        // Sets exact end values once the loop exits.
        SetAlphaImmediate(targetAlpha);
        transform.localScale = endScale;
    }

    private void SetAlphaImmediate(float a)
    {
        // Without a label, only scale animates.
        if (label == null) return;

        Color c = label.color;
        c.a = a;
        label.color = c;
    }
}
