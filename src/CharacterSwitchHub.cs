// CharacterSwitchHub.cs

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Builds and drives a centred character-switch hub in a UI: two divider lines, an outer ring and
/// an arrow drawn from generated textures, a character icon, and a row of three ability circles
/// above and below the hub. In edit mode it creates any missing objects by name and rebuilds after
/// Inspector changes. In play mode Start builds only if the root is absent, then re-finds every
/// element by name, wires the ability components and subscribes to their events. Each switch event
/// from the manager runs a coin-flip of the icon while the arrow orbits, and cross-fades the two
/// ability groups. Ability events pulse single slots, and a timer re-reads unlock state to show or
/// hide slots; the child names are the shared key between building, re-finding and teardown.
/// </summary>
[ExecuteAlways]
public class CharacterSwitchHub : MonoBehaviour { 
    /// <summary>
    /// Split into two equal halves, scale up then scale down, so the default 0.25 gives 0.125 s
    /// each way, timed in unscaled time.
    /// </summary>
    [Header("Ability Pulsate")]
    [Tooltip("Duration of the single pulsate animation (scale up then back down).")]
    [SerializeField] private float pulsateDuration = 0.25f;
    /// <summary>
    /// Reached at the end of the scale-up half and multiplied onto the slot's resting scale, so a
    /// slot at scale 1 peaks at 1.35.
    /// </summary>
    [Tooltip("Peak scale multiplier during the pulsate. 1.35 gives a clear but brief pop.")]
    [SerializeField] private float pulsateScale    = 1.35f;
    
    
    // ── Inspector ─────────────────────────────────────────────────────────────

    [Header("References")]
    [SerializeField] private CharacterSwitchManager switchManager;
    /// <summary>
    /// Compared by reference with switchManager.ActiveCharacter; any active character other than
    /// this one is treated as the bottom side.
    /// </summary>
    [SerializeField] private Movement               topCharacter;
    /// <summary>
    /// Only used as the source for auto-wiring the digging and redirect components; which side is
    /// active is decided from topCharacter alone.
    /// </summary>
    [SerializeField] private Movement               bottomCharacter;

    /// <summary>
    /// Any ability source left empty here is filled by ResolveAbilityComponents in Start:
    /// topMovement falls back to topCharacter itself, the others to components on the character
    /// objects.
    /// </summary>
    [Header("Top Character Ability Sources")]
    [Tooltip("Movement component on the top character — provides double-jump and dash events.")]
    [SerializeField] private Movement            topMovement;
    [Tooltip("GravityShiftAbility component on the top character — provides gravity-shift events.")]
    [SerializeField] private GravityShiftAbility topGravityShift;

    [Header("Bottom Character Ability Sources")]
    [Tooltip("DiggingAbility component on the bottom character — provides burrow and burrow-launch events.")]
    [SerializeField] private DiggingAbility      bottomDigging;
    [Tooltip("RedirectAbility component on the bottom character — provides redirect events.")]
    [SerializeField] private RedirectAbility     bottomRedirect;

    /// <summary>
    /// These sizes are applied only when an element is first created; an element that already
    /// exists keeps its size until the hierarchy is torn down and built again.
    /// </summary>
    [Header("Layout (UI pixels)")]
    [SerializeField] private Vector2 backLineSize  = new Vector2(700f, 80f);
    /// <summary>
    /// Width and height of the square inner ring image.
    /// </summary>
    [SerializeField] private float   innerRingSize = 100f;
    /// <summary>
    /// Sets the outer ring's rect, the hub root (outerRingSize + 20, so 160 by default) and the
    /// vertical distance of the ability rows. It also sets the pixels per UI unit used when the
    /// ring texture is drawn.
    /// </summary>
    [SerializeField] private float   outerRingSize = 140f;
    /// <summary>
    /// Square size of the icon group; the icon child stretches to fill it.
    /// </summary>
    [SerializeField] private float   iconSize      = 110f;
    [Tooltip("Positive = shift the icon downward from the divider centre.")]
    [SerializeField] private float   iconDownwardOffset = 20f;

    /// <summary>
    /// Dividers are built at this height and the outer ring's stroke is derived from it. Changing
    /// it later only affects dividers built afterwards and a regenerated ring.
    /// </summary>
    [Header("Divider Lines")]
    [Tooltip("Line height in UI pixels. Outer ring uses this same thickness.")]
    [SerializeField] private float   dividerLineHeight = 3f; // line thickness
    /// <summary>
    /// In edit mode Update repaints both dividers with this colour every frame; the ring and arrow
    /// only take it when they are built or regenerated.
    /// </summary>
    [Tooltip("Colour of both divider lines and the outer ring.")]
    [SerializeField] private Color   dividerLineColor  = Color.white; // color of drawn scene divider lines
    /// <summary>
    /// The left divider ends this far left of centre and the right divider starts this far right,
    /// so the default 80 leaves a 160-unit gap around the hub.
    /// </summary>
    [Tooltip("Gap from canvas centre to the near end of each divider line (UI pixels).")]
    [SerializeField] private float   dividerHubGap = 80f; // padding between hub centre point and divider lines

    /// <summary>
    /// The ring is drawn into a square texture with this many pixels per side; 256 pixels over a
    /// 140-unit ring is about 1.83 pixels per unit.
    /// </summary>
    [Header("Outer Ring")]
    [Tooltip("Texture resolution for the procedural ring. 256 is plenty.")]
    [SerializeField] private int     outerRingTexSize   = 256;
    
    /// <summary>
    /// The arrow rect is arrowSize wide and 1.4 times as tall, so 14 gives 14 by 19.6.
    /// </summary>
    [Header("Arrow")]
    [Tooltip("Size of the arrow indicator in UI pixels.")]
    [SerializeField] private float   arrowSize          = 14f;
    /// <summary>
    /// Radius of the circle the arrow travels on; at angle 270 and the default radius the arrow
    /// sits at (0, -76).
    /// </summary>
    [Tooltip("Distance from hub centre to the arrow's orbit path (UI pixels). Set this slightly larger than outerRingSize * 0.5 to hug the ring.")]
    [SerializeField] private float   arrowOrbitRadius   = 76f;


    /// <summary>
    /// Each row is offset by outerRingSize / 2 + abilityGroupGap + abilityCircleSize / 2, so the
    /// defaults put the rows at 70 + 24 + 25 = 119 units above and below the hub centre.
    /// </summary>
    [Header("Ability Slots")]
    [Tooltip("Diameter of each ability circle in UI pixels.")]
    [SerializeField] private float abilityCircleSize     = 50f;
    /// <summary>
    /// Slots sit at -spacing, 0 and +spacing. The group width is spacing × 2 + size, which is 180
    /// with the defaults.
    /// </summary>
    [Tooltip("Centre-to-centre spacing between the two ability circles.")]
    [SerializeField] private float abilityCircleSpacing  = 65f;
    [Tooltip("Gap between the outer ring edge and the nearest edge of the ability group.")]
    [SerializeField] private float abilityGroupGap       = 24f;
    /// <summary>
    /// Set on the ring RawImage when a slot is created; the icon inside keeps its own colour.
    /// </summary>
    [Tooltip("Tint applied to the ability slot ring border.")]
    [SerializeField] private Color abilityCircleColor    = new Color(1f, 1f, 1f, 0.4f);
    /// <summary>
    /// Both groups fade over this span in unscaled time.
    /// </summary>
    [Tooltip("Duration of the ability group fade when switching.")]
    [SerializeField] private float abilityFadeDuration   = 0.25f;

    /// <summary>
    /// These indices must match the slot indices that the ability events pulse and that
    /// RefreshSlotVisibility toggles.
    /// </summary>
    [Header("Top Ability Icons (Top 0=DoubleJump, 1=Dash, 2=GravityShift)")]
    [SerializeField] private Sprite topAbility0Icon;
    [SerializeField] private Sprite topAbility1Icon;
    [SerializeField] private Sprite topAbility2Icon;

