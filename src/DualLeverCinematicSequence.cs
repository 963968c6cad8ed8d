using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Handles both cinematic sequences — one for the TOP character/camera and one for the BOTTOM
/// character/camera — triggered by a single pull event from LeverDoorController.OnLeverPulled.
///
/// Merging both into one trigger guarantees both reveals start on the exact same frame.
///
/// ─── PLAY MODE FLOW ────────────────────────────────────────────────────────────────────────────
///  Player pulls ONE lever. Both characters freeze. Both cameras animate independently.
///
///  TOP half (Top Split Screen Brain):
///    1. Place the top cinematic camera on the top character at gameplay FOV and activate it.
///    2. Pan from the player character to the ExitTOP door framing, then zoom to its preset FOV.
///    3. Door starts opening. An impulse thud plus a few rumble pulses play in sync.
///    4. Hold while the door opens.
///    5. Fade the top half to black.
///    6. Cut back to gameplay camera, then expand the iris open. Top character resumes control.
///
///  BOTTOM half (Bottom Split Screen Brain):
///    1. Place the bottom cinematic camera on the bottom character at gameplay FOV and activate it.
///    2. Pan from the player character to the turret framing, then zoom to its preset FOV.
///    3. Hold briefly, then activate the turret.
///    4. Wait until the breakable door is destroyed (with a safety timeout).
///    5. Hold briefly on the aftermath.
///    6. Send the turret back to its dormant state.
///    7. Fade the bottom half to black.
///    8. Cut back to gameplay camera, then expand the iris open. Bottom character resumes control.
///
/// Key design rules:
/// • Each half has its own CinemachineBrain, resolved by GameObject name.
/// • Return trips set their brain's default blend to Cut for a couple of frames, then restore it.
/// • SuppressDoorOpen is called on the levers in Start() so the doors only open when the
///   cinematic sequence triggers them.
/// </summary>
public class DualLeverCinematicSequence : MonoBehaviour
{
    [Header("Trigger")]
    [Tooltip("The lever whose pull fires both cinematic sequences at the same time.")]
    [SerializeField] private LeverDoorController lever;

    [Header("Characters")]
    [Tooltip("Top character Movement. Resolved at runtime if left null.")]
    [SerializeField] private Movement topCharacter;
    [Tooltip("Bottom character Movement. Resolved at runtime if left null.")]
    [SerializeField] private Movement bottomCharacter;

    // Resolved at runtime — matched by GameObject name so no manual Inspector wiring needed.
    private CinemachineBrain _topBrain;
    private CinemachineBrain _bottomBrain;

    [Header("Top Sequence — ExitTOP Door")]
    [Tooltip("CinemachineCamera wired to the TOP split-screen brain. Position it to frame the ExitTOP door at its final resting point.")]
    [SerializeField] private CinemachineCamera topCinematicCamera;
    [Tooltip("Optional: a separate LeverDoorController that owns the ExitTOP door. Leave null to use the main lever's own targetDoor.")]
    [SerializeField] private LeverDoorController topDoorLever;
    [Tooltip("CinemachineImpulseSource on the top cinematic camera. Fires a shake burst the moment the ExitTOP door starts opening. Leave null to skip top-camera shake.")]
    [SerializeField] private CinemachineImpulseSource topDoorImpulseSource;

    [Header("Bottom Sequence — Turret / Breakable Door")]
    [Tooltip("CinemachineCamera wired to the BOTTOM split-screen brain. Position it to frame the plant turret and the breakable door.")]
    [SerializeField] private CinemachineCamera bottomCinematicCamera;
    [Tooltip("TurretController to activate. Must have 'Single Shot' ticked.")]
    [SerializeField] private TurretController turret;
    [Tooltip("BreakableDoor that the turret destroys. Used to detect the destruction moment.")]
    [SerializeField] private BreakableDoor breakableDoor;

    [Header("Camera Priority")]
    [Tooltip("Priority given to the cinematic cameras while they are active. Must exceed any StaticCameraZone activePriority (default 20). 100 is safe.")]
    [SerializeField] private int cinematicPriority = 100;

    [Header("Screen Transition")]
    [Tooltip("Seconds to fade each half to black at the END of its cinematic segment before the camera snaps back to the gameplay camera.")]
    [SerializeField] private float fadeToBlackDuration = 0.5f;
    [Tooltip("Seconds for the Ori-style circular iris-open once the gameplay camera is live.")]
    [SerializeField] private float fadeFromBlackDuration = 0.9f;

