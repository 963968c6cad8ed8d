using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Attach to a standalone lever anchor.
///
/// When the top character pulls the lever:
///   1. The lever handle animator is enabled — the animator's own controller
///      graph handles the Idle→Pull transition. No direct state jump.
///   2. Script waits until the animator reports normalizedTime >= 1.0 on the current
///      clip, then disables the animator.
///   3. Sand flow begins: SandFallCutscene if assigned, otherwise SandFallMechanic directly.
/// </summary>
public class LeverInteractable : MonoBehaviour
{
    [Header("Characters")]
    [SerializeField] private CharacterSwitchManager switchManager;
    [SerializeField] private Movement       topCharacter;

    [Header("Interaction")]
    [SerializeField] private float detectionRadius = 3f;

    [Tooltip("Input action asset used to read the Interact action. Assign InputSystem_Actions.")]
    [SerializeField] private InputActionAsset inputActionAsset;

    [Header("Animation")]
    [Tooltip("Extra seconds to wait after the clip reaches normalizedTime=1 before the cutscene begins (gives the handle a moment to 'settle').")]
    [SerializeField] private float postAnimationDelay = 0.15f;

    [Tooltip("Animator on SM_Lever2_Handle. Leave null to skip animation wait.")]
    [SerializeField] private Animator leverAnimator;

    [Header("Interact Prompt (optional)")]
    [SerializeField] private TextMeshPro interactPrompt;
    [SerializeField] private float promptFadeSpeed = 5f;
    [SerializeField] private float promptBobAmplitude = 0.12f;
    [SerializeField] private float promptBobSpeed = 1.4f;
    private const float PromptGlowOuter = 0.25f;
    private const float PromptGlowPower = 0.5f;

    [Header("Outcome")]
    [Tooltip("SandFallCutscene to trigger when animation finishes. Takes priority over sandFallMechanic.")]
    [SerializeField] private SandFallCutscene sandFallCutscene;

    [Tooltip("Fallback: called directly if sandFallCutscene is not assigned.")]
    [SerializeField] private SandFallMechanic sandFallMechanic;

    [Tooltip("Optional pivot tree that falls as sand starts flowing.")]
    [SerializeField] private PivotTreeFall pivotTree;

    private bool  _pulled;
    private float _promptAlpha;
    private Vector3 _promptLocalOrigin;
    private Material _promptMat;
    private InputAction _interactAction;

    /// <summary>Broadcast when the lever is pulled.</summary>
    public event Action OnLeverPulled;

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    private void Awake()
    {
        // When LeverDoorController lives on the same GameObject, defer to it entirely.
        if (GetComponent<LeverDoorController>() != null) { enabled = false; return; }

        if (interactPrompt != null)
        {
            interactPrompt.alpha      = 0f;
            _promptLocalOrigin        = interactPrompt.transform.localPosition;
            ApplyEmissiveWhiteStyle(interactPrompt);
            // The glowing copy of the font material that the style made, kept to destroy it later.
            _promptMat = interactPrompt.fontSharedMaterial;
        }

        // Ensure animator is off until needed
        if (leverAnimator != null) leverAnimator.enabled = false;

        if (inputActionAsset != null)
        {
            _interactAction = inputActionAsset.FindAction("Player/Interact");
            _interactAction?.Enable();
        }
    }

    // Called after all Awakes in the scene — event subscriptions here are safe.
    private void Start()
    {
        if (switchManager == null) switchManager = CharacterSwitchManager.Instance;

        if (topCharacter == null)
        {
            var characters = FindObjectsByType<Movement>(FindObjectsSortMode.None);
            foreach (var c in characters)
                if (c.CompareTag("Player") && c.transform.position.y >= 0f)
                { topCharacter = c; break; }
        }

        if (sandFallCutscene == null)
            sandFallCutscene = FindFirstObjectByType<SandFallCutscene>();

        if (sandFallMechanic == null)
            sandFallMechanic = FindFirstObjectByType<SandFallMechanic>();

        // With no sand outcome available, the lever disables itself: it shows no prompt and cannot
        // be pulled.
        if (sandFallCutscene == null && sandFallMechanic == null)
            enabled = false;
    }

    private void OnDestroy()
    {
        _interactAction?.Disable();
        if (_promptMat != null) Destroy(_promptMat);
    }

    // -------------------------------------------------------------------------
    // Input
    // -------------------------------------------------------------------------

    private void Update()
    {
        if (_pulled) return;

        bool inRange = IsTopCharacterActiveAndInRange();
        UpdateInteractPrompt(inRange);

        if (!inRange) return;

        if (WasInteractPressedThisFrame())
            Pull();
    }

    private bool IsTopCharacterActiveAndInRange()
    {
        if (switchManager == null || topCharacter == null) return false;
        if (switchManager.ActiveCharacter != topCharacter) return false;
        // Squared distances avoid a square root. The default radius 3 compares against 9.
        if ((topCharacter.transform.position - transform.position).sqrMagnitude >
            detectionRadius * detectionRadius) return false;
        if (!topCharacter.isGrounded) return false;
        // Pulling is allowed only while the top character is the active one, standing still on the
        // ground, and not dashing or burrowing.
        if (Mathf.Abs(topCharacter.moveInput.x) > 0.1f) return false;
        if (topCharacter.IsDashing) return false;
        if (topCharacter.IsBurrowing) return false;
        return true;
    }

