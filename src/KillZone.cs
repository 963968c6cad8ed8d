/*
 * Respawns any character whose collider enters or stays in this trigger. Each collider's parent
 * Movement lookup is cached on entry, so non-character colliders are looked up once, and the entry
 * is dropped on exit.
 */
using System.Collections.Generic;
using UnityEngine;
public class KillZone : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        if (!_trackedColliders.TryGetValue(other, out Movement movement))
        {
            movement = other.GetComponentInParent<Movement>();
            _trackedColliders[other] = movement;   // caches null for non-characters
        }

        if (movement != null)
            TryKill(movement);
    }

    private void OnTriggerStay(Collider other)
    {
        // Stay only acts on colliders cached on entry and skips those cached as null.
        if (_trackedColliders.TryGetValue(other, out Movement movement) && movement != null)
            TryKill(movement);
    }

    private void OnTriggerExit(Collider other)
    {
        _trackedColliders.Remove(other);
    }

    private readonly Dictionary<Collider, Movement> _trackedColliders = new();

    private static void TryKill(Movement movement)
    {
        CharacterRespawnManager.Instance?.Respawn(movement.gameObject);
    }
}