    /// <summary>
    /// Bottom slot 2 is set hidden by RefreshSlotVisibility in play mode, so botAbility2Icon is
    /// assigned but stays out of view.
    /// </summary>
    [Header("Bottom Ability Icons (Bot 0=Burrow, 1=BurrowBoost, 2=Redirect)")]
    [SerializeField] private Sprite botAbility0Icon;
    [SerializeField] private Sprite botAbility1Icon;
    [SerializeField] private Sprite botAbility2Icon;

    /// <summary>
    /// When left empty, LoadAssets fills these from Resources and logs a warning for each one still
    /// missing.
    /// </summary>
    [Header("Icons — drag in or loaded from Resources")]
    [SerializeField] private Sprite topCharacterIcon;
    [SerializeField] private Sprite bottomCharacterIcon;

    /// <summary>
    /// The flip runs in two halves of flipDuration / 2 each (0.13 s by default): the icon narrows
    /// to zero width, swaps sprite, then widens again.
    /// </summary>
    [Header("Coin-Flip Animation")]
    [SerializeField] private float flipDuration   = 0.26f;
    /// <summary>
    /// Exponent of the width curve: the first half uses 1 - t^ease and the second t^(1/ease). With
    /// 2, width is 0.75 at the middle of the first half and about 0.71 at the middle of the second.
    /// </summary>
    [Range(1f, 4f)]
    [SerializeField] private float flipEase       = 2f;
    /// <summary>
    /// Extra scale added at the start of each half and faded linearly to nothing, so 0.12 starts
    /// each half at 1.12 times the base scale.
    /// </summary>
    [Range(0f, 0.3f)]
    [SerializeField] private float flipPunchScale = 0.12f;

    /// <summary>
    /// Applied to the back line and inner ring when they are created, and reapplied to existing
    /// ones on every BuildHierarchy run.
    /// </summary>
    [Header("Sprites — drag in or loaded from Resources")]
    [SerializeField] private Sprite backLineSprite;
    [SerializeField] private Sprite innerRingSprite;

    /// <summary>
    /// Given to the back line, inner ring and divider images; loaded from Resources/Materials when
    /// left empty.
    /// </summary>
    [Header("Material — drag in or loaded from Resources/Materials")]
    [SerializeField] private Material emissiveMaterial;

    // ── Live references ───────────────────────────────────────────────────────

    private RectTransform _hubRoot;

    // UI element references (all rehydrated from scene each enable)
    private RectTransform _iconGroupRt;
    private Image         _iconImg;
    private Image         _leftDivider;
    private Image         _rightDivider;
    /// <summary>
    /// Holds the outer ring texture; RebuildProceduralTextures checks it to decide whether the ring
    /// needs drawing again.
    /// </summary>
    private RawImage      _outerRingRawImg;

    // Procedural textures
    private Texture2D _outerRingTex;
    private Texture2D _arrowTex;
    /// <summary>
    /// Every ability ring texture made here is kept so TearDown can destroy it, because destroying
    /// the slot objects does not destroy the textures they show.
    /// </summary>
    private readonly List<Texture2D> _abilityTextures = new List<Texture2D>();

    // Arrow
    private RectTransform _arrowRt;
    /// <summary>
    /// Current arrow angle in degrees: 270 matches the top character being active and 90 the
    /// bottom. CoinFlip starts each move from this value, so an interrupted flip carries on from
    /// where the arrow stopped.
    /// </summary>
    private float _arrowAngle = 270f;
    /// <summary>
    /// Captured once in Start. CoinFlip scales from this value rather than the current scale, so a
    /// flip cut short mid-squash does not leave a shrunken base for the next one.
    /// </summary>
    private Vector3 _iconGroupBaseScale = Vector3.one;

    // Ability slot references
    private CanvasGroup _topAbilityGroup;
    private CanvasGroup _bottomAbilityGroup;

    // Coroutine
    private Coroutine _flipRoutine;
    /// <summary>
    /// Both handles are kept so that a new switch can stop the running flip and fade before
    /// starting new ones.
    /// </summary>
    private Coroutine _abilityFadeRoutine;

    // Editor rebuild / unlock polling
    private bool _needsRebuild;
    /// <summary>
    /// Seconds between unlock-state reads in play mode, counted in unscaled time.
    /// </summary>
    private const float UnlockPollInterval = 0.25f;
    /// <summary>
    /// Starts at zero, so the first play-mode Update reads unlock state straight away.
    /// </summary>
    private float _unlockPollTimer;
    
    // ── Per-slot ability references ───────────────────────────────────────────
    
    // Stored at runtime by RehydrateAbilityIconRefs — lets RefreshSlotVisibility
    // show/hide individual slots without re-finding GameObjects by path.

    /// <summary>
    /// Icon Image components indexed by slot 0-2.
    /// Icon selection is always done by index: top[0]=DoubleJump, top[1]=Dash,
    /// top[2]=Gravity; bot[0]=Burrow, bot[1]=BurrowBoost, bot[2]=Redirect.
    /// </summary>
    private readonly Image[] _topAbilityIcons = new Image[3];
    private readonly Image[] _botAbilityIcons = new Image[3];

    /// <summary>Slot root RectTransforms indexed by slot 0-2.</summary>
    private readonly RectTransform[] _topAbilitySlots = new RectTransform[3];
    private readonly RectTransform[] _botAbilitySlots = new RectTransform[3];

    //Pulsate
    
    /// <summary>One pulsate coroutine per slot for the top abilities.</summary>
    private readonly Coroutine[] _topPulsate = new Coroutine[3];
    /// <summary>One pulsate coroutine per slot for the bottom abilities.</summary>
    private readonly Coroutine[] _botPulsate = new Coroutine[3];

    /// <summary>The ability-event handlers, kept so they can be removed again.</summary>
    private System.Action                  _onTopDoubleJump, _onTopDash, _onTopCling, _onBotRedirect;
    private System.Action<Vector2, bool>   _onBotBurrow;
    private System.Action<Vector2>         _onBotLaunch;
    
    /// <summary>Last known unlock state for each top ability slot. Used by the
    /// polling loop to detect changes and avoid redundant SetActive calls.</summary>
    private readonly bool[] _topUnlocked = new bool[3];

    /// <summary>Last known unlock state for each bottom ability slot.</summary>
    private readonly bool[] _botUnlocked = new bool[3];
    
    // ── Lifecycle ─────────────────────────────────────────────────────────────

    private void OnEnable()
    {
        // Edit mode and play mode take separate paths because ExecuteAlways calls this in both.
        if (Application.isPlaying)
        {
            // On the first play-mode enable this runs before Start. If the hierarchy is not built
            // yet, nothing is found and the fields stay null until Start fills them.
            RehydrateReferences();
            // OnDisable removed the ability handlers, so a re-enable after Start attaches them again.
            SubscribeAbilityEvents();
            if (switchManager != null)
            {
                // Paired with the removal in OnDisable, so each enable adds exactly one handler.
                switchManager.OnCharacterSwitched += HandleSwitched;
                if (_iconImg != null)
                {
                    // The icon is synced to the current character at once, with no flip, so a
                    // re-enabled hub does not show a stale character.
                    bool topActive = switchManager.ActiveCharacter == topCharacter;
                    SetIcon(topActive);
                }
            }
        }
        else
        {
            // In edit mode the hierarchy is completed right away. The pending flag is then
            // cleared, since this rebuild already covers any Inspector change.
            RebuildIfNeeded();
            _needsRebuild = false;
        }
    }

    /// <summary>
    /// Also runs in edit mode, where nothing was subscribed, so the unsubscribe has no effect
    /// there.
    /// </summary>
    private void OnDisable()
    {
        if (Application.isPlaying && switchManager != null)
        {
            switchManager.OnCharacterSwitched -= HandleSwitched;
        }
        
        UnsubscribeAbilityEvents();
    }
    
