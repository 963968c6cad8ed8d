using UnityEngine;

/// <summary>
/// A stone piston that extends, holds, retracts and rests in a cycle while active.
///
/// Sits on each piston root under a PistonGroupActivator, which calls Activate when a character
/// comes near and RequestDeactivation when none is; a deactivated piston finishes the cycle it is
/// in and then stays at rest. The slab slams out along extendOffset, holds, climbs back and rests
/// for restDuration before the next stroke. A Player character the slab runs into while extending
/// is respawned through CharacterRespawnManager.
///
/// StonePistonSFX and StonePistonShake poll CurrentPhase for their sounds and shakes.
/// </summary>
public class StonePistonTrap : MonoBehaviour
{
    /// <summary>Idle is first, so a trap at rest reads as the enum's default.</summary>
    public enum Phase { Idle, Extending, Holding, Retracting }

    [Header("Slab")]
    [Tooltip("The part that moves and crushes. This transform when left empty.")]
    [SerializeField] private Transform slab;
    [Tooltip("Local offset of the slab from its rest position when fully extended.")]
    [SerializeField] private Vector3 extendOffset = new Vector3(0f, -3f, 0f);

    [Header("Cycle")]
    [Tooltip("Seconds the slam takes. It speeds up toward the end.")]
    [SerializeField] private float extendDuration = 0.25f;
    [Tooltip("Seconds the slab stays extended.")]
    [SerializeField] private float holdDuration = 0.6f;
    [Tooltip("Seconds the slab takes to climb back.")]
    [SerializeField] private float retractDuration = 1.2f;
    [Tooltip("Seconds the slab rests between strokes.")]
    [SerializeField] private float restDuration = 1.5f;

    public Phase CurrentPhase { get; private set; }

    private bool       _active;
    private float      _phaseTime;
    private float      _idleWait;
    private Vector3    _restLocalPosition;
    private Collider[] _slabColliders;
    private readonly Collider[] _overlaps = new Collider[16];

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    private void Awake()
    {
        if (slab == null) slab = transform;
        _restLocalPosition = slab.localPosition;
        _slabColliders     = slab.GetComponentsInChildren<Collider>(true);
    }

    private void Update()
    {
        _phaseTime += Time.deltaTime;

        switch (CurrentPhase)
        {
            case Phase.Idle:
                if (_active && _phaseTime >= _idleWait) EnterPhase(Phase.Extending);
                break;

            case Phase.Extending:
            {
                float t = Progress(extendDuration);
                // Eased in, so the slab gathers speed into the slam.
                SetExtension(t * t);
                CrushCharactersInside();
                if (t >= 1f) EnterPhase(Phase.Holding);
                break;
            }

            case Phase.Holding:
                if (_phaseTime >= holdDuration) EnterPhase(Phase.Retracting);
                break;

            case Phase.Retracting:
            {
                float t = Progress(retractDuration);
                SetExtension(1f - Mathf.SmoothStep(0f, 1f, t));
                if (t >= 1f)
                {
                    EnterPhase(Phase.Idle);
                    _idleWait = restDuration;
                }
                break;
            }
        }
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Starts cycling; a piston at rest strokes at once.</summary>
    public void Activate()
    {
        if (_active) return;
        _active = true;
        if (CurrentPhase == Phase.Idle)
        {
            _phaseTime = 0f;
            _idleWait  = 0f;
        }
    }

    /// <summary>Stops after the current cycle: a moving piston completes it and then stays at rest.</summary>
    public void RequestDeactivation() => _active = false;

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void EnterPhase(Phase phase)
    {
        CurrentPhase = phase;
        _phaseTime   = 0f;
    }

    /// <summary>0→1 over the phase; a duration of zero or less completes it at once.</summary>
    private float Progress(float duration) =>
        duration > 0f ? Mathf.Clamp01(_phaseTime / duration) : 1f;

    private void SetExtension(float amount)
    {
        slab.localPosition = _restLocalPosition + extendOffset * amount;
    }

    /// <summary>Respawns every Player character whose collider the slab's colliders now overlap.</summary>
    private void CrushCharactersInside()
    {
        foreach (Collider own in _slabColliders)
        {
            if (own == null || !own.enabled) continue;
            Bounds b = own.bounds;
            int count = Physics.OverlapBoxNonAlloc(b.center, b.extents, _overlaps, Quaternion.identity,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Movement character = _overlaps[i].GetComponentInParent<Movement>();
                if (character != null && character.CompareTag("Player"))
                    CharacterRespawnManager.Instance?.Respawn(character.gameObject);
            }
        }
    }
}
