using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Cinemachine;

using TMPro;

/// <summary>
/// Place on a lever prefab to control a door that opens when the allowed character pulls it.
/// The door moves along a configurable local-space axis over a configurable duration.
/// </summary>
public class LeverDoorController : MonoBehaviour
{
    /// <summary>
    /// Designers can pick which character can pull the lever for this door.
    /// Top  – Breadwin (top character).
    /// Bottom – Matchstick (bottom character).
    /// </summary>
    public enum CharacterSide { Top, Bottom }

    [Header("Interaction")]
    [SerializeField] private float   detectionRadius         = 3f;

    [Tooltip("Seconds to wait after the animation finishes before opening the door.")]
    [SerializeField] private float   postAnimationDelay      = 0.1f;

    [Header("Character")]
    [Tooltip("Which character is allowed to pull this lever.")]
    [SerializeField] private CharacterSide allowedCharacter  = CharacterSide.Top;

    [Tooltip("CharacterSwitchManager — resolved at runtime if left null.")]
    [SerializeField] private CharacterSwitchManager switchManager;

    [Tooltip("Top character Movement — resolved at runtime if left null.")]
    [SerializeField] private Movement topCharacter;

    [Tooltip("Bottom character Movement — resolved at runtime if left null.")]
    [SerializeField] private Movement bottomCharacter;

    [Tooltip("Assign InputSystem_Actions asset.")]
    [SerializeField] private InputActionAsset inputActionAsset;

    [Header("Lever Animation")]
    [Tooltip("Animator on the lever handle child. Leave null to skip.")]
    [SerializeField] private Animator        leverAnimator;

    [Header("Interact Prompt (optional)")]
    [SerializeField] private TextMeshPro interactPrompt;    // auto-found child if left null
    [SerializeField] private float       promptFadeSpeed = 5f;
    [SerializeField] private float       promptBobAmplitude = 0.12f;
    [SerializeField] private float       promptBobSpeed     = 1.4f;

    [Header("Door")]
    [Tooltip("The Transform that physically moves when this lever is pulled.")]
    [SerializeField] private Transform targetDoor;

    [Tooltip("Local-space axis along which the door slides. " +
             "(0, 1, 0) = slide up, (0, -1, 0) = slide down.")]
    [SerializeField] private Vector3 openAxis        = new Vector3(0f, 1f, 0f);

    [Tooltip("Distance in world units the door travels.")]
    [SerializeField] private float   openDistance    = 3f;

    [Tooltip("Seconds the door takes to reach the fully open position.")]
    [SerializeField] private float   openDuration    = 3.5f;

    [Header("Turret Activation (optional)")]
    [Tooltip("Turrets to activate when this lever is pulled. Each turret will " +
             "grow out and begin firing independently. Leave empty if a " +
             "CinematicDoorSequence manages turret activation for this lever.")]
    [SerializeField] private TurretController[] turretsToActivate;

    [Header("Cinematic Override")]
    [Tooltip("If true, the lever sequence will NOT restore the character's input " +
             "after the lever animation completes. Set this when a CinematicDoorSequence " +
             "is managing input for both characters across the full cutscene.")]
    [SerializeField] private bool suppressAutoInputRestore = false;

    [Tooltip("If true, the door will NOT open automatically when the lever is pulled. " +
             "Call TriggerDoorOpen() from a LeverDoorOverviewSequence so the door only " +
             "starts moving once the cinematic camera has arrived at it.")]
    [SerializeField] private bool suppressDoorOpen = false;

    public bool IsPulled { get; private set; }

    /// <summary>Exposes the configured character side so external sequences can validate before driving input.</summary>
    public CharacterSide AllowedCharacter => allowedCharacter;

    /// <summary>
    /// Fires once when the lever is successfully pulled, before the door opens.
    /// CinematicDoorSequence subscribes to this instead of polling IsPulled.
    /// </summary>
    public event Action OnLeverPulled;

    /// <summary>
    /// Called by CinematicDoorSequence before it takes control so the lever
    /// sequence skips its own input restore.
    /// </summary>
    public void EnableCinematicMode() => suppressAutoInputRestore = true;

