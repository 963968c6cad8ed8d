using System;
using System.Collections;
using UnityEngine;
using Unity.Cinemachine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Ability unlock cinematic: the character levitates while a dedicated Cinemachine
/// close-up camera zooms in on them, the screen shakes and a vignette + desaturation
/// ramp builds up. At the climax the character bursts (color-specific particles, flash
/// light, half-screen flash, chromatic aberration and lens distortion), then falls back
/// to the ground, lands and returns to Idle.
///
/// Setup:
///   • Add this component to a GameObject in the scene and call PlayCinematic().
///   • Assign the follow and close-up Cinemachine cameras in the Inspector.
///   • The split-screen cameras are auto-detected by name if left empty.
///   • An optional CinemachineImpulseSource on this GameObject is used for the shake
///     when the close-up camera has none.
/// </summary>
public class AbilityUnlockCinematic : MonoBehaviour
{
    [Header("Levitation")]
    [Tooltip("World units the character ascends during the levitation phase.")]
    [SerializeField] private float ascendHeight = 3.5f;

    [Header("Camera Zoom")]
    [Tooltip("Field of view to zoom to at the curl-start moment. Lower = more zoomed in. Only the active 'w ability stone' virtual camera is targeted.")]
    [SerializeField] private float curlFOV = 10f;

    [Header("Screen Shake")]
    [Tooltip("Impulse strength for each shake pulse during the curl phase.")]
    [SerializeField] private float shakeStrength = 0.15f;
    [Tooltip("Seconds between shake impulse pulses during the curl phase.")]
    [SerializeField] private float shakeInterval = 0.35f;

    [Header("Vignette + Desaturation")]
    [Tooltip("Peak vignette intensity at the explosion moment.")]
    [SerializeField] private float vignettePeakIntensity = 0.75f;
    [Tooltip("Peak vignette smoothness at the explosion moment.")]
    [SerializeField] private float vignettePeakSmoothness = 0.6f;

    [Header("Explosion (fires at curlEndTime)")]
    [Tooltip("Duration of the camera zoom-out and post-processing clear after curl ends.")]
    [SerializeField] private float explosionDuration = 0.5f;
    [Tooltip("Duration (seconds) of the Cinemachine blend-out from the close-up cam at the explosion moment. Shorter = faster, more explosive zoom-out. Should be less than explosionDuration.")]
    [SerializeField] private float explosionBlendOutDuration = 0.3f;

    [Header("Explosion Particles")]
    [Tooltip("HDR burst color for the top character's ability unlock particles. Use values > 1 for bloom glow.")]
    [SerializeField] private Color topParticleColor = new Color(3.0f, 0.0f, 6.0f, 1.0f);
    [Tooltip("HDR burst color for the bottom character's ability unlock particles. Use values > 1 for bloom glow.")]
    [SerializeField] private Color bottomParticleColor = new Color(6.0f, 2.0f, 0.0f, 1.0f);

    [Header("Explosion Flash Light")]
    [Tooltip("Peak intensity of the point light burst at the explosion moment (Candela). Requires URP Bloom. Typical range: 20000–80000.")]
    [SerializeField] private float flashLightIntensity = 50000f;
    [Tooltip("Radius of the explosion flash point light in world units.")]
    [SerializeField] private float flashLightRange = 12f;
    [Tooltip("Seconds for the flash light to decay to zero after the explosion.")]
    [SerializeField] private float flashLightFadeDuration = 0.45f;

    [Header("Explosion Screen Flash")]
    [Tooltip("Starting alpha of the half-screen flash overlay at the explosion moment.")]
    [SerializeField] private float screenFlashAlpha = 0.9f;
    [Tooltip("Seconds for the half-screen flash to fade back to transparent.")]
    [SerializeField] private float screenFlashDuration = 0.3f;

    [Tooltip("Peak chromatic aberration intensity at the explosion moment.")]
    [SerializeField] private float chromaticPeak = 1f;
    [Tooltip("Duration of chromatic aberration decay after the explosion.")]
    [SerializeField] private float chromaticDecayDuration = 0.6f;
    [Tooltip("Peak lens distortion (negative = barrel outward).")]
    [SerializeField] private float lensDistortionPeak = -0.6f;
    [Tooltip("Duration of lens distortion decay after the explosion.")]
    [SerializeField] private float lensDistortionDecayDuration = 0.4f;

