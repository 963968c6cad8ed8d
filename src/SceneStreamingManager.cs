using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Streams sub-scenes in and out of the active scene based on the player's
/// horizontal position along the main ice track.
///
/// Design:
///   - Each zone defines an X range and the name of an additive scene.
///   - When the player (has <see cref="Movement"/> and the "Player" tag) comes
///     within <see cref="preloadBuffer"/> units of a zone's boundary, the scene
///     loads in the background.
///   - When the player moves <see cref="unloadBuffer"/> units beyond the other
///     side, the scene unloads.
/// </summary>
public class SceneStreamingManager : MonoBehaviour
{
    #region --- Inspector Fields ---

    [Header("Zone Definitions")]
    [SerializeField] private List<SceneZone> zones = new List<SceneZone>();

    [Header("Loading Mode")]
    [Tooltip("When enabled, all zones load immediately on Start regardless of player " +
             "position. Best for small games where everything fits in memory. " +
             "Disable to use proximity-based streaming (configure xMin/xMax per zone).")]
    [SerializeField] private bool loadAllOnStart = true;

    [Header("Streaming Buffers (only used when Load All On Start is disabled)")]
    [Tooltip("Units before the zone boundary at which loading begins.")]
    [SerializeField] private float preloadBuffer = 150f;
    [Tooltip("Units past the zone boundary before a scene unloads. " +
             "Must be larger than preloadBuffer.")]
    [SerializeField] private float unloadBuffer  = 200f;

    #endregion

    #region --- Public API (for Settings Panel / other systems) ---

    /// <summary>Singleton accessor. Set automatically in Awake.</summary>
    public static SceneStreamingManager Instance { get; private set; }

    /// <summary>True if any zone is currently loading.</summary>
    public bool IsAnyZoneLoading => _loading.Count > 0;

    /// <summary>Returns whether a zone's scene is currently loaded.</summary>
    public bool IsZoneLoaded(string sceneName) => _loaded.Contains(sceneName);

    /// <summary>Returns whether a zone's scene is currently loading.</summary>
    public bool IsZoneLoading(string sceneName) => _loading.ContainsKey(sceneName);

    #endregion

    #region --- Private State ---

    private readonly HashSet<string>                    _loaded  = new HashSet<string>();
    private readonly Dictionary<string, AsyncOperation> _loading = new Dictionary<string, AsyncOperation>();
    private readonly Dictionary<string, AsyncOperation> _unloading = new Dictionary<string, AsyncOperation>();
    // Background loading priority from before the first of the loads in flight.
    private ThreadPriority _previousPriority;

    private Transform _topPlayer;
    private Transform _bottomPlayer;

    #endregion

    // -----------------------------------------------------------------------

    #region --- Unity Lifecycle ---