    /// <summary>
    /// Subscribes to ability trigger events on all four ability components.
    /// Called in Start after all external references are resolved, and again on a later enable.
    /// </summary>
    private void SubscribeAbilityEvents()
    {
        // Any earlier handlers are removed first, so a re-enable never subscribes twice.
        UnsubscribeAbilityEvents();

        // Top character abilities. The handlers are kept so UnsubscribeAbilityEvents can remove them.
        if (topMovement != null)
        {
            // The lambdas read the slot arrays when they fire, not when they are made. Events
            // raised before RehydrateAbilityIconRefs fills the arrays are dropped by
            // TriggerPulsate's null check, and later ones pulse normally.
            _onTopDoubleJump = () => TriggerPulsate(_topAbilitySlots, _topPulsate, 0);
            _onTopDash       = () => TriggerPulsate(_topAbilitySlots, _topPulsate, 1);
            topMovement.OnDoubleJumpStarted += _onTopDoubleJump;
            topMovement.OnDashStarted       += _onTopDash;
        }
        if (topGravityShift != null)
        {
            _onTopCling = () => TriggerPulsate(_topAbilitySlots, _topPulsate, 2);
            topGravityShift.OnClingStarted += _onTopCling;
        }

        // Bottom character abilities
        if (bottomDigging != null)
        {
            // Burrow start passes two arguments and launch passes one; both are discarded because
            // only the slot index matters.
            _onBotBurrow = (_, __) => TriggerPulsate(_botAbilitySlots, _botPulsate, 0);
            _onBotLaunch = _ => TriggerPulsate(_botAbilitySlots, _botPulsate, 1);
            bottomDigging.OnBurrowStarted += _onBotBurrow;
            bottomDigging.OnBurrowLaunch  += _onBotLaunch;
        }
        if (bottomRedirect != null)
        {
            _onBotRedirect = () => TriggerPulsate(_botAbilitySlots, _botPulsate, 2);
            bottomRedirect.OnRedirectConfirmed += _onBotRedirect;
        }
    }

    /// <summary>Removes the handlers SubscribeAbilityEvents attached, so a disabled or destroyed hub no longer pulses.</summary>
    private void UnsubscribeAbilityEvents()
    {
        // Each removal uses the stored delegate instance; a freshly written lambda with the same
        // body would not be equal to it and would leave the handler attached.
        if (topMovement != null)
        {
            topMovement.OnDoubleJumpStarted -= _onTopDoubleJump;
            topMovement.OnDashStarted       -= _onTopDash;
        }
        if (topGravityShift != null) topGravityShift.OnClingStarted -= _onTopCling;
        if (bottomDigging != null)
        {
            bottomDigging.OnBurrowStarted -= _onBotBurrow;
            bottomDigging.OnBurrowLaunch  -= _onBotLaunch;
        }
        if (bottomRedirect != null) bottomRedirect.OnRedirectConfirmed -= _onBotRedirect;
        // Cleared after removal so a second call, such as the one at the start of
        // SubscribeAbilityEvents, has nothing left to remove.
        _onTopDoubleJump = _onTopDash = _onTopCling = _onBotRedirect = null;
        _onBotBurrow = null;
        _onBotLaunch = null;
    }
    
    
    /// <summary>
    /// Only flags the edit-mode rebuild; the edit-mode Update does the building on its next run.
    /// </summary>
    private void OnValidate()
    {
        if (Application.isPlaying) return;
        _needsRebuild = true;
    }

    /// <summary>
    /// Order matters here: references must be re-found before abilities are wired and slot
    /// references cached. The slot references must exist before ring textures can be restored on
    /// them, and _iconImg before SetIcon can show anything.
    /// </summary>
    private void Start()
    {
        // Runtime path — called once after all Awake/OnEnable calls have finished.
        // This avoids the Canvas RecalculateAnchors crash that occurs when building
        // the hub from OnEnable before the scene hierarchy is fully initialised.
        if (!Application.isPlaying) return;

        // The root's presence decides whether this is a first run; an existing root is reused as
        // it is and BuildHierarchy is skipped.
        bool alreadyBuilt = transform.Find("SwitchHub_Root") != null;
        if (!alreadyBuilt)
        {
            LoadAssets();
            BuildHierarchy();   // only fires on a true first-run when nothing exists yet
        }

        // LoadAssets only fills fields that are still empty, so a second call after a build loads
        // nothing new. When the build was skipped, this call is what sets the character icons used
        // by SetIcon.
        LoadAssets();
        RehydrateReferences();
        ResolveAbilityComponents();   // auto-wire movement/ability refs
        SubscribeAbilityEvents();     // subscribe to OnXxxStarted events
        RehydrateAbilityIconRefs();   // cache per-slot icon Image references
        if (_iconGroupRt != null)
            _iconGroupBaseScale = _iconGroupRt.localScale;

        // Draws the ring, arrow and slot textures onto any RawImage that has none. The ring and
        // arrow are also drawn when this instance has not made its own textures yet.
        RebuildProceduralTextures();

        if (switchManager != null)
        {
            bool topActive = switchManager.ActiveCharacter == topCharacter;
            SetIcon(topActive);
            InitialAbilityState(topActive);

            // Snap arrow to match the active character on first run.
            float snapAngle = topActive ? 270f : 90f;
            _arrowAngle = snapAngle;
            ApplyArrowTransform(snapAngle);
        }

        // Diagnostic output only; it reads state and changes nothing.
        Debug.Log($"[SwitchHub] Start complete — _arrowRt={(_arrowRt == null ? "NULL" : _arrowRt.name)}" +
                  $"  _iconGroupRt={(_iconGroupRt == null ? "NULL" : _iconGroupRt.name)}" +
                  $"  _iconGroupBaseScale={_iconGroupBaseScale}" +
                  $"  switchManager={switchManager}");
        if (_iconGroupRt != null)
        {
            Debug.Log($"[SwitchHub] IconGroup — sizeDelta={_iconGroupRt.sizeDelta}" +
                      $"  localScale={_iconGroupRt.localScale}" +
                      $"  anchoredPos={_iconGroupRt.anchoredPosition}");
            Transform icon = _iconGroupRt.Find("SwitchHub_Icon");
            if (icon == null) Debug.LogWarning("[SwitchHub] SwitchHub_Icon NOT found inside IconGroup!");
            else
            {
                RectTransform iconRt = icon as RectTransform;
                Debug.Log($"[SwitchHub] Icon child — sizeDelta={iconRt.sizeDelta}" +
                          $"  anchorMin={iconRt.anchorMin}  anchorMax={iconRt.anchorMax}" +
                          $"  anchoredPos={iconRt.anchoredPosition}");
            }
        }
        if (_arrowRt != null)
        {
            RawImage arrowRaw = _arrowRt.GetComponent<RawImage>();
            Debug.Log($"[SwitchHub] Arrow — texture={(arrowRaw == null ? "NO_RAWIMAGE" : arrowRaw.texture == null ? "NULL" : arrowRaw.texture.name)}" +
                      $"  pos={_arrowRt.anchoredPosition}");
        }
    }

    /// <summary>
    /// In play mode this only polls unlock state. In edit mode it carries out any rebuild
    /// OnValidate requested and keeps the dividers in the Inspector colour.
    /// </summary>
    private void Update()
    {
        if (Application.isPlaying)
        {
            // Poll ability unlock state at a low frequency.
            _unlockPollTimer -= Time.unscaledDeltaTime;
            // Unscaled time keeps the polling running while the game's time scale is zero.
            if (_unlockPollTimer <= 0f)
            {
                // The timer is reset to the full interval rather than having the interval added
                // back, so a long frame causes one refresh, not several in a row.
                _unlockPollTimer = UnlockPollInterval;
                RefreshSlotVisibility();
            }
            return;
        }

        if (_needsRebuild)
        {
            LoadAssets();
            BuildHierarchy();
            _needsRebuild = false;
        }
        // GetOrCreateDivider only sets the colour on creation, so this repaint is what makes
        // Inspector colour changes appear on existing dividers.
        if (_leftDivider  != null) _leftDivider.color  = dividerLineColor;
        if (_rightDivider != null) _rightDivider.color = dividerLineColor;
    }

    // ── Hierarchy ─────────────────────────────────────────────────────────────