    [Tooltip("Seconds to wait after enabling the top camera for the brain to complete its blend.")]
    [SerializeField] private float topBlendDuration = 1.2f;
    [Tooltip("Seconds for the top camera to pan from the top character to the ExitTOP door.")]
    [SerializeField] private float topTravelDuration = 3f;
    [Tooltip("Easing curve for the top camera pan (time 0→1, value 0→1).")]
    [SerializeField] private AnimationCurve topTravelCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [Tooltip("Strength of the initial door-open thud impulse on the top camera.")]
    [SerializeField] private float topDoorImpulseStrength = 0.3f;
    [Tooltip("Number of extra pulse thumps to fire after the initial thud.")]
    [SerializeField] private int topDoorImpulseBurstCount = 3;
    [Tooltip("Seconds between sustained rumble pulses while the top door travels.")]
    [SerializeField] private float topDoorImpulseInterval = 0.12f;
    [Tooltip("Seconds to hold on the ExitTOP door AFTER it starts opening, before fading to black.")]
    [SerializeField] private float topHoldDuration = 3.5f;
    [Tooltip("Seconds to animate the top camera's FOV from gameplay FOV to its preset overview FOV once the pan finishes. 0 = instant snap.")]
    [SerializeField] private float topFovZoomDuration = 0.6f;

    [Tooltip("Seconds to wait after enabling the bottom camera for the brain to complete its blend.")]
    [SerializeField] private float bottomBlendDuration = 1.2f;
    [Tooltip("Seconds for the bottom camera to pan from the bottom character to the turret area.")]
    [SerializeField] private float bottomTravelDuration = 3f;
    [Tooltip("Easing curve for the bottom camera pan (time 0→1, value 0→1).")]
    [SerializeField] private AnimationCurve bottomTravelCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [Tooltip("Seconds to animate the bottom camera's FOV from gameplay FOV to its preset overview FOV once the pan finishes. 0 = instant snap.")]
    [SerializeField] private float bottomFovZoomDuration = 0.6f;
    [Tooltip("Seconds to hold the framed view before activating the turret. Gives the player time to read the scene.")]
    [SerializeField] private float bottomHoldBeforeActivation = 0.8f;
    [Tooltip("Seconds to hold on the aftermath after the door breaks, before fading to black.")]
    [SerializeField] private float bottomHoldAfterDestruction = 1.5f;

    private bool _played;
    private int  _activeSequences;

    // ─── UNITY EVENTS ─────────────────────────────────────────────────────────

    private void Start()
    {
        if (topCharacter == null || bottomCharacter == null)
            ResolveCharacters();

        ResolveBrains();

        // Both cinematic cameras stay inactive until the pull so their high priority cannot take
        // over either half earlier.
        topCinematicCamera?.gameObject.SetActive(false);
        bottomCinematicCamera?.gameObject.SetActive(false);

        if (lever != null)
        {
            // The main lever is put in cinematic mode and its own door open is held back. That
            // door opens only through TriggerDoorOpen in the top sequence.
            lever.EnableCinematicMode();
            lever.SuppressDoorOpen();
            lever.OnLeverPulled             += OnLeverPulled;
        }

        // Suppress the open on the top door independently when a separate lever controls it.
        if (topDoorLever != null && topDoorLever != lever)
            topDoorLever.SuppressDoorOpen();
    }

    private void OnDestroy()
    {
        // This unsubscribes so the lever does not call back into a destroyed component.
        if (lever != null)
            lever.OnLeverPulled -= OnLeverPulled;
    }

    // ─── SEQUENCE ─────────────────────────────────────────────────────────────

    private void OnLeverPulled()
    {
        // This is a one-shot guard, so later pulls of the lever are ignored once the sequence has
        // played.
        if (_played) return;
        _played = true;
        StartCoroutine(RunBothSequences());
    }

    private IEnumerator RunBothSequences()
    {
        FreezeCharacters();

        // This is set before either coroutine starts because a sequence with no camera decrements
        // it right away, during StartCoroutine.
        _activeSequences = 2;
        StartCoroutine(TopSequence());
        StartCoroutine(BottomSequence());

        // Both character controls are restored only after both halves have finished. Each sequence
        // must decrement the counter exactly once on every exit path, including its early exit, or
        // this wait never ends.
        yield return new WaitUntil(() => _activeSequences <= 0);
        RestoreCharacters();
    }

