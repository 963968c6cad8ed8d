using System.Collections.Generic;
using UnityEngine;
using Water2DTool;

/// <summary>
/// Watches both camera frustums via VisibilityManager and enables/disables the heavy
/// simulation components (Water2D_Simulation + Water2D_Ripple) and all cached renderers
/// whenever the water goes out of view.
///
/// Culling logic:
/// - Each camera's frustum is expanded by <cullingBuffer> world units before testing,
///   so water activates shortly before it enters the viewport (pre-warm).
/// - When water is already active, an extra <hysteresis> is added on top to prevent
///   rapid toggling at the frustum edge.
/// - If neither camera exists yet (scene still loading), water is kept active so
///   nothing visual breaks during startup.
/// </summary>
[RequireComponent(typeof(Water2D_Tool))]
public class WaterSimulationCuller : MonoBehaviour
{
    // -------------------------------------------------------------------------
    // Inspector
    // -------------------------------------------------------------------------

    [Header("Frustum Culling")]
    [Tooltip("World-space expansion added to each camera frustum before testing. " +
             "Acts as a look-ahead so water activates before entering the viewport. " +
             "Increase if you see pop-in during fast camera movement.")]
    [SerializeField] private float cullingBuffer = 15f;

    [Tooltip("Additional expansion on top of cullingBuffer applied only to objects " +
             "that are already active. Prevents flickering at the frustum boundary.")]
    [SerializeField] private float hysteresis = 8f;

    [Tooltip("How often (seconds) the frustum check runs. " +
             "0.1 s = 10 checks/second — enough for smooth culling without per-frame cost.")]
    [SerializeField] private float checkInterval = 0.1f;

    // -------------------------------------------------------------------------
    // Private state
    // -------------------------------------------------------------------------

    private Water2D_Simulation _simulation;
    private Water2D_Ripple _ripple;
    private Water2D_Tool _tool;

    /// <summary>
    /// Holds only renderers enabled at Start; any disabled then, or added later, are never touched
    /// by culling.
    /// </summary>
    private readonly List<Renderer> _renderers = new List<Renderer>();

    // Pre-allocated frustum plane arrays (6 planes per GeometryUtility.CalculateFrustumPlanes)
    private readonly Plane[] _topPlanes      = new Plane[6];
    private readonly Plane[] _botPlanes      = new Plane[6];
    private readonly Plane[] _topPlanesWide  = new Plane[6];
    private readonly Plane[] _botPlanesWide  = new Plane[6];

    /// <summary>
    /// Starts true to match components assumed enabled on load, so the first check only acts if the
    /// water is out of view.
    /// </summary>
    private bool _isActive = true;
    private Bounds _physicalBounds;
    private float _checkTimer;

    // -------------------------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------------------------

    private void Awake()
    {
        _tool       = GetComponent<Water2D_Tool>();
        // Water2D_Tool is required, but these two may be absent; every later use null-checks them.
        _simulation = GetComponent<Water2D_Simulation>();
        _ripple     = GetComponent<Water2D_Ripple>();
    }

    private void Start()
    {
        // Pre-compute the AABB of the 4 water corners once at startup
        _physicalBounds = ComputePhysicalBounds();

        // Collect every enabled Renderer in the hierarchy
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r.enabled) _renderers.Add(r); // only cache enabled renderers