    private void RebuildIfNeeded()
    {
        // When the root is gone, the dividers and other leftovers are removed too so the build
        // starts clean; when the root exists, BuildHierarchy reuses what is there.
        if (transform.Find("SwitchHub_Root") == null) TearDown();
        LoadAssets();
        BuildHierarchy();
    }

    /// <summary>
    /// Re-acquires all UI element references from the scene hierarchy without
    /// destroying or recreating anything. Safe to call on every OnEnable.
    /// </summary>
    private void RehydrateReferences()
    {
        // The root is looked up only while the field is null; a destroyed root compares equal to
        // null under Unity's equality check and is looked up again.
        if (_hubRoot == null)
            _hubRoot = transform.Find("SwitchHub_Root") as RectTransform;
        if (_hubRoot == null) return;

        TryFind(ref _outerRingRawImg, _hubRoot,   "SwitchHub_OuterRing");
        TryFind(ref _iconGroupRt,     _hubRoot,   "SwitchHub_IconGroup");
        TryFind(ref _arrowRt,         _hubRoot,   "SwitchHub_Arrow");

        // The icon lives inside the icon group, so it can only be found once the group is.
        if (_iconGroupRt != null)
            TryFind(ref _iconImg, _iconGroupRt, "SwitchHub_Icon");

        // A group object without a CanvasGroup leaves the field null, and fades then skip that
        // side.
        if (_topAbilityGroup == null)
        { var t = _hubRoot.Find("SwitchHub_Abilities_Top");    if (t != null) _topAbilityGroup    = t.GetComponent<CanvasGroup>(); }
        if (_bottomAbilityGroup == null)
        { var t = _hubRoot.Find("SwitchHub_Abilities_Bottom"); if (t != null) _bottomAbilityGroup = t.GetComponent<CanvasGroup>(); }

        // Dividers live on the root transform
        TryFindDivider(ref _leftDivider,  transform, "SwitchHub_LeftDivider");
        TryFindDivider(ref _rightDivider, transform, "SwitchHub_RightDivider");
    }


    /// <summary>
    /// Auto-wires movement and ability component references from the character objects.
    /// Only assigns references that have not already been set in the Inspector.
    /// </summary>
    private void ResolveAbilityComponents()
    {
        // Top movement — Movement may be on the same GO as topCharacter.
        if (topMovement == null)
            topMovement = topCharacter;

        // Top gravity shift
        if (topGravityShift == null && topCharacter != null)
            topGravityShift = topCharacter.GetComponent<GravityShiftAbility>();

        // Bottom components — both may be on the same GO as bottomCharacter.
        if (bottomDigging == null && bottomCharacter != null)
            bottomDigging = bottomCharacter.GetComponent<DiggingAbility>();

        // Components are fetched only from the character's own GameObject, not from its children.
        if (bottomRedirect == null && bottomCharacter != null)
            bottomRedirect = bottomCharacter.GetComponent<RedirectAbility>();
    }

    /// <summary>
    /// Leaves a field that is already set untouched. Otherwise it searches only the direct children
    /// for the name; a match without a T component yields null.
    /// </summary>
    private static void TryFind<T>(ref T field, RectTransform parent, string childName) where T : Component
    {
        if (field != null) return;
        var child = parent.Find(childName);
        if (child != null) field = child.GetComponent<T>();
    }

    /// <summary>
    /// Same as TryFind but takes any Transform, since the dividers hang off this object rather than
    /// the hub root.
    /// </summary>
    private static void TryFindDivider(ref Image field, Transform parent, string childName)
    {
        if (field != null) return;
        var child = parent.Find(childName);
        if (child != null) field = child.GetComponent<Image>();
    }

    // ── Procedural textures ───────────────────────────────────────────────────

    private void RebuildProceduralTextures()
    {
        // Drawn again when the image has lost its texture or this instance has not made one yet;
        // an earlier texture this instance made is destroyed first.
        if (_outerRingRawImg != null && (_outerRingTex == null || _outerRingRawImg.texture == null))
        {
            if (_outerRingTex != null) DestroyObj(_outerRingTex);
            _outerRingTex = BuildRingTexture(outerRingTexSize, dividerLineHeight, outerRingSize);
            _outerRingRawImg.texture = _outerRingTex;
            _outerRingRawImg.color   = dividerLineColor;
            Debug.Log("[SwitchHub] Rebuilt outer ring texture.");
        }

        if (_arrowRt != null)
        {
            RawImage arrowRaw = _arrowRt.GetComponent<RawImage>();
            if (arrowRaw != null && (_arrowTex == null || arrowRaw.texture == null))
            {
                if (_arrowTex != null) DestroyObj(_arrowTex);
                _arrowTex = BuildTriangleTexture(64);
                arrowRaw.texture = _arrowTex;
                arrowRaw.color   = dividerLineColor;
                Debug.Log("[SwitchHub] Rebuilt arrow texture.");
            }
        }

        // The ability slot rings are procedural too, so a slot whose RawImage lost its texture
        // gets a new ring.
        for (int i = 0; i < 6; i++)
        {
            // Indices 0-2 map to the top row and 3-5 to the bottom row; slots not cached yet are
            // skipped.
            RectTransform slot = i < 3 ? _topAbilitySlots[i] : _botAbilitySlots[i - 3];
            RawImage ringImg = slot != null ? slot.GetComponent<RawImage>() : null;
            if (ringImg != null && ringImg.texture == null)
            {
                // Ability rings use a 128-pixel texture and a 2-unit stroke. At the default
                // 50-unit size that is 2.56 pixels per unit, giving a solid stroke about 5 pixels
                // wide.
                Texture2D ringTex = BuildRingTexture(128, 2f, abilityCircleSize);
                // Tracked so TearDown destroys it.
                _abilityTextures.Add(ringTex);
                ringImg.texture = ringTex;
            }
        }
    }

    // ── Teardown ──────────────────────────────────────────────────────────────

    private void TearDown()
    {
        // Generated textures are freed here, with the ability rings coming from the tracked list.
        if (_outerRingTex != null) DestroyObj(_outerRingTex);
        if (_arrowTex     != null) DestroyObj(_arrowTex);
        foreach (var t in _abilityTextures)
            if (t != null) DestroyObj(t);
        _abilityTextures.Clear();
        // Every cached reference is cleared so the following BuildHierarchy creates and assigns
        // fresh ones instead of pointing at destroyed objects.
        _outerRingTex = null; _arrowTex = null;
        _outerRingRawImg = null;
        _leftDivider = null; _rightDivider = null;
        _iconGroupRt = null; _iconImg = null;
        _arrowRt = null;
        _topAbilityGroup = null; _bottomAbilityGroup = null;

        // Only direct children of this object with these exact names are removed. The root takes
        // its ring, arrow, icon and ability slots with it.
        DestroyChildrenNamed(transform, "SwitchHub_Root");
        DestroyChildrenNamed(transform, "SwitchHub_LeftDivider");
        DestroyChildrenNamed(transform, "SwitchHub_RightDivider");
        DestroyChildrenNamed(transform, "SwitchHub_OuterRing");
        DestroyChildrenNamed(transform, "SwitchHub_Shine");
        DestroyChildrenNamed(transform, "DividerMask_Left");
        DestroyChildrenNamed(transform, "DividerMask_Right");
        _hubRoot = null;
    }

    // ── Switch response ───────────────────────────────────────────────────────

    private void HandleSwitched()
    {
        // The event carries no arguments, so the new side is read back from the manager.
        bool topActive = switchManager.ActiveCharacter == topCharacter;

        Debug.Log($"[SwitchHub] HandleSwitched — topIsActive={topActive}" +
                  $"  _arrowRt={(_arrowRt == null ? "NULL" : _arrowRt.name)}" +
                  $"  _iconGroupRt={(_iconGroupRt == null ? "NULL" : _iconGroupRt.name)}");

        // Running animations are stopped before new ones start, so a quick second switch retargets
        // from the current arrow angle and alphas instead of two routines fighting over them.
        if (_flipRoutine != null) StopCoroutine(_flipRoutine);
        if (_abilityFadeRoutine != null) StopCoroutine(_abilityFadeRoutine);
        _flipRoutine        = StartCoroutine(CoinFlip(topActive));
        _abilityFadeRoutine = StartCoroutine(FadeAbilities(topActive));
    }

