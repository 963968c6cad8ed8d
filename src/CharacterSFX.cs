using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Polls character movement and ability states to fire SFX at the right moments.
/// Attach one instance per character (cloned from Player during Divided mode).
/// Controlled via GameAudioManager — no hardcoded clips here.
/// </summary>
[RequireComponent(typeof(Movement))]
public class CharacterSFX : MonoBehaviour
{
    // ── Serialized ────────────────────────────────────────────────────────────

    [Tooltip("Mixer group for this character's world (e.g. SFX_Top or SFX_Bottom). " +
             "Routes all SFX through the per-world reverb and EQ chain. " +
             "Leave empty to fall back to the global SFX group.")]
    [SerializeField] private AudioMixerGroup _worldMixerGroup;

    // ── Private state ─────────────────────────────────────────────────────────

    private Movement             _movement;
    /// <summary>
    /// The ability components are optional. When one is null, its events are never subscribed and
    /// its sounds never fire.
    /// </summary>
    private DiggingAbility       _digging;
    private GravityShiftAbility  _gravityShift;
    private RedirectAbility      _redirect;

    private AudioSource _burrowLoopSource;

    // Cling footstep timer (oscillates on wall)
    private float _clingFootstepTimer;
    private const float ClingFootstepInterval = 0.35f; // seconds between footsteps while wall-walking

    // Fires footstep SFX only when the character was genuinely on the ground.
    // A small coyote-time window prevents footsteps from being cut off on the brief
    // isGrounded = false frames that occur when the game nudges feet off the
    // ground surface.
    private const float FootstepCoyoteTime = 0.12f; // seconds
    /// <summary>
    /// Refreshed on every grounded frame in Update. For example, last grounded at 5.00 s: a
    /// footstep at 5.10 s plays, one at 5.15 s (0.15 &gt; 0.12) is skipped.
    /// </summary>
    private float _lastGroundedTime;