    /// <summary>
    /// Called by LeverDoorOverviewSequence before it takes control, so the door
    /// does not start moving until the cinematic camera has arrived at it.
    /// </summary>
    public void SuppressDoorOpen() => suppressDoorOpen = true;

    /// <summary>
    /// Called by LeverDoorOverviewSequence once the overview camera has reached
    /// the door, to start the open animation on cue.
    /// </summary>
    public void TriggerDoorOpen()
    {
        // This does not check IsPulled, so every call starts another slide from the door's current
        // position.
        if (targetDoor != null)
            StartCoroutine(OpenDoor());
    }

    [Header("Door Emissives")]
    [Tooltip("MeshRenderer that is lit from the very start of the scene — no lever input " +
             "needed. ExitBOT → assign BottomEmissive. ExitTOP → assign TopEmissive.")]
    [SerializeField] private MeshRenderer prelitRenderer;

    [Tooltip("MeshRenderer that fades in when this lever is pulled. " +
             "ExitBOT → assign TopEmissive. ExitTOP → assign BottomEmissive.")]
    [SerializeField] private MeshRenderer triggeredRenderer;

    [Header("Screen-shake")]
    [Tooltip("CinemachineImpulseSource — attach one to the virtual camera or a nearby GO. " +
             "Leave null to skip screen-shake.")]
    [SerializeField] private CinemachineImpulseSource impulseSource;

    [Tooltip("Strength of each individual shake pulse.")]
    [SerializeField] private float impulseStrength   = 0.1f;

    [Tooltip("Seconds between sustained rumble pulses while the door is moving.")]
    [SerializeField] private float impulseInterval   = 0.08f;

    [Tooltip("Extra pulses fired at the moment the door starts moving (initial thud).")]
    [SerializeField] private int   impulseBurstCount = 4;

    [Tooltip("HDR emission colour applied to both renderers. Match the existing door glow stones.")]
    [SerializeField] private Color glowColor   = new Color(0f, 4.80317f, 10.793f, 1f);
    [Tooltip("Peak intensity multiplier on top of glowColor. Raise for extra bloom.")]
    [SerializeField] private float glowIntensity    = 2f;
    [Tooltip("Seconds for the triggered emissive to fade in after the lever is pulled.")]
    [SerializeField] private float glowFadeInDuration = 1.5f;

    /// <summary>
    /// The emission property ID is cached once for all instances.
    /// </summary>
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");

    private InputAction _interactAction;
    private float       _promptAlpha;
    private Vector3     _promptLocalOrigin;
    private Material    _promptMat;

    // Instanced materials — created in Start() so SharedMaterial is never mutated.
    private Material[]  _prelitMats;
    private Material[]  _triggeredMats;

    // Cached at Pull() time so PullSequence() has a reliable reference even after
    // the player leaves detection range during the lever animation.
    private Movement    _cachedAllowedMovement;

    /// <summary>
    /// Shared between OpenDoor and RumbleWhileDoorMoves, which stops rumbling once the door reaches
    /// it.
    /// </summary>
    private Vector3     _doorTarget;

    private void Awake()
    {
        if (interactPrompt == null)
        {
            Transform found = transform.Find("LeverInteractPrompt");
            if (found != null)
                interactPrompt = found.GetComponent<TextMeshPro>();
        }
        if (interactPrompt != null)
        {
            // The prompt starts hidden and then fades in and out through _promptAlpha.
            interactPrompt.alpha = 0f;
            // The rest position is recorded before any bobbing, so the bob always stays centred on
            // it.
            _promptLocalOrigin   = interactPrompt.transform.localPosition;
            ApplyEmissiveWhiteStyle(interactPrompt);
            // The glowing copy of the font material that the style made, kept to destroy it later.
            _promptMat = interactPrompt.fontSharedMaterial;
        }

        if (leverAnimator == null)
        {
            Transform handle = transform.Find("SM_Lever2_Handle");
            if (handle != null) leverAnimator = handle.GetComponent<Animator>();
        }

        // Keep the Animator disabled at rest; it is only enabled during the pull sequence.
        if (leverAnimator != null) leverAnimator.enabled = false;

        if (inputActionAsset != null)
        {
            // Enable the "Interact" action from the assigned input asset.
            _interactAction = inputActionAsset.FindAction("Player/Interact");
            // The action is enabled here, but pulls are read from the keyboard and gamepad
            // directly in WasInteractPressedThisFrame.
            _interactAction?.Enable();
        }
    }