    [Header("Animation")]
    [Tooltip("Exact Animator state name for the unlock animation.")]
    [SerializeField] private string abilityUnlockStateName = "AbilityUnlockFinished";
    [Tooltip("Animator playback speed. 1 = normal speed.")]
    [SerializeField] private float twirlAnimSpeed = 1f;
    [Tooltip("Crossfade time from any state into the AbilityUnlock state. 0 = instant.")]
    [SerializeField] private float toTwirlFade;
    [Tooltip("Crossfade time from AbilityUnlock into the Fall state.")]
    [SerializeField] private float twirlToFallFade = 0.3f;
    [Tooltip("Crossfade time from Fall into the Landing state.")]
    [SerializeField] private float fallToLandFade = 0.12f;
    [Tooltip("Total length of the AbilityUnlockFinished clip in seconds (at twirlAnimSpeed = 1).")]
    [SerializeField] private float animClipLength = 9.375f;
    [Tooltip("Clip time (seconds) when the curl-ball starts — drives camera zoom lock and shake start.")]
    [SerializeField] private float curlStartTime = 4.375f;
    [Tooltip("Clip time (seconds) when the explosion fires — drives shake stop and post-FX flash.")]
    [SerializeField] private float curlEndTime = 6.875f;

    [Header("Landing")]
    [Tooltip("Seconds to hold the landing animation before returning to Idle.")]
    [SerializeField] private float landingHoldDuration = 0.5f;

    [Header("Camera")]
    [Tooltip("The Cinemachine follow camera for the top character (TopVirtualCamera).")]
    [SerializeField] private CinemachineCamera topFollowCamera;
    [Tooltip("The Cinemachine follow camera for the bottom character (BottomVirtualCamera).")]
    [SerializeField] private CinemachineCamera bottomFollowCamera;
    [Tooltip("The physical Camera for the top split-screen half. Auto-detected if empty.")]
    [SerializeField] private Camera topCamera;
    [Tooltip("The physical Camera for the bottom split-screen half. Auto-detected if empty.")]
    [SerializeField] private Camera bottomCamera;

    [Header("Close-Up Camera")]
    [Tooltip("Dedicated close-up camera for the top character. Positioned at runtime — no body/aim component needed.")]
    [SerializeField] private CinemachineCamera topCloseUpCamera;
    [Tooltip("Dedicated close-up camera for the bottom character. Positioned at runtime — no body/aim component needed.")]
    [SerializeField] private CinemachineCamera bottomCloseUpCamera;
    [Tooltip("Priority assigned to the close-up cam while the cinematic is active. Must exceed any StaticCameraZone priority (default 20). 200 is safe.")]
    [SerializeField] private int closeUpCameraPriority = 200;
    [Tooltip("Seconds to wait for the brain to blend to the close-up cam before levitation starts, and for it to blend back to the gameplay cam after the cinematic ends.")]
    [SerializeField] private float blendInDuration = 0.6f;
    [Tooltip("Z offset applied to the character's world position to place the close-up camera. Should match the depth the rest of the game cameras sit at (negative = in front for a scene facing +Z).")]
    [SerializeField] private float cameraZOffset = -55f;
    [Tooltip("Y offset applied to the character's world position to place the close-up camera. Positive values shift the frame upward so the character's head/body sits better in frame.")]
    [SerializeField] private float cameraYOffset = 1.5f;

    private bool _playingTop;
    private bool _playingBot;
    private CinemachineImpulseSource _impulseSource;
    private ParticleSystem _topParticles;
    private ParticleSystem _botParticles;

    public static AbilityUnlockCinematic Instance { get; private set; }
    public bool IsPlaying => _playingTop || _playingBot;

    // Layer names created by the CinematicFXLayerSetup editor script.
    private const string TopVolumeLayerName = "TopCinematicFX";
    private const string BotVolumeLayerName = "BotCinematicFX";