    /// <summary>
    /// Squashes the icon group's width to zero over the first half, swaps the sprite at the
    /// midpoint and opens it back up. Meanwhile the arrow's angle is interpolated from its start to
    /// the target.
    /// </summary>
    private IEnumerator CoinFlip(bool topIsActive)
    {
        float   half        = flipDuration * 0.5f;
        // Going from 270 to 90 the angle passes through 180, so the arrow travels round the left
        // side of the hub at the orbit radius.
        float   startAngle  = _arrowAngle;
        float   targetAngle = topIsActive ? 270f : 90f;
        Vector3 baseScale   = _iconGroupBaseScale;

        Debug.Log($"[SwitchHub] CoinFlip START — topIsActive={topIsActive}  startAngle={startAngle}" +
                  $"  targetAngle={targetAngle}  half={half}s  baseScale={baseScale}");

        // ── First half ────────────────────────────────────────────────────────
        for (float elapsed = 0f; elapsed < half; elapsed += Time.unscaledDeltaTime)
        {
            // Elapsed time is added after each yield, so the first frame draws t = 0 and the last
            // drawn frame stays below t = 1.
            float t             = Mathf.Clamp01(elapsed / half);
            float xScale        = 1f - Mathf.Pow(t, flipEase);
            float punchScaleVal = 1f + flipPunchScale * (1f - t);

            if (_iconGroupRt != null)
                _iconGroupRt.localScale = new Vector3(
                    baseScale.x * xScale * punchScaleVal,
                    baseScale.y          * punchScaleVal,
                    baseScale.z);

            // The first half covers only the first half of the angle; from 270 to 90 the arrow
            // ends this half near 180.
            _arrowAngle = Mathf.Lerp(startAngle, targetAngle, t * 0.5f);
            ApplyArrowTransform(_arrowAngle);

            yield return null;
        }

        // The sprite changes while the icon is edge-on. Width is then forced to exactly zero,
        // since the loop never reaches t = 1, and the punch is dropped here until the second half
        // brings it back.
        SetIcon(topIsActive);
        if (_iconGroupRt != null)
            _iconGroupRt.localScale = new Vector3(0f, baseScale.y, baseScale.z);

        // ── Second half ───────────────────────────────────────────────────────
        for (float elapsed = 0f; elapsed < half; elapsed += Time.unscaledDeltaTime)
        {
            float t             = Mathf.Clamp01(elapsed / half);
            // The inverse exponent mirrors the first half: the icon opens quickly then slows. With
            // ease 2, width is about 0.71 at t = 0.5.
            float xScale        = Mathf.Pow(t, 1f / flipEase);
            float punchScaleVal = 1f + flipPunchScale * (1f - t);

            if (_iconGroupRt != null)
                _iconGroupRt.localScale = new Vector3(
                    baseScale.x * xScale * punchScaleVal,
                    baseScale.y          * punchScaleVal,
                    baseScale.z);

            // Continues from the halfway angle to the target, so the two halves together cover the
            // whole move once.
            _arrowAngle = Mathf.Lerp(startAngle, targetAngle, 0.5f + t * 0.5f);
            ApplyArrowTransform(_arrowAngle);

            yield return null;
        }

        // Exact end values are written after the loops, because the loops stop short of t = 1.
        if (_iconGroupRt != null)
            _iconGroupRt.localScale = baseScale;

        _arrowAngle = targetAngle;
        ApplyArrowTransform(_arrowAngle);
        // Cleared so HandleSwitched knows there is nothing left to stop.
        _flipRoutine = null;
    }

    /// <summary>
    /// Cross-fades from the groups' current alpha, so a fade that interrupts another continues
    /// smoothly rather than jumping back to 0 or 1.
    /// </summary>
    private IEnumerator FadeAbilities(bool topIsActive)
    {
        CanvasGroup fadeIn  = topIsActive ? _topAbilityGroup    : _bottomAbilityGroup;
        CanvasGroup fadeOut = topIsActive ? _bottomAbilityGroup : _topAbilityGroup;

        // The fallback starting values only apply to a missing group, and no alpha is written to a
        // missing group anyway.
        float fromIn  = fadeIn  != null ? fadeIn.alpha  : 0f;
        float fromOut = fadeOut != null ? fadeOut.alpha : 1f;

        for (float elapsed = 0f; elapsed < abilityFadeDuration; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.Clamp01(elapsed / abilityFadeDuration);
            if (fadeIn  != null) fadeIn.alpha  = Mathf.Lerp(fromIn,  1f, t);
            if (fadeOut != null) fadeOut.alpha = Mathf.Lerp(fromOut, 0f, t);
            yield return null;
        }

        if (fadeIn  != null) fadeIn.alpha  = 1f;
        if (fadeOut != null) fadeOut.alpha = 0f;
        _abilityFadeRoutine = null;
    }

    /// <summary>
    /// A missing sprite is shown as fully transparent rather than as a plain white block.
    /// </summary>
    private void SetIcon(bool topIsActive)
    {
        if (_iconImg == null) return;
        Sprite icon      = topIsActive ? topCharacterIcon : bottomCharacterIcon;
        _iconImg.sprite  = icon;
        _iconImg.color   = icon != null ? Color.white : Color.clear;
    }

    /// <summary>
    /// Snaps both groups with no fade; it is called only from Start.
    /// </summary>
    private void InitialAbilityState(bool topIsActive)
    {
        if (_topAbilityGroup    != null) _topAbilityGroup.alpha    = topIsActive ? 1f : 0f;
        if (_bottomAbilityGroup != null) _bottomAbilityGroup.alpha = topIsActive ? 0f : 1f;
    }

    /// <summary>Positions and rotates the arrow along its orbit path.</summary>
    private void ApplyArrowTransform(float angleDeg)
    {
        if (_arrowRt == null) return;
        float rad = angleDeg * Mathf.Deg2Rad;
        // The angle is measured counterclockwise from the right. With the default radius, 90 gives
        // (0, 76) above the hub and 270 gives (0, -76) below it.
        _arrowRt.anchoredPosition = new Vector2(
            Mathf.Cos(rad) * arrowOrbitRadius,
            Mathf.Sin(rad) * arrowOrbitRadius);
        // The arrow texture points up, so a z rotation of 90 - angle leaves it pointing up at 90
        // and turns it 180 degrees to point down at 270.
        _arrowRt.localEulerAngles = new Vector3(0f, 0f, 90f - angleDeg);
    }

    // ── Asset loading ─────────────────────────────────────────────────────────

    private void LoadAssets()
    {
        // Each field is loaded only if empty, so Inspector assignments take precedence.
        if (backLineSprite == null) backLineSprite = LoadSprite("BackLine");
        if (innerRingSprite == null) innerRingSprite = LoadSprite("InnerRing");
        if (topCharacterIcon == null) topCharacterIcon = LoadSprite("LumoDetailNoGlow");
        if (bottomCharacterIcon == null) bottomCharacterIcon = LoadSprite("UmbraDetailNoGlow");
        if (emissiveMaterial == null) emissiveMaterial = Resources.Load<Material>("Materials/UIEmissive");

        // These warnings repeat on every call while an asset stays missing, and the hub is still
        // built without it.
        if (backLineSprite       == null) Debug.LogWarning("[CharacterSwitchHub] 'BackLine' sprite not found in Resources.", this);
        if (innerRingSprite      == null) Debug.LogWarning("[CharacterSwitchHub] 'InnerRing' sprite not found in Resources.", this);
        if (topCharacterIcon     == null) Debug.LogWarning("[CharacterSwitchHub] 'LumoDetailNoGlow' sprite not found in Resources.", this);
        if (bottomCharacterIcon  == null) Debug.LogWarning("[CharacterSwitchHub] 'UmbraDetailNoGlow' sprite not found in Resources.", this);
    }