    private void Start()
    {
        if (switchManager == null)
            switchManager = CharacterSwitchManager.Instance;

        // Fields set in the Inspector are kept; the scene search only fills the missing ones.
        if (topCharacter == null || bottomCharacter == null)
            ResolveCharacters();

        _prelitMats    = InstanceAndEnableEmission(prelitRenderer,    glowColor, glowIntensity);
        // Starting at zero intensity means the triggered glow is dark until the lever is pulled.
        _triggeredMats = InstanceAndEnableEmission(triggeredRenderer, glowColor, 0f);
    }

    private void OnDestroy()
    {
        _interactAction?.Disable();
        // Material instances made at runtime are not released with the object, so they are
        // destroyed here.
        DestroyMats(_prelitMats);
        DestroyMats(_triggeredMats);
        if (_promptMat != null) Destroy(_promptMat);
    }

    private void Update()
    {
        // After the pull, the prompt and input are no longer processed.
        if (IsPulled) return;

        bool inRange = IsAllowedCharacterActiveAndInRange();
        UpdateInteractPrompt(inRange);

        if (!inRange) return;

        if (WasInteractPressedThisFrame()) Pull();
    }

    /// <summary>
    /// Creates a runtime material instance from <paramref name="renderer"/>.sharedMaterial
    /// (so SharedMaterial is never mutated), enables the EMISSION keyword, and sets the
    /// initial emission colour. Returns a one-element array (or empty if renderer is null).
    /// </summary>
    private Material[] InstanceAndEnableEmission(MeshRenderer renderer, Color col, float intensity)
    {
        if (renderer == null)
            return System.Array.Empty<Material>();

        // Reading renderer.material clones the shared material on first access and assigns the
        // clone to this renderer.
        Material instance = renderer.material; // creates & caches a unique instance
        instance.EnableKeyword("_EMISSION");
        instance.SetColor(EmissionColorID, col * intensity);

        return new[] { instance };
    }

    /// <summary>
    /// Scales emission on every already-instanced material in the array by a 0-1 factor.
    /// Called during the fade-in — does NOT create new material instances.
    /// </summary>
    private static void ApplyEmissiveScale(Material[] mats, Color col, float intensity, float scale)
    {
        if (mats == null) return;
        Color emissionColor = col * (intensity * scale);
        foreach (var m in mats)
            m?.SetColor(EmissionColorID, emissionColor);
    }

    private static void DestroyMats(Material[] mats)
    {
        if (mats == null) return;
        foreach (var m in mats)
            if (m != null) Destroy(m);
    }

    /// <summary>Fades the triggered renderer's emissive from 0 to full over <see cref="glowFadeInDuration"/> seconds.</summary>
    private IEnumerator FadeInTriggeredGlow()
    {
        float elapsed = 0f;
        while (elapsed < glowFadeInDuration)
        {
            elapsed += Time.deltaTime;
            // If the duration is zero or less, the loop is skipped and the final line sets full
            // glow.
            float t = Mathf.Clamp01(elapsed / glowFadeInDuration);
            ApplyEmissiveScale(_triggeredMats, glowColor, glowIntensity, t);
            yield return null;
        }
        ApplyEmissiveScale(_triggeredMats, glowColor, glowIntensity, 1f);
    }

    private void ResolveCharacters()
    {
        var all = FindObjectsByType<Movement>(FindObjectsSortMode.None);
        foreach (var c in all)
        {
            if (!c.CompareTag("Player")) continue;
            // Characters at or above y = 0 count as top, and the first match on each side wins.
            if (c.transform.position.y >= 0f)
                topCharacter    = topCharacter    == null ? c : topCharacter;
            else
                bottomCharacter = bottomCharacter == null ? c : bottomCharacter;
        }
    }

    /// <summary>The Movement reference for the character this lever is paired with.</summary>
    private Movement AllowedMovement
        => allowedCharacter == CharacterSide.Top ? topCharacter : bottomCharacter;