    private void Awake()
    {
        // Only one instance is kept. A duplicate removes itself, and its OnDestroy leaves the
        // existing Instance alone.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        _impulseSource = GetComponent<CinemachineImpulseSource>();
        _topParticles = CreateExplosionParticles("AbilityUnlockParticles_Top", topParticleColor);
        _botParticles = CreateExplosionParticles("AbilityUnlockParticles_Bot", bottomParticleColor);
        LumoAnimator.OnAbilityCurlEnd += OnCurlEnd;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // Unsubscribe from the static event; otherwise it keeps a reference to this destroyed
        // component.
        LumoAnimator.OnAbilityCurlEnd -= OnCurlEnd;
        if (_topParticles != null) Destroy(_topParticles.gameObject);
        if (_botParticles != null) Destroy(_botParticles.gameObject);
    }

    private void OnCurlEnd()
    {
        GameAudioManager.Instance?.PlayCharacter(GameAudioManager.Instance.abilityUnlockExplosion);
    }

    private void Start()
    {
        ResolveCameras();
        ConfigureCameraVolumeMasks();
    }

    // Each split-screen camera excludes the OTHER player's cinematic FX layer, so one
    // player's cinematic grading never shows on the other half of the screen.
    private void ConfigureCameraVolumeMasks()
    {
        int topLayer = LayerMask.NameToLayer(TopVolumeLayerName);
        int botLayer = LayerMask.NameToLayer(BotVolumeLayerName);
        if (topLayer < 0 || botLayer < 0)
        {
            Debug.LogWarning($"[AbilityUnlockCinematic] '{TopVolumeLayerName}' or '{BotVolumeLayerName}' layer not found. The CinematicFXLayerSetup editor script should have created them on load.");
            return;
        }

        var topCamData = topCamera != null ? topCamera.GetComponent<UniversalAdditionalCameraData>() : null;
        var botCamData = bottomCamera != null ? bottomCamera.GetComponent<UniversalAdditionalCameraData>() : null;

        // Clear only the other player's bit and leave the rest of each mask as it is.
        if (topCamData != null)
            topCamData.volumeLayerMask &= ~(1 << botLayer);
        if (botCamData != null)
            botCamData.volumeLayerMask &= ~(1 << topLayer);
    }

    // ===== PUBLIC API =====

    // Returns a coroutine the caller can yield on (waits until the cinematic finishes).
    public Coroutine PlayCinematic(Movement character, bool isTopCharacter = true)
    {
        // Top and bottom are independent slots, so both players can run the cinematic at the same
        // time but neither can start it twice.
        if (isTopCharacter ? _playingTop : _playingBot)
        {
            Debug.LogWarning("[AbilityUnlockCinematic] PlayCinematic ignored — slot already active.");
            return null;
        }
        if (isTopCharacter) _playingTop = true; else _playingBot = true;
        StartCoroutine(CinematicSequence(character, isTopCharacter));
        // The returned coroutine ends when the slot is cleared. That happens before the close-up
        // blend-back and volume cleanup, so the caller resumes slightly before teardown finishes.
        return StartCoroutine(WaitUntilSlotFree(isTopCharacter));
    }

    private IEnumerator WaitUntilSlotFree(bool isTop)
    {
        yield return new WaitUntil(() => isTop ? !_playingTop : !_playingBot);
    }

    // ===== RESOLUTION =====

    private void ResolveCameras()
    {
        // Name-based search fills only the cameras left empty. The first camera whose name
        // contains "top" or "bottom" wins, ignoring case.
        if (topCamera != null && bottomCamera != null) return;
        foreach (var cam in Camera.allCameras)
        {
            string n = cam.gameObject.name.ToLowerInvariant();
            if (topCamera == null && n.Contains("top")) topCamera = cam;
            if (bottomCamera == null && n.Contains("bottom")) bottomCamera = cam;
        }
    }

    private CinemachineCamera GetFollowCamera(bool isTop) =>
        isTop ? topFollowCamera : bottomFollowCamera;

    // ===== MAIN SEQUENCE =====

