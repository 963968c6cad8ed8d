using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Overview cinematic that plays after a lever/chain trigger:
///   1. Both characters freeze.
///   2. The single overview CinemachineCamera is activated (a field, not created at runtime).
///   3. Cinemachine blends to it over cameraBlendDuration seconds.
///   4. holdDuration seconds of hold.
///   5. Optional travel shot: camera pans from chosen character to the locked final position.
///   6. Deferred doors are opened once the camera has arrived at the door.
///   7. ScreenFader.Instance.FadeHalf() fades this brain's half of the divider to black.
///   8. The overview camera is disabled on a hard cut back to the gameplay camera.
///   9. ScreenFader.Instance.CircularRevealHalf() iris-opens the half again.
///  10. Characters get their input back.
/// </summary>
public class LeverDoorOverviewSequence : MonoBehaviour
{
    /// <summary>
    /// If both triggers are set, both subscribe; the _played guard still limits it to one playback.
    /// </summary>
    [Header("Trigger — pick ONE")]
    [Tooltip("The lever that kicks off this overview directly on pull. Leave null if using Chain trigger instead.")]
    [SerializeField] private LeverDoorController lever;
    [Tooltip("Play this overview after the referenced CinematicDoorSequence completes. Leave null if using Lever trigger instead.")]
    [SerializeField] private CinematicDoorSequence chainAfter;

    [Header("Characters")]
    [Tooltip("Top character Movement. Both characters are frozen for the duration.")]
    [SerializeField] private Movement topCharacter;
    [Tooltip("Bottom character Movement. Both characters are frozen for the duration.")]
    [SerializeField] private Movement bottomCharacter;

    [Header("Camera")]
    [Tooltip("Priority set on the overview camera when active. Must exceed any StaticCameraZone priority (default 20). 100 is safe.")]
    [SerializeField] private int cinematicPriority = 100;
    [Tooltip("CinemachineCamera framing the door at its FINAL position.")]
    [SerializeField] private CinemachineCamera overviewCamera;
    [Tooltip("True if the overview camera is wired to the TOP split-screen brain. " +
             "False (default) if wired to the BOTTOM brain. Controls which screen " +
             "half fades and which iris-opens on return.")]
    [SerializeField] private bool isTopCamera;
    [Tooltip("Seconds to wait after activating the overview camera for the brain " +
             "blend-in to complete.")]
    [SerializeField] private float cameraBlendDuration = 1.2f;
    [Tooltip("Seconds to hold the overview shot (or travel duration for travel shots).")]
    [SerializeField] private float holdDuration = 4f;

    [Header("Travel Shot (optional)")]
    [Tooltip("Start the camera at a character's position and pan to the final door position.")]
    [SerializeField] private TravelStartPoint travelStartFrom = TravelStartPoint.None;

    /// <summary>
    /// None means a static shot at the camera's authored position.
    /// </summary>
    public enum TravelStartPoint { None, TopCharacter, BottomCharacter }

