using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Singleton that drives a full-screen black overlay for scene transitions.
/// The overlay canvas is created at runtime.
/// Uses unscaled time so it works while Time.timeScale = 0.
/// </summary>
public class ScreenFader : MonoBehaviour
{
    private static readonly int ProgressId   = Shader.PropertyToID("_Progress");
    private static readonly int CenterXId    = Shader.PropertyToID("_CenterX");
    private static readonly int CenterYId    = Shader.PropertyToID("_CenterY");
    private static readonly int AspectId     = Shader.PropertyToID("_AspectRatio");
    private static readonly int RevColorId   = Shader.PropertyToID("_Color");
    private static readonly int SoftnessId   = Shader.PropertyToID("_Softness");

    public static ScreenFader Instance { get; private set; }

    private Image _panel;
    private Image _topPanel;
    private Image _botPanel;
    private RawImage _topRevealImg;
    private RawImage _botRevealImg;
    private Material _topRevealMat;
    private Material _botRevealMat;

    private const float RevealSoftness = 0.05f;

    private void Awake()
    {
        // Only the first instance survives; later copies destroy their whole GameObject before
        // building a second overlay.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        BuildOverlay();
    }

    private void BuildOverlay()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // Sorting order 50 puts this overlay above ordinary UI but below the 999 scene fade-in
        // canvas.
        canvas.sortingOrder = 50;
        gameObject.AddComponent<CanvasScaler>();

        // Panels are created in this order, so the bottom half draws above the top half and both
        // draw above the full panel.
        _panel  = CreatePanel("FadePanel_Full", Vector2.zero, Vector2.one);
        _topPanel = CreatePanel("FadePanel_Top", new Vector2(0f, 0.5f), Vector2.one);
        _botPanel = CreatePanel("FadePanel_Bot", Vector2.zero, new Vector2(1f, 0.5f));