    /// <summary>
    /// Starting true means that a character spawned airborne and moving upward plays a jump sound
    /// on its first frame.
    /// </summary>
    private bool _wasGroundedLastFrame = true;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        _movement     = GetComponent<Movement>();
        _digging      = GetComponent<DiggingAbility>();
        _gravityShift = GetComponent<GravityShiftAbility>();
        _redirect     = GetComponent<RedirectAbility>();
    }

    /// <summary>
    /// _movement is assigned in Awake, which runs before OnEnable, so it is set here.
    /// </summary>
    private void OnEnable()
    {
        // Movement events
        _movement.OnDoubleJumpStarted += HandleDoubleJump;
        _movement.OnDashStarted       += HandleDash;
        _movement.OnLanded            += HandleLand;
        _movement.OnFacingDirectionChanged += HandleDirectionChange;

        // Burrow events
        if (_digging != null)
        {
            _digging.OnBurrowStarted      += HandleBurrowEnter;
            _digging.OnBurrowLaunch        += HandleBurrowLaunch;
            _digging.OnBurrowExitNatural   += HandleBurrowExit;
            _digging.OnBurrowForceExit     += HandleBurrowForceExit;
            _digging.OnBurrowBoostActivated += HandleBurrowBoost;
        }

        // Gravity-shift / cling events
        if (_gravityShift != null)
        {
            _gravityShift.OnClingStarted += HandleClingAttach;
        }

        // Redirect events
        if (_redirect != null)
            _redirect.OnRedirectConfirmed += HandleRedirectConfirm;
    }

    private void OnDisable()
    {
        _movement.OnDoubleJumpStarted  -= HandleDoubleJump;
        _movement.OnDashStarted        -= HandleDash;
        _movement.OnLanded             -= HandleLand;
        _movement.OnFacingDirectionChanged -= HandleDirectionChange;

        if (_digging != null)
        {
            _digging.OnBurrowStarted       -= HandleBurrowEnter;
            _digging.OnBurrowLaunch         -= HandleBurrowLaunch;
            _digging.OnBurrowExitNatural    -= HandleBurrowExit;
            _digging.OnBurrowForceExit      -= HandleBurrowForceExit;
            _digging.OnBurrowBoostActivated -= HandleBurrowBoost;
        }

        if (_gravityShift != null)
            _gravityShift.OnClingStarted -= HandleClingAttach;

        if (_redirect != null)
            _redirect.OnRedirectConfirmed -= HandleRedirectConfirm;

        // Any burrow loop is stopped on disable, since its handlers are detached and could no
        // longer end it.
        StopBurrowLoop();
    }

    private void Update()
    {
        // ── Jump SFX ─────────────────────────────────────────────────────────
        // Detected via: wasGrounded → airborne with upward velocity.
        // Only fires if the character actually left the ground this frame.
        bool isGrounded = _movement.isGrounded;
        if (isGrounded)
            _lastGroundedTime = Time.time;

        if (!isGrounded && _wasGroundedLastFrame)
        {
            // Just left ground — check for upward velocity (jump, not ledge step-off)
            Rigidbody rb = GetComponent<Rigidbody>();
            // Upward velocity separates a jump from walking off a ledge. This assumes up is +y.
            if (rb != null && rb.linearVelocity.y > 0f)
            {
                // Suppress if burrowing (burrow has its own SFX)
                if (_digging == null || !_digging.IsBurrowing)
                    PlayAt(GameAudioManager.Instance?.jump);
            }
        }
        // Updated after the check, so the grounded-to-airborne edge is seen exactly once.
        _wasGroundedLastFrame = isGrounded;

        // ── Cling footsteps ──────────────────────────────────────────────────
        // Only while clinging and moving
        if (_gravityShift != null && _gravityShift.IsClinging && Mathf.Abs(_gravityShift.ClingSpeed) > 0.3f)
        {
            _clingFootstepTimer -= Time.deltaTime;
            if (_clingFootstepTimer <= 0f)
            {
                PlayAt(GameAudioManager.Instance?.clingFootstep);
                // The timer starts at 0, so the first step plays on the first moving frame. After
                // that it plays every 0.35 s, about 2.9 per second.
                _clingFootstepTimer = ClingFootstepInterval;
            }
        }
        else
        {
            // The reset makes the next cling movement step immediately.
            _clingFootstepTimer = 0f;
        }
    }

    // Called by CharacterAnimEvents on each footstep frame in the walk animation.
    public void OnFootstep()
    {
        // Only play when the character is actually on the ground.
        // Coyote time allows a brief window after leaving a surface before cutting off,
        // which prevents premature cutoffs on surface transitions.
        if (!_movement.isGrounded && Time.time - _lastGroundedTime > FootstepCoyoteTime) return;
        // No footsteps while wall-clinging — cling footsteps are handled separately.
        if (_gravityShift != null && _gravityShift.IsClinging) return;
        PlayAt(GameAudioManager.Instance?.footstep);
    }

    /// <summary>
    /// Unlike OnFootstep, this checks neither cling state nor grounding.
    /// </summary>
    public void OnClingFootstep()
    {
        PlayAt(GameAudioManager.Instance?.clingFootstep);
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private void HandleDoubleJump()
    {
        PlayAt(GameAudioManager.Instance?.doubleJump);
    }

    private void HandleDash()
    {
        PlayAt(GameAudioManager.Instance?.dash);
    }

    // Set by SFXController to silence all character feedback during dialogue.
    public bool SuppressAllSFX { get; set; }

    private void HandleLand(float impactSpeed)
    {
        GameAudioManager mgr = GameAudioManager.Instance;
        if (mgr == null) return;

        // Speeds equal to the threshold count as hard landings.
        if (impactSpeed >= mgr.HardLandingThreshold)
            PlayAt(mgr.landHard);
        else
            PlayAt(mgr.land);
    }

    private void HandleDirectionChange(int newDir)
    {
        // Only play direction change if moving fast (sharp reversal)
        Rigidbody rb = GetComponent<Rigidbody>();
        // Requires more than 2 units/s of horizontal speed and ground contact.
        if (rb != null && Mathf.Abs(rb.linearVelocity.x) > 2f && _movement.isGrounded)
            PlayAt(GameAudioManager.Instance?.directionChange);
    }

    private void HandleBurrowEnter(Vector2 dir, bool playsBurrowPose)
    {
        PlayAt(GameAudioManager.Instance?.burrowEnter);
        // StartBurrowLoop stops any previous loop first, so repeated enters never stack loops.
        StartBurrowLoop();
    }

    private void HandleBurrowLaunch(Vector2 dir)
    {
        PlayAt(GameAudioManager.Instance?.burrowLaunch);
        StopBurrowLoop();
    }

    private void HandleBurrowExit(Vector2 dir)
    {
        PlayAt(GameAudioManager.Instance?.burrowExit);
        StopBurrowLoop();
    }

    /// <summary>
    /// A forced exit has no exit sound.
    /// </summary>
    private void HandleBurrowForceExit()
    {
        // Just stop the loop.
        StopBurrowLoop();
    }

    private void HandleBurrowBoost()
    {
        PlayAt(GameAudioManager.Instance?.burrowBoost);
    }

    // ── Loop helpers ──────────────────────────────────────────────────────────

    private void StartBurrowLoop()
    {
        // Suppression blocks only a new loop; a loop that is already playing keeps going until
        // stopped.
        if (SuppressAllSFX) return;
        StopBurrowLoop();
        // If Instance is null, the whole call, including its argument, is skipped and the field
        // becomes null.
        _burrowLoopSource = GameAudioManager.Instance?.PlayLoop(
            GameAudioManager.Instance.burrowLoop, transform, _worldMixerGroup);
    }

    private void StopBurrowLoop()
    {
        if (_burrowLoopSource != null)
        {
            GameAudioManager.Instance?.StopLoop(_burrowLoopSource, 0.3f);
            // The field is cleared even when Instance is null, so this component never stops the
            // same source twice.
            _burrowLoopSource = null;
        }
    }

    private void HandleClingAttach()
    {
        PlayAt(GameAudioManager.Instance?.clingAttach);
    }

    private void HandleRedirectConfirm()
    {
        PlayAt(GameAudioManager.Instance?.redirectLaunch);
    }

    private void PlayAt(GameAudioManager.SoundEntry entry)
    {
        // Every character one-shot passes through here, so SuppressAllSFX silences them all at
        // this single point.
        if (SuppressAllSFX) return;
        // PlayCharacter routes through the per-world mixer group so reverb specific
        // to this character's world is applied.
        GameAudioManager.Instance?.PlayCharacter(entry, _worldMixerGroup);
    }
}
