using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

/// <summary>
/// Plays the intro cutscene when the scene loads without a LevelManager.
///
/// Phase 1 — Sleeping White
///   An opaque startup cover hides the screen from Awake. The cinematic
///   camera framing White is enabled, White's sleep loop is held, input is
///   disabled and the intro audio mode is switched on. Once the gameplay
///   cameras have settled, the cover fades out.
///
/// Phase 2 — The TAB handoff
///   After a short hold a switch prompt fades in and breathes until the
///   player presses TAB (or the gamepad's left shoulder).
///
/// Phase 3 — Pan to Black and back
///   The cinematic camera pans up to Black's world Y while Black walks in
///   and plays his intro clip and White plays "SleepingFinished". The camera
///   pans back down, both characters are released to Idle, the screen fades
///   to black and gameplay cameras, input, UI, switch hub and audio are
///   restored, followed by a circular reveal.
///
/// World coordinate convention
/// ---------------------------
/// Black lives in the upper world (larger world Y), White in the lower world
/// (smaller world Y). "Up" in this file means "more world Y" and therefore
/// "toward Black".
/// </summary>
public class IntroCinematic : MonoBehaviour
{
    // --- Inspector references -------------------------------------------
    [Header("Cinematic Cameras")]
    [Tooltip("Camera framing Divided White (bottom world). ClearFlags = Solid Color, black.")]
    [SerializeField] private Camera cinematicCamWhite;
    [Tooltip("Camera framing Divided Black (top world). ClearFlags = Solid Color, black.")]
    [SerializeField] private Camera cinematicCamBlack;

    [Header("Characters")]
    [SerializeField] private LumoAnimator whiteAnimator;
    [SerializeField] private LumoAnimator blackAnimator;

    [Header("Camera System")]
    [SerializeField] private DividedCameraManager cameraManager;

    [Header("UI")]
    [Tooltip("Gameplay UI canvases hidden for the duration of the cinematic.")]
    [SerializeField] private Canvas[] gameplayUIToHide;
    [Tooltip("CanvasGroup on SwitchHub_Root — held at 0 during the cinematic.")]
    [SerializeField] private CanvasGroup switchHubCanvasGroup;
    [Tooltip("SplitScreenEffect on the gameplay canvas — primed at cinematic start.")]
    [SerializeField] private SplitScreenEffect splitScreenEffect;
    [Tooltip("Assign the CanvasGroup on the switch-prompt container. Alpha is driven to 0/1 at runtime; all other styling is left to you. If null, a plain white label is created automatically.")]
    [SerializeField] private CanvasGroup switchPromptGroup;
    [Tooltip("Assign the TextMeshProUGUI component that shows ONLY the key name (e.g. a label containing just \"TAB\"). Only this label will pulsate — the rest of the prompt stays static. If null, the entire prompt group breathes instead.")]
    [SerializeField] private TextMeshProUGUI switchKeyLabel;

    // --- Animator state names -------------------------------------------
    // Default state names. Each is resolved against the controller at
    // runtime, falling back to common name variants if it isn't found.
    [Tooltip("Animator state name for the looping sleeping animation on Divided White. Played continuously until the player presses TAB.")]
    [SerializeField] private string sleepLoopStateName = "SleepLoop";
    [Tooltip("Animator state name for the finishing sleeping animation on Divided White. Triggered when the camera pans back down to White after Black's intro.")]
    [SerializeField] private string sleepFinishStateName = "SleepingFinished";
    [Tooltip("Animator state name for Divided Black's intro start animation.")]
    [SerializeField] private string topStartStateName = "TopStartAnimationFinished";

    // --- Tunables -------------------------------------------------------
    [Tooltip("Duration of the SwitchHub fade-in after the cinematic ends (seconds).")]
    [SerializeField] private float switchHubFadeInDuration = 0.6f;
    [Tooltip("Text shown when prompting the player to switch characters (procedural fallback only).")]
    [SerializeField] private string switchPromptText = "Press TAB to switch to Umbra";

    [Header("Timings (seconds)")]
    [Tooltip("Duration of the initial fade-in from black onto the sleeping White cam.")]
    [SerializeField] private float fadeInDuration = 1.5f;
    [Tooltip("How long to hold on the sleeping White after the fade-in before the switch prompt appears.")]
    [SerializeField] private float sleepHoldDuration = 2.5f;
    [Tooltip("Fade-in and fade-out duration of the switch prompt text.")]
    [SerializeField] private float promptFadeInDuration = 0.5f;
    [Tooltip("Minimum alpha the switch prompt pulses down to while breathing (0–1).")]
    [SerializeField, Range(0f, 1f)] private float promptBreathMinAlpha = 0.3f;
    [Tooltip("Full breathing cycles per second for the switch prompt.")]
    [SerializeField] private float promptBreathSpeed = 0.8f;
    [Tooltip("Duration of the upward camera pan from White's level to Black's level.")]
    [SerializeField] private float panUpDuration = 2f;
    [Tooltip("Duration of the downward camera pan from Black's level back to White's level.")]
    [SerializeField] private float panDownDuration = 3f;
    [Tooltip("Brief hold on White after the camera returns, before the final fade to black.")]
    [SerializeField] private float postReturnHold = 0.5f;
    [Tooltip("Duration of the final fade-to-black and fade-from-black at the gameplay handoff.")]
    [SerializeField] private float finalFadeDuration = 0.8f;