    private bool WasInteractPressedThisFrame()
    {
        // The keys are polled directly, and the Player/Interact action found in Awake is not read
        // here.
        if (Keyboard.current != null &&
            (Keyboard.current.wKey.wasPressedThisFrame ||
             Keyboard.current.eKey.wasPressedThisFrame ||
             Keyboard.current.upArrowKey.wasPressedThisFrame)) return true;

        var gp = Gamepad.current;
        if (gp != null && gp.buttonNorth.wasPressedThisFrame) return true;
        return false;
    }

    // -------------------------------------------------------------------------
    // Sequence
    // -------------------------------------------------------------------------

    private void Pull()
    {
        // _pulled is set first so Update stops polling on the same frame, which keeps a second
        // press from starting another sequence.
        _pulled = true;
        OnLeverPulled?.Invoke();
        topCharacter?.FreezeInPlace();
        StartCoroutine(PullSequence());
    }

    private IEnumerator PullSequence()
    {
        StartCoroutine(FadeOutPrompt());

        // Enable the animator so its controller plays the pull clip
        if (leverAnimator != null)
        {
            leverAnimator.enabled = true;
            // Wait one frame for the Animator to process the enable and enter the clip state.
            // Without this, normalizedTime reads the animator's idle resting value — often
            // >= 1.0 before the clip has started — causing the callback to fire immediately.
            yield return null;
            // Wait until the clip has fully played (normalizedTime reaches 1.0).
            yield return new WaitUntil(() =>
                leverAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f);
            // Freeze the animator at the pulled state so the lever handle stays still.
            leverAnimator.enabled = false;
        }

        if (postAnimationDelay > 0f)
            yield return new WaitForSeconds(postAnimationDelay);

        if (sandFallCutscene != null)
            sandFallCutscene.TriggerCutscene();
        else
            sandFallMechanic?.TriggerFall();

        // Optional pivot tree — delay until the sand flow has visually started
        if (pivotTree != null && sandFallMechanic != null)
        {
            // The handler removes itself after it runs, so the tree falls only once even if
            // OnDissolveStarted fires again.
            Action onDissolve = null;
            onDissolve = () =>
            {
                pivotTree.TriggerFall();
                sandFallMechanic.OnDissolveStarted -= onDissolve;
            };
            sandFallMechanic.OnDissolveStarted += onDissolve;
        }
        else
        {
            // Without the mechanic's dissolve event there is nothing to wait for, so the tree
            // falls straight away.
            pivotTree?.TriggerFall();
        }
    }

    // -------------------------------------------------------------------------
    // Interact Prompt
    // -------------------------------------------------------------------------

    private void UpdateInteractPrompt(bool inRange)
    {
        if (interactPrompt == null) return;

        float targetAlpha = inRange ? 1f : 0f;
        // The alpha moves at promptFadeSpeed per second. At 5, a full fade from 0 to 1 takes 0.2
        // s.
        _promptAlpha = Mathf.MoveTowards(_promptAlpha, targetAlpha, Time.deltaTime * promptFadeSpeed);
        interactPrompt.alpha = _promptAlpha;

        if (Camera.main != null)
            interactPrompt.transform.forward = Camera.main.transform.forward;

        // The bob stops once the prompt is effectively invisible, which leaves it at its last
        // offset.
        if (_promptAlpha > 0.01f)
        {
            // promptBobSpeed is in cycles per second. At 1.4 the prompt bobs 1.4 times a second by
            // ±0.12 units.
            float bob = Mathf.Sin(Time.time * promptBobSpeed * Mathf.PI * 2f) * promptBobAmplitude;
            interactPrompt.transform.localPosition = _promptLocalOrigin + Vector3.up * bob;
        }
    }

    private IEnumerator FadeOutPrompt()
    {
        if (interactPrompt == null) yield break;
        while (_promptAlpha > 0f)
        {
            _promptAlpha = Mathf.MoveTowards(_promptAlpha, 0f, Time.deltaTime * promptFadeSpeed);
            interactPrompt.alpha = _promptAlpha;
            yield return null;
        }
        interactPrompt.gameObject.SetActive(false);
    }

    private static void ApplyEmissiveWhiteStyle(TextMeshPro tmp)
    {
        tmp.color = Color.white;
        if (tmp.fontSharedMaterial == null) return;
        // The material is copied so the glow settings do not change the shared font material used
        // by other text.
        var mat = new Material(tmp.fontSharedMaterial);
        mat.EnableKeyword(ShaderUtilities.Keyword_Glow);
        mat.SetColor(ShaderUtilities.ID_GlowColor, Color.white);
        mat.SetFloat(ShaderUtilities.ID_GlowOuter,  PromptGlowOuter);
        mat.SetFloat(ShaderUtilities.ID_GlowOffset, 0f);
        mat.SetFloat(ShaderUtilities.ID_GlowInner,  0.05f);
        mat.SetFloat(ShaderUtilities.ID_GlowPower,  PromptGlowPower);
        tmp.fontMaterial = mat;
    }
}