    private static float EaseOut(float t) => 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);

    private static void SetVcamFOV(CinemachineCamera vcam, float fov)
    {
        if (vcam == null) return;
        var lens = vcam.Lens;
        lens.FieldOfView = fov;
        vcam.Lens = lens;
    }

    private IEnumerator CinematicSequence(Movement character, bool isTopCharacter)
    {
        character.inputEnabled = false;
        character.ClearInput();
        character.ClearBufferedInputs();

        var rb = character.GetComponent<Rigidbody>();
        var animator = character.GetComponent<Animator>();
        var lumoAnim = character.GetComponent<LumoAnimator>();

        // Restore gravity to what it was instead of forcing it on when the fall begins.
        bool savedGravity = rb.useGravity;

        rb.linearVelocity = Vector3.zero;
        rb.useGravity = false;
        // Kinematic so the scripted rise is not fought by physics; zero velocity first so no
        // leftover motion carries into the release.
        rb.isKinematic = true;

        Vector3 startPos = character.transform.position;
        Vector3 peakPos = startPos + Vector3.up * ascendHeight;
        Quaternion startRot = character.transform.rotation;

        // Wait one frame so the character's position is fully finalized this frame
        // before we sample it for the close-up camera (level scripts or other components
        // may modify the transform in their own Update/LateUpdate passes).
        yield return null;

        if (lumoAnim != null)
            lumoAnim.SuppressLocomotion = true;

        ResolveCameras();
        var cam = isTopCharacter ? topCamera : bottomCamera;
        var brain = cam?.GetComponent<CinemachineBrain>();

        // ----- CLOSE-UP CAMERA: position near the character ---------------------
        var closeUpCam = isTopCharacter ? topCloseUpCamera : bottomCloseUpCamera;
        if (closeUpCam != null)
        {
            closeUpCam.transform.position = new Vector3(
                character.transform.position.x,
                character.transform.position.y + cameraYOffset,
                character.transform.position.z + cameraZOffset
            );
            closeUpCam.transform.rotation = Quaternion.identity;
        }

        // Fallback source for the starting FOV when the brain has no active CinemachineCamera.
        var followCam = GetFollowCamera(isTopCharacter);

        // ----- FOV SAVED HERE ---------------------------------------------------
        // Read the start FOV from whatever Cinemachine camera is rendering right now
        // (the gameplay zoom cam / StaticCameraZone can be far closer than the default
        // follow camera) — capturing it after the blend-in would just read lerp midpoints.
        var activeVcam = brain?.ActiveVirtualCamera;
        // Prefer the FOV of the camera the brain is rendering right now; otherwise the follow
        // camera; 18 only when neither exists. Seeding the close-up with this value makes the
        // blend-in start with no visible zoom jump.
        float originalFOV = activeVcam is CinemachineCamera ac
            ? ac.Lens.FieldOfView
            : followCam != null ? followCam.Lens.FieldOfView : 18f;
        SetVcamFOV(closeUpCam, originalFOV);

        if (closeUpCam != null)
        {
            closeUpCam.gameObject.SetActive(true);
            // Priority is a struct, so it is copied, edited and assigned back. Priority must be
            // enabled for the value to take effect.
            var p = closeUpCam.Priority;
            p.Value = closeUpCameraPriority;
            p.Enabled = true;
            closeUpCam.Priority = p;
        }

        // ----- WAIT FOR BRAIN TO FINISH BLENDING IN -----------------------------
        yield return new WaitForSeconds(blendInDuration);

        // ----- ANIMATOR SETUP ---------------------------------------------------
        if (animator != null)
        {
            animator.speed = twirlAnimSpeed;
            animator.CrossFadeInFixedTime(abilityUnlockStateName, toTwirlFade, 0, 0f);
        }

        // ----- SCREEN SHAKE -----------------------------------------------------
        // Prefer an impulse source on the close-up cam.
        // Fall back to the component's own source (on the same GameObject) if not present.
        var closeUpImpulseSource = closeUpCam != null
            ? closeUpCam.GetComponent<CinemachineImpulseSource>()
            : null;
        var shakeSource = closeUpImpulseSource != null ? closeUpImpulseSource : _impulseSource;

        // Player 1 uses impulse channel 1 and player 2 uses channel 2. Presumably each half's
        // listener filters on its own channel so one player's shake does not move the other half.
        if (shakeSource != null)
            shakeSource.ImpulseDefinition.ImpulseChannel = isTopCharacter ? 1 : 2;

        // ----- CINEMATIC FX VOLUME SETUP ----------------------------------------
        // Each player has its own cinematic FX layer. The playing character's camera adds
        // its own layer to its volume mask for the duration of the cinematic, so the
        // temporary global volume only affects that player's half of the screen.
        int cinematicLayer = LayerMask.NameToLayer(isTopCharacter ? TopVolumeLayerName : BotVolumeLayerName);
        var targetCamera = isTopCharacter ? topCamera : bottomCamera;
        var targetCamData = targetCamera != null ? targetCamera.GetComponent<UniversalAdditionalCameraData>() : null;
        LayerMask savedTargetMask = targetCamData != null ? targetCamData.volumeLayerMask : default;

        if (targetCamData != null && cinematicLayer >= 0)
            targetCamData.volumeLayerMask = savedTargetMask | (1 << cinematicLayer);

        // The volume sits on the per-player cinematic layer so only the camera whose mask includes
        // it picks it up. If the layer is missing, NameToLayer returns −1, and this assignment
        // gets that value.
        var volumeGo = new GameObject("_AbilityUnlockVolume")
        {
            hideFlags = HideFlags.DontSave,
            layer = cinematicLayer
        };
        var volume = volumeGo.AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 200 lets this global volume win over scene volumes with lower priority while it
        // blends the same overrides.
        volume.priority = 200;
        volume.weight = 1f;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();

        var colorAdj        = volume.profile.Add<ColorAdjustments>(overrides: false);
        var chromatic       = volume.profile.Add<ChromaticAberration>(overrides: false);
        var vignette        = volume.profile.Add<Vignette>(overrides: false);
        var lensDistortion  = volume.profile.Add<LensDistortion>(overrides: false);

        colorAdj.saturation.Override(0f);
        chromatic.intensity.Override(0f);
        vignette.intensity.Override(0f);
        vignette.smoothness.Override(0.4f);
        vignette.color.Override(Color.black);
        lensDistortion.intensity.Override(0f);

        // All clip-relative times are divided by the playback speed, so at twirlAnimSpeed 2 the
        // default 9.375 s clip runs for 4.6875 s and the explosion fires at 3.4375 s instead of
        // 6.875 s. A speed of 0 divides by zero.
        float scaledClipLength = animClipLength / twirlAnimSpeed;
        float scaledCurlStart  = curlStartTime  / twirlAnimSpeed;
        float scaledCurlEnd    = curlEndTime    / twirlAnimSpeed;

        float elapsed = 0f;
        bool shakeStarted = false;
        bool explosionFired = false;
        bool closeUpCamDropped = false;
        float vignetteStartSmoothness = 0.4f;
        Coroutine shakeCoroutine = null;

        while (elapsed < scaledClipLength)
        {
            elapsed += Time.deltaTime;

            // Track only x and y; z stays at the offset set when the camera was placed.
            if (closeUpCam != null && !closeUpCamDropped)
            {
                var camPos = closeUpCam.transform.position;
                camPos.x = character.transform.position.x;
                camPos.y = character.transform.position.y + cameraYOffset;
                closeUpCam.transform.position = camPos;
            }

            // ----- PHASE 1: LEVITATION + CAMERA ZOOM (0 → curlStartTime) -----
            if (elapsed < scaledCurlStart)
            {
                // Ease-out rise: at a quarter of the way to curl start, locT = 1 − 0.75³ ≈ 0.58,
                // so most of the height and zoom happen early.
                float locT = EaseOut(Mathf.Clamp01(elapsed / Mathf.Max(scaledCurlStart, 0.001f)));
                character.transform.position = Vector3.Lerp(startPos, peakPos, locT);
                if (!closeUpCamDropped)
                    SetVcamFOV(closeUpCam, Mathf.Lerp(originalFOV, curlFOV, locT));
            }

            // ----- PHASE 2: CURL STARTS (camera + shake begin) -----
            if (elapsed >= scaledCurlStart && !shakeStarted)
            {
                shakeStarted = true;
                // Snap to the exact peak and FOV, because the last phase-1 frame usually stops
                // just short of locT = 1.
                character.transform.position = peakPos;
                SetVcamFOV(closeUpCam, curlFOV);
                shakeCoroutine = StartCoroutine(SustainedShake(shakeSource, isTopCharacter ? 1 : 2));
            }

            // ----- PHASE 3: PRE-EXPLOSION POST-FX RAMP (curlStartTime → curlEndTime) -----
            if (elapsed >= scaledCurlStart && elapsed < scaledCurlEnd)
            {
                // Normalized progress through the curl window; with the defaults the window is
                // 6.875 − 4.375 = 2.5 s. The 0.001 floor keeps equal start and end times from
                // dividing by zero.
                float pt = Mathf.Clamp01((elapsed - scaledCurlStart) / Mathf.Max(scaledCurlEnd - scaledCurlStart, 0.001f));
                float easedPt = pt * pt; // slow start, speeds up at the end

                vignette.intensity.Override(Mathf.Lerp(0f, vignettePeakIntensity, easedPt));
                vignette.smoothness.Override(Mathf.Lerp(vignetteStartSmoothness, vignettePeakSmoothness, easedPt));
                colorAdj.saturation.Override(Mathf.Lerp(0f, -100f, easedPt));
            }

            // ----- PHASE 4: EXPLOSION (at curlEndTime) -----
            if (elapsed >= scaledCurlEnd && !explosionFired)
            {
                explosionFired = true;

                // Stopping here ends the shake at the explosion; the coroutine otherwise loops
                // forever.
                if (shakeCoroutine != null) StopCoroutine(shakeCoroutine);

                var particles = isTopCharacter ? _topParticles : _botParticles;
                if (particles != null)
                {
                    particles.transform.position = character.transform.position;
                    particles.Play(withChildren: true);
                }

                var explosionColor = isTopCharacter ? topParticleColor : bottomParticleColor;
                StartCoroutine(FlashPointLight(character.transform.position, explosionColor));

                if (ScreenFader.Instance != null)
                    StartCoroutine(ScreenFader.Instance.FlashScreenHalf(
                        isTopCharacter, explosionColor, screenFlashAlpha, screenFlashDuration));

                vignette.intensity.Override(0f);
                vignette.smoothness.Override(vignetteStartSmoothness);
                colorAdj.saturation.Override(0f);
                chromatic.intensity.Override(chromaticPeak);

                // Dropping the close-up at the explosion lets the brain blend back out while the
                // decay plays. The flag stops the per-frame follow and later FOV writes from
                // touching a camera that is blending away.
                if (!closeUpCamDropped && closeUpCam != null)
                {
                    // Temporarily replace the brain's default blend so the blend-out is a fast
                    // ease-in. The original blend is restored 0.1 s after the blend should have
                    // finished.
                    if (brain != null)
                        StartCoroutine(OverrideBrainBlendAndRestore(brain,
                            new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseIn, explosionBlendOutDuration),
                            explosionBlendOutDuration + 0.1f));

                    var p = closeUpCam.Priority;
                    p.Value   = 0;
                    p.Enabled = false;
                    closeUpCam.Priority = p;
                    StartCoroutine(DeactivateCamAfterDelay(closeUpCam.gameObject, explosionBlendOutDuration));
                    closeUpCamDropped = true;
                }
            }

            // ----- PHASE 5: POST-EXPLOSION DECAY -----
            if (elapsed >= scaledCurlEnd)
            {
                float decayT = Mathf.Clamp01((elapsed - scaledCurlEnd) / chromaticDecayDuration);
                // Quadratic falloff: halfway through the decay, intensity is still 1 − 0.25 = 75%
                // of peak.
                chromatic.intensity.Override(chromaticPeak * (1f - decayT * decayT));

                float ldT = Mathf.Clamp01((elapsed - scaledCurlEnd) / lensDistortionDecayDuration);
                // Lens distortion ramps up over the first 20% of its decay window, then back down
                // over the remaining 80%. With the 0.4 s default it peaks at 0.08 s and is back to
                // zero at 0.4 s.
                float ldCurve = ldT < 0.2f ? Mathf.Clamp01(ldT / 0.2f) : 1f - Mathf.Clamp01((ldT - 0.2f) / 0.8f);
                lensDistortion.intensity.Override(lensDistortionPeak * ldCurve);
            }

            yield return null;
        }

        if (shakeCoroutine != null) StopCoroutine(shakeCoroutine);

        // ----- RESET POST-FX -----------------------------------------------------
        vignette.intensity.Override(0f);
        colorAdj.saturation.Override(0f);
        chromatic.intensity.Override(0f);
        lensDistortion.intensity.Override(0f);

        // ----- TRANSITION TO FALL STATE -----------------------------------------
        if (animator != null)
        {
            animator.speed = 1f;
            animator.CrossFadeInFixedTime("Fall without Movement", twirlToFallFade, 0, 0f);
        }

        // Restore physics so gravity can pull the character down
        rb.isKinematic = false;
        rb.useGravity = savedGravity;
        // Zero velocity on release so the fall starts from rest at the peak.
        rb.linearVelocity = Vector3.zero;

        // ----- WAIT FOR GROUND --------------------------------------------------
        float fallTimeout = 0f;
        // Fall until grounded, giving up after 8 s so a missing floor cannot hang the sequence or
        // keep the slot busy forever.
        while (!character.isGrounded)
        {
            fallTimeout += Time.deltaTime;
            if (fallTimeout >= 8f)
            {
                Debug.LogWarning("[AbilityUnlockCinematic] Ground not detected within timeout.");
                break;
            }

            // Ease the rotation back toward the start during the fall; it is snapped exactly once
            // the loop ends.
            character.transform.rotation = Quaternion.Slerp(
                character.transform.rotation,
                startRot,
                3f * Time.deltaTime
            );

            yield return null;
        }

        character.transform.rotation = startRot;

        // ----- LANDING ANIMATION ------------------------------------------------
        if (animator != null)
            animator.CrossFadeInFixedTime("Land Without Movement", fallToLandFade, 0, 0f);

        yield return new WaitForSeconds(landingHoldDuration);

        // ----- RETURN TO IDLE ---------------------------------------------------
        if (animator != null)
            animator.CrossFadeInFixedTime("Idle", 0.2f, 0, 0f);

        // ----- CLEANUP + RESTORE CONTROL ----------------------------------------
        if (isTopCharacter) _playingTop = false; else _playingBot = false;
        Debug.Log("[AbilityUnlockCinematic] Sequence complete.");
        if (lumoAnim != null)
            lumoAnim.SuppressLocomotion = false;

        // If the explosion already dropped the cam, nothing is left to do here.
        // Otherwise deprioritize the close-up cam and keep it alive until the brain has
        // finished blending back to the gameplay cam before deactivating it.
        if (!closeUpCamDropped && closeUpCam != null)
        {
            var p = closeUpCam.Priority;
            p.Value   = 0;
            p.Enabled = false;
            closeUpCam.Priority = p;
            // Keep the camera active until the brain has blended away from it; deactivating it at
            // once would cut the blend.
            yield return new WaitForSeconds(blendInDuration);
            closeUpCam.gameObject.SetActive(false);
        }

        if (targetCamData != null)
            targetCamData.volumeLayerMask = savedTargetMask;

        // The profile was created at runtime, so it is destroyed explicitly along with its
        // GameObject.
        if (volume.profile != null) Destroy(volume.profile);
        Destroy(volumeGo);
    }

    // ===== HELPERS =====

    private IEnumerator DeactivateCamAfterDelay(GameObject camGo, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (camGo != null) camGo.SetActive(false);
    }

    private IEnumerator OverrideBrainBlendAndRestore(
        CinemachineBrain targetBrain,
        CinemachineBlendDefinition overrideBlend,
        float restoreAfter)
    {
        if (targetBrain == null) yield break;

        var original = targetBrain.DefaultBlend;
        targetBrain.DefaultBlend = overrideBlend;

        // Restore the original blend after the delay, checking the brain still exists since it may
        // have been destroyed while waiting.
        yield return new WaitForSeconds(restoreAfter);

        if (targetBrain != null)
            targetBrain.DefaultBlend = original;
    }

    // Fires an impulse on the given source at the configured interval until
    // stopped by the caller (via StopCoroutine before the explosion fires).
    // The channel is set before each pulse, since both players may share one source.
    private IEnumerator SustainedShake(CinemachineImpulseSource source, int channel)
    {
        while (true)
        {
            if (source != null)
            {
                // Random direction mostly horizontal (y range is half of x), normalized so every
                // pulse has exactly shakeStrength magnitude.
                var vel = new Vector3(
                    UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-0.5f, 0.5f),
                    0f).normalized * shakeStrength;
                source.ImpulseDefinition.ImpulseChannel = channel;
                source.GenerateImpulse(vel);
            }

            yield return new WaitForSeconds(shakeInterval);
        }
    }

    // Spawns a bright point light at the given position, then fades it to zero.
    private IEnumerator FlashPointLight(Vector3 worldPos, Color color)
    {
        var lightGo = new GameObject("AbilityUnlockFlashLight");
        lightGo.transform.position = worldPos;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.intensity = flashLightIntensity;
        light.range = flashLightRange;
        light.shadows = LightShadows.None;

        float elapsed = 0f;
        while (elapsed < flashLightFadeDuration)
        {
            elapsed += Time.deltaTime;
            // Linear fade; the last frame may overshoot elapsed past the duration, which Lerp
            // clamps to 0.
            light.intensity = Mathf.Lerp(flashLightIntensity, 0f, elapsed / flashLightFadeDuration);
            yield return null;
        }

        UnityEngine.Object.Destroy(lightGo);
    }

    // Builds a reusable additive particle system that bursts in a full 3D sphere
    // around the character, using sphere meshes tinted with the normalized burst color.
    // Hidden until the explosion fires.
    private static ParticleSystem CreateExplosionParticles(string goName, Color color)
    {
        var go = new GameObject(goName);
        // Kept across scene loads; OnDestroy destroys it explicitly.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var ps = go.AddComponent<ParticleSystem>();
        var psr = ps.GetComponent<ParticleSystemRenderer>();

        var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader != null)
        {
            var mat = new Material(shader);
            mat.SetFloat("_Surface", 1f);       // Transparent — paints over the mesh
            mat.SetFloat("_SrcBlend", 1f);       // One
            mat.SetFloat("_DstBlend", 1f);       // One → pure additive, no darkening
            mat.SetFloat("_ZWrite", 0f);         // never writes depth
            // Normalise the RGB so its brightest channel is 1.0 — pure hue; the
            // additive blending does the brightening instead of HDR values.
            float max = Mathf.Max(color.r, color.g, color.b, 1f);
            var particleColor = new Color(color.r / max, color.g / max, color.b / max);
            mat.SetColor("_BaseColor", particleColor);
            mat.renderQueue = (int)RenderQueue.Transparent;
            psr.material = mat;
        }

        // ----- MESH: sphere primitive mesh -----------------------------------
        var sphereGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var sphereMesh = sphereGo.GetComponent<MeshFilter>().sharedMesh;
        // Only the mesh is kept; the temporary primitive object is removed.
        UnityEngine.Object.Destroy(sphereGo);
        if (sphereMesh != null)
        {
            psr.renderMode = ParticleSystemRenderMode.Mesh;
            psr.mesh = sphereMesh;
        }

        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(10f, 32f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.38f);
        main.startColor = Color.white;
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 250;

        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        // One burst of 150–200 particles at time 0 with no continuous emission. The 250 cap leaves
        // room for a second burst that overlaps the first.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 150, 200) });

        // Full 3D sphere — particles fly in every direction equally.
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.5f;

        var colorOverLife = ps.colorOverLifetime;
        colorOverLife.enabled = true;
        // White tint over the whole life — particle color comes from mat._BaseColor.
        // Fade from full alpha to invisible over the particle's lifetime
        // so the particles don't linger visibly once the burst is done.
        var alphaGrad = new Gradient();
        alphaGrad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 0.5f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) }
        );
        colorOverLife.color = new ParticleSystem.MinMaxGradient(alphaGrad);

        var sizeOverLife = ps.sizeOverLifetime;
        sizeOverLife.enabled = true;
        var curve = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.5f, 0.85f),
            new Keyframe(1f, 0f)
        );
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, curve);

        // Stop and clear so nothing is visible until Play at the explosion.
        ps.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }
}