    private void Awake()
    {
        // Simple singleton — a second instance destroys itself.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void OnEnable()
    {
        // Movement fires these events when a player spawns or is reset.
        // This lets the manager work correctly with the dynamic top/bottom
        // player spawning system.
        Movement.OnMovementEnabled  += HandleMovementEnabled;
        Movement.OnMovementDisabled += HandleMovementDisabled;
    }

    private void OnDisable()
    {
        Movement.OnMovementEnabled  -= HandleMovementEnabled;
        Movement.OnMovementDisabled -= HandleMovementDisabled;
    }

    private void Start()
    {
        // Scenes already open (the active scene, or ones opened in the editor) are registered as
        // loaded so Start and EvaluateZones do not load them a second time.
        RegisterAlreadyLoadedScenes();

        if (loadAllOnStart)
        {
            // Simple mode: load every registered zone immediately.
            // Ideal for small games where the whole level fits in memory.
            foreach (SceneZone zone in zones)
            {
                if (!zone.enabled) continue;
                if (_loaded.Contains(zone.sceneName) || _loading.ContainsKey(zone.sceneName)) continue;
                StartCoroutine(LoadZone(zone.sceneName));
            }
        }
        else
        {
            // Proximity mode: scan for players already in the scene.
            ResolvePlayerReferences();
            EvaluateZones();
        }
    }

    private void Update()
    {
        // With loadAllOnStart on, zones are never unloaded and player positions are never read.
        if (!loadAllOnStart)
            EvaluateZones();
    }

    #endregion

    #region --- Event Handlers ---

    private void HandleMovementEnabled(Movement m)
    {
        if (!m.CompareTag("Player")) return;
        AssignPlayer(m.transform);
    }

    private void HandleMovementDisabled(Movement m)
    {
        // Both slots are checked because the same transform could have been placed in either slot.
        if (_topPlayer == m.transform) _topPlayer = null;
        if (_bottomPlayer == m.transform) _bottomPlayer = null;
    }

    /// <summary>
    /// Assigns a player transform to the top or bottom slot based on Y position.
    /// y >= 0 = top player, y &lt; 0 = bottom player.
    /// </summary>
    private void AssignPlayer(Transform t)
    {
        // The slot is picked from the Y sign at spawn time. Two players on the same side of 0
        // share one slot, and the later one replaces the earlier.
        if (t.position.y >= 0f)
            _topPlayer = t;
        else
            _bottomPlayer = t;
    }

    private void ResolvePlayerReferences()
    {
        foreach (Movement m in FindObjectsByType<Movement>(FindObjectsSortMode.None))
            if (m.CompareTag("Player")) AssignPlayer(m.transform);
    }

    #endregion

    #region --- Zone Evaluation ---

    private void RegisterAlreadyLoadedScenes()
    {
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (scene.isLoaded)
                _loaded.Add(scene.name);
        }
    }

    private void EvaluateZones()
    {
        foreach (SceneZone zone in zones)
        {
            if (!zone.enabled) continue;

            bool isLoaded   = _loaded.Contains(zone.sceneName);
            bool isLoading  = _loading.ContainsKey(zone.sceneName);
            bool isUnloading = _unloading.ContainsKey(zone.sceneName);

            bool shouldLoad   = IsAnyPlayerNear(zone, preloadBuffer);
            // If no player is assigned, AreAllPlayersFar returns true, so every loaded zone,
            // including scenes found loaded at Start, becomes eligible to unload.
            bool shouldUnload = AreAllPlayersFar(zone, unloadBuffer);

            if (!isLoaded && !isLoading && shouldLoad)
                StartCoroutine(LoadZone(zone.sceneName));

            // Unload needs both buffers on the far side. With unloadBuffer at or below
            // preloadBuffer, a player between the two bands may trigger a load and an unload one
            // after the other.
            if (isLoaded && !isUnloading && !isLoading && shouldUnload)
                StartCoroutine(UnloadZone(zone.sceneName));
        }
    }

    /// <summary>
    /// Checks if either player is within or near the zone's X range.
    /// Passes if at least one player qualifies.
    /// </summary>
    private bool IsAnyPlayerNear(SceneZone zone, float buffer)
    {
        if (_topPlayer    != null && IsXInZone(_topPlayer.position.x,    zone, buffer)) return true;
        if (_bottomPlayer != null && IsXInZone(_bottomPlayer.position.x, zone, buffer)) return true;
        return false;
    }

    /// <summary>
    /// Checks if ALL players are far from the zone — both must be outside the
    /// unload buffer before the scene is unloaded.
    /// </summary>
    private bool AreAllPlayersFar(SceneZone zone, float buffer)
    {
        if (_topPlayer    != null && IsXInZone(_topPlayer.position.x,    zone, buffer)) return false;
        if (_bottomPlayer != null && IsXInZone(_bottomPlayer.position.x, zone, buffer)) return false;
        return true;
    }

    /// <summary>
    /// The range includes both ends. Example: xMin 100, xMax 200, buffer 150 gives true for x from
    /// -50 to 350.
    /// </summary>
    private static bool IsXInZone(float x, SceneZone zone, float buffer)
        => x >= zone.xMin - buffer && x <= zone.xMax + buffer;

