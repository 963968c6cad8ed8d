using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Add to each button GameObject (PlayButton, QuitButton).
///
/// On hover or keyboard selection:
///   - Text color lerps from dim orange to bright orange
///   - Scale pops up by hoveredScale
///
/// On mouse click or keyboard confirm:
///   - Color flashes to a deeper orange (pressed)
///   - Then fires the click event
///
/// AnimRoutine captures scale and color at the start of each animation,
/// so there is no drift on rapid hovering.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class MenuButton : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler,
    IPointerDownHandler,  IPointerUpHandler,
    IPointerClickHandler
{
    /// <summary>
    /// The controller reference must point to the menu, or clicks and hovers reach nothing.
    /// </summary>
    [Header("References")]
    [SerializeField] private MainMenuController controller;
    [SerializeField] private TextMeshProUGUI      label;
    [SerializeField] private DirtParticleEffect   dirtEffect;

    [Header("Colors")]
    [Tooltip("Label color when idle.")]
    [SerializeField] private Color normalColor  = new Color(1f, 1f, 1f, 0.55f);
    [Tooltip("Label color when hovered or keyboard-selected.")]
    [SerializeField] private Color hoveredColor = new Color(1f, 0.6f, 0.12f, 1f);
    [Tooltip("Label color when the button is held down.")]
    [SerializeField] private Color pressedColor = new Color(1f, 0.38f, 0.04f, 1f);

    [Header("Scale")]
    [Tooltip("Scale multiplier applied on hover.")]
    [SerializeField] private float hoveredScale = 1.08f;
    [Tooltip("Scale multiplier applied while the button is held.")]
    [SerializeField] private float pressedScale = 0.93f;

    [Header("Timing")]
    [SerializeField] private float animDuration = 0.12f;

    private CanvasGroup _canvasGroup;
    private RectTransform _rectTransform;
    private Vector3    _baseScale;
    private Coroutine  _animCoroutine;
    /// <summary>
    /// Hover and keyboard selection are tracked apart, so leaving with the mouse keeps the
    /// highlight while the button is still keyboard-selected.
    /// </summary>
    private bool       _isHovered;
    private bool       _isPressed;
    private bool       _isSelected;
    private bool       _isActive;

    // ── Public API ────────────────────────────────────────────────────────

    public void SetAlpha(float alpha, bool updateBase)
    {
        // updateBase is not read; only the CanvasGroup alpha changes.
        if (_canvasGroup != null)
            _canvasGroup.alpha = alpha;
    }

    public void SetInteractable(bool interactable)
    {
        _isActive = interactable;
        if (_canvasGroup != null)
        {
            _canvasGroup.interactable = interactable;
            // Raycasts stay on even when the button is not interactable, so pointer enter still
            // reaches the controller during transitions.
            _canvasGroup.blocksRaycasts = true; // always keep blocking so hover can fire, only gate on interactable
        }

        if (!interactable)
        {
            // Reset visual state so buttons look clean when they animate in later.
            _isHovered = false;
            _isPressed = false;
            _isSelected = false;
            // Clearing all flags here keeps an old hover from showing once the buttons come back.
            AnimateTo(normalColor, 1f);
        }
    }

    public void SetKeyboardSelected(bool selected)
    {
        _isSelected = selected;
        if (selected) AnimateTo(hoveredColor, hoveredScale);
        else if (!_isHovered) AnimateTo(normalColor, 1f);
    }

    public void TriggerClick()
    {
        // Keyboard confirm is ignored until the descent unlocks the buttons.
        if (!_isActive) return;
        StartCoroutine(SimulatePress());
    }

    // ── Unity lifecycle ───────────────────────────────────────────────────

    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
        _rectTransform = GetComponent<RectTransform>();
        // Base scale is taken once, before any animation, so hover and press multipliers apply to
        // the authored size.
        _baseScale   = _rectTransform.localScale;
        // Guarantee raycasts always reach this button so hover and click work.
        if (_canvasGroup != null) _canvasGroup.blocksRaycasts = true;
        ApplyColor(normalColor);
    }

    // ── EventSystem handlers ──────────────────────────────────────────────

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        // Hover is recorded even while the button is inactive, so a later exit or pointer-up
        // resolves the right colour.
        if (_isActive)
        {
            UISFX.PlayNavigate();
            AnimateTo(hoveredColor, hoveredScale);
        }
        controller?.OnButtonHovered(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        AnimateTo(_isSelected ? hoveredColor : normalColor, _isSelected ? hoveredScale : 1f);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!_isActive) return;
        _isPressed = true;
        dirtEffect?.Burst();
        AnimateTo(pressedColor, pressedScale);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!_isActive) return;
        _isPressed = false;
        AnimateTo(_isHovered || _isSelected ? hoveredColor : normalColor, _isHovered || _isSelected ? hoveredScale : 1f);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Not gated on _isActive here; the controller checks its own flags.
        controller?.OnButtonClicked(this);
    }

    // ── Animation ─────────────────────────────────────────────────────────

    private void AnimateTo(Color targetColor, float targetScale)
    {
        // Only one animation runs at a time; the new one starts from the current colour and scale.
        if (_animCoroutine != null) StopCoroutine(_animCoroutine);
        _animCoroutine = StartCoroutine(AnimRoutine(targetColor, targetScale));
    }

    // Captured at coroutine start — restarting mid-flight is safe.
    private System.Collections.IEnumerator AnimRoutine(Color targetColor, float targetScale)
    {
        Color   startColor = label != null ? label.color : normalColor;
        Vector3 startScale = _rectTransform.localScale;
        Vector3 endScale   = _baseScale * targetScale;
        float   elapsed    = 0f;

        while (elapsed < animDuration)
        {
            // Unscaled time keeps feedback running when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;   // unscaled — plays correctly during paused state
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / animDuration));
            ApplyColor(Color.Lerp(startColor, targetColor, t));
            _rectTransform.localScale = Vector3.Lerp(startScale, endScale, t);
            yield return null;
        }

        ApplyColor(targetColor);
        _rectTransform.localScale = endScale;
    }

    /// <summary>
    /// Keyboard confirm plays the same press, then release, then click sequence as the mouse,
    /// taking 0.18 s of real time before the click fires.
    /// </summary>
    private System.Collections.IEnumerator SimulatePress()
    {
        _isPressed = true;
        dirtEffect?.Burst();
        AnimateTo(pressedColor, pressedScale);
        yield return new WaitForSecondsRealtime(0.12f);   // unscaled so it works while paused
        _isPressed = false;
        AnimateTo(hoveredColor, hoveredScale);
        yield return new WaitForSecondsRealtime(0.06f);
        controller?.OnButtonClicked(this);
    }

    private void ApplyColor(Color c)
    {
        if (label == null) return;
        label.color = c;
    }
}
