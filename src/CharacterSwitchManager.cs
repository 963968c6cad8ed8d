using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Hands control between the two characters of the split screen: the top one (Divided Black)
/// and the bottom one (Divided White). The top character is the active one from Awake on.
///
/// The game's Player/Switch action (Tab, gamepad left shoulder) hands control to the other
/// character: only the active character takes input, and only its GravityShiftAbility receives
/// input. ActiveCharacter changes first, then OnCharacterSwitched fires.
///
/// Cinematics and abilities use:
///   - SetSwitchingEnabled  → allow or block the switch input only
///   - SetAllInputEnabled   → input off for both characters (and so no switching), or back on
///                            for the active one
///   - SetCharactersFrozen  → hold both characters in place without input; unfreezing gives the
///                            active one its input back at once
/// </summary>
[DefaultExecutionOrder(-50)]
public class CharacterSwitchManager : MonoBehaviour
{
    public static CharacterSwitchManager Instance { get; private set; }

    [Header("Characters")]
    [Tooltip("The top character (Divided Black). Active when the level starts.")]
    [SerializeField] private Movement topCharacter;
    [Tooltip("The bottom character (Divided White).")]
    [SerializeField] private Movement bottomCharacter;

    [Header("Input")]
    [Tooltip("The game's input actions asset. Its Player/Switch action (Tab, gamepad left shoulder) swaps control.")]
    [SerializeField] private InputActionAsset inputActions;

    // ── Public state ──────────────────────────────────────────────────────────

    /// <summary>The character that has control; the top one from Awake on.</summary>
    public Movement ActiveCharacter { get; private set; }

    /// <summary>Raised after a switch; ActiveCharacter already holds the newly active character.</summary>
    public event Action OnCharacterSwitched;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private Movement[]            _characters;
    private GravityShiftAbility[] _gravityShifts;
    private bool[]                _wasKinematic;
    private InputAction           _switchAction;

    private bool _switchingEnabled = true;
    private bool _allInputEnabled  = true;
    private bool _frozen;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;

        _characters    = new[] { topCharacter, bottomCharacter };
        _gravityShifts = new GravityShiftAbility[_characters.Length];
        _wasKinematic  = new bool[_characters.Length];
        for (int i = 0; i < _characters.Length; i++)
            if (_characters[i] != null) _gravityShifts[i] = _characters[i].GetComponent<GravityShiftAbility>();

        if (inputActions != null)
        {
            // The asset is shared with the characters, so the action is enabled here and never disabled.
            _switchAction = inputActions.FindAction("Player/Switch");
            _switchAction?.Enable();
        }

        ActiveCharacter = topCharacter;
        ApplyInput();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        if (_switchAction != null && _switchAction.WasPressedThisFrame() && CanSwitch())
            SwitchCharacter();

        // Other scripts hand input back to both characters (AbilityUnlockPopup, the cinematics),
        // so the characters that must not take input are turned off again every frame, before
        // Movement and the abilities read input.
        for (int i = 0; i < _characters.Length; i++)
            if (_characters[i] != null && !MayTakeInput(_characters[i])) TakeInputAway(_characters[i]);

        SyncAbilityInput();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Allows or blocks the switch input; input and freezing are left as they are.</summary>
    public void SetSwitchingEnabled(bool enabled)
    {
        _switchingEnabled = enabled;
    }

    /// <summary>
    /// False turns input off for both characters, which also blocks switching; true gives the
    /// active character its input back (unless the characters are frozen).
    /// </summary>
    public void SetAllInputEnabled(bool enabled)
    {
        _allInputEnabled = enabled;
        ApplyInput();
    }

    /// <summary>
    /// True stops both characters and holds their bodies in place (kinematic) without input.
    /// False releases the bodies as they were and gives the active character its input back at
    /// once, also when something else (LeverInteractable's FreezeInPlace) had turned it off.
    /// Velocities are not touched on release, so a caller may launch a character right after.
    /// </summary>
    public void SetCharactersFrozen(bool frozen)
    {
        if (frozen == _frozen) return;
        _frozen = frozen;

        for (int i = 0; i < _characters.Length; i++)
        {
            Movement character = _characters[i];
            if (character == null) continue;
            Rigidbody rb = character.GetComponent<Rigidbody>();

            if (frozen)
            {
                character.FreezeInPlace();
                if (rb == null) continue;
                _wasKinematic[i] = rb.isKinematic;
                rb.isKinematic   = true;
            }
            else if (rb != null)
                rb.isKinematic = _wasKinematic[i];
        }

        ApplyInput();
    }

    // ── Switching ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Control can only be handed over while the active character has it: not while frozen, while
    /// all input is off, or while a popup, lever pull or cinematic holds its input; and not while
    /// the game is paused.
    /// </summary>
    private bool CanSwitch()
    {
        return _switchingEnabled
            && ActiveCharacter != null && ActiveCharacter.inputEnabled
            && OtherCharacter() != null
            && Time.timeScale > 0f;
    }

    private void SwitchCharacter()
    {
        ActiveCharacter = OtherCharacter();
        ApplyInput();

        UISFX.PlayCharacterSwitch();
        OnCharacterSwitched?.Invoke();
    }

    private Movement OtherCharacter() => ActiveCharacter == topCharacter ? bottomCharacter : topCharacter;

    // ── Input ─────────────────────────────────────────────────────────────────

    private bool MayTakeInput(Movement character) =>
        character == ActiveCharacter && _allInputEnabled && !_frozen;

    /// <summary>Input on for the character that may take it, off for the other.</summary>
    private void ApplyInput()
    {
        for (int i = 0; i < _characters.Length; i++)
        {
            Movement character = _characters[i];
            if (character == null) continue;
            if (MayTakeInput(character)) character.inputEnabled = true;
            else TakeInputAway(character);
        }
        SyncAbilityInput();
    }

    /// <summary>Turns input off and drops held and buffered presses, so no jump or dash fires after.</summary>
    private static void TakeInputAway(Movement character)
    {
        if (!character.inputEnabled) return;
        character.inputEnabled = false;
        character.ClearInput();
        character.ClearBufferedInputs();
    }

    /// <summary>The gravity shift reads its own keys; it receives them while its character takes input.</summary>
    private void SyncAbilityInput()
    {
        for (int i = 0; i < _characters.Length; i++)
            if (_gravityShifts[i] != null)
                _gravityShifts[i].ReceiveInput = _characters[i] == ActiveCharacter && _characters[i].inputEnabled;
    }
}
