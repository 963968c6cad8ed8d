/*
 * Shows an overlay notice when a character gains an ability, one panel per half of the screen, and
 * blocks both characters' input until a player dismisses it. ShowPopup starts one PopupSequence
 * coroutine per half. That coroutine fills the slot from GetAbilityInfo through ApplyContent,
 * fades it in, waits a minimum time, shows a breathing hint, and waits for the shared dismiss flag
 * that Update sets. Both halves share one dismiss cycle through _activeCount,
 * _slotsReadyForDismiss, _canDismiss and _dismissRequested. The first popup to start locks
 * movement and shows the root canvas, and the last one to finish releases them. All fades use
 * unscaled time.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Singleton in-game overlay popup for ability unlock notifications.
/// One slot per character kept permanently alive; ApplyContent on the inactive slot
/// runs BEFORE SetActive(true) so the slot root is still disabled during all writes.
/// </summary>
public class AbilityUnlockPopup : MonoBehaviour
{
    /// <summary>
    /// Every top-slot field is null-checked where it is used, so a missing reference only removes
    /// that element. ValidateReferences reports the missing ones once, in Awake.
    /// </summary>
    [Header("Top Character Slot")]
    [Tooltip("Root of the top-half popup — anchored to fill the top half of the screen.")]
    [SerializeField] private RectTransform topSlotRoot;

    [Tooltip("CanvasGroup used for fade-in / fade-out on the top slot.")]
    [SerializeField] private CanvasGroup topSlotGroup;

    [Tooltip("Circle ring image tinted to the top character's accent colour.")]
    [SerializeField] private Image topIconRing;

    [Tooltip("Ability icon sprite inside the ring.")]
    [SerializeField] private Image topAbilityIcon;

    [Tooltip("Small label 'NEW ABILITY UNLOCKED'.")]
    [SerializeField] private TextMeshProUGUI topHeaderLabel;

    [Tooltip("Large ability name.")]
    [SerializeField] private TextMeshProUGUI topNameLabel;

    [Tooltip("Description paragraph.")]
    [SerializeField] private TextMeshProUGUI topDescLabel;

    [Tooltip("Dismiss hint line.")]
    [SerializeField] private TextMeshProUGUI topHintLabel;

    /// <summary>
    /// These mirror the top slot field for field; PopupSequence picks one full set by its isTop
    /// flag.
    /// </summary>
    [Header("Bottom Character Slot")]
    [Tooltip("Root of the bottom-half popup — anchored to fill the bottom half of the screen.")]
    [SerializeField] private RectTransform bottomSlotRoot;

    [Tooltip("CanvasGroup used for fade-in / fade-out on the bottom slot.")]
    [SerializeField] private CanvasGroup bottomSlotGroup;

    [Tooltip("Circle ring image tinted to the bottom character's accent colour.")]
    [SerializeField] private Image bottomIconRing;

    [Tooltip("Ability icon sprite inside the ring.")]
    [SerializeField] private Image bottomAbilityIcon;

    [Tooltip("Small label 'NEW ABILITY UNLOCKED'.")]
    [SerializeField] private TextMeshProUGUI bottomHeaderLabel;

    [Tooltip("Large ability name.")]
    [SerializeField] private TextMeshProUGUI bottomNameLabel;

    [Tooltip("Description paragraph.")]
    [SerializeField] private TextMeshProUGUI bottomDescLabel;

    [Tooltip("Dismiss hint line.")]
    [SerializeField] private TextMeshProUGUI bottomHintLabel;

    /// <summary>
    /// While at least one popup sequence is running, both characters have inputEnabled set to false
    /// and their pending input cleared, whichever half is showing.
    /// </summary>
    [Header("Characters")]
    [Tooltip("Movement component of the top character. Disabled while any popup is visible.")]
    [SerializeField] private Movement topCharacterMovement;

    [Tooltip("Movement component of the bottom character. Disabled while any popup is visible.")]
    [SerializeField] private Movement bottomCharacterMovement;

    /// <summary>
    /// With the defaults, the earliest a player can dismiss is 0.7 + 1.2 = 1.9 seconds after the
    /// slot is activated.
    /// </summary>
    [Header("Timing")]
    [Tooltip("Duration of the fade-in animation in seconds.")]
    [SerializeField] private float fadeInDuration = 0.7f;

    /// <summary>
    /// Counted in real time and only after the fade-in has finished, not from activation.
    /// </summary>
    [Tooltip("Minimum seconds the popup must be fully visible before the player can dismiss it.")]
    [SerializeField] private float minimumDisplayTime = 1.2f;

    [Tooltip("Duration of the fade-out animation in seconds.")]
    [SerializeField] private float fadeOutDuration = 0.8f;

    [Header("Dismiss Prompt")]
    [Tooltip("Text shown in the hint label prompting the player to press Space.")]
    [SerializeField] private string dismissHintText = "Press  [Space]  to continue";

    [Tooltip("Seconds for the dismiss hint to fade in after the minimum display time has elapsed.")]
    [SerializeField] private float dismissFadeInDuration = 0.6f;

    /// <summary>
    /// With 0.35 the hint's alpha swings between 0.35 and 1; at the middle of the sine wave it is
    /// Lerp(0.35, 1, 0.5) = 0.675.
    /// </summary>
    [Tooltip("Minimum alpha of the dismiss hint during its breathing animation (0 = fully transparent at trough).")]
    [SerializeField] [Range(0f, 1f)] private float dismissBreathMinAlpha = 0.35f;

    /// <summary>
    /// At 0.7 cycles per second one full breath takes about 1 / 0.7 ≈ 1.43 seconds.
    /// </summary>
    [Tooltip("Breathing cycles per second for the dismiss hint.")]
    [SerializeField] private float dismissBreathSpeed = 0.7f;

    [Tooltip("Seconds for the dismiss hint to fade out after the player presses the dismiss key.")]
    [SerializeField] private float hintFadeOutDuration = 0.25f;

    // Character accent colours — independent of ability type.
    private static readonly Color TopAccentColor = new Color(0.6f,  0.3f,  0.95f, 1f); // purple
    private static readonly Color BotAccentColor = new Color(0.95f, 0.55f, 0.1f,  1f); // orange

    /// <summary>
    /// True while a PopupSequence for that half is running, from its first step until after its
    /// fade-out; ShowPopup refuses a second popup for the same half during that time.
    /// </summary>
    private bool _showingTop;
    private bool _showingBot;
    /// <summary>
    /// Number of sequences currently running. The change from 0 to 1 locks input and shows the
    /// canvas, and the return to 0 undoes both.
    /// </summary>
    private int  _activeCount;

    /// <summary>
    /// One flag read by every running sequence's WaitUntil and by the breathing loop, so a single
    /// press ends all visible popups together.
    /// </summary>
    private bool _dismissRequested;
    /// <summary>
    /// Checked by Update before any press is accepted; it is set only once every active popup has
    /// reached its ready point.
    /// </summary>
    private bool _canDismiss;
    /// <summary>
    /// Counts the sequences that have finished their fade-in and minimum display time in the
    /// current cycle; it is reset only when a new cycle starts from zero.
    /// </summary>
    private int  _slotsReadyForDismiss;

    [Header("Root Canvas")]
    [Tooltip("CanvasGroup on the AbilityPopupCanvas root. Controls overall visibility of both slots. Must reference the CanvasGroup on AbilityPopupCanvas, not this GameObject.")]
    [SerializeField] private CanvasGroup rootCanvasGroup;

    /// <summary>
    /// Resolved in Awake: the assigned root CanvasGroup if there is one, otherwise a CanvasGroup on
    /// this GameObject, or null, in which case canvas visibility is never changed.
    /// </summary>
    private CanvasGroup _canvasGroup;

    public static AbilityUnlockPopup Instance { get; private set; }

    public bool IsShowingAny => _showingTop || _showingBot;

    private void Awake()
    {
        // Destroy(this) removes only this component, not its GameObject. The early return stops
        // the duplicate from hiding the slots that the existing instance may be showing.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;

        _canvasGroup = rootCanvasGroup != null ? rootCanvasGroup : GetComponent<CanvasGroup>();
        ValidateReferences();
        // Deactivates both slots and hides the canvas, so nothing shows until ShowPopup is called.
        HideAll();
    }

    private void OnDestroy()
    {
        // Cleared only when it still points here, so destroying a rejected duplicate does not wipe
        // the live instance.
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        // Input is ignored when nothing is showing, when a dismissal is already under way, or
        // before every active popup has reached its ready point.
        if (!IsShowingAny || _dismissRequested || !_canDismiss)
            return;

        // Keyboard.current and Gamepad.current are null when no such device is connected, so each
        // check guards its own device.
        bool spacePressed = Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame;
        bool padPressed   = Gamepad.current != null  && Gamepad.current.buttonSouth.wasPressedThisFrame;

        if (spacePressed || padPressed)
        {
            // The flag is set once per cycle, so the sound plays once; further presses are ignored
            // until a new popup resets the flag.
            _dismissRequested = true;
            UISFX.PlayPopupDismiss();
        }
    }

    /// <summary>
    /// Only logs warnings and changes nothing; rootCanvasGroup is not checked here because Awake
    /// falls back to a local CanvasGroup.
    /// </summary>
    private void ValidateReferences()
    {
        if (topSlotRoot        == null) Debug.LogWarning("[AbilityUnlockPopup] topSlotRoot is not assigned.", this);
        if (topSlotGroup       == null) Debug.LogWarning("[AbilityUnlockPopup] topSlotGroup is not assigned.", this);
        if (bottomSlotRoot     == null) Debug.LogWarning("[AbilityUnlockPopup] bottomSlotRoot is not assigned.", this);
        if (bottomSlotGroup    == null) Debug.LogWarning("[AbilityUnlockPopup] bottomSlotGroup is not assigned.", this);
        if (topIconRing        == null) Debug.LogWarning("[AbilityUnlockPopup] topIconRing is not assigned.", this);
        if (topAbilityIcon     == null) Debug.LogWarning("[AbilityUnlockPopup] topAbilityIcon is not assigned.", this);
        if (topHeaderLabel     == null) Debug.LogWarning("[AbilityUnlockPopup] topHeaderLabel is not assigned.", this);
        if (topNameLabel       == null) Debug.LogWarning("[AbilityUnlockPopup] topNameLabel is not assigned.", this);
        if (topDescLabel       == null) Debug.LogWarning("[AbilityUnlockPopup] topDescLabel is not assigned.", this);
        if (topHintLabel       == null) Debug.LogWarning("[AbilityUnlockPopup] topHintLabel is not assigned.", this);
        if (bottomIconRing     == null) Debug.LogWarning("[AbilityUnlockPopup] bottomIconRing is not assigned.", this);
        if (bottomAbilityIcon  == null) Debug.LogWarning("[AbilityUnlockPopup] bottomAbilityIcon is not assigned.", this);
        if (bottomHeaderLabel  == null) Debug.LogWarning("[AbilityUnlockPopup] bottomHeaderLabel is not assigned.", this);
        if (bottomNameLabel    == null) Debug.LogWarning("[AbilityUnlockPopup] bottomNameLabel is not assigned.", this);
        if (bottomDescLabel    == null) Debug.LogWarning("[AbilityUnlockPopup] bottomDescLabel is not assigned.", this);
        if (bottomHintLabel    == null) Debug.LogWarning("[AbilityUnlockPopup] bottomHintLabel is not assigned.", this);
    }

    private void HideAll()
    {
        SetSlotActive(topSlotRoot, topSlotGroup, false);
        SetSlotActive(bottomSlotRoot, bottomSlotGroup, false);
        SetCanvasVisible(false);
    }

    /// <summary>
    /// Activates or deactivates a slot root via SetActive.
    /// CanvasGroup.alpha is also reset so the next Show always starts from 0.
    /// </summary>
    private static void SetSlotActive(RectTransform root, CanvasGroup group, bool active)
    {
        // With no root the group alpha is left untouched as well.
        if (root == null) return;

        // The active branch sets alpha to 1, but PopupSequence does not use this method; it
        // activates slots itself and starts them at alpha 0.
        if (group != null)
            group.alpha = active ? 1f : 0f;

        root.gameObject.SetActive(active);
    }

    /// <summary>Controls overall visibility of the canvas via its CanvasGroup.</summary>
    private void SetCanvasVisible(bool visible)
    {
        // Alpha, interactable and blocksRaycasts change together, so a hidden canvas neither draws
        // nor catches pointer input.
        if (_canvasGroup == null) return;

        _canvasGroup.alpha          = visible ? 1f : 0f;
        _canvasGroup.interactable   = visible;
        _canvasGroup.blocksRaycasts = visible;
    }

    /// <summary>
    /// Shows the popup for the specified character in the respective half of the screen.
    /// </summary>
    public Coroutine ShowPopup(AbilityUnlockStone.AbilityType abilityType, bool isTopCharacter)
    {
        // A request for a half that is already showing is dropped, and the caller gets null
        // instead of a coroutine to wait on.
        if (isTopCharacter && _showingTop) return null;
        if (!isTopCharacter && _showingBot) return null;

        // The show sound plays only for accepted requests, before the sequence's first frame.
        UISFX.PlayPopupShow();
        return StartCoroutine(PopupSequence(abilityType, isTopCharacter));
    }

    private IEnumerator PopupSequence(AbilityUnlockStone.AbilityType abilityType, bool isTop)
    {
        if (isTop) _showingTop = true;
        else _showingBot = true;

        // Dismiss state is shared by both halves. A popup that arrives while the other is showing
        // joins the same cycle, but an earlier press or readiness does not carry over to it.
        _activeCount++;
        // Only the first popup of a cycle resets the ready count and applies the input lock and
        // canvas visibility; later arrivals just join.
        if (_activeCount == 1)
        {
            _dismissRequested = false;
            _canDismiss = false;
            _slotsReadyForDismiss = 0;
            SetMovementLocked(true);
            SetCanvasVisible(true);
        }
        else
        {
            _dismissRequested = false;
            _canDismiss = false;
        }

        // Ability types without a case fall through to the generic "New Ability" entry, which has
        // no icon.
        AbilityInfo info  = GetAbilityInfo(abilityType);
        Color       accent = isTop ? TopAccentColor : BotAccentColor;

        RectTransform slotRoot  = isTop ? topSlotRoot       : bottomSlotRoot;
        CanvasGroup   slotGroup = isTop ? topSlotGroup       : bottomSlotGroup;
        Image         ring      = isTop ? topIconRing        : bottomIconRing;
        Image         icon      = isTop ? topAbilityIcon     : bottomAbilityIcon;
        TextMeshProUGUI header  = isTop ? topHeaderLabel     : bottomHeaderLabel;
        TextMeshProUGUI name    = isTop ? topNameLabel       : bottomNameLabel;
        TextMeshProUGUI desc    = isTop ? topDescLabel       : bottomDescLabel;
        TextMeshProUGUI hint    = isTop ? topHintLabel       : bottomHintLabel;

        // Write content BEFORE activating — slot root is still disabled at this point,
        // so no layout rebuild is triggered by the writes.
        ApplyContent(ring, icon, header, name, desc, info, accent);

        // A missing root skips the whole display but still runs the bookkeeping below, so the
        // counters and the input lock still unwind.
        if (slotRoot == null)
        {
            Debug.LogError($"[AbilityUnlockPopup] slotRoot is null for isTop={isTop} — popup will not show. Check Inspector assignments.", this);
        }
        else
        {
            // Hide the hint fully before activating so it never flashes on fade-in start.
            if (hint != null) hint.alpha = 0f;

            // Alpha is forced to 0 right after activation, so the slot stays invisible until
            // FadeGroup begins.
            slotRoot.gameObject.SetActive(true);

            if (slotGroup != null) slotGroup.alpha = 0f;

            // Yielding an IEnumerator makes Unity run the nested fade to completion before this
            // sequence continues.
            yield return FadeGroup(slotGroup, 0f, 1f, fadeInDuration);

            // Enforce minimum display time before the player may dismiss.
            yield return new WaitForSecondsRealtime(minimumDisplayTime);

            // Signal readiness. Dismissal waits until all active popups reach this point.
            _slotsReadyForDismiss++;
            // Example: top starts, then bottom starts 0.5 s later, so _activeCount is 2. Top
            // becomes ready first: 1 < 2, so nothing happens. Bottom becomes ready: 2 >= 2, so
            // _canDismiss turns true and one press dismisses both.
            if (_slotsReadyForDismiss >= _activeCount)
                _canDismiss = true;

            // Show hint with a smooth fade-in, then hand off to the looping breathing coroutine.
            Coroutine breathCoroutine = null;
            if (hint != null)
            {
                // The hint text is written here rather than in ApplyContent, so the label stays
                // empty and transparent until dismissal is allowed.
                hint.text  = dismissHintText;
                hint.color = Color.white;
                hint.alpha = 0f;
                breathCoroutine = StartCoroutine(FadeInThenBreathe(hint));
            }

            // Wait for any player to press the dismiss key.
            yield return new WaitUntil(() => _dismissRequested);

            // Stop the breathing coroutine, then fade the hint out quickly before the panel fades.
            if (breathCoroutine != null) StopCoroutine(breathCoroutine);
            // The hint fades from whatever alpha the breathing loop left it at, then the panel
            // fade-out starts.
            if (hint != null) yield return FadeHintAlpha(hint, 0f, hintFadeOutDuration);

            yield return FadeGroup(slotGroup, 1f, 0f, fadeOutDuration);

            // The slot is only deactivated, never destroyed, so the next popup for this half
            // reuses it.
            slotRoot.gameObject.SetActive(false);
        }

        _activeCount--;
        // The clamp keeps the count from going negative, so the next popup is again treated as the
        // first of a new cycle.
        if (_activeCount <= 0)
        {
            _activeCount = 0;
            SetMovementLocked(false);
            SetCanvasVisible(false);
        }

        // Cleared last, so ShowPopup rejects this half until its fade-out has completed.
        if (isTop) _showingTop = false;
        else _showingBot = false;
    }

    /// <summary>
    /// Enables or disables the input flag of both characters' Movement components.
    /// </summary>
    private void SetMovementLocked(bool locked)
    {
        // When locking, input is disabled first and then the current and buffered input is
        // cleared, so no input captured before the lock is acted on afterwards.
        if (topCharacterMovement != null)
        {
            topCharacterMovement.inputEnabled = !locked;
            if (locked)
            {
                topCharacterMovement.ClearInput();
                topCharacterMovement.ClearBufferedInputs();
            }
        }

        if (bottomCharacterMovement != null)
        {
            bottomCharacterMovement.inputEnabled = !locked;
            if (locked)
            {
                bottomCharacterMovement.ClearInput();
                bottomCharacterMovement.ClearBufferedInputs();
            }
        }
    }

    /// <summary>
    /// Writes all visual content for a popup slot.
    /// Called while the slot root is deactivated, so writes are not immediately reflected
    /// on screen; the next SetActive(true) triggers a single fresh layout rebuild.
    /// </summary>
    private void ApplyContent(Image ring, Image icon,
                               TextMeshProUGUI header, TextMeshProUGUI name, TextMeshProUGUI desc,
                               AbilityInfo info, Color accent)
    {
        if (ring != null)
            ring.color = accent;

        if (icon != null)
        {
            // When no sprite loads, the Image is disabled instead of being drawn without a sprite;
            // the ring stays visible.
            Sprite sprite = LoadIcon(info.IconResourceName);
            icon.sprite  = sprite;
            icon.enabled = sprite != null;
        }

        if (header != null)
        {
            // The header text is fixed; only its colour depends on the character.
            header.text  = "NEW  ABILITY  UNLOCKED";
            header.color = accent;
        }

        if (name != null)
        {
            name.text  = info.DisplayName;
            name.color = Color.white;
        }

        if (desc != null)
        {
            // The accent becomes a six-digit hex code, so the key appears as
            // <color=#RRGGBB><b>[Space]</b></color> in the character's colour.
            string colorHex = ColorUtility.ToHtmlStringRGB(accent);
            string keyHtml  = $"<color=#{colorHex}><b>[{info.KeyLabel}]</b></color>";
            // Replace swaps every {key} in the template; a template without {key}, such as the
            // default entry, is shown unchanged.
            desc.text  = info.DescriptionTemplate.Replace("{key}", keyHtml);
            // Slightly translucent white, so the description reads as secondary to the full-white
            // name.
            desc.color = new Color(1f, 1f, 1f, 0.8f);
        }
    }

    /// <summary>
    /// Loads an ability icon from Resources by file name.
    /// Returns null for abilities without a dedicated sprite (Jump).
    /// </summary>
    private static Sprite LoadIcon(string resourceName)
    {
        // Jump and the fallback entry use an empty name and get no icon.
        if (string.IsNullOrEmpty(resourceName))
            return null;

        // Resources.Load returns null when no Sprite exists at that path under a Resources folder.
        return Resources.Load<Sprite>(resourceName);
    }

    /// <summary>
    /// Fades the hint label in over <see cref="dismissFadeInDuration"/>, then loops a smooth
    /// sine-curve breathing alpha between <see cref="dismissBreathMinAlpha"/> and 1.
    /// Stopped externally once the player presses the dismiss key.
    /// </summary>
    private IEnumerator FadeInThenBreathe(TextMeshProUGUI label)
    {
        float elapsed = 0f;

        // With a duration of 0 the loop is skipped and the alpha jumps straight to 1.
        while (elapsed < dismissFadeInDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            label.alpha = Mathf.Clamp01(elapsed / dismissFadeInDuration);
            yield return null;
        }
        label.alpha = 1f;

        // This loop also ends by itself once the flag is set, and PopupSequence stops it
        // explicitly at the same point.
        while (!_dismissRequested)
        {
            // The sine output in [-1, 1] is shifted and halved into t in [0, 1]; multiplying by 2π
            // and the speed gives that many full cycles per second of unscaled time.
            float t = (Mathf.Sin(Time.unscaledTime * dismissBreathSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            label.alpha = Mathf.Lerp(dismissBreathMinAlpha, 1f, t);
            yield return null;
        }
    }

    /// <summary>Fades the hint label alpha to <paramref name="to"/> over <paramref name="duration"/> seconds.</summary>
    private static IEnumerator FadeHintAlpha(TextMeshProUGUI label, float to, float duration)
    {
        if (label == null) yield break;

        // Starts from the label's current alpha rather than a fixed value, so there is no jump
        // when the fade takes over from breathing.
        float from    = label.alpha;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            label.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
            yield return null;
        }
        label.alpha = to;
    }

    /// <summary>Fades a CanvasGroup alpha from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static IEnumerator FadeGroup(CanvasGroup group, float from, float to, float duration)
    {
        // With no group the fade returns at once, so its duration is skipped rather than waited
        // out.
        if (group == null) yield break;

        float elapsed = 0f;
        group.alpha = from;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Mathf.Lerp clamps its factor to [0, 1], so a final frame that overshoots the
            // duration cannot push alpha past the target.
            group.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }

        group.alpha = to;
    }

    /// <summary>
    /// Display data for one ability: an icon path under Resources, the title, the key label, and a
    /// description in which {key} marks where the highlighted key goes.
    /// </summary>
    private struct AbilityInfo
    {
        public string IconResourceName;
        public string DisplayName;
        public string KeyLabel;
        public string DescriptionTemplate;
    }

    /// <summary>
    /// Every field is a fixed string used as display text; this method reads no input binding, so
    /// key labels must match the controls by hand.
    /// </summary>
    private static AbilityInfo GetAbilityInfo(AbilityUnlockStone.AbilityType type)
    {
        return type switch
        {
            AbilityUnlockStone.AbilityType.Jump => new AbilityInfo
            {
                IconResourceName    = "",
                DisplayName         = "Jump",
                KeyLabel            = "Space",
                DescriptionTemplate = "Press {key} to leap into the air and cross gaps.",
            },
            AbilityUnlockStone.AbilityType.DoubleJump => new AbilityInfo
            {
                IconResourceName    = "DoubleJumpAbilityIcon",
                DisplayName         = "Double Jump",
                KeyLabel            = "Space",
                DescriptionTemplate = "Press {key} again while airborne to reach even greater heights.",
            },
            AbilityUnlockStone.AbilityType.Dash => new AbilityInfo
            {
                IconResourceName    = "DashAbilityIcon",
                DisplayName         = "Dash",
                KeyLabel            = "Shift",
                DescriptionTemplate = "Press {key} to burst forward and cover ground instantly.",
            },
            AbilityUnlockStone.AbilityType.Dig => new AbilityInfo
            {
                IconResourceName    = "BurrowAbilityIcon",
                DisplayName         = "Burrow",
                KeyLabel            = "Shift",
                DescriptionTemplate = "Press {key} near a sand wall to dig in and tunnel through.",
            },
            AbilityUnlockStone.AbilityType.GravityShift => new AbilityInfo
            {
                IconResourceName    = "GravityAbilityIcon",
                DisplayName         = "Gravity Shift",
                KeyLabel            = "W",
                DescriptionTemplate = "Press {key} near the crimson grass to bond with it and walk along its mystical surface.",
            },
            AbilityUnlockStone.AbilityType.BurrowBoost => new AbilityInfo
            {
                IconResourceName    = "BurrowBoostAbilityIcon",
                DisplayName         = "Burrow Boost",
                KeyLabel            = "Shift",
                DescriptionTemplate = "During burrow, press {key} to charge and launch out at high speed.",
            },
            AbilityUnlockStone.AbilityType.Redirect => new AbilityInfo
            {
                IconResourceName    = "ProjectileAbilityIcon",
                DisplayName         = "Projectile Redirect",
                KeyLabel            = "RMB",
                DescriptionTemplate = "Hold {key} to catch incoming projectiles and launch them and yourself in any direction.",
            },
            _ => new AbilityInfo
            {
                IconResourceName    = "",
                DisplayName         = "New Ability",
                KeyLabel            = "",
                DescriptionTemplate = "A mysterious new power has been unlocked.",
            },
        };
    }
}
