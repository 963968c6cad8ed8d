/*
 * Plays world sound effects at this object's position through the GameAudioManager singleton.
 * OnEnable subscribes to events of sibling components chosen by soundType, and OnDisable
 * unsubscribes whichever references it cached; all other sounds are played by scripts calling the
 * public Play methods directly. One-shots go through PlayHere, a door slide loop is tracked in
 * _loopSource, and the projectile loop is handed back to its caller.
 */
using UnityEngine;

/// <summary>
/// Universal world SFX trigger. Auto-detects sibling components and wires events.
/// Set the Sound Type dropdown to control how this object's event is interpreted:
///   Auto = detect by sibling components (default)
///   Lever, Door, Checkpoint, AbilityStone, Turret, etc. = treat this object as that type
/// </summary>
public class WorldSFX : MonoBehaviour
{
    /// <summary>
    /// Only Auto, Lever, BreakableDoor, CoopDoor and SandDissolve change what OnEnable wires; any
    /// other value subscribes to nothing, leaving just the public Play methods.
    /// </summary>
    public enum WorldSoundType
    {
        Auto,
        Lever,
        Door,
        BreakableDoor,
        CoopDoor,
        Checkpoint,
        AbilityStone,
        Turret,
        SpringLog,
        TreeFall,
        Bush,
        Vine,
        SwingingPlatform,
        FloatingPlatform,
        SandDissolve,
        WaterZone,
        KillZone,
    }

    [Tooltip("What kind of world sound this object produces. Auto-wires to the matching sibling component's events.")]
    [SerializeField] private WorldSoundType soundType = WorldSoundType.Auto;

    // Cached component references for event wiring
    private LeverDoorController _leverDoor;
    private LeverInteractable _leverInteractable;
    private BreakableDoor _breakableDoor;
    private CoopDoorSystem _coopDoor;
    private Checkpoint _checkpoint;
    private TurretController _turret;
    private BushInteraction _bush;
    private VineInteraction _vine;
    private SandFallMechanic _sandFall;
    private WaterZone _waterZone;

    // Loop source for door slide etc.
    private AudioSource _loopSource;

    /// <summary>
    /// Runs on every enable, so components are looked up again each time; a component that is
    /// absent leaves its field null and gets no handler.
    /// </summary>
    private void OnEnable()
    {
        if (ShouldWire(WorldSoundType.Lever))
        {
            _leverDoor = GetComponent<LeverDoorController>();
            if (_leverDoor != null)
                _leverDoor.OnLeverPulled += OnLeverPulled;

            // Both lever component kinds are checked, and each one found is subscribed to the same
            // handler.
            _leverInteractable = GetComponent<LeverInteractable>();
            if (_leverInteractable != null)
                _leverInteractable.OnLeverPulled += OnLeverPulled;
        }

        if (ShouldWire(WorldSoundType.BreakableDoor))
        {
            _breakableDoor = GetComponent<BreakableDoor>();
            if (_breakableDoor != null)
                _breakableDoor.OnDoorDestroyed += OnDoorBreak;
        }

        if (ShouldWire(WorldSoundType.CoopDoor))
        {
            _coopDoor = GetComponent<CoopDoorSystem>();
            if (_coopDoor != null)
                _coopDoor.OnDoorsFullyOpen += OnCoopDoorOpen;
        }

        if (ShouldWire(WorldSoundType.SandDissolve))
        {
            _sandFall = GetComponent<SandFallMechanic>();
            if (_sandFall != null)
                _sandFall.OnDissolveStarted += OnSandDissolve;
        }
    }

    private void OnDisable()
    {
        // Detaching by cached reference means only components found in an earlier OnEnable are
        // touched; fields never assigned stay null and are skipped.
        if (_leverDoor != null)
            _leverDoor.OnLeverPulled -= OnLeverPulled;
        if (_leverInteractable != null)
            _leverInteractable.OnLeverPulled -= OnLeverPulled;
        if (_breakableDoor != null)
            _breakableDoor.OnDoorDestroyed -= OnDoorBreak;
        if (_coopDoor != null)
            _coopDoor.OnDoorsFullyOpen -= OnCoopDoorOpen;
        if (_sandFall != null)
            _sandFall.OnDissolveStarted -= OnSandDissolve;

        // Stop any loop source when disabled
        if (_loopSource != null)
            GameAudioManager.Instance?.StopLoop(_loopSource, 0.3f);
    }

    // ===========================================
    // EVENT HANDLERS
    // ===========================================

    private void OnLeverPulled() => PlayHere(GameAudioManager.Instance?.leverPull);
    /// <summary>
    /// Instance?.doorBreak yields null when no manager exists, and PlayHere then skips the call
    /// through its own ?., so these handlers do nothing without a manager.
    /// </summary>
    private void OnDoorBreak() => PlayHere(GameAudioManager.Instance?.doorBreak);
    private void OnCoopDoorOpen() => PlayHere(GameAudioManager.Instance?.coopDoorOpen);
    private void OnSandDissolve() => PlayHere(GameAudioManager.Instance?.sandDissolve);

