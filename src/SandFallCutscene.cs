using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Unity.Cinemachine;

/// <summary>
/// Sand-Fall Cutscene — triggered when the water pipe puzzle is solved.
///
/// 1. Freezes all characters (SetCharactersFrozen)
/// 2. Black fade in
/// 3. Disables split-screen gameplay cameras; enables dedicated cutscene physical Camera
/// 4. Disables the divider canvas
/// 5. Enables cutscene CinemachineCamera (on Channel03), zooms in tight on the sand wall
/// 6. Black fade out — cutscene revealed
/// 7. Fires debris burst + screen shake one second in, zooms out as sand escapes
/// 8. Plays the sand fall sequence, then fades back to gameplay
/// Call TriggerCutscene() from the puzzle manager to start the sequence.
/// </summary>
public class SandFallCutscene : MonoBehaviour
{
    [Header("Cutscene Camera")]
    [Tooltip("Dedicated full-screen physical Camera for the cutscene. Needs a CinemachineBrain set to Channel03. Starts disabled.")]
    [SerializeField] private Camera cutsceneCamera;
    [Tooltip("CinemachineCamera (VCam) that drives cutsceneCamera. Must output Channel03. Starts disabled.")]
    [SerializeField] private Unity.Cinemachine.CinemachineCamera cutsceneVirtualCamera;

    [Header("Gameplay Cameras (disabled during cutscene)")]
    [SerializeField] private Camera topCamera;
    [SerializeField] private Camera bottomCamera;

    [Header("Split-Screen UI (hidden during cutscene)")]
    [Tooltip("The --CameraCanvas holding the divider line and compass. Hidden during cutscene.")]
    [SerializeField] private Canvas cameraCanvas;

    [Header("Managers")]
    [SerializeField] private DividedCameraManager dividedCameraManager;
    [SerializeField] private CharacterSwitchManager characterSwitchManager;

    [Header("Sand Fall Mechanic")]
    [SerializeField] private SandFallMechanic sandFallMechanic;

    [Header("Screen Shake")]
    [SerializeField] private CinemachineImpulseSource impulseSource;
    [Tooltip("Peak offset in world units. 0.8 = very strong at normal gameplay scale.")]
    [SerializeField] private float shakeStrength        = 0.8f;
    [Tooltip("Seconds after fade-in before the shake fires.")]
    [SerializeField] private float shakeDelay           = 1.0f;
    [Tooltip("Total duration of the shake ramp-up + decay.")]
    [SerializeField] private float shakeDuration        = 2.0f;
    [Tooltip("Vibration frequency in Hz.")]
    [SerializeField] private float shakeFrequency       = 18f;

    [Header("Camera Zoom")]
    [Tooltip("Starting FOV — zoomed in tight on the sand.")]
    [SerializeField] private float zoomStartFOV = 14f;
    [Tooltip("Ending FOV — wider shot showing both walls.")]
    [SerializeField] private float zoomEndFOV   = 28f;
    [Tooltip("Duration in seconds to ease from start FOV to end FOV.")]
    [SerializeField] private float zoomDuration = 8f;

    [Header("Debris (fires when shake starts)")]
    [Tooltip("SandDebrisSpawner placed in the scene at the desired spawn position. Assign sprites on the component itself.")]
    [SerializeField] private SandDebrisSpawner debrisSpawner;

    [Header("Fade")]
    [SerializeField] private float fadeDuration     = 0.6f;
    [SerializeField] private float fadeHoldDuration = 0.15f;

    private bool _triggered;
    private Image _fadeImage;

    public static SandFallCutscene Instance { get; private set; }