    private bool IsAllowedCharacterActiveAndInRange()
    {
        Movement allowed = AllowedMovement;
        if (switchManager == null || allowed == null) return false;
        // Only the character that is currently switched in can pull the lever.
        if (switchManager.ActiveCharacter != allowed) return false;

        float sqrRadius = detectionRadius * detectionRadius;
        if ((allowed.transform.position - transform.position).sqrMagnitude > sqrRadius) return false;

        // Only allow the pull while the allowed character is in a stable grounded state.
        // Airborne, moving, dashing or burrowing all bypass the
        // lever so the player doesn't accidentally trigger the door mid-action.
        if (!allowed.isGrounded)     return false;
        // A small dead zone lets stick drift under 0.1 still count as standing still.
        if (Mathf.Abs(allowed.moveInput.x) > 0.1f) return false;
        if (allowed.IsDashing)       return false;
        if (allowed.IsBurrowing)     return false;

        return true;
    }

    private bool WasInteractPressedThisFrame()
    {
        // W, E and Up arrow each count as interact here.
        if (Keyboard.current != null &&
            (Keyboard.current.wKey.wasPressedThisFrame ||
             Keyboard.current.eKey.wasPressedThisFrame ||
             Keyboard.current.upArrowKey.wasPressedThisFrame))
            return true;

        // Gamepad face-up button (Y on Xbox, Triangle on PlayStation).
        var pad = Gamepad.current;
        if (pad != null && pad.buttonNorth.wasPressedThisFrame) return true;

        return false;
    }

    private void Pull()
    {
        IsPulled = true;
        // Listeners run before the character is frozen and before any animation plays.
        OnLeverPulled?.Invoke();
        GameAudioManager.Instance?.Play(
            GameAudioManager.Instance.leverPull, transform.position);

        // The character is cached because AllowedMovement can change if the characters are
        // resolved again.
        _cachedAllowedMovement = AllowedMovement;
        // Input is only handed back later in PullSequence, unless cinematic mode suppresses it.
        _cachedAllowedMovement?.FreezeInPlace();

        StartCoroutine(PullSequence());
    }

    private IEnumerator PullSequence()
    {
        StartCoroutine(FadeOutPrompt());

        if (leverAnimator != null)
        {
            // Enable the Animator so the lever clip plays.
            leverAnimator.enabled = true;
            // The state info is not valid until the Animator has been evaluated once.
            yield return null; // wait one frame so the Animator starts evaluating

            // Wait for the current clip to finish, then disable so the lever
            // stays in its final pose.
            yield return new WaitUntil(() =>
                leverAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f);
            leverAnimator.enabled = false;
        }

        if (postAnimationDelay > 0f)
            yield return new WaitForSeconds(postAnimationDelay);

        // In cinematic mode, the sequence that took control must restore input itself.
        if (!suppressAutoInputRestore && _cachedAllowedMovement != null)
        {
            _cachedAllowedMovement.inputEnabled = true;
        }

        if (turretsToActivate != null)
        {
            foreach (var turret in turretsToActivate)
                turret?.Activate();
        }

        // Fade in the triggered emissive renderer over glowFadeInDuration seconds.
        StartCoroutine(FadeInTriggeredGlow());

        // When door opening is suppressed, TriggerDoorOpen has to start it later.
        if (!suppressDoorOpen && targetDoor != null)
            yield return StartCoroutine(OpenDoor());
    }

