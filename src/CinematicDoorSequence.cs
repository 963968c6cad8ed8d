using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Drives a split-screen-aware cinematic sequence triggered by LeverDoorController:
///   1. Both characters are frozen in place.
///   2. The shared 2D camera transitions to a static overview (CinematicOverviewCam).
///   3. A brief hold, then the turret plant animates in.
///   4. The turret activates and starts fire-cycling on its own.
///   5. We hold until the BreakableDoor reports it has been destroyed.
///   6. A short beat lets the impact land, then the turret retracts.
///   7. The camera returns to gameplay framing and characters regain control.
///
/// Setup: attach to any GameObject in the scene. Assign the lever, both character
/// Movements, both CinemachineCameras, the turret, and the target door.
///
/// IMPORTANT: the LeverDoorController must have:
///   - 'Suppress Auto Input Restore' ticked (Inspector)
///   - 'Turrets To Activate' left empty so it doesn't double-activate the turret
/// </summary>
public class CinematicDoorSequence : MonoBehaviour
{
    [Header("Trigger")]
    [Tooltip("The LeverDoorController whose pull fires this cinematic. Must have 'Suppress Auto Input Restore' ticked and 'Turrets To Activate' empty.")]
    [SerializeField] private LeverDoorController lever;

    [Header("Characters")]
    [Tooltip("Top character Movement. Both will be frozen for the duration of the cinematic.")]
    [SerializeField] private Movement topCharacter;
    [Tooltip("Bottom character Movement. Both will be frozen for the duration of the cinematic.")]
    [SerializeField] private Movement bottomCharacter;

    [Header("Camera")]
    [Tooltip("The static overview CinemachineCamera that frames the turret and door.")]
    [SerializeField] private CinemachineCamera cinematicCamera;
    [Tooltip("Fallback: if Cinematic Camera is not assigned, the script will find a GameObject with this name at runtime.")]
    [SerializeField] private string cinematicCameraName = "CinematicOverviewCam";
    [Tooltip("Priority set on the cinematic camera when active. Must exceed any StaticCameraZone priority (default 20). 100 is safe.")]
    [SerializeField] private int cinematicPriority = 100;
    [Tooltip("Seconds to wait after activating the cinematic camera for the brain blend-in to complete.")]
    [SerializeField] private float cameraBlendDuration = 1.2f;
    [Tooltip("Seconds to animate the cinematic camera FOV from gameplay to the preset overview FOV, starting once the blend completes. 0 = instant.")]
    [SerializeField] private float fovZoomDuration = 0.6f;
    [Tooltip("True if the cinematic camera is wired to the TOP split-screen brain. False (default) if it is wired to the BOTTOM brain. Controls which screen half fades and which iris-opens.")]
    [SerializeField] private bool isTopCamera = false;

    [Header("Turret & Door")]
    [Tooltip("The TurretController to activate. Must have 'Single Shot' ticked.")]
    [SerializeField] private TurretController turret;
    [Tooltip("The BreakableDoor the turret will destroy. Used to detect the destruction moment.")]
    [SerializeField] private BreakableDoor breakableDoor;
    [Tooltip("Seconds to hold the overview shot before the turret activates.")]
    [SerializeField] private float holdBeforeActivation = 0.8f;
    [Tooltip("Seconds to hold on the destruction before fading to black.")]
    [SerializeField] private float holdAfterDestruction = 1.5f;

    [Header("Screen Transition")]
    [Tooltip("Seconds to fade the camera half to black at the end of the cinematic.")]
    [SerializeField] private float fadeToBlackDuration = 0.5f;
    [Tooltip("Seconds for the Ori-style circular iris reveal once the gameplay camera is live.")]
    [SerializeField] private float fadeFromBlackDuration = 0.9f;

    /// <summary>
    /// Fires once when the cinematic ends and the player has regained control over
    /// both characters.
    /// </summary>
    public event System.Action OnSequenceComplete;

    /// <summary>
    /// This set-once flag means the cinematic plays at most once per scene load, even if the lever
    /// fires again.
    /// </summary>
    private bool _played;
    private CinemachineBrain _brain;