    #endregion

    #region --- Load / Unload Coroutines ---

    private IEnumerator LoadZone(string sceneName)
    {
        // Drop the background loading priority to Low for the additive load
        // so the main thread/gameplay loops aren't starved during the AsyncOperation.
        // This is a global setting, so only the first of overlapping loads saves it and only the
        // last one to finish restores it.
        if (_loading.Count == 0) _previousPriority = Application.backgroundLoadingPriority;
        Application.backgroundLoadingPriority = ThreadPriority.Low;

        AsyncOperation op = SceneManager.LoadSceneAsync(
            sceneName, LoadSceneMode.Additive);

        op.allowSceneActivation = false;
        // Recording the operation before the first yield means a same-frame EvaluateZones sees the
        // zone as loading and will not start a second load.
        _loading[sceneName] = op;

        // LoadSceneAsync stops reporting progress at 0.9 while allowSceneActivation is false, so
        // waiting for 1.0 here would never end.
        while (op.progress < 0.9f)
            yield return null;

        yield return new WaitForEndOfFrame();
        op.allowSceneActivation = true;
        yield return op;

        // Restore the previous background loading priority once no other load is in flight
        if (_loading.Count == 1) Application.backgroundLoadingPriority = _previousPriority;

        // Only after activation completes does the zone move from loading to loaded, and only then
        // can the unload check in EvaluateZones pass for it.
        _loading.Remove(sceneName);
        _loaded.Add(sceneName);
    }

    private IEnumerator UnloadZone(string sceneName)
    {
        // Wait for any in-flight load to finish before unloading.
        // Unloading a half-loaded scene will produce a Unity error.
        while (_loading.ContainsKey(sceneName))
            yield return null;

        AsyncOperation op = SceneManager.UnloadSceneAsync(sceneName);
        _unloading[sceneName] = op;

        yield return op;

        _unloading.Remove(sceneName);
        // The name is removed from _loaded only after the unload finishes, so IsZoneLoaded stays
        // true while the unload is in progress.
        _loaded.Remove(sceneName);
    }

    #endregion

    #region --- Gizmos ---

    private void OnDrawGizmos()
    {
        if (zones == null) return;

        foreach (SceneZone zone in zones)
        {
            float midX   = (zone.xMin + zone.xMax) * 0.5f;
            float width  = zone.xMax - zone.xMin;
            // This height only affects editor gizmos. It has no effect on runtime streaming.
            float height = 40f; // large enough to span typical camera view

            // Core zone — white
            Gizmos.color = new Color(1f, 1f, 1f, 0.4f);
            Gizmos.DrawWireCube(new Vector3(midX, 0f, 0f),
                                new Vector3(width, height, 1f));

            // Preload boundary — green
            Gizmos.color = new Color(0f, 1f, 0f, 0.15f);
            Gizmos.DrawWireCube(new Vector3(midX, 0f, 0f),
                                new Vector3(width + preloadBuffer * 2f, height, 1f));

            // Unload boundary — red
            Gizmos.color = new Color(1f, 0f, 0f, 0.10f);
            Gizmos.DrawWireCube(new Vector3(midX, 0f, 0f),
                                new Vector3(width + unloadBuffer * 2f, height, 1f));
        }
    }

    #endregion

    // -----------------------------------------------------------------------

    #region --- Inner Types ---

    [System.Serializable]
    public class SceneZone
    {
        [Tooltip("Exact scene name without extension. Must match Build Settings.")]
        public string sceneName;

        [Tooltip("Left world-space X boundary of this zone.")]
        public float  xMin;

        [Tooltip("Right world-space X boundary of this zone.")]
        public float  xMax;

        [Tooltip("Uncheck to prevent this zone from loading during Play. " +
                 "Useful for isolating a scene while testing.")]
        public bool enabled = true;
    }

    #endregion
}