    private IEnumerator OpenDoor()
    {
        // Convert the local-space open axis to world space so the door slides in the
        // correct world direction. If the door has no parent, the axis is used as-is.
        Vector3 worldOpenDir = (targetDoor.parent != null)
            ? targetDoor.parent.TransformDirection(openAxis.normalized)
            : openAxis.normalized;

        Vector3 startPos  = targetDoor.position;
        // For example, a start at (0,0,0) with the default up axis and a distance of 3 gives a
        // target of (0,3,0) when the door has no parent.
        _doorTarget       = startPos + worldOpenDir * openDistance;

        // ── Door audio ────────────────────────────────────────────────────
        GameAudioManager.Instance?.PlayCharacter(
            GameAudioManager.Instance.doorOpen, null);

        // ── Burst + sustained rumble ──────────────────────────────────────
        // Burst: a few heavier pulses the instant the door starts moving.
        // Sustained: lighter pulses every impulseInterval seconds until the
        // door reaches its target, so the player feels it rumbling throughout.
        StartCoroutine(RumbleWhileDoorMoves());

        float elapsed = 0f;
        while (elapsed < openDuration)
        {
            elapsed         += Time.deltaTime;
            // SmoothStep eases both ends; when elapsed is half of openDuration, t is 0.5.
            float t          = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / openDuration));
            targetDoor.position = Vector3.Lerp(startPos, _doorTarget, t);
            yield return null;
        }

        // The door is snapped to the target because the last frame can stop short of it.
        targetDoor.position = _doorTarget;

        // Arrival thud — a single moderate punch when the door finishes opening.
        ScreenShakeManager.Instance?.ShakeCoopDoorOpened();
    }

    private IEnumerator RumbleWhileDoorMoves()
    {
        // Initial burst.
        ScreenShakeManager.Instance?.ShakeCoopDoorBurst();

        for (int i = 0; i < impulseBurstCount; i++)
        {
            // Burst pulses come at half the interval; the defaults give 4 pulses 0.04 s apart.
            yield return new WaitForSeconds(impulseInterval * 0.5f);
            ScreenShakeManager.Instance?.ShakeCoopDoorPulse();
        }

        // Sustained rumble — light pulses until the door stops moving.
        while (targetDoor != null && Vector3.Distance(targetDoor.position, _doorTarget) > 0.01f)
        {
            ScreenShakeManager.Instance?.ShakeCoopDoorPulse();
            yield return new WaitForSeconds(impulseInterval);
        }
    }

    private void UpdateInteractPrompt(bool inRange)
    {
        if (interactPrompt == null) return;

        float target = inRange ? 1f : 0f;
        // At a speed of 5, a full fade from 0 to 1 takes 0.2 s.
        _promptAlpha  = Mathf.MoveTowards(_promptAlpha, target, Time.deltaTime * promptFadeSpeed);
        interactPrompt.alpha = _promptAlpha;

        if (Camera.main != null)
            interactPrompt.transform.forward = Camera.main.transform.forward;

        if (_promptAlpha > 0.01f)
        {
            // The bob is a sine wave at promptBobSpeed cycles per second; the defaults move it
            // ±0.12 units at 1.4 Hz.
            float bob = Mathf.Sin(Time.time * promptBobSpeed * Mathf.PI * 2f) * promptBobAmplitude;
            interactPrompt.transform.localPosition = _promptLocalOrigin + Vector3.up * bob;
        }
    }

    /// <summary>
    /// Gives the prompt text a white, emission-style glow using an instanced copy of its font material.
    /// </summary>
    private static void ApplyEmissiveWhiteStyle(TextMeshPro tmp)
    {
        tmp.color = Color.white;

        if (tmp.fontSharedMaterial == null) return;

        // A new material is made so the glow does not change the shared font material used by
        // other text.
        var mat = new Material(tmp.fontSharedMaterial);
        mat.EnableKeyword(ShaderUtilities.Keyword_Glow);
        mat.SetColor(ShaderUtilities.ID_GlowColor,  Color.white);
        mat.SetFloat(ShaderUtilities.ID_GlowOuter,  0.25f);
        mat.SetFloat(ShaderUtilities.ID_GlowOffset, 0f);
        mat.SetFloat(ShaderUtilities.ID_GlowInner,  0.05f);
        mat.SetFloat(ShaderUtilities.ID_GlowPower,  0.5f);
        tmp.fontMaterial = mat;
    }

    private IEnumerator FadeOutPrompt()
    {
        if (interactPrompt == null) yield break;
        while (_promptAlpha > 0f)
        {
            _promptAlpha         = Mathf.MoveTowards(_promptAlpha, 0f, Time.deltaTime * promptFadeSpeed);
            interactPrompt.alpha = _promptAlpha;
            yield return null;
        }
        // The prompt is deactivated once it has faded, because Update stops moving it after the
        // pull.
        interactPrompt.gameObject.SetActive(false);
    }
}
