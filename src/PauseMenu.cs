/*
 * Shows and hides a pause overlay, freezing game time and audio while it is open. Update turns
 * Escape or gamepad Start into Pause or Resume, and each starts a coroutine that sets IsPaused at
 * once, switches Time.timeScale and AudioListener.pause, then fades the CanvasGroup on unscaled
 * time so the fade still runs while time is frozen. The _transitioning flag makes Update, Pause,
 * Resume and Unstuck ignore requests until a fade finishes. Quit stops any running sequence and
 * restores time before calling LevelManager; Unstuck closes like Resume, then asks
 * CharacterRespawnManager to respawn both characters.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// Pause menu with a main panel and a volume slider.
/// Attach to a persistent GameObject outside the pause menu Canvas (its parent, say): the
/// canvas is deactivated while the menu is hidden, and this script would stop with it.
///
/// Inspector Setup:
///   pauseMenuCanvas   — root <Canvas> GameObject
///   pauseMenuGroup    — <CanvasGroup> for fade
///   mainPanel         — root GameObject for Main panel buttons
///
///   resumeButton      — "Resume"
///   quitButton        — "Quit"
///   unstuckButton     — "Unstuck" (kills and respawns both characters)
///
///   volumeSlider      — Slider 0–1, drives GameAudioManager
/// </summary>
public class PauseMenu : MonoBehaviour
{
    // ── Inspector ──────────────────────────────────────────────────────

    [Header("Canvas")]
    [Tooltip("Root canvas GameObject for the entire pause menu.")]
    [SerializeField] private GameObject pauseMenuCanvas;

    [Tooltip("CanvasGroup on the root canvas for fade-in / fade-out.")]
    [SerializeField] private CanvasGroup pauseMenuGroup;

    [Header("Panels")]
    [Tooltip("GameObject containing Resume / Quit buttons.")]
    [SerializeField] private GameObject mainPanel;

    [Header("Main Panel Buttons")]
    [SerializeField] private Button resumeButton;
    [SerializeField] private Button quitButton;
    [Tooltip("Kills and respawns both characters at their last checkpoint — useful when glitched out of bounds.")]
    [SerializeField] private Button unstuckButton;

    [Header("Settings Sliders")]
    [Tooltip("Slider for the master volume (0–1). Wired to GameAudioManager.MasterVolume.")]
    [SerializeField] private Slider volumeSlider;

    [Header("Config")]
    [Tooltip("Fade-in duration in seconds.")]
    [SerializeField] private float fadeInDuration = 0.35f;
    [Tooltip("Fade-out duration in seconds.")]
    [SerializeField] private float fadeOutDuration = 0.25f;

    // ── Runtime ────────────────────────────────────────────────────────

    public static PauseMenu Instance { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>
    /// True from the first line of an open, close or unstuck sequence until its fade ends, so a
    /// second key press during a fade is dropped instead of starting an overlapping coroutine.
    /// </summary>
    private bool _transitioning;

    // ── Unity Lifecycle ────────────────────────────────────────────────

    private void Awake()
    {
        // A duplicate destroys its whole GameObject and returns before wiring any listeners, so
        // only the surviving instance registers button and slider callbacks.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        resumeButton?.onClick.AddListener(Resume);
        quitButton?.onClick.AddListener(QuitToMainMenu);
        unstuckButton?.onClick.AddListener(Unstuck);

        if (volumeSlider != null)
        {
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 1f;
            // Assigned before the listener is added, so setting the starting value does not call
            // OnVolumeChanged and write back to the manager; without a manager the slider starts
            // at 1.
            volumeSlider.value = GameAudioManager.Instance != null
                ? GameAudioManager.Instance.MasterVolume
                : 1f;
            volumeSlider.onValueChanged.AddListener(OnVolumeChanged);
        }

        if (pauseMenuCanvas != null)
        {
            // The canvas starts inactive at alpha 0, matching IsPaused being false.
            pauseMenuCanvas.SetActive(false);
        }

        if (pauseMenuGroup != null)
        {
            pauseMenuGroup.alpha = 0f;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // ── Input ──────────────────────────────────────────────────────────

    private void Update()
    {
        if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame))
        {
            // Don't open the pause menu while an ability unlock popup is on
            // screen — otherwise Esc both pops the menu AND dismisses the
            // popup. Esc in that state should only dismiss.
            if (AbilityUnlockPopup.Instance != null && AbilityUnlockPopup.Instance.IsShowingAny)
                return;

            if (!_transitioning)
            {
                if (!IsPaused) Pause();
                else           Resume();
            }
        }
    }

    // ── Open / Close ───────────────────────────────────────────────────

    public void Pause()
    {
        if (IsPaused || _transitioning) return;
        StartCoroutine(OpenSequence());
    }

    public void Resume()
    {
        if (!IsPaused || _transitioning) return;
        StartCoroutine(CloseSequence());
    }

    private IEnumerator OpenSequence()
    {
        _transitioning = true;
        // IsPaused flips at the start rather than after the fade, so other scripts reading it see
        // the pause immediately.
        IsPaused = true;

        UISFX.PlayPause();

        if (mainPanel != null)
            mainPanel.SetActive(true);

        pauseMenuCanvas.SetActive(true);
        if (pauseMenuGroup != null)
            pauseMenuGroup.alpha = 0f;

        // Scaled time stops here; FadeGroup reads unscaledDeltaTime, so the fade-in still
        // advances.
        Time.timeScale = 0f;
        AudioListener.pause = true;

        yield return FadeGroup(pauseMenuGroup, 0f, 1f, fadeInDuration);

        _transitioning = false;
    }

    private IEnumerator CloseSequence()
    {
        _transitioning = true;
        IsPaused = false;

        // Time and audio come back before the fade-out starts, so gameplay resumes while the menu
        // is still fading.
        Time.timeScale = 1f;
        AudioListener.pause = false;

        UISFX.PlayUnpause();

        yield return FadeGroup(pauseMenuGroup, 1f, 0f, fadeOutDuration);

        pauseMenuCanvas.SetActive(false);
        _transitioning = false;
    }

    // ── Navigation ─────────────────────────────────────────────────────

    private void QuitToMainMenu()
    {
        // Stops any open, close or unstuck sequence mid-fade so none can later toggle the canvas
        // or respawn characters after leaving.
        StopAllCoroutines();

        // Reset by hand because a stopped coroutine never reaches its own closing lines.
        _transitioning = false;
        IsPaused       = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;

        if (pauseMenuCanvas != null) pauseMenuCanvas.SetActive(false);

        LevelManager.Instance?.ReturnToMainMenu();
    }

    /// <summary>
    /// Respawn both characters at their last checkpoint and close the menu.
    /// </summary>
    private void Unstuck()
    {
        // Only the transition flag is checked, so Unstuck runs whenever no fade is in progress.
        if (_transitioning) return;
        StartCoroutine(UnstuckSequence());
    }

    private IEnumerator UnstuckSequence()
    {
        _transitioning = true;
        IsPaused = false;

        Time.timeScale = 1f;
        AudioListener.pause = false;

        UISFX.PlayUnpause();

        yield return FadeGroup(pauseMenuGroup, 1f, 0f, fadeOutDuration);

        if (pauseMenuCanvas != null) pauseMenuCanvas.SetActive(false);
        _transitioning = false;

        // Respawn happens after the fade-out, once timeScale is back at 1 and the canvas is
        // hidden.
        CharacterRespawnManager.Instance?.RespawnBoth();
    }

    // ── Settings callbacks ─────────────────────────────────────────────

    private void OnVolumeChanged(float value)
    {
        // If no audio manager exists, the slider moves but the change is discarded.
        if (GameAudioManager.Instance != null)
            GameAudioManager.Instance.MasterVolume = value;
    }

    // ── Fade helper ────────────────────────────────────────────────────

    private static IEnumerator FadeGroup(CanvasGroup group, float from, float to, float duration)
    {
        // With no group the fade is skipped entirely and the calling sequence continues in the
        // same frame.
        if (group == null) yield break;

        float elapsed = 0f;
        group.alpha   = from;

        // Example: duration 0.25 with 0.1 s frames gives alpha steps at t = 0.4, 0.8, then 1.2,
        // which Lerp clamps to 1. A zero or negative duration skips the loop.
        while (elapsed < duration)
        {
            elapsed    += Time.unscaledDeltaTime;
            group.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }

        // Sets the exact target even when the last Lerp step landed short of or past it.
        group.alpha = to;
    }
}