    private IEnumerator TopSequence()
    {
        if (topCinematicCamera == null) { _activeSequences--; yield break; }

        // ── 1. Cut straight to the cinematic framing. ───────────────────────
        Vector3 restPos = topCinematicCamera.transform.position;
        float cinematicFov = topCinematicCamera.Lens.FieldOfView;
        // If there is no manager or gameplay camera, this falls back to the cinematic FOV. The two
        // values are then equal, and AnimateFov snaps instead of zooming.
        float gameplayFov  = DividedCameraManager.Instance?.TopVirtualCamera?.Lens.FieldOfView ?? cinematicFov;
        // This keeps the depth of the physical camera so only X and Y change during the pan.
        // Without that camera, it keeps the preset depth.
        float topCamZ      = DividedCameraManager.Instance?.TopPhysicalCamera?.transform.position.z ?? restPos.z;

        if (topCharacter != null)
            topCinematicCamera.transform.position = new Vector3(
                topCharacter.transform.position.x,
                topCharacter.transform.position.y,
                topCamZ);

        SetCameraFov(topCinematicCamera, gameplayFov);
        // This must exceed every other camera priority on the brain, or the cinematic camera will
        // not go live.
        topCinematicCamera.Priority  = cinematicPriority;
        topCinematicCamera.gameObject.SetActive(true);
        yield return new WaitForSeconds(topBlendDuration);

        // ── 2. Pan to the ExitTOP door framing. ─────────────────────────────
        Vector3 characterPos = topCinematicCamera.transform.position;
        float t = 0f;
        while (t < topTravelDuration)
        {
            t += Time.deltaTime;
            // On the last frame t can pass the duration. For example, t = 3.016 with a duration of
            // 3 clamps to 1, so the curve is never sampled beyond 1.
            float eased = topTravelCurve.Evaluate(Mathf.Clamp01(t / topTravelDuration));
            topCinematicCamera.transform.position = Vector3.Lerp(characterPos, restPos, eased);
            yield return null;
        }
        // This snaps to the exact framing in case the curve does not end at exactly 1.
        topCinematicCamera.transform.position = restPos;
        // The zoom starts only after the pan, so the move happens at gameplay FOV.
        yield return StartCoroutine(AnimateFov(topCinematicCamera, gameplayFov, cinematicFov, topFovZoomDuration));

        // ── 3. Trigger the ExitTOP door open and fire impulses simultaneously.
        LeverDoorController doorLever = topDoorLever != null ? topDoorLever : lever;
        doorLever?.TriggerDoorOpen();

        if (topDoorImpulseSource != null)
        {
            // The thud uses full strength and the follow-up pulses use half. With the defaults,
            // that is 0.3, then 0.15 three times at 0.12 s, 0.24 s and 0.36 s. PulseShake is not
            // awaited, so it runs during the hold.
            topDoorImpulseSource.GenerateImpulse(Vector3.down * topDoorImpulseStrength);
            StartCoroutine(PulseShake(
                topDoorImpulseSource, topDoorImpulseBurstCount,
                topDoorImpulseInterval, topDoorImpulseStrength * 0.5f));
        }

        // ── 4. Hold while the door opens. ───────────────────────────────────
        yield return new WaitForSeconds(topHoldDuration);

        // ── 5. Fade top half to black, then cut back to gameplay camera. ────
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.FadeHalf(
                true, 0f, 1f, fadeToBlackDuration));

        yield return StartCoroutine(CutToGameplayCam(_topBrain, topCinematicCamera));

