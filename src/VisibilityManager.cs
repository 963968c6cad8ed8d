using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene singleton that holds the two split-screen cameras and hides the renderers of every
/// CullingAtomicGroup that neither camera can see, showing them again as the group comes back
/// into view. A group is tested as one box around all its renderers, so its parts never pop in
/// or out separately.
///
/// Culling logic (as WaterSimulationCuller, which reads the cameras from here):
/// - Each camera frustum is expanded by cullingBuffer world units, so a group shows shortly
///   before it enters the view; a group already shown gets hysteresis more before it hides.
/// - Only renderers this manager hid are shown again; renderers other scripts switched off
///   are left off.
/// - With no usable camera, while culling is suspended (cutscenes) or when this component is
///   disabled, everything it hid is shown.
/// </summary>
[DisallowMultipleComponent]
public class VisibilityManager : MonoBehaviour
{
    public static VisibilityManager Instance { get; private set; }

    [Header("Cameras")]
    [Tooltip("Camera rendering the top half of the split screen.")]
    [SerializeField] private Camera topCamera;

    [Tooltip("Camera rendering the bottom half of the split screen.")]
    [SerializeField] private Camera bottomCamera;

    [Header("Frustum Culling")]
    [Tooltip("World-space expansion added to each camera frustum before testing, so groups show before they enter the view.")]
    [SerializeField] private float cullingBuffer = 5f;

    [Tooltip("Additional expansion on top of cullingBuffer for groups that are shown. Prevents flickering at the frustum edge.")]
    [SerializeField] private float hysteresis = 3f;

    [Tooltip("How often (seconds) the visibility check runs.")]
    [SerializeField] private float checkInterval = 0.1f;

    /// <summary>Top split-screen camera; null when unassigned.</summary>
    public Camera TopCamera => topCamera;

    /// <summary>Bottom split-screen camera; null when unassigned.</summary>
    public Camera BottomCamera => bottomCamera;

    // ── Private state ───────────────────────────────────────────────────────

    private readonly HashSet<Renderer> _hidden     = new HashSet<Renderer>();
    private readonly List<Renderer>    _candidates = new List<Renderer>();

    private readonly Plane[] _topPlanes     = new Plane[6];
    private readonly Plane[] _topPlanesWide = new Plane[6];
    private readonly Plane[] _botPlanes     = new Plane[6];
    private readonly Plane[] _botPlanesWide = new Plane[6];
    private bool _hasTop;
    private bool _hasBottom;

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
        // A stopped manager must not leave groups hidden.
        ShowAll();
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
    /// Shows everything this manager hid and stops checking until ResumeCulling, so objects
    /// seen by a cutscene camera are never hidden.
    /// </summary>
    public void SuspendCulling()
    {
        _suspended = true;
        ShowAll();
    }

    /// <summary>Restarts the checks; the first one runs on the next Update.</summary>
    public void ResumeCulling()
    {
        _suspended  = false;
        _checkTimer = checkInterval;
    }

    // ── Visibility ──────────────────────────────────────────────────────────

    private void EvaluateGroups()
    {
        _hasTop    = BuildPlanes(topCamera,    _topPlanes,    _topPlanesWide);
        _hasBottom = BuildPlanes(bottomCamera, _botPlanes,    _botPlanesWide);

        // No camera to test against (scene still loading) — nothing is hidden.
        if (!_hasTop && !_hasBottom)
        {
            ShowAll();
            return;
        }

        foreach (CullingAtomicGroup group in FindObjectsByType<CullingAtomicGroup>(FindObjectsSortMode.None))
            EvaluateGroup(group);
    }

    private void EvaluateGroup(CullingAtomicGroup group)
    {
        // The group's renderers that are on, plus those this manager hid; renderers other
        // scripts switched off are not part of the test.
        _candidates.Clear();
        bool anyHidden = false;
        foreach (Renderer r in group.GetComponentsInChildren<Renderer>())
        {
            bool hiddenHere = _hidden.Contains(r);
            if (!r.enabled && !hiddenHere) continue;
            _candidates.Add(r);
            anyHidden |= hiddenHere;
        }
        if (_candidates.Count == 0) return;

        Bounds bounds = _candidates[0].bounds;
        for (int i = 1; i < _candidates.Count; i++)
            bounds.Encapsulate(_candidates[i].bounds);

        // A shown group is tested against the wider planes, so it hides later than it shows.
        bool shown   = !anyHidden;
        bool visible = (_hasTop    && GeometryUtility.TestPlanesAABB(shown ? _topPlanesWide : _topPlanes, bounds))
                    || (_hasBottom && GeometryUtility.TestPlanesAABB(shown ? _botPlanesWide : _botPlanes, bounds));

        foreach (Renderer r in _candidates)
        {
            if (visible && _hidden.Remove(r))
                r.enabled = true;
            else if (!visible && r.enabled)
            {
                r.enabled = false;
                _hidden.Add(r);
            }
        }
    }

    /// <summary>
    /// Fills both plane sets for a camera: expanded by cullingBuffer, and by cullingBuffer plus
    /// hysteresis. Returns false for a missing, inactive or disabled camera.
    /// </summary>
    private bool BuildPlanes(Camera cam, Plane[] planes, Plane[] planesWide)
    {
        if (cam == null || !cam.isActiveAndEnabled) return false;

        GeometryUtility.CalculateFrustumPlanes(cam, planes);
        // Frustum plane normals point inward, so a larger distance moves each plane outward.
        for (int i = 0; i < 6; i++)
        {
            planesWide[i] = new Plane(planes[i].normal, planes[i].distance + cullingBuffer + hysteresis);
            planes[i]     = new Plane(planes[i].normal, planes[i].distance + cullingBuffer);
        }
        return true;
    }

    private void ShowAll()
    {
        foreach (Renderer r in _hidden)
            if (r != null) r.enabled = true;
        _hidden.Clear();
    }
}