    private static Sprite LoadSprite(string resourceName)
    {
        // Try single sprite asset first
        Sprite single = Resources.Load<Sprite>(resourceName);
        if (single != null) return single;

        // Fall back to multiple-sprite texture — return first sub-sprite
        var all = Resources.LoadAll(resourceName);
        // When no Sprite loads directly, every object under the name is loaded and the first
        // Sprite among them is returned; the result is null if there is none.
        foreach (var obj in all)
            if (obj is Sprite s) return s;

        return null;
    }

    // ── Hierarchy construction ─────────────────────────────────────────────────

    private void BuildHierarchy()
    {
        // Components are added to UI objects below, so without a Canvas on or above this object
        // the build is abandoned before anything is created.
        if (GetComponentInParent<Canvas>() == null)
        {
            Debug.LogError("[CharacterSwitchHub] Must be placed on or inside a Canvas.", this);
            return;
        }

        // The cast requires this object to have a RectTransform; the dividers are stretched across
        // this rect, not the hub root's.
        RectTransform canvasRt = (RectTransform)transform;
        // The left divider spans the left half and stops dividerHubGap short of centre; the right
        // divider mirrors it. Existing dividers are returned as found.
        _leftDivider = GetOrCreateDivider("SwitchHub_LeftDivider",  canvasRt, 0f,   0.5f, 0f, dividerHubGap);
        _rightDivider = GetOrCreateDivider("SwitchHub_RightDivider", canvasRt, 0.5f, 1f, dividerHubGap, 0f);

        // The hub root is 20 units larger than the outer ring each way, 160 by 160 with the
        // defaults.
        _hubRoot = GetOrCreate("SwitchHub_Root", canvasRt, out bool hubNew);
        if (hubNew)
            Centre(_hubRoot, Vector2.zero, new Vector2(outerRingSize + 20f, outerRingSize + 20f));

        // ── BackLine ──────────────────────────────────────────────────────────
        RectTransform blRt  = GetOrCreate("SwitchHub_BackLine", _hubRoot, out bool blNew);
        if (blNew)
        {
            AddImg(blRt, backLineSprite, emissiveMaterial);
            Centre(blRt, Vector2.zero, backLineSize);
        }
        else
        {
            // An existing back line gets the current sprite and material again, so Inspector
            // changes to them show without a teardown; its size is left alone.
            Image existing = blRt.GetComponent<Image>();
            if (existing != null) { existing.sprite = backLineSprite; existing.material = emissiveMaterial; }
        }


        // ── Outer Ring ────────────────────────────────────────────────────────
        RectTransform oruRt = GetOrCreate("SwitchHub_OuterRing", _hubRoot, out bool oruNew);
        if (oruNew)
        {
            // The stroke is the divider height converted to texture pixels; at 256 pixels over 140
            // units, a 3-unit line is about 5.5 pixels wide.
            _outerRingTex    = BuildRingTexture(outerRingTexSize, dividerLineHeight, outerRingSize);
            _outerRingRawImg = oruRt.gameObject.AddComponent<RawImage>();
            _outerRingRawImg.texture      = _outerRingTex;
            _outerRingRawImg.color        = dividerLineColor;
            _outerRingRawImg.raycastTarget = false;
            Centre(oruRt, Vector2.zero, new Vector2(outerRingSize, outerRingSize));
        }
        else
        {
            // An existing ring keeps whatever texture it has; RebuildProceduralTextures draws a
            // new one if it is empty.
            _outerRingRawImg = oruRt.GetComponent<RawImage>();
        }
        // ── InnerRing ─────────────────────────────────────────────────────────
        RectTransform inrRt = GetOrCreate("SwitchHub_Inner", _hubRoot, out bool inrNew);
        if (inrNew)
        {
            AddImg(inrRt, innerRingSprite, emissiveMaterial);
            Centre(inrRt, Vector2.zero, new Vector2(innerRingSize, innerRingSize));
        }
        else
        {
            Image existing = inrRt.GetComponent<Image>();
            if (existing != null) { existing.sprite = innerRingSprite; existing.material = emissiveMaterial; }
        }
        
        // When built fresh, children are added in this order, so later siblings draw over earlier
        // ones and the icon group ends up on top.
        _arrowRt = GetOrCreate("SwitchHub_Arrow", _hubRoot, out bool arrowNew);
        if (arrowNew)
        {
            _arrowTex = BuildTriangleTexture(64);
            RawImage arrowRaw = _arrowRt.gameObject.AddComponent<RawImage>();
            arrowRaw.texture       = _arrowTex;
            arrowRaw.color         = dividerLineColor;
            arrowRaw.raycastTarget = false;

            _arrowRt.anchorMin = _arrowRt.anchorMax = new Vector2(0.5f, 0.5f);
            _arrowRt.pivot     = new Vector2(0.5f, 0.5f);
            _arrowRt.sizeDelta = new Vector2(arrowSize, arrowSize * 1.4f);
            // Placed at the current angle, which is 270 unless a flip has already moved it.
            ApplyArrowTransform(_arrowAngle);
        }

        // ── Ability slot groups ───────────────────────────────────────────────
        // Top group: above the hub + outer ring
        float abilityOffsetY = outerRingSize * 0.5f + abilityGroupGap + abilityCircleSize * 0.5f;
        float topY           =  abilityOffsetY;
        float botY           = -abilityOffsetY;

        // Total width of three circles side by side (centre-to-centre spacing × 2 + one circle width)
        float groupW = abilityCircleSpacing * 2f + abilityCircleSize;

        // New groups start fully visible and ignore input; Start's InitialAbilityState then hides
        // the inactive side.
        RectTransform topGrpRt = GetOrCreate("SwitchHub_Abilities_Top", _hubRoot, out bool topGrpNew);
        if (topGrpNew)
        {
            _topAbilityGroup = topGrpRt.gameObject.AddComponent<CanvasGroup>();
            _topAbilityGroup.interactable   = false;
            _topAbilityGroup.blocksRaycasts = false;
            _topAbilityGroup.alpha          = 1f;
            Centre(topGrpRt, new Vector2(0f, topY), new Vector2(groupW, abilityCircleSize));
            BuildAbilitySlots(topGrpRt, "Top");
        }
        else
        {
            _topAbilityGroup = topGrpRt.GetComponent<CanvasGroup>();
        }

        RectTransform botGrpRt = GetOrCreate("SwitchHub_Abilities_Bottom", _hubRoot, out bool botGrpNew);
        if (botGrpNew)
        {
            _bottomAbilityGroup = botGrpRt.gameObject.AddComponent<CanvasGroup>();
            _bottomAbilityGroup.interactable   = false;
            _bottomAbilityGroup.blocksRaycasts = false;
            _bottomAbilityGroup.alpha          = 1f;
            Centre(botGrpRt, new Vector2(0f, botY), new Vector2(groupW, abilityCircleSize));
            BuildAbilitySlots(botGrpRt, "Bottom");
        }
        else
        {
            _bottomAbilityGroup = botGrpRt.GetComponent<CanvasGroup>();
        }

        // IconGroup
        _iconGroupRt = GetOrCreate("SwitchHub_IconGroup", _hubRoot, out bool igNew);
        if (igNew)
            Centre(_iconGroupRt, new Vector2(0f, -iconDownwardOffset), new Vector2(iconSize, iconSize));

        // Icon child
        RectTransform iconRt = GetOrCreate("SwitchHub_Icon", _iconGroupRt, out bool iconNew);
        // The icon stretches to fill the group with zero offsets and keeps its aspect ratio, so
        // the coin-flip scale on the group carries straight through to it.
        if (iconNew)
        {
            _iconImg            = iconRt.gameObject.AddComponent<Image>();
            _iconImg.type       = Image.Type.Simple;
            _iconImg.preserveAspect = true;
            // A new icon shows the top character until SetIcon sets the actual side.
            _iconImg.sprite     = topCharacterIcon;
            _iconImg.color      = topCharacterIcon != null ? Color.white : Color.clear;
            _iconImg.raycastTarget = false;
            iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.offsetMin = Vector2.zero; iconRt.offsetMax = Vector2.zero;
        }
        else
        {
            _iconImg = iconRt.GetComponent<Image>();
        }
    }

