using System.Collections.Generic;
using UnityEngine;
using Water2DTool;

[RequireComponent(typeof(Collider))]
public class WaterZone : MonoBehaviour
{
    private void Awake()
    {
        // Force trigger mode in script so the collider is always set correctly.
        GetComponent<Collider>().isTrigger = true;
    }

    private void Start()
    {
        // Strip floating-boat physics from every simulation in the scene,
        // including inactive ones.
        DisableAllSimulationPhysics();
    }

    private void DisableAllSimulationPhysics()
    {
        var allSimulations = FindObjectsByType<Water2D_Simulation>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (var sim in allSimulations)
            DisableSimulationPhysics(sim);
    }

    private static void DisableSimulationPhysics(Water2D_Simulation sim)
    {
        sim.buoyantForceMode = Water2D_BuoyantForceMode.None;
        // An empty layer mask, so no layer collides with the water.
        sim.collisionLayers  = 0;
    }

    /// <summary>
    /// Keyed by the attached Rigidbody, so a body with several colliders is tracked once.
    /// </summary>
    private readonly Dictionary<Rigidbody, Movement> _tracked = new Dictionary<Rigidbody, Movement>();
    /// <summary>How many of each tracked body's colliders are inside; the body leaves only with the last.</summary>
    private readonly Dictionary<Rigidbody, int> _insideCounts = new Dictionary<Rigidbody, int>();

    private void OnTriggerEnter(Collider other)
    {
        if (!other.attachedRigidbody) return;
        Rigidbody rb = other.attachedRigidbody;

        // Already tracked — count the extra collider and skip.
        if (_tracked.ContainsKey(rb)) { _insideCounts[rb]++; return; }

        // Re-run cleanup so simulations created since Start are stripped as well.
        DisableAllSimulationPhysics();

        Movement movement = rb.GetComponentInChildren<Movement>();
        // Bodies without Movement are stored too, with null, so they are still matched on exit.
        _tracked[rb] = movement;
        _insideCounts[rb] = 1;
        if (movement != null)
        {
            movement.IsInWater = true;
            GameAudioManager.Instance?.Play(GameAudioManager.Instance.waterEnter, rb.position);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.attachedRigidbody) return;
        Rigidbody rb = other.attachedRigidbody;

        // An exit from a body never recorded on enter is ignored.
        if (!_tracked.TryGetValue(rb, out Movement movement)) return;
        // Another of the body's colliders is still in the water.
        if (--_insideCounts[rb] > 0) return;
        _tracked.Remove(rb);
        _insideCounts.Remove(rb);

        if (movement != null)
        {
            movement.IsInWater = false;
            GameAudioManager.Instance?.Play(GameAudioManager.Instance.waterExit, rb.position);
        }
    }

    /// <summary>
    /// Resets every tracked character so none is left flagged as swimming while the zone is off.
    /// </summary>
    private void OnDisable()
    {
        foreach (var pair in _tracked)
            if (pair.Value != null)
                pair.Value.IsInWater = false;
        _tracked.Clear();
        _insideCounts.Clear();
    }
}