        _checkTimer = checkInterval; // run check on first frame
    }

    private void Update()
    {
        _checkTimer += Time.deltaTime;
        if (_checkTimer < checkInterval) return;
        // Reset to zero rather than subtracting, so leftover time from a long frame is dropped
        // instead of carried into the next interval.
        _checkTimer = 0f;

        EvaluateVisibility();
    }

    // -------------------------------------------------------------------------
    // Frustum logic
    // -------------------------------------------------------------------------

    private void EvaluateVisibility()
    {
        bool visible = IsVisibleToEitherCamera();
        if (visible == _isActive) return; // no state change — skip

        _isActive = visible;
        ApplyState(visible);
    }

    private bool IsVisibleToEitherCamera()
    {
        var vm  = VisibilityManager.Instance;
        // A missing VisibilityManager counts as no camera, which keeps the water active.
        var top = vm != null ? vm.TopCamera   : null;
        var bot = vm != null ? vm.BottomCamera : null;

        bool anyCamera = false;

        // A camera whose GameObject is inactive is ignored; if both are ignored the method returns
        // true.
        if (top != null && top.gameObject.activeInHierarchy)
        {
            anyCamera = true;
            BuildExpandedPlanes(top, _topPlanes,     cullingBuffer);
            BuildExpandedPlanes(top, _topPlanesWide, cullingBuffer + hysteresis);
            // Active water is tested against the wider planes. With defaults it turns on within 15
            // units of a view but turns off only beyond 23 (15 + 8).
            if (GeometryUtility.TestPlanesAABB(_isActive ? _topPlanesWide : _topPlanes, _physicalBounds))
                return true;
        }

        if (bot != null && bot.gameObject.activeInHierarchy)
        {
            anyCamera = true;
            BuildExpandedPlanes(bot, _botPlanes,     cullingBuffer);
            BuildExpandedPlanes(bot, _botPlanesWide, cullingBuffer + hysteresis);
            if (GeometryUtility.TestPlanesAABB(_isActive ? _botPlanesWide : _botPlanes, _physicalBounds))
                return true;
        }

        // No operational camera yet (scene loading) — keep water active as a safe fallback
        return !anyCamera;
    }

    /// <summary>
    /// Builds camera frustum planes directly into a pre-allocated Plane[6] buffer,
    /// expanding each plane outward by <paramref name="buffer"/> world units.
    /// </summary>
    private static void BuildExpandedPlanes(Camera cam, Plane[] planes, float buffer)
    {
        // Frustum plane normals point inward, so raising distance by buffer pushes every plane,
        // near and far included, buffer units outward.
        GeometryUtility.CalculateFrustumPlanes(cam, planes);

        // Grow each plane outward — works for perspective and orthographic cameras.
        for (int i = 0; i < 6; i++)
            planes[i] = new Plane(planes[i].normal, planes[i].distance + buffer);
    }

    // -------------------------------------------------------------------------
    // Bounds calculation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Computes an AABB that covers the full physical plane of the water surface.
    /// Uses handlesPosition (corner local-space positions) when available.
    /// Falls back to a cube of side cullingBuffer centered on transform.position.
    /// </summary>
    private Bounds ComputePhysicalBounds()
    {
        // Only the first four handles are used; with fewer, the fallback cube applies. Bounds are
        // computed once in Start, so later moves of the transform or handles are not tracked.
        if (_tool != null && _tool.handlesPosition != null && _tool.handlesPosition.Count >= 4)
        {
            // Transform all 4 corners to world space and encapsulate them
            Vector3 c0 = transform.TransformPoint(_tool.handlesPosition[0]);
            Vector3 c1 = transform.TransformPoint(_tool.handlesPosition[1]);
            Vector3 c2 = transform.TransformPoint(_tool.handlesPosition[2]);
            Vector3 c3 = transform.TransformPoint(_tool.handlesPosition[3]);

            // Seeding with c0 and zero size keeps the world origin out of the box, which a default
            // Bounds would include.
            var b = new Bounds(c0, Vector3.zero);
            b.Encapsulate(c1);
            b.Encapsulate(c2);
            b.Encapsulate(c3);

            // Give the AABB a minimum depth so it has volume along Z for frustum testing
            Vector3 sz = b.size;
            // Corners on one Z plane give a size.z of 0; this makes it 2, one unit either side of
            // the centre.
            sz.z = Mathf.Max(sz.z, 2f);
            b.size = sz;

            return b;
        }

        // Fallback: cube centered on the GameObject with side length cullingBuffer
        return new Bounds(transform.position, Vector3.one * cullingBuffer);
    }

    // -------------------------------------------------------------------------
    // State application
    // -------------------------------------------------------------------------

    private void ApplyState(bool active)
    {
        // Toggle the simulation and ripple scripts so the simulation stops/resumes
        if (_simulation != null) _simulation.enabled = active;
        if (_ripple     != null) _ripple.enabled     = active;

        // Toggle all cached renderers
        for (int i = _renderers.Count - 1; i >= 0; i--)
        {
            // Walking backwards lets destroyed renderers be removed without skipping the next
            // entry.
            if (_renderers[i] == null) { _renderers.RemoveAt(i); continue; }
            _renderers[i].enabled = active;
        }
    }

    /// <summary>
    /// Restores everything to active when the component is disabled externally,
    /// so the water isn't permanently left in a culled state.
    /// </summary>
    private void OnDisable()
    {
        if (_simulation != null) _simulation.enabled = true;
        if (_ripple     != null) _ripple.enabled     = true;

        foreach (var r in _renderers)
            if (r != null) r.enabled = true;

        // Matches the re-enabled components, so after this script is enabled again the next check
        // uses the wider, already-active planes.
        _isActive = true;
    }
}