    void Awake()
    {
        // Destroy(this) removes only this component, not its GameObject. The first registered
        // instance stays authoritative.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        BuildFadeCanvas();

        // Both cutscene cameras stay inactive until the screen is black, so they never render over
        // the split-screen view beforehand.
        if (cutsceneCamera != null)         cutsceneCamera.gameObject.SetActive(false);
        if (cutsceneVirtualCamera != null)  cutsceneVirtualCamera.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        // Only clears the singleton when this is the registered one, so a duplicate destroyed in
        // Awake can't null out the live instance.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Takes effect only if called before FireShakeAfterDelay reaches the spawn.
    /// </summary>
    public void SetDebrisSpawner(SandDebrisSpawner spawner) => debrisSpawner = spawner;

    public void TriggerCutscene()
    {
        // Never reset, so the cutscene plays at most once per instance.
        if (_triggered) return;
        _triggered = true;
        StartCoroutine(CutsceneSequence());
    }

    IEnumerator CutsceneSequence()
    {
        // 1) Freeze characters immediately
        characterSwitchManager?.SetCharactersFrozen(true);

        // 2) Fade to black
        yield return StartCoroutine(Fade(0f, 1f));
        // A brief full-black hold before the swap.
        yield return new WaitForSeconds(fadeHoldDuration);

        // 3) Switch to cutscene mode — everything hidden while black
        dividedCameraManager?.SetCutsceneMode(true);
        // Gameplay cameras and the divider UI are switched off only after the fade reaches full
        // black.
        if (topCamera != null)    topCamera.enabled = false;
        if (bottomCamera != null) bottomCamera.enabled = false;
        if (cameraCanvas != null) cameraCanvas.enabled = false;

        // Suspend culling so managers can't touch our objects while hidden
        SuspendAllCulling();

        // Set starting FOV and swap cameras
        if (cutsceneVirtualCamera != null)
        {
            // Lens is a struct, so it is copied, edited and assigned back. Editing the copy alone
            // would leave the camera unchanged.
            var lens = cutsceneVirtualCamera.Lens;
            lens.FieldOfView = zoomStartFOV;
            cutsceneVirtualCamera.Lens = lens;
        }

        // Activated while fully black, so the camera cut is never visible. The lens is set before
        // activation so the first rendered frame already uses zoomStartFOV.
        if (cutsceneVirtualCamera != null) cutsceneVirtualCamera.gameObject.SetActive(true);
        if (cutsceneCamera != null)        cutsceneCamera.gameObject.SetActive(true);

        // 6) Fade back in — cutscene camera revealed
        yield return StartCoroutine(Fade(1f, 0f));

        // Start zoom out once visible
        StartCoroutine(ZoomOut());

        // Shake and debris fire after shakeDelay — runs alongside SandFallMechanic
        StartCoroutine(FireShakeAfterDelay());

        // 7) Sand fall sequence
        yield return StartCoroutine(sandFallMechanic.PlaySequence());

        // 8) Short hold before fading out
        yield return new WaitForSeconds(0.8f);

        // 9) Fade to black
        yield return StartCoroutine(Fade(0f, 1f));
        yield return new WaitForSeconds(fadeHoldDuration);

        // 10) Flip back — disable cutscene, re-enable gameplay cameras and canvas
        if (cutsceneCamera != null)        cutsceneCamera.gameObject.SetActive(false);
        if (cutsceneVirtualCamera != null) cutsceneVirtualCamera.gameObject.SetActive(false);
        if (topCamera != null)    topCamera.enabled    = true;
        if (bottomCamera != null) bottomCamera.enabled = true;
        if (cameraCanvas != null) cameraCanvas.enabled = true;
        dividedCameraManager?.SetCutsceneMode(false);

        // Resume culling now that gameplay cameras are restored
        ResumeAllCulling();
        // Characters unfreeze after the gameplay cameras and culling are restored, still under
        // black.
        characterSwitchManager?.SetCharactersFrozen(false);

        // 11) Fade back in — player sees their level transformed
        yield return StartCoroutine(Fade(1f, 0f));
    }

    // ----------------------------------------------------------
    // Culling suspension — prevents managers from hiding game objects
    // while they're being driven by the cutscene camera.
    // ----------------------------------------------------------

    void SuspendAllCulling()
    {
        if (DistanceCullingManager.Instance != null)
            DistanceCullingManager.Instance.SuspendCulling();
        if (VisibilityManager.Instance != null)
            VisibilityManager.Instance.SuspendCulling();
    }

    void ResumeAllCulling()
    {
        if (DistanceCullingManager.Instance != null)
            DistanceCullingManager.Instance.ResumeCulling();
        if (VisibilityManager.Instance != null)
            VisibilityManager.Instance.ResumeCulling();
    }

    IEnumerator ZoomOut()
    {
        if (cutsceneVirtualCamera == null) yield break;

        float elapsed = 0f;
        while (elapsed < zoomDuration)
        {
            elapsed += Time.deltaTime;
            float t    = Mathf.Clamp01(elapsed / zoomDuration);
            // Ease-out cubic: at t = 0.5, eased = 1 - 0.5³ = 0.875. With 14 to 28, the FOV is then
            // 26.25, so most of the widening happens early.
            float eased = 1f - Mathf.Pow(1f - t, 3f); // ease out cubic
            var lens   = cutsceneVirtualCamera.Lens;
            lens.FieldOfView = Mathf.Lerp(zoomStartFOV, zoomEndFOV, eased);
            cutsceneVirtualCamera.Lens = lens;
            yield return null;
        }

        // Snaps to the exact end FOV, since the last frame's Lerp may stop short. If zoomDuration
        // is 0 or less, the loop is skipped and this jump is the whole zoom.
        var finalLens   = cutsceneVirtualCamera.Lens;
        finalLens.FieldOfView = zoomEndFOV;
        cutsceneVirtualCamera.Lens = finalLens;
    }

    IEnumerator FireShakeAfterDelay()
    {
        // A delay of 0 or less fires debris and shake on the same frame the fade-in completes.
        if (shakeDelay > 0f)
            yield return new WaitForSeconds(shakeDelay);

        debrisSpawner?.Spawn();
        yield return StartCoroutine(ProceduralShake());
    }

    // ----------------------------------------------------------
    // Procedural shake — no CinemachineImpulseDefinition needed.
    // Sine-based offset on the VCam's local position:
    //   ramp up over the first 15 % → fade out over the remaining 85 %.
    // ----------------------------------------------------------

    IEnumerator ProceduralShake()
    {
        if (cutsceneVirtualCamera == null) yield break;

        var   vcamT   = cutsceneVirtualCamera.transform;
        // The offset is applied relative to this captured position and is restored afterwards, so
        // the shake leaves no permanent displacement.
        Vector3 origin = vcamT.localPosition;
        float elapsed = 0f;

        while (elapsed < shakeDuration)
        {
            elapsed += Time.deltaTime;

            // The envelope peaks at 15% of shakeDuration. With 2 s it rises to full over 0.3 s,
            // then falls linearly to zero at 2 s. At 1.15 s, fadeOut is 0.5, so amp is 0.4.
            float rampIn    = Mathf.Clamp01(elapsed / (shakeDuration * 0.15f));
            float fadeOut   = 1f - Mathf.Clamp01((elapsed - shakeDuration * 0.15f) / (shakeDuration * 0.85f));
            float envelope  = rampIn * fadeOut;

            float amp  = shakeStrength * envelope;
            float xOff = Mathf.Sin(elapsed * shakeFrequency * Mathf.PI * 2f) * amp;
            // The Y wobble uses 0.73× the frequency, a 1.7 rad phase shift and 55% amplitude, so
            // the offset never traces a straight diagonal in step with X.
            float yOff = Mathf.Sin(elapsed * shakeFrequency * Mathf.PI * 2f * 0.73f + 1.7f) * amp * 0.55f;

            vcamT.localPosition = origin + new Vector3(xOff, yOff, 0f);
            yield return null;
        }

        // Resets exactly to origin. The final envelope value may be slightly above zero on the
        // last frame.
        vcamT.localPosition = origin;
    }


    IEnumerator Fade(float from, float to)
    {
        if (_fadeImage == null) yield break;
        float elapsed = 0f;
        // Sets the start alpha immediately so the first frame doesn't show the previous value.
        SetFadeAlpha(from);
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            SetFadeAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / fadeDuration)));
            yield return null;
        }
        // Guarantees the exact target alpha, including when fadeDuration is 0 or less and the loop
        // never runs.
        SetFadeAlpha(to);
    }

    void SetFadeAlpha(float alpha)
    {
        if (_fadeImage == null) return;
        var c = _fadeImage.color;
        c.a = alpha;
        _fadeImage.color = c;
    }

    void BuildFadeCanvas()
    {
        var canvasGO = new GameObject("SandFallFadeCanvas");
        var canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode  = RenderMode.ScreenSpaceOverlay;
        // High sort order keeps the fade above other overlay canvases with lower order.
        canvas.sortingOrder = 999;
        canvasGO.AddComponent<CanvasScaler>();
        canvasGO.AddComponent<GraphicRaycaster>();

        var imageGO = new GameObject("FadeImage");
        imageGO.transform.SetParent(canvasGO.transform, false);
        var rt = imageGO.AddComponent<RectTransform>();
        rt.anchorMin   = Vector2.zero;
        rt.anchorMax   = Vector2.one;
        // With anchors stretched to 0–1, a zero sizeDelta makes the image fill the whole screen.
        rt.sizeDelta   = Vector2.zero;
        _fadeImage     = imageGO.AddComponent<Image>();
        _fadeImage.color        = new Color(0f, 0f, 0f, 0f);
        // The fade stays on screen for the whole level, so it takes no clicks from the UI below.
        _fadeImage.raycastTarget = false;
    }
}