    [Header("Screen Transition")]
    [Tooltip("Seconds to fade the camera half to black at the end of the cinematic.")]
    [SerializeField] private float fadeToBlackDuration = 0.5f;
    [Tooltip("Seconds for the Ori-style circular iris reveal once the gameplay camera is live.")]
    [SerializeField] private float fadeFromBlackDuration = 0.9f;
    [Tooltip("Easing curve for the travel shot pan (time 0→1, value 0→1).")]
    [SerializeField] private AnimationCurve travelCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("Door Timing")]
    [Tooltip("When true, the lever's door open is suppressed and triggered by this " +
             "sequence only once the camera has arrived at the door.")]
    [SerializeField] private bool deferDoorUntilCameraArrives = true;
    [Tooltip("Optional: a LeverDoorController whose door should be deferred when using " +
             "Chain trigger (lever field is null). The door opens once the camera arrives " +
             "at the door position.")]
    [SerializeField] private LeverDoorController deferredDoorLever;
    [Tooltip("Extra seconds to hold on the door AFTER the camera arrives (travel shots " +
             "only). For static shots, Hold Duration already serves this purpose — " +
             "set this to 0.")]
    [SerializeField] private float postArrivalHoldDuration = 2f;

    private bool  _played;
    private CinemachineBrain _brain;

    // -------------------------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------------------------

    private void Start()
    {
        if (topCharacter == null || bottomCharacter == null)
            ResolveCharacters();

        // Ensure overview camera starts disabled and has an impulse listener
        if (overviewCamera != null)
        {
            var ocGo = overviewCamera.gameObject;
            // The overview camera must start inactive so it does not win priority over the
            // gameplay camera before the trigger fires.
            ocGo.SetActive(false);

            if (ocGo.GetComponent<CinemachineImpulseListener>() == null)
                ocGo.AddComponent<CinemachineImpulseListener>();
        }

        ResolveBrain();

        // The lever is put in cinematic mode, so it leaves input to RestoreCharacters at the end.
        lever?.EnableCinematicMode();
        if (lever != null)
            lever.OnLeverPulled += OnTriggered;

        // Door suppression is set up in Start so it is in place before any pull can happen. The
        // door then opens only through TriggerDoorOpen in the sequence.
        if (deferDoorUntilCameraArrives && lever != null)
            lever.SuppressDoorOpen();

        if (deferDoorUntilCameraArrives && deferredDoorLever != null)
            deferredDoorLever.SuppressDoorOpen();

        if (chainAfter != null)
            chainAfter.OnSequenceComplete += OnTriggered;
    }

    private void OnDestroy()
    {
        if (lever != null)
            lever.OnLeverPulled -= OnTriggered;

        if (chainAfter != null)
            chainAfter.OnSequenceComplete -= OnTriggered;
    }

    // -------------------------------------------------------------------------
    // Entry points
    // -------------------------------------------------------------------------

    private void OnTriggered()
    {
        // This is a one-shot guard. Both the lever and the chain can call in, but the sequence
        // runs at most once per component lifetime.
        if (_played) return;
        _played = true;
        StartCoroutine(OverviewSequence());
    }

    // -------------------------------------------------------------------------
    // Core sequence
    // -------------------------------------------------------------------------

    private IEnumerator OverviewSequence()
    {
        // --- 1. Freeze both characters ---
        FreezeCharacters();

        // --- 2. Determine camera mode ---
        Vector3 endPosition   = overviewCamera != null ? overviewCamera.transform.position : Vector3.zero;
        // A travel shot needs a camera and a character to start from; if the chosen one was never
        // found, this falls back to a static shot so the camera does not stay parked at the door.
        bool    isTravelShot  = travelStartFrom != TravelStartPoint.None && overviewCamera != null;

        if (isTravelShot)
        {
            Movement startTarget = travelStartFrom == TravelStartPoint.TopCharacter
                ? topCharacter : bottomCharacter;

            if (startTarget != null)
                overviewCamera.transform.position = new Vector3(
                    startTarget.transform.position.x,
                    startTarget.transform.position.y,
                    endPosition.z);
            else
                isTravelShot = false;
        }

        // --- 3 & 4. Set cinematic priority and activate the overview camera ---
        if (overviewCamera != null)
            overviewCamera.Priority = cinematicPriority;

        SetCameraActive(true);

        // --- Intro wait for brain blend (lets the blend finish before hold/travel) ---
        yield return new WaitForSeconds(cameraBlendDuration);

        // --- 5. Hold or Travel ---
        if (isTravelShot)
        {
            Vector3 startPosition = overviewCamera.transform.position; // at character
            float   elapsed       = 0f;

            // Use holdDuration as the travel duration for travel shots too.
            float travelDuration = holdDuration;
            // Travel shots reuse holdDuration as their pan time. For example, holdDuration 4 with
            // a 60 fps frame step of about 0.0167 s takes about 240 frames to reach t = 1.
            while (elapsed < travelDuration)
            {
                elapsed += Time.deltaTime;
                float t = travelCurve.Evaluate(Mathf.Clamp01(elapsed / travelDuration));
                overviewCamera.transform.position = Vector3.Lerp(startPosition, endPosition, t);
                yield return null;
            }
            // The loop can overshoot or stop just short of the end point, so the camera is snapped
            // exactly onto the door framing.
            overviewCamera.transform.position = endPosition;

            if (deferDoorUntilCameraArrives && lever != null)
                lever.TriggerDoorOpen();

            if (deferDoorUntilCameraArrives && deferredDoorLever != null)
                deferredDoorLever.TriggerDoorOpen();

            // Extra linger on the door AFTER camera arrival.
            if (postArrivalHoldDuration > 0f)
                yield return new WaitForSeconds(postArrivalHoldDuration);
        }
        else
        {
            // Static: Hold Duration serves as both blend-settle AND door-linger time.
            if (deferDoorUntilCameraArrives && lever != null)
                lever.TriggerDoorOpen();

            if (deferDoorUntilCameraArrives && deferredDoorLever != null)
                deferredDoorLever.TriggerDoorOpen();

            // For static shots the door opens at the start of the hold, so holdDuration is how
            // long the player watches it open.
            yield return new WaitForSeconds(holdDuration);
        }

        // --- 7. Fade this brain's half to black ---
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(
                ScreenFader.Instance.FadeHalf(isTopCamera, 0f, 1f, fadeToBlackDuration));

        // --- 8. Disable overview; brain falls back to gameplay camera ---
        yield return StartCoroutine(CutToGameplayCam());

        // --- 9. Iris-open reveal ---
        if (ScreenFader.Instance != null)
            yield return StartCoroutine(
                ScreenFader.Instance.CircularRevealHalf(isTopCamera, fadeFromBlackDuration,
                    new Vector2(0.5f, 0.5f)));

        // --- 10. Unfreeze ---
        RestoreCharacters();
    }

    /// <summary>
    /// Briefly disables DefaultBlend so the brain switches cameras on a hard cut
    /// instead of blending back to the gameplay camera.
    /// </summary>
    private IEnumerator CutToGameplayCam()
    {
        // The blend is swapped for a zero-time Cut only while the overview camera turns off, and
        // the previous blend is put back after two frames, so later camera changes keep their
        // usual blend.
        CinemachineBlendDefinition prevBlend = default;
        bool hasBrain = _brain != null;

        if (hasBrain)
        {
            prevBlend = _brain.DefaultBlend;
            _brain.DefaultBlend = new CinemachineBlendDefinition
            {
                Style = CinemachineBlendDefinition.Styles.Cut,
                Time  = 0f,
            };
        }

        SetCameraActive(false);

        // Two frames: first for the disable to propagate, second for the brain
        // to settle on a clean state before we restore the blend definition.
        yield return null;
        // Restoring the blend on the same frame as the disable could let the brain read the old
        // blend and ease back instead of cutting.
        yield return null;

        if (hasBrain)
            _brain.DefaultBlend = prevBlend;
    }

    // -------------------------------------------------------------------------
    // Character freeze / restore
    // -------------------------------------------------------------------------

    private void FreezeCharacters()
    {
        topCharacter?.FreezeInPlace();
        bottomCharacter?.FreezeInPlace();
        // Each character is frozen directly and input is also switched off globally, so neither
        // can move during the shot.
        CharacterSwitchManager.Instance?.SetAllInputEnabled(false);
    }

    private void RestoreCharacters()
    {
        // Give input back to both referenced characters, then let
        // CharacterSwitchManager re-enable input for all characters it owns.
        if (topCharacter != null)
            topCharacter.inputEnabled = true;
        if (bottomCharacter != null)
            bottomCharacter.inputEnabled = true;
        // Input is restored only after the iris reveal has finished, so the player cannot act
        // while their half is still dark.
        CharacterSwitchManager.Instance?.SetAllInputEnabled(true);
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    /// <summary>Enables or disables the overview camera GameObject directly.</summary>
    private void SetCameraActive(bool active)
    {
        if (overviewCamera == null) return;
        overviewCamera.gameObject.SetActive(active);
    }

    private void ResolveBrain()
    {
        string half = isTopCamera ? "Top" : "Bottom";
        var brains = FindObjectsByType<CinemachineBrain>(FindObjectsSortMode.None);
        foreach (var b in brains)
        {
            // The brain is matched by a "Top" or "Bottom" substring in its GameObject name, and
            // the first match wins. If none matches, the hard cut is skipped and the return uses
            // the brain's normal blend.
            if (b.gameObject.name.Contains(half))
            {
                _brain = b;
                return;
            }
        }
        Debug.LogWarning($"[LeverDoorOverviewSequence] Could not find a CinemachineBrain containing '{half}' in its name. The Cut-on-return will be skipped.", this);
    }

    private void ResolveCharacters()
    {
        var characters = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        foreach (var c in characters)
        {
            if (!c.CompareTag("Player")) continue;
            // Characters are split by world height: y >= 0 counts as top and y < 0 as bottom. Only
            // the first tagged Movement in each half is kept, and a field already set in the
            // Inspector is never overwritten.
            if (c.transform.position.y >= 0f)
                topCharacter    = topCharacter    == null ? c : topCharacter;
            else
                bottomCharacter = bottomCharacter == null ? c : bottomCharacter;
        }
    }
}