    // ---------------------------------------------------------------
    void Start()
    {
        // Auto-resolve the lever: use the first lever in the scene restricted to the Bottom character.
        if (lever == null)
        {
            LeverDoorController[] levers = FindObjectsByType<LeverDoorController>(FindObjectsSortMode.None);
            foreach (var l in levers)
            {
                // The fallback picks the first Bottom-restricted lever, and the search order is
                // unspecified, so with several such levers assign this explicitly.
                if (l.AllowedCharacter == LeverDoorController.CharacterSide.Bottom)
                {
                    lever = l;
                    break;
                }
            }
        }

        // The lever is switched into cinematic mode before this object subscribes to
        // OnLeverPulled.
        lever?.EnableCinematicMode();

        // Hide the cinematic camera so it doesn't affect the gameplay view.
        // Disabling the GameObject removes it from Cinemachine's registry entirely,
        // which is the only way to guarantee it won't influence the brain.
        // We re-enable it in SetCameraActive() when the sequence starts.
        if (cinematicCamera == null && !string.IsNullOrEmpty(cinematicCameraName))
        {
            var go = GameObject.Find(cinematicCameraName);
            if (go != null) cinematicCamera = go.GetComponent<CinemachineCamera>();
        }

        if (cinematicCamera != null)
        {
            // An ImpulseListener is added so impulses such as the door break can shake this camera
            // as well.
            cinematicCamera.gameObject.SetActive(false);
            if (cinematicCamera.GetComponent<CinemachineImpulseListener>() == null)
                cinematicCamera.gameObject.AddComponent<CinemachineImpulseListener>();
        }

        // Auto-resolve characters if not wired.
        if (topCharacter == null || bottomCharacter == null)
            ResolveCharacters();

        // Needed only for the hard cut on return. Without a brain the return uses the normal
        // blend.
        ResolveBrain();

        // Subscribing in Start means a lever pull before Start has run is not seen.
        if (lever != null)
            lever.OnLeverPulled += OnLeverPulled;
    }

    void OnDestroy()
    {
        if (lever != null)
            lever.OnLeverPulled -= OnLeverPulled;
    }

    private void OnLeverPulled()
    {
        // The guard is set before starting, so repeat pulls during the sequence are ignored.
        if (_played) return;
        _played = true;
        StartCoroutine(CinematicSequence());
    }

    private IEnumerator CinematicSequence()
    {
        FreezeCharacters();

        // Snap the cinematic camera to the player cameras' current FOV up front
        // and activate it simultaneously, so the Cinemachine blend in/out between
        // gameplay and the cinematic shot is a pure location change with zero
        // FOV change during the transition itself.
        float overviewFov = cinematicCamera != null ? cinematicCamera.Lens.FieldOfView : 0f;
        // The gameplay FOV is taken from the same split-screen half that the cinematic camera is
        // wired to.
        CinemachineCamera playerCam = isTopCamera ? DividedCameraManager.Instance?.TopVirtualCamera : DividedCameraManager.Instance?.BottomVirtualCamera;
        // With no player camera, the travel FOV equals the overview FOV, so the later zoom becomes
        // an instant set.
        float travelFov = playerCam != null ? playerCam.Lens.FieldOfView : overviewFov;
        // The FOV is set before the camera is enabled, so the blend-in interpolates position only.
        if (cinematicCamera != null)
            SetCameraFov(cinematicCamera, travelFov);

        // Give the cinematic camera priority above any StaticCameraZone before
        // activating it, so the brain blends toward the overview shot using the
        // brain's default blend.
        if (cinematicCamera != null)
            cinematicCamera.Priority = cinematicPriority;

        // Enable the cinematic camera now — the brain begins blending to it.
        SetCameraActive(true);

        // Wait for the brain blend-in to finish before triggering the turret activation.
        yield return new WaitForSeconds(cameraBlendDuration);

        // Animate FOV from gameplay framing to the locked overview FOV over a beat
        // so the zoom reads as a deliberate move rather than a snap.
        yield return StartCoroutine(AnimateFov(cinematicCamera, travelFov, overviewFov, fovZoomDuration));

        // The overview FOV is captured before the FOV overwrite and restored by AnimateFov, so the
        // authored lens value is kept after the sequence.
        yield return new WaitForSeconds(holdBeforeActivation);

        // Detect destruction.
        bool doorDestroyed = false;
        // The lambda is never unsubscribed. It only sets a captured local, so a later event is
        // harmless.
        if (breakableDoor != null)
            breakableDoor.OnDoorDestroyed += () => doorDestroyed = true;

        // Activate the turret.
        if (turret != null) turret.Activate();

        // Wait for destruction.
        float doorWaitTimer = 0f;
        // The loop gives up after 30 s so the cinematic cannot soft-lock if the door never breaks.
        // Unity's null check also ends it if the door object is destroyed.
        while (!doorDestroyed && doorWaitTimer < 30f)
        {
            if (breakableDoor == null) break; // Door was destroyed elsewhere
            doorWaitTimer += Time.deltaTime;
            yield return null;
        }

        // After a timeout this hold still runs, so the sequence always reaches the restore steps.
        yield return new WaitForSeconds(holdAfterDestruction);

        // Retract the turret.
        if (turret != null)
            turret.GoToDormant();

        // Wait for retract animation to finish before fading.
        if (turret != null)
            yield return new WaitForSeconds(turret.GetComponent<TurretPlantAnimator>()?.EmergeDuration ?? 0.7f);

        // Fade to black on the cinematic camera's own half before cutting back.
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.FadeHalf(isTopCamera, 0f, 1f, fadeToBlackDuration));

        // Cut the brain to gameplay with zero blend so the player never sees the
        // camera return to them through their screen half. The original blend
        // definition is restored afterwards so every subsequent gameplay transition
        // keeps the brain's normal blend.
        yield return StartCoroutine(CutToGameplayCam());