    /// <summary>
    /// The names built here, SwitchHub_{prefix}Ability_{col} and its _Icon child with prefixes Top
    /// and Bottom, are the exact names RehydrateAbilityIconRefs looks up.
    /// </summary>
    private void BuildAbilitySlots(RectTransform groupRt, string prefix)
    {
        // Three circles side by side, horizontally centered
        Vector2[] positions = new Vector2[]
        {
            new Vector2(-abilityCircleSpacing, 0f),
            new Vector2(0f,                    0f),
            new Vector2( abilityCircleSpacing, 0f)
        };

        for (int col = 0; col < 3; col++)
        {
            string slotName = $"SwitchHub_{prefix}Ability_{col}";
            RectTransform circleRt = GetOrCreate(slotName, groupRt, out bool circleNew);
            // Existing slots are left as they are, including their texture, colour and icon.
            if (circleNew)
            {
                Texture2D ringTex = BuildRingTexture(128, 2f, abilityCircleSize);
                _abilityTextures.Add(ringTex);

                RawImage ringImg = circleRt.gameObject.AddComponent<RawImage>();
                ringImg.texture      = ringTex;
                ringImg.color        = abilityCircleColor;
                ringImg.raycastTarget = false;
                Centre(circleRt, positions[col], new Vector2(abilityCircleSize, abilityCircleSize));

                // Icon child — placeholder for character ability sprite
                bool iconNew;
                RectTransform abilityIconRt = GetOrCreate($"{slotName}_Icon", circleRt, out iconNew);
                // The icon child is always new when its slot is, so the Image is added without a
                // check.
                Image abilityIconImg        = abilityIconRt.gameObject.AddComponent<Image>();
                abilityIconImg.color        = Color.clear;   // invisible until sprite assigned
                abilityIconImg.preserveAspect = true;
                abilityIconImg.raycastTarget  = false;
                // The icon fills 72 percent of the circle, 36 units at the default 50.
                float iconSz = abilityCircleSize * 0.72f;
                Centre(abilityIconRt, Vector2.zero, new Vector2(iconSz, iconSz));
            }
        }
    }

    // ── Procedural texture builders ───────────────────────────────────────────

    private static Texture2D BuildRingTexture(int texSize, float lineHeightUi, float displaySizeUi)
    {
        Texture2D tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode   = TextureWrapMode.Clamp;
        tex.name       = "SwitchHub_RingTex";

        // The ring is centred in the texture with a radius of 88 percent of the half-size, leaving
        // room inside the edges for the stroke and its soft fade; at 256 pixels the radius is
        // 112.64.
        float c        = texSize * 0.5f;
        float radius   = c * 0.88f;
        // Texture pixels per UI unit, used to turn a stroke width given in UI units into pixels.
        float pxPerUi  = texSize / displaySizeUi;
        // Half the stroke width in pixels, never below 0.75 so a thin line still shows. With the
        // outer ring defaults it is 3 × 1.83 = 5.49 pixels wide, or 2.74 on each side.
        float halfLine = Mathf.Max(lineHeightUi * pxPerUi, 1.5f) * 0.5f;
        float soft     = 1f;

        Color[] pixels = new Color[texSize * texSize];
        for (int y = 0; y < texSize; y++)
            for (int x = 0; x < texSize; x++)
            {
                // Distance from the ring's centre line: zero on the circle, growing both inward
                // and outward.
                float dist    = Mathf.Abs(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) - radius);
                // Full alpha within halfLine of the circle, falling linearly to zero over the next
                // pixel and clamped at zero beyond that.
                float a       = Mathf.Clamp01(1f - ((dist - halfLine) / soft));
                // Pixels are white so that the RawImage colour alone sets the ring's tint.
                pixels[y * texSize + x] = new Color(1f, 1f, 1f, a);
            }