    // ===========================================
    // PUBLIC METHODS — call from world scripts
    // ===========================================

    // Checkpoint
    public void PlayCheckpointActivate() => PlayHere(GameAudioManager.Instance?.checkpointActivate);

    // Turret
    public void PlayTurretFire() => PlayHere(GameAudioManager.Instance?.turretFire);
    public void PlayTurretEmerge() => PlayHere(GameAudioManager.Instance?.turretEmerge);
    public void PlayTurretCharge() => PlayHere(GameAudioManager.Instance?.turretCharge);

    // Bush
    public void PlayBushRustle() => PlayHere(GameAudioManager.Instance?.bushRustle);

    // Vine
    public void PlayVineRustle() => PlayHere(GameAudioManager.Instance?.vineRustle);

    // Spring Log
    public void PlaySpringLogBounce() => PlayHere(GameAudioManager.Instance?.springLogBounce);

    // Tree Fall
    public void PlayTreeFall() => PlayHere(GameAudioManager.Instance?.treeFall);
    public void PlayTreeFallImpact() => PlayHere(GameAudioManager.Instance?.treeFallImpact);

    // Swinging Platform
    public void PlaySwingingPlatformCreak() => PlayHere(GameAudioManager.Instance?.swingingPlatformCreak);

    // Floating Platform
    public void PlayFloatingPlatformSplash() => PlayHere(GameAudioManager.Instance?.floatingPlatformSplash);

    // Water Stream projectile
    public void PlayProjectileImpact() => PlayHere(GameAudioManager.Instance?.projectileImpact);
    public void PlayProjectilePortal() => PlayHere(GameAudioManager.Instance?.projectilePortal);

    // Water Zone
    public void PlayWaterEnter() => PlayHere(GameAudioManager.Instance?.waterEnter);
    public void PlayWaterExit() => PlayHere(GameAudioManager.Instance?.waterExit);

    // KillZone
    public void PlayKillZoneHit() => PlayHere(GameAudioManager.Instance?.killZoneHit);

    // Grass
    public void PlayGrassRustle() => PlayHere(GameAudioManager.Instance?.grassRustle);

    // Chain
    public void PlayChainClink() => PlayHere(GameAudioManager.Instance?.chainClink);

    // Door
    public void PlayDoorOpen() => PlayHere(GameAudioManager.Instance?.doorOpen);

    // Sand debris
    public void PlaySandDebris() => PlayHere(GameAudioManager.Instance?.sandDebris);

    // Pressure Plate
    public void PlayPressurePlateDown() => PlayHere(GameAudioManager.Instance?.pressurePlateDown);
    /// <summary>
    /// Down and Up are separate calls; nothing here pairs them or enforces their order.
    /// </summary>
    public void PlayPressurePlateUp() => PlayHere(GameAudioManager.Instance?.pressurePlateUp);

    // Ability Stone
    public void PlayAbilityStoneInteract() => PlayHere(GameAudioManager.Instance?.abilityStoneInteract);
    public void PlayAbilityUnlockExplosion() => PlayHere(GameAudioManager.Instance?.abilityUnlockExplosion);

    // SpikeLedge pulsed spike trap — call on each strike
    public void PlaySpikePulse() => PlayHere(GameAudioManager.Instance?.spikePulse);

    // Loop-based sounds — callers must stop them manually
    public void StartDoorSlideLoop()
    {
        // Stops and forgets the previous door loop first, so only one is tracked and a restart
        // does not leave the old source playing.
        StopCurrentLoop();
        // Stays null when no manager exists, since the ?. skips both the call and its argument.
        _loopSource = GameAudioManager.Instance?.PlayLoop(
            GameAudioManager.Instance.doorSlideLoop, transform, null);
    }

    public AudioSource StartProjectileLoop()
    {
        // The returned source is not kept in _loopSource, so StopCurrentLoop and OnDisable leave
        // it alone; the caller must stop it through GameAudioManager.StopLoop.
        return GameAudioManager.Instance?.PlayLoop(
            GameAudioManager.Instance.projectileLoop, transform, null);
    }

    public void StopCurrentLoop()
    {
        if (_loopSource != null)
        {
            // Fades out over 0.3 seconds, the same fade OnDisable uses, then clears the reference
            // so a second call does nothing.
            GameAudioManager.Instance?.StopLoop(_loopSource, 0.3f);
            _loopSource = null;
        }
    }

    // ===========================================
    // INTERNAL HELPERS
    // ===========================================

    private void PlayHere(GameAudioManager.SoundEntry entry)
    {
        // Reads transform.position at call time, so each one-shot plays where the object is at
        // that moment.
        GameAudioManager.Instance?.Play(entry, transform.position);
    }

    private bool ShouldWire(WorldSoundType type)
    {
        // Auto makes every check true, so all four event groups are wired to whichever sibling
        // components exist.
        return soundType == WorldSoundType.Auto || soundType == type;
    }
}
