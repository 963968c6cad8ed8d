/*
 * Turns phase changes of the sibling StonePistonTrap into sounds: Update polls the phase each
 * frame and, on a change, OnPhaseChanged plays a one-shot at the piston and starts or stops a
 * looping slide sound kept in _loopSource. Extending and Retracting start the loop; Holding and
 * Idle stop it before the impact sound.
 */
using UnityEngine;

/// <summary>
/// Plays stone piston SFX by polling the StonePistonTrap phase each frame.
/// Attach to the same GameObject as StonePistonTrap.
/// </summary>
[RequireComponent(typeof(StonePistonTrap))]
public class StonePistonSFX : MonoBehaviour
{
    private StonePistonTrap _trap;
    private AudioSource _loopSource;
    private StonePistonTrap.Phase _lastPhase;

    private void Awake()
    {
        _trap = GetComponent<StonePistonTrap>();
    }

    private void Update()
    {
        StonePistonTrap.Phase currentPhase = _trap.CurrentPhase;
        // Sounds fire only on transitions; a phase that stays the same is silent.
        if (currentPhase == _lastPhase)
            return;

        OnPhaseChanged(_lastPhase, currentPhase);
        _lastPhase = currentPhase;
    }

    private void OnPhaseChanged(StonePistonTrap.Phase from, StonePistonTrap.Phase to)
    {
        GameAudioManager mgr = GameAudioManager.Instance;
        // Update still records the new phase after this early return, so a transition missed for
        // lack of a manager is not replayed later.
        if (mgr == null)
            return;

        switch (to)
        {
            case StonePistonTrap.Phase.Extending:
                mgr.Play(mgr.stonePistonMove, transform.position);
                StartLoop(mgr);
                break;
            case StonePistonTrap.Phase.Holding:
                StopLoop(mgr);
                mgr.Play(mgr.stonePistonImpact, transform.position);
                break;
            case StonePistonTrap.Phase.Retracting:
                mgr.Play(mgr.stonePistonMove, transform.position);
                StartLoop(mgr);
                break;
            case StonePistonTrap.Phase.Idle:
                StopLoop(mgr);
                mgr.Play(mgr.stonePistonImpact, transform.position);
                break;
        }
    }

    private void StartLoop(GameAudioManager mgr)
    {
        // Stopping first keeps a single tracked loop, so a change straight from Extending to
        // Retracting does not leave the old source playing.
        StopLoop(mgr);
        _loopSource = mgr.PlayLoop(mgr.stonePistonLoop, transform, null);
    }

    private void StopLoop(GameAudioManager mgr)
    {
        if (_loopSource == null)
            return;
        mgr?.StopLoop(_loopSource, 0.3f);
        _loopSource = null;
    }

    private void OnEnable()
    {
        // Back from culling mid-stroke: the slide loop that OnDisable stopped starts again.
        GameAudioManager mgr = GameAudioManager.Instance;
        // _lastPhase keeps its value while disabled, so it still tells which phase the piston was
        // in.
        if (mgr != null && (_lastPhase == StonePistonTrap.Phase.Extending || _lastPhase == StonePistonTrap.Phase.Retracting))
            StartLoop(mgr);
    }

    private void OnDisable()
    {
        if (_loopSource != null)
        {
            GameAudioManager.Instance?.StopLoop(_loopSource, 0.3f);
            _loopSource = null;
        }
    }
}