        // Reveal the same perspective with an Ori-style iris from the centre.
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.CircularRevealHalf(
                isTopCamera, fadeFromBlackDuration, new Vector2(0.5f, 0.5f)));

        // Control returns only after the iris reveal finishes.
        RestoreCharacters();
        OnSequenceComplete?.Invoke();
    }

    private IEnumerator CutToGameplayCam()
    {
        // Temporarily zero out the DefaultBlend so the deactivation produces a
        // hard cut. Two-frame delay is enough for Cinemachine to complete the
        // blend evaluation before we restore the original blend definition.
        CinemachineBlendDefinition? prevBlend = null;
        // Without a brain the camera is just disabled, and the brain's normal blend plays.
        bool hasBrain = _brain != null;
        if (hasBrain)
        {
            prevBlend = _brain.DefaultBlend;
            _brain.DefaultBlend = new CinemachineBlendDefinition
            {
                Style = CinemachineBlendDefinition.Styles.Cut,
                Time  = 0f
            };
        }

        // Disabling the camera, rather than lowering its priority, removes it from the brain,
        // which then falls back to the gameplay camera.
        SetCameraActive(false);
        // The restore waits two frames so the brain has processed the deactivation with the Cut
        // blend before the old blend returns.
        yield return null;
        yield return null;

        if (hasBrain && prevBlend.HasValue)
            _brain.DefaultBlend = prevBlend.Value;
    }

    // -------------------------------------------------------
    // Character control
    // -------------------------------------------------------

    private void FreezeCharacters()
    {
        topCharacter?.FreezeInPlace();
        bottomCharacter?.FreezeInPlace();
        // The switch manager is disabled as well as the characters, so the player cannot swap
        // control during the cinematic.
        CharacterSwitchManager.Instance?.SetAllInputEnabled(false);
    }

    private void RestoreCharacters()
    {
        // The cinematic is the end of the puzzle beat, so input is explicitly
        // restored on both characters here.
        if (topCharacter != null)
            topCharacter.inputEnabled = true;
        // Input is set on each character and through the switch manager.
        if (bottomCharacter != null)
            bottomCharacter.inputEnabled = true;
        CharacterSwitchManager.Instance?.SetAllInputEnabled(true);
    }

    // -------------------------------------------------------
    // Camera control
    // -------------------------------------------------------

    private void SetCameraActive(bool active)
    {
        if (cinematicCamera == null) return;
        cinematicCamera.gameObject.SetActive(active);
    }

    private void ResolveBrain()
    {
        // isTopCamera is the split-screen source of truth. DividedCameraManager's brain
        // fields can still be null when child cameras enable earlier in the frame.
        string half = isTopCamera ? "Top" : "Bottom";
        var brains = FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None);
        foreach (var b in brains)
        {
            // A name substring match is used, so any brain whose name contains "Top" or "Bottom"
            // qualifies, and the first one found wins.
            if (b.gameObject.name.Contains(half))
            {
                _brain = b;
                return;
            }
        }
        Debug.LogWarning($"[CinematicDoorSequence] Could not find a CinemachineBrain containing '{half}' in its name. The Cut-on-return will be skipped.", this);
    }

    /// <summary>
    /// Fills any unassigned character from the Player-tagged Movements. One at
    /// Y >= 0 is the Top character; one below is the Bottom character.
    /// </summary>
    private void ResolveCharacters()
    {
        // Unlike Checkpoint, an assigned slot is kept here, and the first match on each side wins.
        Movement[] all = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        foreach (var m in all)
        {
            if (!m.CompareTag("Player")) continue;
            if (m.transform.position.y >= 0f)
                topCharacter = topCharacter == null ? m : topCharacter;
            else
                bottomCharacter = bottomCharacter == null ? m : bottomCharacter;
        }
    }

    // -------------------------------------------------------
    // FOV nudging
    // -------------------------------------------------------

    private static void SetCameraFov(CinemachineCamera cam, float fov)
    {
        if (cam == null) return;
        // Lens is a struct, so it is copied, modified and reassigned. Changing the copy alone
        // would have no effect.
        LensSettings lens = cam.Lens;
        lens.FieldOfView = fov;
        cam.Lens = lens;
    }

    private static IEnumerator AnimateFov(CinemachineCamera cam, float fromFov, float toFov, float duration)
    {
        // The null case falls through to SetCameraFov, which returns without effect.
        if (cam == null || duration <= 0f || Mathf.Approximately(fromFov, toFov))
        {
            SetCameraFov(cam, toFov);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out. At halfway, k = 0.5, so from 40 to 60 the FOV is 50.
            float k   = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            SetCameraFov(cam, Mathf.Lerp(fromFov, toFov, k));
            yield return null;
        }
        // The end value is set exactly, because the last step may stop short.
        SetCameraFov(cam, toFov);
    }

}
