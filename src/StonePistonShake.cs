using System.Collections;
using UnityEngine;

/// <summary>
/// Listens to a sibling StonePistonTrap and fires gentle camera shake at each
/// phase edge — the heavy thud when the slab slams down, the grumble
/// rolled across the whole movement, and a small reset thump when the slab
/// climbs back to idle.
///
/// Must live on the same GameObject as StonePistonTrap. Culls cleanly with the
/// piston because this script sits on the same root object — when detached,
/// the group inactives and all callbacks stop firing with it. The running rumble
/// coroutine is explicitly stopped there too so it can't keep firing pulses off
/// held references after deactivation.
/// </summary>
[RequireComponent(typeof(StonePistonTrap))]
[DisallowMultipleComponent]
public class StonePistonShake : MonoBehaviour
{
    [Tooltip("How often (seconds, realtime) the subtle rumble pulse fires while the piston is moving.")]
    [SerializeField] private float movePulseInterval = 0.07f;

    private StonePistonTrap _trap;
    /// <summary>
    /// This starts at the enum's default value, so no shake fires if the trap's first phase equals
    /// that default.
    /// </summary>
    private StonePistonTrap.Phase _lastPhase;
    private Coroutine _rumbleRoutine;

    private void Awake()
    {
        _trap = GetComponent<StonePistonTrap>();
    }

    private void Update()
    {
        StonePistonTrap.Phase phase = _trap.CurrentPhase;
        // Shakes fire only on phase edges, not every frame.
        if (phase == _lastPhase) return;

        OnPhaseChanged(_lastPhase, phase);
        _lastPhase = phase;
    }

    private void OnEnable()
    {
        // Back from culling mid-stroke: the rumble that OnDisable stopped starts again.
        if (_lastPhase == StonePistonTrap.Phase.Extending || _lastPhase == StonePistonTrap.Phase.Retracting)
            StartRumble();
    }

    private void OnDisable()
    {
        // Piston culled (Detach on the culling group) — make sure no pulses
        // linger on a deactivated behaviour.
        StopRumble();
    }

    private void OnPhaseChanged(StonePistonTrap.Phase from, StonePistonTrap.Phase to)
    {
        ScreenShakeManager mgr = ScreenShakeManager.Instance;
        // _lastPhase still updates after this return, so edges missed without a manager are never
        // replayed.
        if (mgr == null) return;

        switch (to)
        {
            case StonePistonTrap.Phase.Extending:
                StartRumble();
                break;

            case StonePistonTrap.Phase.Holding:
                StopRumble();
                mgr.ShakePistonImpact();
                break;

            case StonePistonTrap.Phase.Retracting:
                StartRumble();
                break;

            case StonePistonTrap.Phase.Idle:
                StopRumble();
                mgr.ShakePistonRetractEnd();
                break;
        }
    }

    private void StartRumble()
    {
        // Stopping first keeps Extending followed by Retracting from running two loops.
        StopRumble();
        _rumbleRoutine = StartCoroutine(RumbleLoop());
    }

    private void StopRumble()
    {
        if (_rumbleRoutine == null) return;
        StopCoroutine(_rumbleRoutine);
        _rumbleRoutine = null;
    }

    private IEnumerator RumbleLoop()
    {
        while (true)
        {
            ScreenShakeManager.Instance?.ShakePistonMove();
            // Realtime keeps pulses at the same rate when timeScale changes or is 0. At 0.07 s
            // that is about 14 pulses a second.
            yield return new WaitForSecondsRealtime(movePulseInterval);
        }
    }
}
