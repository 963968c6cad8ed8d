using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Persistent singleton that owns the level flow: the build's scenes in order, and a
/// full-screen black overlay of its own that covers every transition.
///
/// Lives in the main menu scene and survives scene loads. While it exists, SceneFadeIn
/// skips its own fade and IntroCinematic does not start itself: after a level loads, this
/// manager starts the level's intro (which fades the overlay away through FadeInFromBlack),
/// or fades the overlay away itself when the level has no intro.
/// Uses unscaled time so transitions run while Time.timeScale = 0.
/// </summary>
public class LevelManager : MonoBehaviour
{
    [Header("Scenes")]
    [Tooltip("Name of the main menu scene in the build.")]
    [SerializeField] private string mainMenuScene = "01 MainMenu";

    [Header("Fades")]
    [Tooltip("Seconds to fade to black before a scene load.")]
    [SerializeField] private float fadeOutDuration = 0.8f;
    [Tooltip("Seconds to fade in from black after a scene load when the level has no intro cinematic.")]
    [SerializeField] private float fadeInDuration = 0.8f;
    [Tooltip("Seconds the screen holds black for the outro before the next scene loads.")]
    [SerializeField] private float outroHoldDuration = 2f;

    public static LevelManager Instance { get; private set; }

    private Image _fadeImage;
    private bool _loading;

    // ── Lifecycle ─────────────────────────────────────────────────────────

    private void Awake()
    {
        // The copy that comes back with the main menu scene gives way to the persistent one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        BuildOverlay();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        if (Instance != this) return;
        Instance = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void BuildOverlay()
    {
        var canvasGo = new GameObject("LevelManagerFadeCanvas");
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // Above the scene fade-in (999) and below IntroCinematic's startup cover (1002).
        canvas.sortingOrder = 1000;
        canvasGo.AddComponent<CanvasScaler>();

        var panelGo = new GameObject("FadeImage");
        panelGo.transform.SetParent(canvasGo.transform, false);
        var rect = panelGo.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        _fadeImage = panelGo.AddComponent<Image>();
        _fadeImage.color = new Color(0f, 0f, 0f, 0f);
        _fadeImage.raycastTarget = false;
    }

    // ── Public API ────────────────────────────────────────────────────────

    /// <summary>The main menu's PLAY: fade out, then load the first level (the scene after the menu).</summary>
    public void PlayCutsceneThenLoad() => LoadBuildIndex(SceneManager.GetActiveScene().buildIndex + 1, 0f);

    /// <summary>Loads the next scene in the build, with the fade; the main menu follows the last one.</summary>
    public void LoadNextLevel() => LoadBuildIndex(SceneManager.GetActiveScene().buildIndex + 1, 0f);

    /// <summary>After the end sequence: hold the black screen for the outro, then load what follows.</summary>
    public void PlayOutroCutsceneThenLoad() => LoadBuildIndex(SceneManager.GetActiveScene().buildIndex + 1, outroHoldDuration);

    /// <summary>The pause menu's Quit: time runs again and the main menu loads.</summary>
    public void ReturnToMainMenu()
    {
        Time.timeScale = 1f;
        if (_loading) return;
        StartCoroutine(FadeAndLoad(-1, 0f));
    }

    /// <summary>Sets the overlay to full black at once.</summary>
    public void SetFadeOpaque() => SetAlpha(1f);

    /// <summary>Fades the overlay from black to clear, revealing the scene. A duration of 0 clears it at once.</summary>
    public IEnumerator FadeInFromBlack(float duration)
    {
        yield return Fade(1f, 0f, duration);
    }

    // ── Transitions ───────────────────────────────────────────────────────

    private void LoadBuildIndex(int index, float holdSeconds)
    {
        // Repeat calls during a load (for example two linked level exits) are ignored.
        if (_loading) return;
        StartCoroutine(FadeAndLoad(index < SceneManager.sceneCountInBuildSettings ? index : -1, holdSeconds));
    }

    /// <summary>Fades to black, holds, then loads the build index (the main menu for -1).</summary>
    private IEnumerator FadeAndLoad(int buildIndex, float holdSeconds)
    {
        _loading = true;
        yield return Fade(_fadeImage.color.a, 1f, fadeOutDuration);
        if (holdSeconds > 0f) yield return new WaitForSecondsRealtime(holdSeconds);
        if (buildIndex < 0) SceneManager.LoadScene(mainMenuScene);
        else SceneManager.LoadScene(buildIndex);
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;
        _loading = false;
        SetAlpha(1f);
        // A level with an intro plays it, and the intro fades this overlay away itself.
        if (IntroCinematic.Instance != null)
            StartCoroutine(StartIntro(IntroCinematic.Instance));
        else
            StartCoroutine(Fade(1f, 0f, fadeInDuration));
    }

    private IEnumerator StartIntro(IntroCinematic intro)
    {
        // After one frame, every Start in the loaded scene has run, so the switch manager and the
        // other singletons are ready before the freeze (as IntroCinematic does without a manager).
        yield return null;
        if (intro == null) yield break;
        CharacterSwitchManager.Instance?.SetCharactersFrozen(true);
        intro.StartCoroutine(intro.BeginCinematic());
    }

    private IEnumerator Fade(float from, float to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            SetAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }
        SetAlpha(to);
    }

    private void SetAlpha(float alpha)
    {
        if (_fadeImage != null) _fadeImage.color = new Color(0f, 0f, 0f, alpha);
    }
}
