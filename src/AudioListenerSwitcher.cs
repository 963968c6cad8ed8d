using UnityEngine;

/// <summary>
/// Enables and disables the two AudioListeners in the scene so that exactly ONE listener
/// is active at any time — the one attached to the camera for the active character.
///
/// HOW IT WORKS:
///   Both CameraTop and CameraBottom have their own AudioListener component.
///   Only one of them should be enabled at a time.
///
///   On each CharacterSwitchManager.OnCharacterSwitched event:
///     - The listener on the newly-active character's camera is ENABLED.
///     - The other camera's listener is DISABLED.
///
///   The switcher connects to the CharacterSwitchManager automatically via Instance.
///
/// SCENE SETUP:
///   - Attach this component to any GameObject in the scene (e.g. GameAudioManager).
///   - In the Inspector, assign TopListener (AudioListener on TopCamera) and
///     BottomListener (AudioListener on BottomCamera).
///   - The character active at start is treated as the top character; this script
///     enables the top listener and disables the bottom one on start.
/// </summary>
public class AudioListenerSwitcher : MonoBehaviour
{
    [Tooltip("AudioListener on the TopCamera — active when Divided Black (top character) is active.")]
    [SerializeField] private AudioListener topListener;

    [Tooltip("AudioListener on the BottomCamera — active when Divided White (bottom character) is active.")]
    [SerializeField] private AudioListener bottomListener;

    private CharacterSwitchManager _switchManager;
    /// <summary>
    /// Whoever is active at Start is fixed as the top character for the lifetime of this component.
    /// </summary>
    private Movement               _topCharacter;

    private void Start()
    {
        _switchManager = CharacterSwitchManager.Instance;
        if (_switchManager == null)
        {
            // Without a manager, both listeners keep whatever enabled state the scene gave them.
            Debug.LogWarning("[AudioListenerSwitcher] CharacterSwitchManager not found — listener switching disabled.");
            return;
        }

        _topCharacter = _switchManager.ActiveCharacter;
        _switchManager.OnCharacterSwitched += HandleCharacterSwitched;

        // Apply the correct initial state for whoever is active right now
        SetActive(topIsActive: true);
    }

    private void OnDestroy()
    {
        if (_switchManager != null)
            _switchManager.OnCharacterSwitched -= HandleCharacterSwitched;
    }

    private void HandleCharacterSwitched()
    {
        // ActiveCharacter has already been updated by the switch manager when this fires
        bool topIsActive = (_switchManager.ActiveCharacter == _topCharacter);
        // Any active character other than the one captured at Start counts as the bottom one.
        SetActive(topIsActive);
    }

    /// <summary>
    /// When both listeners are assigned, exactly one is enabled. A missing one is skipped, leaving
    /// the other as set.
    /// </summary>
    private void SetActive(bool topIsActive)
    {
        if (topListener    != null) topListener.enabled    =  topIsActive;
        if (bottomListener != null) bottomListener.enabled = !topIsActive;
    }
}