    [Header("Vignette")]
    [Tooltip("Constant vignette intensity present throughout the whole cinematic (0 = none, 1 = full).")]
    [SerializeField, Range(0f, 1f)] private float vignetteBaseIntensity = 0.35f;
    [Tooltip("Vignette smoothness during the cinematic.")]
    [SerializeField, Range(0f, 1f)] private float vignetteBaseSmoothness = 0.5f;
    [Tooltip("Seconds for the vignette to close fully to black at the end of the cinematic. Set to the same value as finalFadeDuration for a matching feel.")]
    [SerializeField] private float vignetteCloseDuration = 0.8f;
    [Tooltip("Seconds for the gameplay iris-reveal (circular iris open on each camera half) after the gameplay cameras are live.")]
    [SerializeField] private float vignetteRevealDuration = 0.9f;

    [Header("Camera Pan Effect")]
    [Tooltip("Crossfade progress (0–1) at which Divided Black's intro animation is triggered during the upward pan. Lower values trigger it earlier.")]
    [SerializeField, Range(0f, 1f)] private float blackAnimTriggerThreshold = 0.3f;
    [Tooltip("Normalised time in Black's intro animation at which the camera begins panning back down to White.")]
    [SerializeField, Range(0f, 1f)] private float blackAnimReturnThreshold = 0.75f;

    [Header("Divided Black Stage-2 Walk")]
    [Tooltip("World X position Divided Black is snapped to the instant the camera begins panning up. Set this to his desired walk start position.")]
    [SerializeField] private float blackIntroStartX = -258f;
    [Tooltip("World X position Divided Black walks to during the pan-up. The walk runs concurrently with the crossfade so he is already in motion when visible.")]
    [SerializeField] private float blackIntroEndX = -256f;
    [Tooltip("Walk speed in world units per second. Controls how far Black moves in world space.")]
    [SerializeField] private float blackWalkSpeed = 2f;
    [Tooltip("Maximum duration Black walks, in seconds. Walk stops after this even if he has not yet reached blackIntroEndX. Keeps the walk short and punchy.")]
    [SerializeField] private float blackWalkDuration = 1f;

    // --- Runtime state --------------------------------------------------
    public static IntroCinematic Instance { get; private set; }

    private Canvas _canvas;
    private Image _startupCover;
    private Image _blackOverlay;
    private CanvasGroup _promptGroup;

    /// <summary>
    /// Read each frame by EnforceSleepLoop; clearing it ends the hold.
    /// </summary>
    private bool _holdSleepLoop;
    /// <summary>
    /// Read each frame by BreathePrompt; setting it ends the breath and restores full alpha.
    /// </summary>
    private bool _stopPromptBreathe;

    // =====================================================================
    // Lifecycle
    // =====================================================================

    private void Awake()
    {
        // Destroy(this) removes only this component, not its GameObject. The duplicate also
        // returns before disabling cameras or building a second canvas.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;

        EnsureCamerasDisabled();
        BuildCinematicCanvas();
    }

    private IEnumerator Start()
    {
        // The intro only runs when no LevelManager is present. Wait one frame
        // before freezing the characters and starting the sequence.
        if (LevelManager.Instance == null)
        {
            // After one frame, every Start in the loaded scene has run, so CharacterSwitchManager
            // and the other singletons have initialised before the freeze.
            yield return null;

            CharacterSwitchManager.Instance?.SetCharactersFrozen(true);

            yield return StartCoroutine(BeginCinematic());
        }
    }

    private void OnDestroy()
    {
        // Cleared only by the registered instance, so a destroyed duplicate leaves the live one in
        // place.
        if (Instance == this) Instance = null;
    }

    // =====================================================================
    // Public entry point
    // =====================================================================