        // ── 6. Iris open. Top character resumes control. ────────────────────
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.CircularRevealHalf(
                true, fadeFromBlackDuration,
                new Vector2(0.5f, 0.5f)));

        _activeSequences--;
    }

    private IEnumerator BottomSequence()
    {
        if (bottomCinematicCamera == null) { _activeSequences--; yield break; }

        // ── 1. Cut straight to the cinematic framing. ───────────────────────
        Vector3 restPos    = bottomCinematicCamera.transform.position;
        float cinematicFov = bottomCinematicCamera.Lens.FieldOfView;
        float gameplayFov  = DividedCameraManager.Instance?.BottomVirtualCamera?.Lens.FieldOfView ?? cinematicFov;
        float bottomCamZ   = DividedCameraManager.Instance?.BottomPhysicalCamera?.transform.position.z ?? restPos.z;

        if (bottomCharacter != null)
            bottomCinematicCamera.transform.position = new Vector3(
                bottomCharacter.transform.position.x,
                bottomCharacter.transform.position.y,
                bottomCamZ);

        SetCameraFov(bottomCinematicCamera, gameplayFov);
        bottomCinematicCamera.Priority  = cinematicPriority;
        bottomCinematicCamera.gameObject.SetActive(true);
        yield return new WaitForSeconds(bottomBlendDuration);

        // ── 2. Pan to the turret framing. ───────────────────────────────────
        Vector3 characterPos = bottomCinematicCamera.transform.position;
        float t = 0f;
        while (t < bottomTravelDuration)
        {
            t += Time.deltaTime;
            float eased = bottomTravelCurve.Evaluate(Mathf.Clamp01(t / bottomTravelDuration));
            bottomCinematicCamera.transform.position = Vector3.Lerp(characterPos, restPos, eased);
            yield return null;
        }
        bottomCinematicCamera.transform.position = restPos;
        yield return StartCoroutine(AnimateFov(bottomCinematicCamera, gameplayFov, cinematicFov, bottomFovZoomDuration));

        // ── 3. Hold so the player reads the framing before the turret fires. ─
        yield return new WaitForSeconds(bottomHoldBeforeActivation);

        // ── 4. Activate the turret.
        //    Subscribe to OnDoorDestroyed before firing so we don't miss the moment.
        bool doorDestroyed = false;
        // This subscribes before Activate so a destruction raised during activation is still seen.
        if (breakableDoor != null)
            breakableDoor.OnDoorDestroyed += () => doorDestroyed = true;

        turret?.Activate();

        // ── 5. Hold until the door is destroyed (or a safety timeout fires). ─
        float waitTime = 0f;
        // The hard cap is 30 s of wait time. The loop also ends once the door reference compares
        // to null, such as after the door is destroyed. Either way, the aftermath hold still
        // plays.
        while (!doorDestroyed && waitTime < 30f)
        {
            if (breakableDoor == null) break;
            waitTime += Time.deltaTime;
            yield return null;
        }

        yield return new WaitForSeconds(bottomHoldAfterDestruction);

        // ── 6. Send the turret back to its dormant state.
        if (turret != null)
        {
            turret.GoToDormant();
            var plantAnim = turret.GetComponent<TurretPlantAnimator>();
            // This waits for the plant's EmergeDuration so the fade starts after the turret has
            // settled. Without the animator, it waits 0.7 s.
            yield return new WaitForSeconds(plantAnim != null ? plantAnim.EmergeDuration : 0.7f);
        }

        // ── 7. Fade bottom half to black, then cut back to gameplay camera.
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.FadeHalf(
                false, 0f, 1f, fadeToBlackDuration));

        yield return StartCoroutine(CutToGameplayCam(_bottomBrain, bottomCinematicCamera));

        // ── 8. Iris open. Bottom character resumes control. ─────────────────
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(ScreenFader.Instance.CircularRevealHalf(
                false, fadeFromBlackDuration,
                new Vector2(0.5f, 0.5f)));

        _activeSequences--;
    }

    /// <summary>
    /// Switches the half back to its gameplay camera with an instant Cut (blend set to Cut for
    /// this half's brain), then restores the brain's previous default blend.
    /// </summary>
    private IEnumerator CutToGameplayCam(CinemachineBrain brain, CinemachineCamera cinematicCam)
    {
        // The default value is never applied, because restoring is gated on hasBrain.
        CinemachineBlendDefinition prevBlend = default;
        bool hasBrain = brain != null;

        if (hasBrain)
        {
            prevBlend = brain.DefaultBlend;
            // The blend is switched to Cut before the camera is disabled, so the brain's reaction
            // to losing the live camera is an instant cut and not a blend out of black.
            brain.DefaultBlend = new CinemachineBlendDefinition
            {
                Style = CinemachineBlendDefinition.Styles.Cut,
                Time  = 0f,
            };
        }

        // Deactivating the cinematic camera hands the half back to whichever gameplay camera has
        // the highest remaining priority.
        cinematicCam.gameObject.SetActive(false);

        // Two frames so Cinemachine re-evaluates and picks the next active camera with the Cut.
        yield return null;
        yield return null;

        // The previous blend is restored only after the cut has been taken, so later camera
        // changes in this half blend as before.
        if (hasBrain)
            brain.DefaultBlend = prevBlend;
    }

    // ─── IMPULSE HELPERS ──────────────────────────────────────────────────────

    /// <summary>Fires repeated downward impulse pulses at a fixed interval for rumble.</summary>
    private IEnumerator PulseShake(CinemachineImpulseSource source, int count, float interval, float strength)
    {
        for (int i = 0; i < count; i++)
        {
            // The wait comes before each pulse so the first one does not land on the same frame as
            // the initial thud.
            yield return new WaitForSeconds(interval);
            source.GenerateImpulse(Vector3.down * strength);
        }
    }

    // ─── CHARACTER FREEZE / RESTORE ───────────────────────────────────────────

    private void FreezeCharacters()
    {
        topCharacter?.FreezeInPlace();
        bottomCharacter?.FreezeInPlace();
        CharacterSwitchManager.Instance?.SetAllInputEnabled(false);
    }

    private void RestoreCharacters()
    {
        // Only the input flags are re-enabled here. FreezeInPlace was called on each character at
        // the start of the sequence.
        if (topCharacter != null) topCharacter.inputEnabled = true;
        if (bottomCharacter != null) bottomCharacter.inputEnabled = true;
        CharacterSwitchManager.Instance?.SetAllInputEnabled(true);
    }

    // ─── UTILITIES ────────────────────────────────────────────────────────────

    private void ResolveCharacters()
    {
        var movements = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        foreach (var m in movements)
        {
            if (!m.CompareTag("Player")) continue;
            // Characters at or above y = 0 count as top and those below as bottom. In each half
            // the first match found wins, and a slot filled in the Inspector is kept.
            if (m.transform.position.y >= 0f)
                topCharacter    = topCharacter    == null ? m : topCharacter;
            else
                bottomCharacter = bottomCharacter == null ? m : bottomCharacter;
        }
    }

    /// <summary>
    /// Finds the two split-screen CinemachineBrains by matching "Top" / "Bottom" in their
    /// GameObject names.
    /// </summary>
    private void ResolveBrains()
    {
        var brains = FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None);
        foreach (var brain in brains)
        {
            string brainName = brain.gameObject.name;
            // Because of the else-if, a brain whose name contains both "Top" and "Bottom" can only
            // fill the top slot while that slot is empty. The first match of each kind wins.
            if (_topBrain    == null && brainName.Contains("Top"))    _topBrain    = brain;
            else if (_bottomBrain == null && brainName.Contains("Bottom")) _bottomBrain = brain;
        }

        if (_topBrain == null)
            Debug.LogWarning("[DualLeverCinematicSequence] Could not find a CinemachineBrain with " +
                             "'Top' in its name. The top half will skip the Cut and rely on the default blend.", this);
        if (_bottomBrain == null)
            Debug.LogWarning("[DualLeverCinematicSequence] Could not find a CinemachineBrain with " +
                             "'Bottom' in its name. The bottom half will skip the Cut and rely on the default blend.", this);
    }

    /// <summary>Sets the camera's vertical FOV directly on its Lens. Does not touch Priority.</summary>
    private static void SetCameraFov(CinemachineCamera cam, float fov)
    {
        if (cam == null) return;
        // Lens is a struct, so the copy has to be written back for the change to take effect.
        LensSettings lens = cam.Lens;
        lens.FieldOfView = fov;
        cam.Lens = lens;
    }

    /// <summary>
    /// Smoothly animates the camera's vertical FOV from fromFov to toFov over duration seconds.
    /// Snaps directly to toFov if duration is 0 or the two values are already equal.
    /// </summary>
    private static IEnumerator AnimateFov(CinemachineCamera cam, float fromFov, float toFov, float duration)
    {
        // A null camera also lands here, and SetCameraFov ignores it.
        if (cam == null || duration <= 0f || Mathf.Approximately(fromFov, toFov))
        {
            SetCameraFov(cam, toFov);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out. The clamp keeps the final overshooting frame at exactly
            // toFov, for example 60→40 ends at 40.
            float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            SetCameraFov(cam, Mathf.Lerp(fromFov, toFov, eased));
            yield return null;
        }

        // This sets the exact target after the loop in case the last step fell short.
        SetCameraFov(cam, toFov);
    }
}
