using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene singleton that switches off every CullingAtomicGroup far from both characters — the
/// whole GameObject, so the group's scripts stop along with its art — and switches it back on
/// as either character comes near.
///
/// - A group is measured from its transform position to the nearer character (tag "Player"
///   with Movement). It goes off beyond cullDistance + hysteresis and back on within
///   cullDistance, so it does not toggle at one boundary.
/// - Only groups this manager switched off are switched back on; a group that was already
///   inactive is left alone.
/// - With no character in the scene, while culling is suspended (cutscenes) or when this
///   component is disabled, every group it switched off is switched back on.
/// </summary>
[DisallowMultipleComponent]
public class DistanceCullingManager : MonoBehaviour
{
    public static DistanceCullingManager Instance { get; private set; }

    [Header("Distance")]
    [Tooltip("A group within this distance of either character is kept on.")]
    [SerializeField] private float cullDistance = 60f;

    [Tooltip("Extra distance beyond cullDistance before a group that is on is switched off.")]
    [SerializeField] private float hysteresis = 10f;

    [Tooltip("How often (seconds) the distance check runs.")]
    [SerializeField] private float checkInterval = 0.25f;

    // ── Private state ───────────────────────────────────────────────────────

    private readonly HashSet<CullingAtomicGroup> _culled     = new HashSet<CullingAtomicGroup>();
    private readonly List<Vector3>               _characters = new List<Vector3>();

    private bool  _suspended;
    private float _checkTimer;

    // ── Lifecycle ───────────────────────────────────────────────────────────

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // The first check runs on the first Update.
        _checkTimer = checkInterval;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnDisable()
    {
        // A stopped manager must not leave groups switched off.
        RestoreAll();
    }

    private void Update()
    {
        if (_suspended) return;

        _checkTimer += Time.deltaTime;
        if (_checkTimer < checkInterval) return;
        _checkTimer = 0f;

        EvaluateGroups();
    }

    // ── Public API ──────────────────────────────────────────────────────────

    /// <summary>
    /// Switches back on every group this manager switched off and stops checking until
    /// ResumeCulling, so objects driven by a cutscene are never deactivated.
    /// </summary>
    public void SuspendCulling()
    {
        _suspended = true;
        RestoreAll();
    }

    /// <summary>Restarts the checks; the first one runs on the next Update.</summary>
    public void ResumeCulling()
    {
        _suspended  = false;
        _checkTimer = checkInterval;
    }

    // ── Distance check ──────────────────────────────────────────────────────

    private void EvaluateGroups()
    {
        _characters.Clear();
        foreach (Movement m in FindObjectsByType<Movement>(FindObjectsSortMode.None))
            if (m.CompareTag("Player")) _characters.Add(m.transform.position);

        // Nothing to measure from — keep everything on.
        if (_characters.Count == 0)
        {
            RestoreAll();
            return;
        }

        _culled.RemoveWhere(g => g == null);

        float onR2  = cullDistance * cullDistance;
        float offR2 = (cullDistance + hysteresis) * (cullDistance + hysteresis);

        // Inactive groups are included, so the ones switched off here can be found again.
        foreach (CullingAtomicGroup group in FindObjectsByType<CullingAtomicGroup>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            bool culledHere = _culled.Contains(group);
            // Off for some other reason (its own object or a parent) — not ours to manage.
            if (!culledHere && !group.gameObject.activeInHierarchy) continue;

            float d2 = NearestCharacterSqrDistance(group.transform.position);

            if (!culledHere && d2 > offR2)
            {
                group.gameObject.SetActive(false);
                _culled.Add(group);
            }
            else if (culledHere && d2 <= onR2)
            {
                _culled.Remove(group);
                group.gameObject.SetActive(true);
            }
        }
    }

    private float NearestCharacterSqrDistance(Vector3 point)
    {
        float best = float.MaxValue;
        foreach (Vector3 c in _characters)
            best = Mathf.Min(best, (c - point).sqrMagnitude);
        return best;
    }

    private void RestoreAll()
    {
        foreach (CullingAtomicGroup group in _culled)
            if (group != null) group.gameObject.SetActive(true);
        _culled.Clear();
    }
}
