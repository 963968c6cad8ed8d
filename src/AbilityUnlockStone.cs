using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A stone in the world that grants one ability. When its character stands near it and
/// interacts (W / E / Up, or the gamepad's north button, as the levers read it), the stone
/// plays the ability-unlock cinematic, unlocks the ability on that character, shows the
/// ability popup, and hands the character its input back once the popup closes.
/// A stone unlocks once.
/// </summary>
public class AbilityUnlockStone : MonoBehaviour
{
    /// <summary>The abilities a stone can grant, in the order AbilityUnlockPopup names them.</summary>
    public enum AbilityType { Jump, DoubleJump, Dash, Dig, GravityShift, BurrowBoost, Redirect }

    [Header("Ability")]
    [Tooltip("The ability this stone unlocks.")]
    [SerializeField] private AbilityType abilityType = AbilityType.DoubleJump;

    [Header("Interaction")]
    [Tooltip("How close (world units) the character must stand to interact with the stone.")]
    [SerializeField] private float interactRadius = 2.5f;
    [Tooltip("Input action asset used to read the Interact action. Assign InputSystem_Actions.")]
    [SerializeField] private InputActionAsset inputActionAsset;

    private InputAction _interactAction;
    private bool _used;

    // ── Lifecycle ─────────────────────────────────────────────────────────

    private void Awake()
    {
        if (inputActionAsset != null)
        {
            _interactAction = inputActionAsset.FindAction("Player/Interact");
            _interactAction?.Enable();
        }
    }

    private void Update()
    {
        if (_used || !WasInteractPressedThisFrame()) return;
        var character = FindInteractingCharacter();
        if (character != null) StartCoroutine(UnlockSequence(character));
    }

    // ── Interaction ───────────────────────────────────────────────────────

    private bool WasInteractPressedThisFrame()
    {
        if (_interactAction != null) return _interactAction.WasPressedThisFrame();
        var kb = Keyboard.current;
        if (kb != null && (kb.wKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame))
            return true;
        var gp = Gamepad.current;
        return gp != null && gp.buttonNorth.wasPressedThisFrame;
    }

    /// <summary>The controlled character in range and on the ground, or null.</summary>
    private Movement FindInteractingCharacter()
    {
        foreach (var character in FindObjectsByType<Movement>(FindObjectsSortMode.None))
        {
            if (!character.inputEnabled || !character.isGrounded) continue;
            if ((character.transform.position - transform.position).sqrMagnitude > interactRadius * interactRadius) continue;
            return character;
        }
        return null;
    }

    // ── Unlock ────────────────────────────────────────────────────────────

    private IEnumerator UnlockSequence(Movement character)
    {
        // Set first so a second press during the sequence (or after it) does nothing.
        _used = true;
        bool isTop = character.transform.position.y >= 0f;

        GameAudioManager.Instance?.Play(GameAudioManager.Instance.abilityStoneInteract, transform.position);

        character.ClearInput();
        character.inputEnabled = false;

        var cinematic = AbilityUnlockCinematic.Instance != null
            ? AbilityUnlockCinematic.Instance.PlayCinematic(character, isTop)
            : null;
        if (cinematic != null) yield return cinematic;

        Unlock(character);

        var popup = AbilityUnlockPopup.Instance != null
            ? AbilityUnlockPopup.Instance.ShowPopup(abilityType, isTop)
            : null;
        if (popup != null) yield return popup;

        // Neither the cinematic nor a popup without its character assigned gives input back.
        if (character != null)
        {
            character.ClearBufferedInputs();
            character.inputEnabled = true;
        }
    }

    private void Unlock(Movement character)
    {
        switch (abilityType)
        {
            case AbilityType.DoubleJump:   character.HasDoubleJump = true; break;
            case AbilityType.Dash:         character.HasDash = true; break;
            case AbilityType.Dig:          Enable(character.GetComponent<DiggingAbility>()); break;
            case AbilityType.GravityShift: Enable(character.GetComponent<GravityShiftAbility>()); break;
            case AbilityType.Redirect:     Enable(character.GetComponent<RedirectAbility>()); break;
            case AbilityType.BurrowBoost:
                var digging = character.GetComponent<DiggingAbility>();
                if (digging != null) digging.HasBurrowBoost = true;
                break;
        }
    }

    private static void Enable(Behaviour ability)
    {
        if (ability != null) ability.enabled = true;
    }
}