    /// <summary>
    /// Drives the whole intro. Fades in from a fully opaque cover onto the
    /// sleeping White cinematic camera, shows a switch prompt, waits for
    /// TAB, pans up to Black and back down, then hands off to gameplay.
    /// </summary>
    public IEnumerator BeginCinematic()
    {
        // Global volume with a constant black vignette for the duration of the intro.
        var volumeGo = new GameObject("_IntroCinematicVolume") { hideFlags = HideFlags.DontSave };
        var volume = volumeGo.AddComponent<Volume>();
        volume.isGlobal = true;
        // The runtime profile at priority 500 overrides any scene volume of lower priority for the
        // length of the intro.
        volume.priority = 500f;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        // Add<Vignette>(false) leaves every parameter un-overridden. Each Override call below
        // switches on only the parameter it sets.
        var vignette = volume.profile.Add<Vignette>(false);
        vignette.intensity.Override(vignetteBaseIntensity);
        vignette.smoothness.Override(vignetteBaseSmoothness);
        vignette.color.Override(Color.black);

        cameraManager?.SetCutsceneMode(true);
        CharacterSwitchManager.Instance?.SetAllInputEnabled(false);
        GameAudioManager.Instance?.SetIntroMode(true, fadeInDuration);

        // Lift cinematicCamWhite above both gameplay cam depths so the intro renders on top.
        var topCam = cameraManager?.TopPhysicalCamera;
        var botCam = cameraManager?.BottomPhysicalCamera;
        if (cinematicCamWhite != null)
        {
            // A camera with higher depth renders later and draws over the others. Gameplay depths
            // of 0 and 1 put the cinematic camera at 2.
            float maxGameplayDepth = Mathf.Max(
                topCam != null ? topCam.depth : 0f,
                botCam != null ? botCam.depth : 0f);
            cinematicCamWhite.depth = maxGameplayDepth + 1f;
        }

        if (cinematicCamWhite != null) cinematicCamWhite.gameObject.SetActive(true);
        // Only X follows White; the camera keeps its authored Y and Z.
        CenterCameraOnCharacter(cinematicCamWhite, whiteAnimator);

        // Fade the persistent LevelManager overlay in from black to reveal the cinematic cams.
        if (LevelManager.Instance != null)
            StartCoroutine(LevelManager.Instance.FadeInFromBlack(0f));

        // Hide gameplay UI so the cinematic displays cleanly.
        SetGameplayUIVisible(false);
        // A duration of 0 hides the divider in the same frame.
        splitScreenEffect?.FadeDivider(false, 0f);

        // Hold the switch hub's canvas group at 0 until the cinematic ends.
        if (switchHubCanvasGroup != null) switchHubCanvasGroup.alpha = 0f;

        // Freeze both characters' locomotion for the whole intro.
        if (whiteAnimator != null) whiteAnimator.SuppressLocomotion = true;
        if (blackAnimator != null) blackAnimator.SuppressLocomotion = true;

        // Grab the animators directly so we can drive the sleep-loop holder
        // and detect when a crossfade transition is complete.
        Animator whiteAnim = whiteAnimator != null ? whiteAnimator.GetComponent<Animator>() : null;
        Animator blackAnim = blackAnimator != null ? blackAnimator.GetComponent<Animator>() : null;

        if (whiteAnim == null)
            Debug.LogError("[IntroCinematic] whiteAnim is NULL — whiteAnimator not assigned or has no Animator component.");

        // Resolve the actual state names in the controllers (falling back to
        // common name variants when the configured name isn't found).
        string resolvedWhiteLoop   = whiteAnim != null ? ResolveStateName(whiteAnim,
            sleepLoopStateName,
            new[] { "SleepLoop", "SleepingLoop", "Sleep Loop", "Sleeping Loop" }) : sleepLoopStateName;
        string resolvedSleepFinish = whiteAnim != null ? ResolveStateName(whiteAnim,
            sleepFinishStateName,
            new[] { "SleepingFinished", "SleepFinished", "Sleep Finished" }) : sleepFinishStateName;
        string resolvedTopStart    = blackAnim != null ? ResolveStateName(blackAnim,
            topStartStateName,
            new[] { "TopStartAnimationFinished", "TopStartAnimation", "IntroStart" }) : topStartStateName;

        // When whiteAnim is null, the configured name is kept, so only the error above is logged.
        // A null resolved loop name skips the Play and the hold coroutine.
        if (resolvedWhiteLoop == null)
            Debug.LogError($"[IntroCinematic] Could not find sleep-loop state on White's animator. Tried: '{sleepLoopStateName}' and common variants.");
        else if (resolvedWhiteLoop != sleepLoopStateName)
            Debug.LogWarning($"[IntroCinematic] sleepLoopStateName '{sleepLoopStateName}' not found — using '{resolvedWhiteLoop}' instead.");

        // Start the looping sleeping animation on White at t=0. EnforceSleepLoop
        // restarts it whenever it drifts off, until the TAB press.
        _holdSleepLoop = true;
        if (whiteAnim != null && resolvedWhiteLoop != null)
        {
            whiteAnim.Play(resolvedWhiteLoop, 0, 0f);
            StartCoroutine(EnforceSleepLoop(whiteAnim, resolvedWhiteLoop));
        }

        // Hide the prompt until the loop has been visible for a beat.
        if (_promptGroup != null) _promptGroup.alpha = 0f;

        // Wait (up to 5s) for both gameplay cameras to settle on their characters before fading in.
        Camera topCam_Wait = cameraManager?.TopPhysicalCamera;
        Camera botCam_Wait = cameraManager?.BottomPhysicalCamera;
        float cameraElapsed = 0f;
        // Each camera counts as settled within 1.5 world units of its character in XY, and a
        // missing camera counts as ready. After 5s of scaled time the fade proceeds anyway.
        while (cameraElapsed < 5f)
        {
            Vector2 blackPos = blackAnimator != null ? new Vector2(blackAnimator.transform.position.x, blackAnimator.transform.position.y) : Vector2.zero;
            Vector2 whitePos = whiteAnimator != null ? new Vector2(whiteAnimator.transform.position.x, whiteAnimator.transform.position.y) : Vector2.zero;
            Vector2 topCamPos = topCam_Wait != null ? new Vector2(topCam_Wait.transform.position.x, topCam_Wait.transform.position.y) : blackPos;
            Vector2 botCamPos = botCam_Wait != null ? new Vector2(botCam_Wait.transform.position.x, botCam_Wait.transform.position.y) : whitePos;
            bool topCamReady = topCam_Wait == null || Vector2.Distance(topCamPos, blackPos) < 1.5f;
            bool botCamReady = botCam_Wait == null || Vector2.Distance(botCamPos, whitePos) < 1.5f;
            if (topCamReady && botCamReady) break;
            cameraElapsed += Time.deltaTime;
            yield return null;
        }

        // Fade the startup cover out to reveal the sleeping White on his cam.
        yield return StartCoroutine(FadePanelAlpha(_startupCover, 1f, 0f, fadeInDuration));

        // Hold on the sleeping pose.
        yield return new WaitForSeconds(sleepHoldDuration);

        // Show the switch prompt and start its idle breath.
        if (_promptGroup != null)
        {
            yield return StartCoroutine(FadeCanvasGroup(_promptGroup, 0f, 1f, promptFadeInDuration));
            // Reset before starting, or a flag left true would end the new breath on its first
            // frame.
            _stopPromptBreathe = false;
            StartCoroutine(BreathePrompt(_promptGroup, promptBreathMinAlpha, promptBreathSpeed));
        }

        // Hold until the player presses TAB.
        yield return new WaitUntil(IsSwitchPressed);

        // Stop the sleep-loop holder and the prompt breath.
        _holdSleepLoop = false;
        _stopPromptBreathe = true;

        // Fade the prompt out before the camera pan starts.
        if (_promptGroup != null)
            StartCoroutine(FadeCanvasGroup(_promptGroup, 1f, 0f, promptFadeInDuration * 0.5f));

        // Compute world-space camera positions. cinematicCamWhite is at White's
        // world Y; cinematicCamBlack supplies Black's world Y (upper world, larger Y).
        Vector3 camWhitePos = cinematicCamWhite != null
            ? cinematicCamWhite.transform.position
            : Vector3.zero;
        // Only Y comes from cinematicCamBlack; X and Z stay those of the White camera. Without
        // cinematicCamBlack both ends are equal and the camera does not move.
        float blackWorldY = cinematicCamBlack != null
            ? cinematicCamBlack.transform.position.y
            : camWhitePos.y;
        Vector3 camBlackPos = new Vector3(camWhitePos.x, blackWorldY, camWhitePos.z);

        // Snap Black to walk start X immediately, before the pan begins.
        if (blackAnimator != null)
        {
            Vector3 blackPos = blackAnimator.transform.position;
            // Black is snapped before the first pan frame so he never shows at his scene X.
            blackAnimator.transform.position = new Vector3(blackIntroStartX, blackPos.y, blackPos.z);
        }

        // Walk duration from distance and speed, capped by blackWalkDuration.
        float walkDistance = Mathf.Abs(blackIntroEndX - blackIntroStartX);
        // Walk time is distance over speed, capped by blackWalkDuration. With the defaults, 2
        // units at 2 units/s gives 1s, which the cap leaves at 1s. WalkCharacterX always lands on
        // blackIntroEndX, so the cap shortens the walk time and raises his effective speed. At
        // speed 1 the 2s result is capped to 1s, and he covers the same 2 units in half the time.
        // A speed of zero or less falls back to panUpDuration before the cap.
        float walkDuration = blackWalkSpeed > 0f ? walkDistance / blackWalkSpeed : panUpDuration;
        walkDuration = Mathf.Min(walkDuration, blackWalkDuration);
        StartCoroutine(WalkCharacterX(blackAnimator != null ? blackAnimator.transform : null,
            blackIntroStartX, blackIntroEndX, walkDuration));

        // Pan UP from White to Black. Black's intro and White's SleepingFinished
        // are triggered once the pan passes blackAnimTriggerThreshold.
        bool blackAnimTriggered = false;
        float elapsed = 0f;

        while (elapsed < panUpDuration)
        {
            elapsed += Time.deltaTime;
            // The trigger threshold is compared against this eased value, not the elapsed
            // fraction. SmoothStep reaches 0.3 at about 36% of the time, so with a 2s pan Black's
            // intro starts roughly 0.73s in.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / panUpDuration));

            if (cinematicCamWhite != null)
                cinematicCamWhite.transform.position = Vector3.Lerp(camWhitePos, camBlackPos, t);

            // White's SleepingFinished crossfade is nested under this check, so it only fires when
            // Black's Animator exists.
            if (!blackAnimTriggered && t >= blackAnimTriggerThreshold && blackAnim != null)
            {
                blackAnimTriggered = true;
                if (resolvedTopStart != null)
                    blackAnim.CrossFadeInFixedTime(resolvedTopStart, 0.3f);

                if (whiteAnim != null && resolvedSleepFinish != null)
                    whiteAnim.CrossFadeInFixedTime(resolvedSleepFinish, 0.3f);
            }

            yield return null;
        }

        // Camera arrives at Black's position.
        if (cinematicCamWhite != null)
            cinematicCamWhite.transform.position = camBlackPos;

        // This catches a pan loop that never ran, such as when panUpDuration is zero or less, so
        // the two crossfades still fire exactly once.
        if (!blackAnimTriggered && blackAnim != null)
        {
            if (resolvedTopStart != null)
                blackAnim.CrossFadeInFixedTime(resolvedTopStart, 0.3f);

            if (whiteAnim != null && resolvedSleepFinish != null)
                whiteAnim.CrossFadeInFixedTime(resolvedSleepFinish, 0.3f);
        }
        yield return null; // advance one frame so the animator processes the crossfade

        // Wait (up to 3s) for Black to enter his intro state, then hold until it
        // reaches blackAnimReturnThreshold or leaves the state.
        if (blackAnim != null && resolvedTopStart != null)
        {
            float enterElapsed = 0f;
            // During the 0.3s crossfade the current state still reports the previous one, so this
            // waits for Black's intro state. It gives up after 3s of scaled time.
            while (blackAnim != null && !blackAnim.GetCurrentAnimatorStateInfo(0).IsName(resolvedTopStart))
            {
                enterElapsed += Time.deltaTime;
                if (enterElapsed >= 3f) break;
                yield return null;
            }

            while (blackAnim != null)
            {
                AnimatorStateInfo info = blackAnim.GetCurrentAnimatorStateInfo(0);
                // If the wait above timed out without entering the state, this breaks on the first
                // check. For a looping clip, normalizedTime keeps growing past 1, so the threshold
                // is still reached.
                if (!info.IsName(resolvedTopStart) || info.normalizedTime >= blackAnimReturnThreshold) break;
                yield return null;
            }
        }

        // Pan back DOWN from Black to White.
        elapsed = 0f;
        while (elapsed < panDownDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / panDownDuration));
            if (cinematicCamWhite != null)
                cinematicCamWhite.transform.position = Vector3.Lerp(camBlackPos, camWhitePos, t);
            yield return null;
        }

        if (cinematicCamWhite != null)
            cinematicCamWhite.transform.position = camWhitePos;

        yield return null;
        // Wait (up to 2s) for White to enter SleepingFinished, then hold until the
        // clip has finished or White leaves the state.
        if (whiteAnim != null && resolvedSleepFinish != null)
        {
            float finishEnterElapsed = 0f;
            // Same pattern as Black's wait, with a 2s limit. The second loop exits at 0.99 of the
            // clip or as soon as White is in any other state.
            while (whiteAnim != null && !whiteAnim.GetCurrentAnimatorStateInfo(0).IsName(resolvedSleepFinish))
            {
                finishEnterElapsed += Time.deltaTime;
                if (finishEnterElapsed >= 2f) break;
                yield return null;
            }

            while (whiteAnim != null)
            {
                AnimatorStateInfo info = whiteAnim.GetCurrentAnimatorStateInfo(0);
                if (!info.IsName(resolvedSleepFinish) || info.normalizedTime >= 0.99f) break;
                yield return null;
            }
        }

        // ---- Return White's controller to gameplay and force Idle ----
        if (whiteAnimator != null) whiteAnimator.SuppressLocomotion = false;
        // "Idle" is used as written, not resolved against the controller.
        if (whiteAnim != null) whiteAnim.Play("Idle", 0, 0f);

        if (postReturnHold > 0f)
            yield return new WaitForSeconds(postReturnHold);

        // Release Black's controller.
        if (blackAnimator != null) blackAnimator.SuppressLocomotion = false;

        // Final fade-to-black, then snap Black to Idle and turn the cinematic camera off.
        yield return StartCoroutine(FadePanelAlpha(_blackOverlay, 0f, 1f, finalFadeDuration));
        if (blackAnim != null) blackAnim.CrossFadeInFixedTime("Idle", 0.2f);
        if (cinematicCamWhite != null) cinematicCamWhite.gameObject.SetActive(false);

        // ---- Gameplay handoff (runs while overlay is opaque) ----------------
        cameraManager?.SetCutsceneMode(false);

        CharacterSwitchManager.Instance?.SetAllInputEnabled(true);

        CharacterSwitchManager.Instance?.SetCharactersFrozen(false);

        SetGameplayUIVisible(true);
        splitScreenEffect?.FadeDivider(true, switchHubFadeInDuration);

        // Remove the intro vignette volume and switch off the cinematic canvas.
        Destroy(volumeGo);
        // Turning the canvas off also removes the opaque overlay and any built prompt. The
        // ScreenFader reveal then opens the view.
        _canvas.gameObject.SetActive(false);

        if (switchHubCanvasGroup != null)
            StartCoroutine(FadeSwitchHub(switchHubFadeInDuration));

        // The audio returns 0.5s slower than the hub fade; with the defaults that is 1.1s.
        GameAudioManager.Instance?.SetIntroMode(false, switchHubFadeInDuration + 0.5f);

        // Circular reveal on both halves via the ScreenFader.
        if (ScreenFader.Instance != null)
        {
            Vector2 center = new Vector2(0.5f, 0.5f);
            // The top half is not awaited. Both halves start in the same frame with the same
            // duration, so waiting on the bottom half covers both.
            StartCoroutine(ScreenFader.Instance.CircularRevealHalf(true, vignetteRevealDuration, center));
            yield return StartCoroutine(ScreenFader.Instance.CircularRevealHalf(false, vignetteRevealDuration, center));
        }
        LevelManager.Instance?.StartCoroutine(LevelManager.Instance.FadeInFromBlack(0f));
    }

    // =====================================================================
    // Setup helpers
    // =====================================================================

    private void EnsureCamerasDisabled()
    {
        if (cinematicCamWhite != null) cinematicCamWhite.gameObject.SetActive(false);
        // cinematicCamBlack is left in its scene state — only its position is read.
    }

    private void BuildCinematicCanvas()
    {
        var canvasGo = new GameObject("IntroCinematicCanvas");
        canvasGo.transform.SetParent(transform, false);
        _canvas = canvasGo.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 1002 draws this canvas above screen-space overlay canvases with lower
        // orders. Children draw in sibling order, so BlackOverlay covers StartupCover and a built
        // prompt covers both.
        _canvas.sortingOrder = 1002;

        canvasGo.AddComponent<CanvasScaler>();

        var startupCoverGo = new GameObject("StartupCover");
        startupCoverGo.transform.SetParent(canvasGo.transform, false);
        var startupCoverRect = startupCoverGo.AddComponent<RectTransform>();
        startupCoverRect.anchorMin = Vector2.zero;
        startupCoverRect.anchorMax = Vector2.one;
        // Full-range anchors with zero sizeDelta stretch the panel to the whole canvas.
        startupCoverRect.sizeDelta = Vector2.zero;
        startupCoverRect.anchoredPosition = Vector2.zero;
        _startupCover = startupCoverGo.AddComponent<Image>();
        _startupCover.color = Color.black;
        _startupCover.raycastTarget = false;

        var blackOverlayGo = new GameObject("BlackOverlay");
        blackOverlayGo.transform.SetParent(canvasGo.transform, false);
        var blackRect = blackOverlayGo.AddComponent<RectTransform>();
        blackRect.anchorMin = Vector2.zero;
        blackRect.anchorMax = Vector2.one;
        blackRect.sizeDelta = Vector2.zero;
        blackRect.anchoredPosition = Vector2.zero;
        _blackOverlay = blackOverlayGo.AddComponent<Image>();
        // The overlay starts transparent and inactive; FadePanelAlpha activates it when the final
        // fade begins.
        _blackOverlay.color = new Color(0f, 0f, 0f, 0f);
        _blackOverlay.raycastTarget = false;
        blackOverlayGo.SetActive(false);

        if (switchPromptGroup != null)
        {
            // An assigned group is used as it is. No label is built and switchPromptText is not
            // applied.
            _promptGroup = switchPromptGroup;
            return;
        }

        // No prompt assigned — build a plain white label anchored near the
        // bottom of the screen.
        var promptGo = new GameObject("SwitchPrompt");
        promptGo.transform.SetParent(canvasGo.transform, false);
        var promptRect = promptGo.AddComponent<RectTransform>();
        // The label fills a band from 8% to 22% of screen height. On a 1080-pixel screen that is
        // about 86 to 238 pixels up.
        promptRect.anchorMin = new Vector2(0f, 0.08f);
        promptRect.anchorMax = new Vector2(1f, 0.22f);
        promptRect.sizeDelta = Vector2.zero;
        promptRect.anchoredPosition = Vector2.zero;

        var promptTmp = promptGo.AddComponent<TextMeshProUGUI>();
        promptTmp.text = switchPromptText;
        promptTmp.alignment = TextAlignmentOptions.Center;
        promptTmp.fontSize = 28f;
        promptTmp.color = Color.white;
        promptTmp.raycastTarget = false;

        _promptGroup = promptGo.AddComponent<CanvasGroup>();
    }

    private bool IsSwitchPressed()
    {
        // Either device counts. Null checks cover a keyboard or gamepad that isn't connected.
        return (Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame)
            || (Gamepad.current != null && Gamepad.current.leftShoulder.wasPressedThisFrame);
    }

    private void SetGameplayUIVisible(bool visible)
    {
        if (gameplayUIToHide == null) return;
        foreach (var c in gameplayUIToHide)
        {
            if (c != null) c.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Keeps White in the sleep loop while _holdSleepLoop is set. When the state is found on no
    /// layer, playingLayer stays 0, so the replay goes to layer 0. Until the clip length has been
    /// seen once, the replay starts at offset 0.
    /// </summary>
    private IEnumerator EnforceSleepLoop(Animator animator, string stateName)
    {
        // Keeps White's sleep loop running while _holdSleepLoop is set.
        // Whenever the animator drifts off the loop state, it is re-played
        // at the matching elapsed-time offset so the character is seen
        // mid-loop rather than restarting.
        float loopElapsed = 0f;
        float clipLength = -1f;

        while (_holdSleepLoop)
        {
            // The Animator may be destroyed mid-hold. Stopping here avoids touching a destroyed
            // object.
            if (animator == null) yield break;

            loopElapsed += Time.deltaTime;

            bool playing = false;
            int playingLayer = 0;
            for (int l = 0; l < animator.layerCount; l++)
            {
                if (animator.GetCurrentAnimatorStateInfo(l).IsName(stateName))
                {
                    playing     = true;
                    playingLayer = l;
                    break;
                }
            }

            if (playing)
            {
                // Cache the loop length the first time we notice it playing
                if (clipLength < 0f)
                {
                    var info = animator.GetCurrentAnimatorClipInfo(playingLayer);
                    if (info.Length > 0 && info[0].clip != null) clipLength = info[0].clip.length;
                }
            }
            else
            {
                // Drifted off the loop — restart it at the current offset.
                float offset = clipLength > 0f ? (loopElapsed % clipLength) / clipLength : 0f;
                animator.Play(stateName, playingLayer, offset);
            }

            yield return null;
        }
    }

    /// <summary>
    /// Returns the first candidate state name that exists on any layer of
    /// the given animator, preferring the supplied default. Returns null
    /// when none of the candidates match so callers can log a real error
    /// instead of crossfading into an invalid hash.
    /// </summary>
    private static string ResolveStateName(Animator animator, string preferred, string[] fallbacks)
    {
        // The preferred name is checked on every layer before any fallback is tried. A null return
        // means no candidate exists on any layer.
        for (int l = 0; l < animator.layerCount; l++)
        {
            if (animator.HasState(l, Animator.StringToHash(preferred))) return preferred;
        }
        foreach (var candidate in fallbacks)
        {
            for (int l = 0; l < animator.layerCount; l++)
            {
                if (animator.HasState(l, Animator.StringToHash(candidate))) return candidate;
            }
        }
        return null;
    }

    private static void CenterCameraOnCharacter(Camera cam, LumoAnimator character)
    {
        if (cam == null || character == null) return;

        // Preserve the camera's authored world Y (and Z). Only matches X.
        Vector3 camPos = cam.transform.position;
        cam.transform.position = new Vector3(
            character.transform.position.x,
            camPos.y,
            camPos.z);
    }

    /// <summary>
    /// Moves the target's world X linearly from <paramref name="fromX"/> to
    /// <paramref name="toX"/> over <paramref name="duration"/> seconds,
    /// keeping its Y and Z, and snaps to <paramref name="toX"/> at the end.
    /// </summary>
    private IEnumerator WalkCharacterX(Transform target, float fromX, float toX, float duration)
    {
        // With zero or negative duration the target is left where it is, with no final snap.
        if (target == null || duration <= 0f) yield break;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            Vector3 cur = target.position;
            target.position = new Vector3(Mathf.Lerp(fromX, toX, t), cur.y, cur.z);
            yield return null;
        }

        Vector3 final = target.position;
        target.position = new Vector3(toX, final.y, final.z);
    }

    private IEnumerator FadeSwitchHub(float duration)
    {
        if (switchHubCanvasGroup == null) yield break;
        // The fade always starts from 0, whatever the hub's alpha was.
        switchHubCanvasGroup.alpha = 0f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            switchHubCanvasGroup.alpha = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }
        switchHubCanvasGroup.alpha = 1f;
    }

    private IEnumerator FadePanelAlpha(Image panel, float from, float to, float duration)
    {
        if (panel == null) yield break;
        // The panel is activated first so an inactive panel can fade in. It is deactivated only
        // when the fade ends at alpha 0 or below.
        panel.gameObject.SetActive(true);

        // Only alpha is animated; the panel's RGB is kept from the start of the fade.
        Color col = panel.color;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            panel.color = new Color(col.r, col.g, col.b, Mathf.Lerp(from, to, t));
            yield return null;
        }

        panel.color = new Color(col.r, col.g, col.b, to);
        if (to <= 0f) panel.gameObject.SetActive(false);
    }

    private IEnumerator FadeCanvasGroup(CanvasGroup group, float from, float to, float duration)
    {
        if (group == null) yield break;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            group.alpha = Mathf.Lerp(from, to, t);
            yield return null;
        }
        group.alpha = to;
    }

    private IEnumerator FadeTMPAlpha(TextMeshProUGUI tmp, float from, float to, float duration)
    {
        if (tmp == null) yield break;
        Color col = tmp.color;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            tmp.color = new Color(col.r, col.g, col.b, Mathf.Lerp(from, to, t));
            yield return null;
        }
        tmp.color = new Color(col.r, col.g, col.b, to);
    }

    /// <summary>
    /// Idle "press-any-key" breath. Only the key label (switchKeyLabel) pulses — the
    /// rest of the prompt group stays at full alpha so the surrounding text remains
    /// readable. If switchKeyLabel is not assigned, the whole group breathes.
    /// </summary>
    private IEnumerator BreathePrompt(CanvasGroup group, float minAlpha, float cyclesPerSecond)
    {
        if (group == null) yield break;
        float elapsed = 0f;
        while (!_stopPromptBreathe)
        {
            elapsed += Time.deltaTime;
            // The sine is mapped to 0..1 and then into minAlpha..1. At 0.8 cycles/s one breath
            // lasts 1.25s, and it starts mid-range at 0.65 with the defaults.
            float sine = (Mathf.Sin(elapsed * cyclesPerSecond * Mathf.PI * 2f) + 1f) * 0.5f;
            float alpha = Mathf.Lerp(minAlpha, 1f, sine);

            if (switchKeyLabel != null)
            {
                // Pulse only the key label — leave the group alpha untouched.
                Color c = switchKeyLabel.color;
                switchKeyLabel.color = new Color(c.r, c.g, c.b, alpha);
            }
            else
            {
                // Fallback: whole group breathes.
                group.alpha = alpha;
            }
            yield return null;
        }

        // Restore key label to full alpha so it is visible when the prompt fades out.
        if (switchKeyLabel != null)
        {
            Color c = switchKeyLabel.color;
            switchKeyLabel.color = new Color(c.r, c.g, c.b, 1f);
        }
        else
        {
            group.alpha = 1f;
        }
    }

    /// <summary>
    /// Animates a URP Vignette override, blending from one intensity+smoothness
    /// pair to another using SmoothStep eased over <paramref name="duration"/> seconds.
    /// </summary>
    private static IEnumerator AnimateVignette(Vignette vignette, float fromIntensity, float fromSmoothness, float toIntensity, float toSmoothness, float duration)
    {
        // With zero or negative duration the target values are applied at once.
        if (vignette == null || duration <= 0f)
        {
            if (vignette != null)
            {
                vignette.intensity.Override(toIntensity);
                vignette.smoothness.Override(toSmoothness);
            }
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            vignette.intensity.Override(Mathf.Lerp(fromIntensity, toIntensity, t));
            vignette.smoothness.Override(Mathf.Lerp(fromSmoothness, toSmoothness, t));
            yield return null;
        }

        vignette.intensity.Override(toIntensity);
        vignette.smoothness.Override(toSmoothness);
    }
}
