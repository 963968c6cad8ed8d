/*
 * Runs the menu scene as a small state machine that goes Intro, Descending, Menu, Returning and
 * back to Intro. Update polls input each frame. In Intro, any key or a left click starts
 * DescendSequence. That sequence fades the prompt, moves the camera's local Y, slides the button
 * panel up and spring-drops the logo, then unlocks the buttons. In Menu, keys move the selection
 * and confirm the selected button, which calls back into OnButtonClicked. Escape or Backspace
 * plays the descent in reverse. The _isTransitioning and _menuActive flags block input while any
 * coroutine sequence is running.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 3D diorama main menu — scene-based camera and logo animation.
///
/// The camera descends from cameraStartY to cameraEndY (camera.localPosition.y).
/// Once the camera has settled, the logo (a world-space scene object) falls
/// from its start position to logoRestWorldY with a spring, so the player
/// watches the logo land into the frame.
///
/// The buttons container (a screen-space Canvas panel) slides up from
/// off-screen over the same camera-descent window so they feel like part
/// of the same reveal.
///
/// Scene hierarchy expected:
///   MainMenuController   (this script)
///   ├── Camera           (assign to mainCamera)
///   ├── TitleLogo        (world-space SpriteRenderer — assign to logoTransform)
///   ├── Platform
///   ├── SandDebrisParticles
///   └── MenuUI           (single Screen Space - Overlay Canvas)
///       └── ButtonsContainer  (RectTransform — assign to buttonsContainer)
///           ├── PlayButton
///           └── QuitButton
/// </summary>
public class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// FlashText loops only while the state is Intro, so leaving Intro also ends the prompt flash.
    /// </summary>
    private enum MenuState { Intro, Descending, Menu, Returning }
    private MenuState _state = MenuState.Intro;

    // ── Inspector ─────────────────────────────────────────────────────────

    [Header("Press Any Key Text")]
    [SerializeField] private TextMeshProUGUI pressAnyKeyText;

    [Header("Camera")]
    [SerializeField] private Camera mainCamera;

    [Header("Title Logo (world-space scene object)")]
    [Tooltip("Transform of the world-space logo GameObject (SpriteRenderer). Place it wherever you want it to appear in the opening sky shot. The camera will descend away from it, then the logo falls into view.")]
    [SerializeField] private Transform logoTransform;

    /// <summary>
    /// Spring target in world space; SetLogoWorldY writes transform.position, so the logo's parent
    /// does not offset it.
    /// </summary>
    [Tooltip("World Y the logo settles at after it falls into the menu frame. Tune this so the logo sits nicely inside the camera's final view.")]
    [SerializeField] private float logoRestWorldY = -10f;

    [Header("Buttons Container")]
    [Tooltip("The panel that contains all menu buttons. This slides up from off-screen on descent.")]
    [SerializeField] private RectTransform buttonsContainer;

    /// <summary>
    /// OnButtonClicked maps list index 0 to play and index 1 to quit. Null entries are skipped by
    /// keyboard navigation and by the enable and reset loops.
    /// </summary>
    [Header("Menu Buttons (ordered: PLAY, QUIT)")]
    [SerializeField] private List<MenuButton> menuButtons = new List<MenuButton>();

    [Header("Author Name (bottom-left)")]
    [SerializeField] private TextMeshProUGUI authorNameText;
    /// <summary>
    /// Used only on the descent fade-in; the return fade-out uses textFadeDuration instead.
    /// </summary>
    [SerializeField] private float authorNameFadeDuration = 0.7f;

    [Header("Volume Slider (inline in menu)")]
    [SerializeField] private Slider volumeSlider;

    [Header("Transition")]
    [SerializeField] private float transitionFadeOutDuration = 0.35f;

    [Header("Press-Any-Key Flash")]
    [SerializeField] private float flashSpeed = 1.2f;
    [SerializeField] private float flashMinAlpha = 0.15f;
    [SerializeField] private float flashMaxAlpha = 1f;

    [Header("Camera Descent")]
    [SerializeField] private float cameraStartY = 1f;
    /// <summary>
    /// Both Y values are camera.localPosition.y, relative to the camera's parent.
    /// </summary>
    [SerializeField] private float cameraEndY = -5f;
    /// <summary>
    /// Shared by the camera move and the container slide, so the two animations start and finish
    /// together.
    /// </summary>
    [SerializeField] private float cameraDuration = 1.8f;

    [Header("Logo Fall")]
    [Tooltip("Off-screen Y for the buttons container. Must be negative enough to hide all buttons.")]
    [SerializeField] private float buttonsOffscreenY = -1200f;
    [Tooltip("Seconds to pause after the camera settles before the logo begins falling.")]
    [SerializeField] private float logoFallDelay = 0.15f;
    /// <summary>
    /// Spring stiffness in units per second squared per unit of distance. Critical damping would be
    /// 2·√220 ≈ 29.7, so a damping of 16 lets the logo overshoot and bounce before settling.
    /// </summary>
    [SerializeField] private float logoSpringStrength = 220f;
    [SerializeField] private float logoSpringDamping = 16f;
    /// <summary>
    /// Upper bound on the spring loop in seconds; the logo snaps to rest when this runs out.
    /// </summary>
    [SerializeField] private float logoSpringMaxDuration = 3f;

    [Header("Text Fade")]
    [SerializeField] private float textFadeDuration = 0.3f;

    // ── Private state ─────────────────────────────────────────────────────

    private int              _selectedIndex;
    /// <summary>
    /// True only in the Menu state; it gates navigation, clicks, hover selection and the back key.
    /// </summary>
    private bool             _menuActive;
    /// <summary>
    /// Set for the whole of each descent, return or scene-load sequence so that input cannot start
    /// an overlapping one.
    /// </summary>
    private bool             _isTransitioning;
    private SpriteRenderer   _logoRenderer;
    /// <summary>
    /// Captured once in Start. The return sequence floats the logo back here, and the spring drop
    /// always starts from here.
    /// </summary>
    private float            _logoStartWorldY;

    // ── Unity lifecycle ───────────────────────────────────────────────────

    private void Start()
    {
        // Record the scene-placed logo start Y before anything moves it.
        if (logoTransform != null)
        {
            _logoStartWorldY = logoTransform.position.y;
            _logoRenderer    = logoTransform.GetComponent<SpriteRenderer>();
            // A high sorting order draws the logo over sprites with lower orders in the same
            // sorting layer.
            if (_logoRenderer != null) _logoRenderer.sortingOrder = 100;
            SetLogoAlpha(1f);
        }

        // Hide camera-dependent UI before the reveal starts.
        SetContainerY(buttonsOffscreenY);
        // The buttons stay fully opaque. They are hidden by the off-screen panel position, not by
        // alpha, and remain non-interactable until the descent ends.
        foreach (var b in menuButtons)
        {
            if (b == null) continue;
            b.SetAlpha(1f, false);
            b.SetInteractable(false);
        }
        SetTextAlpha(authorNameText, 0f);
        
        if (volumeSlider != null)
        {
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 1f;
            // The value is set before the listener is added, so this initial assignment does not
            // write back to the audio manager.
            volumeSlider.value = GameAudioManager.Instance != null ? GameAudioManager.Instance.MasterVolume : 1f;
            volumeSlider.onValueChanged.AddListener(OnVolumeChanged);
        }

        SetCameraY(cameraStartY);
        // The flash runs until a key press moves the state out of Intro.
        StartCoroutine(FlashText());
    }

    private void Update()
    {
        HandleIntroInput();
        HandleMenuNavigation();
        HandleBackInput();
    }

    // ── Input ─────────────────────────────────────────────────────────────

    private void HandleIntroInput()
    {
        // Once a descent starts, the state is no longer Intro, so further key presses here are
        // ignored.
        if (_state != MenuState.Intro || _isTransitioning) return;
        bool any =
            (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) ||
            (Mouse.current   != null  && Mouse.current.leftButton.wasPressedThisFrame);
        if (!any) return;

        _isTransitioning = true;
        _state = MenuState.Descending;
        StartCoroutine(DescendSequence());
    }

    private void HandleMenuNavigation()
    {
        if (!_menuActive || _isTransitioning) return;

        bool up = false, down = false, press = false;
        if (Keyboard.current != null)
        {
            // Up is checked before down, and each returns early, so only one action happens per
            // frame.
            up    = Keyboard.current.wKey.wasPressedThisFrame    || Keyboard.current.upArrowKey.wasPressedThisFrame;
            down  = Keyboard.current.sKey.wasPressedThisFrame    || Keyboard.current.downArrowKey.wasPressedThisFrame;
            press = Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.spaceKey.wasPressedThisFrame;
        }

        if (up)    { SetSelected(PrevIndex(_selectedIndex)); return; }
        if (down)  { SetSelected(NextIndex(_selectedIndex)); return; }
        // TriggerClick plays a short press animation and then calls OnButtonClicked, which checks
        // _menuActive and _isTransitioning again.
        if (press) menuButtons[_selectedIndex]?.TriggerClick();
    }

    private void HandleBackInput()
    {
        bool back =
            (Keyboard.current != null) &&
            (Keyboard.current.escapeKey.wasPressedThisFrame ||
             Keyboard.current.backspaceKey.wasPressedThisFrame);
        if (!back) return;
        // The back key is ignored in Intro and during any sequence.
        if (_menuActive && !_isTransitioning) StartReturn();
    }

    // ── Button callbacks ──────────────────────────────────────────────────

    public void OnButtonClicked(MenuButton button)
    {
        if (!_menuActive || _isTransitioning) return;
        // Returns -1 for a button that is not in the list; such buttons are ignored.
        int idx = menuButtons.IndexOf(button);
        if (idx < 0) return;
        UISFX.PlayConfirm();
        // Play sets _isTransitioning first, so later clicks and keys are ignored during the fade.
        // The name "play" is used only when no LevelManager exists.
        if (idx == 0) { _isTransitioning = true; StartCoroutine(TransitionToScene("play")); }
        else if (idx == 1) Application.Quit();
    }

    public void OnButtonHovered(MenuButton button)
    {
        // Unlike clicks, hover does not check _isTransitioning, so the mouse can still move the
        // highlight during a scene fade.
        if (!_menuActive) return;
        int idx = menuButtons.IndexOf(button);
        if (idx >= 0 && idx != _selectedIndex) SetSelected(idx);
    }

    private void OnVolumeChanged(float value)
    {
        if (GameAudioManager.Instance != null)
            GameAudioManager.Instance.MasterVolume = value;
    }
    

    // ── Descent ───────────────────────────────────────────────────────────

    private IEnumerator DescendSequence()
    {
        // 1. Fade "press any key" + slide buttons container + descend camera.
        //    Logo is already visible at its scene position — no entrance needed.
        yield return StartCoroutine(FadeText(pressAnyKeyText, 0f, textFadeDuration));
        // Not awaited. The awaited slide below has the same duration, so both run for roughly the
        // same time.
        StartCoroutine(MoveCamera(cameraStartY, cameraEndY, cameraDuration));
        StartCoroutine(FadeText(authorNameText, 1f, authorNameFadeDuration));

        // Slide the buttons container up over the same window as the camera.
        yield return StartCoroutine(SlideContainer(buttonsOffscreenY, 0f, cameraDuration));

        // 2. Logo falls after the camera has settled into the frame.
        if (logoFallDelay > 0f)
            yield return new WaitForSeconds(logoFallDelay);

        // The menu unlocks only after the spring settles or hits its time cap.
        yield return StartCoroutine(SpringDropLogo());

        // 3. Unlock menu interaction.
        foreach (var b in menuButtons)
        {
            if (b == null) continue;
            b.SetInteractable(true);
        }

        // The selection always restarts at the first slot, PLAY, after each descent.
        _selectedIndex = 0;
        menuButtons[_selectedIndex]?.SetKeyboardSelected(true);
        _menuActive      = true;
        _isTransitioning = false;
        _state           = MenuState.Menu;
    }

    // ── Return ────────────────────────────────────────────────────────────

    private void StartReturn()
    {
        _isTransitioning = true;
        _menuActive      = false;
        _state           = MenuState.Returning;
        StartCoroutine(ReturnSequence());
    }

    private IEnumerator ReturnSequence()
    {
        // Clears the highlight and disables the buttons before anything moves, so they slide away
        // in their idle look.
        foreach (var b in menuButtons)
        {
            if (b == null) continue;
            b.SetKeyboardSelected(false);
            b.SetInteractable(false);
            b.SetAlpha(1f, false);
        }

        // Reverse: fade out text, float logo back up, move camera back, slide container away.
        StartCoroutine(FadeText(authorNameText, 0f, textFadeDuration));

        // Float logo back up to its scene position.
        if (logoTransform != null)
        {
            // The logo rises over 0.4 s with SmoothStep before the camera and panel start. The
            // final assignment removes any gap left by the last frame.
            float upStart = logoTransform.position.y;
            float upEl    = 0f;
            const float upDur = 0.4f;
            while (upEl < upDur)
            {
                upEl += Time.deltaTime;
                float logoY = Mathf.SmoothStep(upStart, _logoStartWorldY, upEl / upDur);
                SetLogoWorldY(logoY);
                yield return null;
            }
            SetLogoWorldY(_logoStartWorldY);
        }

        // The camera is not awaited; the slide, with the same duration, sets when the sequence
        // finishes.
        StartCoroutine(MoveCamera(cameraEndY, cameraStartY, cameraDuration));
        yield return StartCoroutine(SlideContainer(0f, buttonsOffscreenY, cameraDuration));

        // The prompt was faded out on descent. The state must be Intro before FlashText starts, or
        // its loop would exit at once.
        SetTextAlpha(pressAnyKeyText, 0f);
        _state           = MenuState.Intro;
        _isTransitioning = false;
        StartCoroutine(FlashText());
    }

    // ── Scene transition ──────────────────────────────────────────────────

    private IEnumerator TransitionToScene(string sceneName)
    {
        // Only the logo is faded before the load; the buttons and text keep their current alpha.
        yield return StartCoroutine(FadeLogo(0f, transitionFadeOutDuration));
        if (LevelManager.Instance != null)
            LevelManager.Instance.PlayCutsceneThenLoad();
        else
            SceneManager.LoadScene(sceneName);
    }

    // ── Container slide ───────────────────────────────────────────────────

    private IEnumerator SlideContainer(float fromY, float toY, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // The clamp keeps t at 1 or below when the last frame overshoots the duration. The
            // line after the loop snaps to the exact end value.
            float t = EaseInOut(Mathf.Clamp01(elapsed / duration));
            SetContainerY(Mathf.Lerp(fromY, toY, t));
            yield return null;
        }
        SetContainerY(toY);
    }

    // ── Logo spring drop ──────────────────────────────────────────────────

    private IEnumerator SpringDropLogo()
    {
        if (logoTransform == null) yield break;

        // The drop always starts from the scene-placed start Y, not from wherever the logo
        // currently is.
        float pos     = _logoStartWorldY;
        float vel     = 0f;
        float elapsed = 0f;

        while (elapsed < logoSpringMaxDuration)
        {
            float dt = Time.deltaTime;
            // Semi-implicit Euler: velocity is updated first, and position then uses the new
            // velocity. With rest −10, start 0 and dt 0.016, acc = −2200, vel = −35.2 and pos ≈
            // −0.563 after one frame.
            float acc = (logoRestWorldY - pos) * logoSpringStrength
                      - vel * logoSpringDamping;
            vel += acc * dt;
            pos += vel * dt;
            SetLogoWorldY(pos);
            elapsed += dt;

            // The logo settles only after 0.3 s, and only when it is within 0.01 of rest and
            // slower than 0.01. This stops the start frames from counting as settled.
            if (elapsed > 0.3f && Mathf.Abs(pos - logoRestWorldY) < 0.01f &&
                Mathf.Abs(vel) < 0.01f)
                break;

            yield return null;
        }

        SetLogoWorldY(logoRestWorldY);
    }

    // ── Logo fade ─────────────────────────────────────────────────────────

    private IEnumerator FadeLogo(float target, float duration)
    {
        if (_logoRenderer == null) yield break;
        // Fades from the current alpha, so a fade that starts partway through does not jump.
        float startAlpha = _logoRenderer.color.a;
        float elapsed    = 0f;
        while (elapsed < duration)
        {
            elapsed         += Time.deltaTime;
            float t          = Mathf.Clamp01(elapsed / duration);
            SetLogoAlpha(Mathf.Lerp(startAlpha, target, t));
            yield return null;
        }
        SetLogoAlpha(target);
    }

    // ── Camera descent ────────────────────────────────────────────────────

    private IEnumerator MoveCamera(float fromY, float toY, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed            += Time.deltaTime;
            // The camera is moved on the same smoothstep curve as the panel, so the two stay in
            // step.
            float t             = EaseInOut(Mathf.Clamp01(elapsed / duration));
            SetCameraY(Mathf.Lerp(fromY, toY, t));
            yield return null;
        }
        SetCameraY(toY);
    }

    private void SetCameraY(float y)
    {
        if (mainCamera == null) return;
        Vector3 lp          = mainCamera.transform.localPosition;
        lp.y                = y;
        mainCamera.transform.localPosition = lp;
    }

    // ── Press any key flash ───────────────────────────────────────────────

    private IEnumerator FlashText()
    {
        while (_state == MenuState.Intro)
        {
            // The alpha follows a sine with period 2 / flashSpeed; at 1.2 that is about 1.67 s.
            // Here a goes from 0 to 1 and is mapped into the min..max range. Time.time gives the
            // flash a phase that does not reset when the loop restarts.
            float a = (Mathf.Sin(Time.time * flashSpeed * Mathf.PI) + 1f) * 0.5f;
            SetTextAlpha(pressAnyKeyText, Mathf.Lerp(flashMinAlpha, flashMaxAlpha, a));
            yield return null;
        }
    }

    private IEnumerator FadeText(TextMeshProUGUI lbl, float target, float duration)
    {
        if (lbl == null) yield break;
        // Starts from the label's current alpha, for the same reason as FadeLogo.
        float start   = lbl.color.a;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed     += Time.deltaTime;
            float t      = Mathf.Clamp01(elapsed / duration);
            SetTextAlpha(lbl, Mathf.Lerp(start, target, t));
            yield return null;
        }
        SetTextAlpha(lbl, target);
    }

    // ── Selection ─────────────────────────────────────────────────────────

    private void SetSelected(int index)
    {
        // Returning early on the same index skips the navigate sound when hover lands on an
        // already selected button.
        if (index == _selectedIndex) return;
        menuButtons[_selectedIndex]?.SetKeyboardSelected(false);
        _selectedIndex = index;
        menuButtons[_selectedIndex]?.SetKeyboardSelected(true);
        UISFX.PlayNavigate();
    }
    

    // ── Helpers ───────────────────────────────────────────────────────────

    private void SetContainerY(float y)
    {
        if (buttonsContainer == null) return;
        Vector2 ap = buttonsContainer.anchoredPosition;
        ap.y = y;
        buttonsContainer.anchoredPosition = ap;
    }

    private void SetLogoWorldY(float y)
    {
        if (logoTransform == null) return;
        Vector3 p = logoTransform.position;
        p.y = y;
        logoTransform.position = p;
    }

    private void SetLogoAlpha(float alpha)
    {
        if (_logoRenderer == null) return;
        Color c = _logoRenderer.color;
        c.a = alpha;
        _logoRenderer.color = c;
    }

    private int NextIndex(int from)
    {
        // Walks forward and wraps past the end, skipping null slots. It returns from unchanged if
        // no other slot is non-null. For example, with two buttons and from = 1, c = 2 % 2 = 0.
        for (int i = 1; i < menuButtons.Count; i++)
        {
            int c = (from + i) % menuButtons.Count;
            if (menuButtons[c] != null) return c;
        }
        return from;
    }

    private int PrevIndex(int from)
    {
        for (int i = 1; i < menuButtons.Count; i++)
        {
            // Adding Count keeps the value non-negative, because C#'s % keeps the sign of the left
            // operand. For example, with from = 0 and two buttons, c = (0 − 1 + 2) % 2 = 1.
            int c = (from - i + menuButtons.Count) % menuButtons.Count;
            if (menuButtons[c] != null) return c;
        }
        return from;
    }

    /// <summary>
    /// Smoothstep, 3t² − 2t³: t = 0.25 gives 0.156 and t = 0.5 gives 0.5, with zero slope at both
    /// ends.
    /// </summary>
    private static float EaseInOut(float t) => t * t * (3f - 2f * t);

    private static void SetTextAlpha(TextMeshProUGUI lbl, float alpha)
    {
        if (lbl == null) return;
        Color c = lbl.color;
        c.a       = alpha;
        lbl.color = c;
    }
}