        // Build circular-reveal layer for the CircularRevealHalf transition.
        var revealShader = Resources.Load<Shader>("Shaders/CircularReveal");
        // Without the shader the reveal fields stay null, and CircularRevealHalf checks for that
        // and falls back to a linear fade.
        if (revealShader != null)
        {
            _topRevealMat = new Material(revealShader);
            _botRevealMat = new Material(revealShader);
            _topRevealImg = CreateRevealPanel("RevealPanel_Top", new Vector2(0f, 0.5f), Vector2.one,   _topRevealMat);
            _botRevealImg = CreateRevealPanel("RevealPanel_Bot", Vector2.zero,            new Vector2(1f, 0.5f), _botRevealMat);
        }
        else
        {
            Debug.LogWarning("[ScreenFader] CircularReveal shader not found at Resources/Shaders/CircularReveal. " +
                             "CircularRevealHalf will fall back to a linear FadeHalf.");
        }
    }

    private Image CreatePanel(string panelName, Vector2 anchorMin, Vector2 anchorMax)
    {
        var go = new GameObject(panelName);
        go.transform.SetParent(transform, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchorMin        = anchorMin;
        rect.anchorMax        = anchorMax;
        rect.sizeDelta        = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.color          = new Color(0, 0, 0, 0);
        // Panels start clear and let clicks through; each fade turns raycasts on only while it
        // runs or ends opaque.
        img.raycastTarget  = false;
        return img;
    }

    private RawImage CreateRevealPanel(string panelName, Vector2 anchorMin, Vector2 anchorMax, Material mat)
    {
        var go = new GameObject(panelName);
        go.transform.SetParent(transform, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchorMin        = anchorMin;
        rect.anchorMax        = anchorMax;
        rect.sizeDelta        = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        var raw = go.AddComponent<RawImage>();
        raw.material    = mat;
        raw.color       = Color.white;
        raw.raycastTarget = false;
        // Reveal panels are created after the solid panels, so when active they draw over the
        // solid half.
        go.SetActive(false); // hidden until a CircularRevealHalf is running
        return raw;
    }

    /// <summary>
    /// Fades a single half (top or bottom) to the given alpha.
    /// </summary>
    public IEnumerator FadeHalf(bool isTop, float from, float to, float duration)
    {
        var panel = isTop ? _topPanel : _botPanel;
        // Input on this half is blocked for the whole fade and stays blocked afterwards only if it
        // ends above 0.01 alpha.
        panel.raycastTarget = true;
        SetPanelBlack(panel, from);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            SetPanelBlack(panel, Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }
        // Sets the exact end value, because the last Lerp step can stop short when duration is
        // zero or negative.
        SetPanelBlack(panel, to);
        panel.raycastTarget = to > 0.01f;
    }

    /// <summary>
    /// Flash on a single half in the given color, then fade out.
    /// The color is re-normalized on the RGB channels (alpha dropped) so bright
    /// HDR-style values just yield a vivid flash - the half's own alpha falloff
    /// governs how transparent the flash becomes.
    /// </summary>
    public IEnumerator FlashScreenHalf(bool isTop, Color flashColor, float fromAlpha, float duration)
    {
        Image panel = isTop ? _topPanel : _botPanel;
        // Including 1 in the Max means colours already in range are left as they are. For example,
        // (2, 1, 0) becomes (1, 0.5, 0).
        float intensity = Mathf.Max(flashColor.r, flashColor.g, flashColor.b, 1f);
        Color displayColor = new Color(
            flashColor.r / intensity,
            flashColor.g / intensity,
            flashColor.b / intensity);

        Color previousColor = panel.color;
        SetPanelColor(panel, fromAlpha, displayColor);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float a = Mathf.Lerp(fromAlpha, 0f, Mathf.Clamp01(elapsed / duration));
            SetPanelColor(panel, a, displayColor);
            yield return null;
        }

        // Only the previous alpha is restored, and the colour goes back to black, so a flash over
        // a faded half leaves that half black at its old opacity.
        panel.color = new Color(0f, 0f, 0f, previousColor.a);
    }

    /// <summary>
    /// Expands a black circular reveal out from <paramref name="center"/> until the half
    /// is fully transparent, over <paramref name="duration"/> seconds.
    /// center is in viewport space: (0.5, 0.5) is the screen center, (0, 0) bottom-left, (1, 1) top-right.
    /// </summary>
    public IEnumerator CircularRevealHalf(bool isTop, float duration, Vector2 center)
    {
        var solidPanel = isTop ? _topPanel    : _botPanel;
        var revealImg  = isTop ? _topRevealImg : _botRevealImg;
        var revealMat  = isTop ? _topRevealMat : _botRevealMat;

        // The fallback starts fully black and fades to clear, so the result matches a completed
        // reveal.
        if (revealImg == null || revealMat == null)
        {
            // Fallback: no shader available - do a simple linear fade.
            yield return FadeHalf(isTop, 1f, 0f, duration);
            yield break;
        }

        // Correct for non-square viewport so the circle looks round on screen.
        float aspect = Screen.width / (Screen.height * 0.5f);

        // How far the wavefront must travel to fully clear the half panel.
        float cornerDist = Mathf.Sqrt(
            Mathf.Pow(Mathf.Max(center.x, 1f - center.x) * aspect, 2f) +
            Mathf.Pow(Mathf.Max(center.y, 1f - center.y), 2f)
        ) + RevealSoftness;

        // Configure the shader - reveal hole starts negative (no visible cutout).
        revealMat.SetColor(RevColorId,    Color.black);
        revealMat.SetFloat(CenterXId,     center.x);
        revealMat.SetFloat(CenterYId,     center.y);
        revealMat.SetFloat(AspectId,      aspect);
        revealMat.SetFloat(SoftnessId,    RevealSoftness);
        // A negative start keeps the soft edge fully closed on the first frame.
        revealMat.SetFloat(ProgressId,    -0.05f);

        // Make the solid panel fully transparent and non-blocking (reveal image sits on top).
        SetPanelBlack(solidPanel, 0f);
        solidPanel.raycastTarget = false;
        revealImg.gameObject.SetActive(true);

        // Softness is added a second time on top of cornerDist, which gives extra margin before
        // the end.
        float endProgress = cornerDist + RevealSoftness;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t     = Mathf.Clamp01(elapsed / duration);
            // The ease-out makes the circle grow fast at first and slow down near the corners.
            float eased = 1f - (1f - t) * (1f - t); // ease-out quad
            revealMat.SetFloat(ProgressId, Mathf.Lerp(-0.05f, endProgress, eased));
            yield return null;
        }

        // Overshoot slightly past what's needed so the last pixel reaches the viewport
        // corner. Hide the reveal image one frame later so the shader's final state
        // is presented before the image is turned off.
        revealMat.SetFloat(ProgressId, endProgress + 0.1f);
        yield return null;

        revealImg.gameObject.SetActive(false);
        solidPanel.raycastTarget = false;
    }

    /// <summary>Animates the full-screen overlay from one alpha to another.</summary>
    public IEnumerator Fade(float from, float to, float duration)
    {
        _panel.raycastTarget = true;
        SetBlack(from);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            SetBlack(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }
        SetBlack(to);
        // Like FadeHalf, the screen stays click-blocking only when the fade ends above 0.01 alpha.
        _panel.raycastTarget = to > 0.01f;
    }

    /// <summary>Flashes the screen in a given color then fades out.</summary>
    public IEnumerator FlashScreen(Color flashColor, float fromAlpha, float duration)
    {
        // Show flash color at given alpha then fade to transparent
        Color prev = _panel.color;

        // Normalize so that over-bright channels are scaled down into the
        // displayable range while keeping their ratios.
        float intensity = Mathf.Max(flashColor.r, flashColor.g, flashColor.b, 1f);
        Color displayColor = new Color(
            flashColor.r / intensity,
            flashColor.g / intensity,
            flashColor.b / intensity);

        SetPanelColor(_panel, fromAlpha, displayColor);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float a = Mathf.Lerp(fromAlpha, 0f, Mathf.Clamp01(elapsed / duration));
            SetPanelColor(_panel, a, displayColor);
            yield return null;
        }

        // Only the previous alpha is restored, with black RGB, so an earlier tint is not kept.
        _panel.color = new Color(0f, 0f, 0f, prev.a);
    }

    private static void SetPanelBlack(Image panel, float alpha)
    {
        panel.color = new Color(0f, 0f, 0f, alpha);
    }

    private static void SetPanelColor(Image panel, float alpha, Color rgb)
    {
        panel.color = new Color(rgb.r, rgb.g, rgb.b, alpha);
    }

    private void SetBlack(float alpha)
    {
        _panel.color = new Color(0f, 0f, 0f, alpha);
    }
}