        tex.SetPixels(pixels);
        // Uploads the pixels; false skips mipmap generation, and the texture was created without
        // mipmaps anyway.
        tex.Apply(false);
        return tex;
    }

    private static Texture2D BuildTriangleTexture(int texSize)
    {
        Texture2D tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode   = TextureWrapMode.Clamp;
        tex.name       = "SwitchHub_ArrowTex";

        // The tip is at the top centre and the base at 20 percent height, so the texture points
        // toward +y. For 64 pixels the corners are (32, 63), (1, 12.8) and (63, 12.8).
        Vector2 tip  = new Vector2(texSize * 0.5f, texSize - 1f);
        Vector2 left = new Vector2(1f,            texSize * 0.2f);
        Vector2 right= new Vector2(texSize - 1f,  texSize * 0.2f);
        float   soft = 1.5f;

        Color[] pixels = new Color[texSize * texSize];
        for (int y = 0; y < texSize; y++)
            for (int x = 0; x < texSize; x++)
            {
                // Each pixel is sampled at its centre.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // The corners run counterclockwise, so each edge distance is positive inside the
                // triangle. The smallest of the three is the distance to the nearest edge, and it
                // is negative anywhere outside.
                float d   = Mathf.Min(Mathf.Min(
                    SignedEdgeDist(p, tip,   left),
                    SignedEdgeDist(p, left,  right)),
                    SignedEdgeDist(p, right, tip));
                // Alpha is 0.5 exactly on an edge, reaching 1 at 0.75 pixels inside and 0 at 0.75
                // pixels outside.
                float a = Mathf.Clamp01((d / soft) + 0.5f);
                pixels[y * texSize + x] = new Color(1f, 1f, 1f, a);
            }

        tex.SetPixels(pixels);
        tex.Apply(false);
        return tex;
    }

    private static float SignedEdgeDist(Vector2 p, Vector2 a, Vector2 b)
    {
        // A 2D cross product divided by the edge length gives the perpendicular distance, positive
        // when p lies to the left of the line from a to b.
        Vector2 edge = b - a;
        Vector2 toP  = p - a;
        return (edge.x * toP.y - edge.y * toP.x) / edge.magnitude;
    }

    // ── Utility ───────────────────────────────────────────────────────────────

    private static RectTransform GetOrCreate(string name, RectTransform parent, out bool isNew)
    {
        // Searches only the direct children; an existing child that is not a RectTransform comes
        // back as null.
        Transform existing = parent.Find(name);
        if (existing != null) { isNew = false; return existing as RectTransform; }
        isNew = true;
        GameObject go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the new object's local position, rotation and scale instead of
        // preserving its world placement.
        go.transform.SetParent(parent, false);
        return go.transform as RectTransform;
    }

    private Image GetOrCreateDivider(string goName, RectTransform canvasRt,
        float anchorMinX, float anchorMaxX, float leftPad = 0f, float rightPad = 0f)
    {
        // An existing divider is returned without reapplying its anchors, height, colour or
        // material.
        Transform existing = canvasRt.Find(goName);
        if (existing != null) return existing.GetComponent<Image>();

        GameObject go = new GameObject(goName, typeof(RectTransform));
        go.transform.SetParent(canvasRt, false);
        RectTransform rt   = (RectTransform)go.transform;
        // Anchored at mid-height and stretched between the given x anchors. The offsets then trim
        // leftPad and rightPad off the ends and set the height to dividerLineHeight, 3 units by
        // default.
        rt.anchorMin = new Vector2(anchorMinX, 0.5f);
        rt.anchorMax = new Vector2(anchorMaxX, 0.5f);
        rt.pivot     = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.offsetMin = new Vector2(leftPad,   -dividerLineHeight * 0.5f);
        rt.offsetMax = new Vector2(-rightPad,  dividerLineHeight * 0.5f);

        Image img      = go.AddComponent<Image>();
        img.color      = dividerLineColor;
        img.material   = emissiveMaterial;
        img.raycastTarget = false;
        return img;
    }

    private static Image AddImg(RectTransform rt, Sprite sprite, Material mat)
    {
        Image img      = rt.gameObject.AddComponent<Image>();
        img.sprite     = sprite;
        img.color      = Color.white;
        img.material   = mat;
        img.raycastTarget = false;
        // Aspect is preserved only when there is a sprite; with none, the image fills its rect as
        // a plain white block.
        img.preserveAspect = sprite != null;
        return img;
    }

    private static void Centre(RectTransform rt, Vector2 offset, Vector2 size)
    {
        // Centred anchors and pivot make the offset relative to the parent's centre and make
        // sizeDelta the exact size.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot             = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition  = offset;
        rt.sizeDelta         = size;
    }

    /// <summary>
    /// Removes every direct child with this name, so duplicates go together.
    /// </summary>
    private static void DestroyChildrenNamed(Transform parent, string childName)
    {
        if (parent == null) return;
        List<GameObject> toDestroy = new List<GameObject>();
        // Collect the children first, then destroy them all —
        // can't destroy while iterating over the transform
        foreach (Transform child in parent)
            if (child.name == childName) toDestroy.Add(child.gameObject);
        foreach (GameObject go in toDestroy) DestroyObj(go);
    }

    /// <summary>
    /// In play mode, Destroy defers removal to the end of the frame; edit mode needs
    /// DestroyImmediate because Destroy cannot be used there.
    /// </summary>
    private static void DestroyObj(UnityEngine.Object obj)
    {
        if (obj == null) return;
        if (Application.isPlaying) Destroy(obj);
        else DestroyImmediate(obj);
    }
    
    /// <summary>
    /// Locates icon Image components for each equipped ability slot and refreshes
    /// their visibility based on current ability unlock state.
    /// Called once in Start.
    /// </summary>
    private void RehydrateAbilityIconRefs()
    {
        // Needs the root found by RehydrateReferences, which Start calls before this.
        if (_hubRoot == null) return;

        Transform topGrp = _hubRoot.Find("SwitchHub_Abilities_Top");
        Transform botGrp  = _hubRoot.Find("SwitchHub_Abilities_Bottom");

        for (int col = 0; col < 3; col++)
        {
            if (topGrp != null)
            {
                Transform topSlot = topGrp.Find($"SwitchHub_TopAbility_{col}");
                if (topSlot != null)
                {
                    // Slots and icons are cached by column, so indices 0-2 map straight onto the
                    // ability events and unlock states.
                    _topAbilitySlots[col] = topSlot as RectTransform;
                    var iconChild = topSlot.Find($"SwitchHub_TopAbility_{col}_Icon");
                    _topAbilityIcons[col] = iconChild != null ? iconChild.GetComponent<Image>() : null;
                }
            }

            if (botGrp != null)
            {
                Transform botSlot = botGrp.Find($"SwitchHub_BottomAbility_{col}");
                if (botSlot != null)
                {
                    _botAbilitySlots[col] = botSlot as RectTransform;
                    var iconChild = botSlot.Find($"SwitchHub_BottomAbility_{col}_Icon");
                    _botAbilityIcons[col] = iconChild != null ? iconChild.GetComponent<Image>() : null;
                }
            }
        }

        // Inspector sprites replace the placeholder icons and turn them white; an empty sprite
        // leaves that icon clear, as it was built.
        AssignAbilitySprite(_topAbilityIcons, 0, topAbility0Icon);
        AssignAbilitySprite(_topAbilityIcons, 1, topAbility1Icon);
        AssignAbilitySprite(_topAbilityIcons, 2, topAbility2Icon);

        AssignAbilitySprite(_botAbilityIcons, 0, botAbility0Icon);
        AssignAbilitySprite(_botAbilityIcons, 1, botAbility1Icon);
        AssignAbilitySprite(_botAbilityIcons, 2, botAbility2Icon);

        // Forced because the cached states start as false. Without it, a locked slot that was
        // built active would match the default and never be hidden.
        RefreshSlotVisibility(forceApply: true);
    }

    /// <summary>
    /// Assigns a sprite to an icon slot if both the icon Image and sprite are non-null.
    /// Restores the icon to full white alpha so previously hidden slots show correctly.
    /// </summary>
    private static void AssignAbilitySprite(Image[] icons, int index, Sprite sprite)
    {
        if (icons[index] == null || sprite == null) return;
        icons[index].sprite = sprite;
        icons[index].color  = Color.white;
    }
    
    /// <summary>
    /// Reads current unlock/active state from all four ability components and
    /// shows or hides each ability circle slot accordingly.
    /// Polled from Update at a fixed interval.
    /// </summary>
    private void RefreshSlotVisibility(bool forceApply = false)
    {
        // States are read from the components on each poll; a missing component counts as locked.
        bool topDJ     = topMovement      != null && topMovement.HasDoubleJump;
        bool topDash   = topMovement      != null && topMovement.HasDash;
        // Gravity shift, and burrow below, count as unlocked while their components are enabled.
        bool topGravity = topGravityShift != null && topGravityShift.enabled;

        bool botBurrow     = bottomDigging != null && bottomDigging.enabled;
        bool botBoost      = bottomDigging != null && bottomDigging.HasBurrowBoost;
        bool botRedirect   = false; // Redirect is no longer in use

        bool[] topStates = { topDJ, topDash, topGravity };
        bool[] botStates = { botBurrow, botBoost, botRedirect };

        for (int i = 0; i < 3; i++)
        {
            // Only slots whose state changed are toggled, so SetActive is not called on every
            // poll.
            if (forceApply || topStates[i] != _topUnlocked[i])
            {
                _topUnlocked[i] = topStates[i];
                SetSlotVisible(_topAbilitySlots[i], topStates[i]);
            }
            if (forceApply || botStates[i] != _botUnlocked[i])
            {
                _botUnlocked[i] = botStates[i];
                SetSlotVisible(_botAbilitySlots[i], botStates[i]);
            }
        }
    }

    /// <summary>
    /// Hides the whole slot, ring and icon together; a null slot is ignored.
    /// </summary>
    private static void SetSlotVisible(RectTransform slot, bool visible)
    {
        if (slot == null) return;
        slot.gameObject.SetActive(visible);
    }
    
    /// <summary>
    /// Starts a scale pulsate on the slot — scales up then back to 1.0.
    /// Fires independently per slot; rapid repeated triggers restart
    /// the animation rather than stacking.
    /// </summary>
    private void TriggerPulsate(RectTransform[] slots, Coroutine[] routines, int slotIndex)
    {
        if (slots[slotIndex] == null) return;
        // The scale is reset before restarting because the new coroutine takes the current scale
        // as its resting scale. Without the reset, a retrigger at the peak would pulse from 1.35
        // up to about 1.82.
        if (routines[slotIndex] != null)
        {
            StopCoroutine(routines[slotIndex]);
            slots[slotIndex].localScale = Vector3.one;
        }
        routines[slotIndex] = StartCoroutine(PulsateCoroutine(slots[slotIndex], routines, slotIndex));
    }

    private IEnumerator PulsateCoroutine(RectTransform slotRoot, Coroutine[] routines, int slotIndex)
    {
        if (slotRoot == null) yield break;

        // The resting scale is taken at the start; on a restart, TriggerPulsate has already reset
        // it to 1.
        Vector3 baseScale = slotRoot.localScale;
        float   half      = pulsateDuration * 0.5f;

        // ── Scale up ──────────────────────────────────────────────────────────
        for (float elapsed = 0f; elapsed < half; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.Clamp01(elapsed / half);
            // Ease-in: start slow, accelerate toward peak — like pressing in.
            float eased = Mathf.Lerp(1f, pulsateScale, t * t);
            slotRoot.localScale = baseScale * eased;
            yield return null;
        }

        // ── Scale back down ───────────────────────────────────────────────────
        for (float elapsed = 0f; elapsed < half; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.Clamp01(elapsed / half);
            // Return from the peak back to rest.
            float eased = Mathf.Lerp(pulsateScale, 1f, t * t);
            slotRoot.localScale = baseScale * eased;
            yield return null;
        }

        // Restores the resting scale exactly and frees the slot's handle, so the next trigger
        // starts without stopping anything.
        slotRoot.localScale = baseScale;
        routines[slotIndex] = null;
    }
}
