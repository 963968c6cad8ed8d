using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Culls 3D lights beyond enableRadius of the rendering camera.
/// Checks run no more than once every checkInterval seconds (default 20x/sec).
///
/// Attach to a root GameObject; set childrenOnly = true to only manage lights
/// that are children of this object, or false to manage all scene lights.
/// Call BuildLightList() manually after spawning lights at runtime.
/// </summary>
public class LightDistanceCuller : MonoBehaviour
{
    [Tooltip("Radius within which a light is kept enabled. Should be at least the camera's far clip distance to the light.")]
    [SerializeField] private float enableRadius = 30f;

    [Tooltip("Lights are re-enabled a little earlier than they are disabled to avoid a pop when crossing the exact boundary.")]
    [SerializeField] private float hysteresis = 3f;

    [Tooltip("How many seconds between full distance-check passes. 0.05 = 20 checks per second — cheap enough, responsive enough.")]
    [SerializeField] private float checkInterval = 0.05f;

    [Tooltip("If true, only Light children of this GameObject are managed. If false, all Lights in the scene are managed.")]
    [SerializeField] private bool childrenOnly = true;

    private struct ManagedLight
    {
        public Light  light;
        public bool   wasEnabled; // the light was on when the culler switched it off
    }

    private ManagedLight[] _lights;
    private float          _nextCheckTime;
    private Camera         _cachedCamera;

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    private void OnEnable()
    {
        BuildLightList();
        _nextCheckTime = 0f;
        _cachedCamera  = null; // re-resolve on enable in case camera was swapped
    }

    private void Update()
    {
        // Unscaled time keeps culling running while timeScale is 0, such as during pauses.
        if (Time.unscaledTime < _nextCheckTime) return;
        _nextCheckTime = Time.unscaledTime + checkInterval;

        // Resolve camera lazily — Camera.main search only happens once, then cached.
        if (_cachedCamera == null)
            _cachedCamera = Camera.main;

        // With no camera or no light list, everything is left on rather than culled blindly.
        if (_cachedCamera == null || _lights == null)
        {
            EnableAll();
            return;
        }

        Vector3 camPos    = _cachedCamera.transform.position;
        float   enableR2  = enableRadius * enableRadius;
        // The disable distance is larger than the enable distance. With radius 30 and hysteresis
        // 3, a light turns off beyond 33 and back on within 30, so it does not flicker around one
        // boundary.
        float   disableR2 = (enableRadius + hysteresis) * (enableRadius + hysteresis);

        for (int i = 0; i < _lights.Length; i++)
        {
            var ml = _lights[i];
            // Lights destroyed since the last BuildLightList are skipped until the list is
            // rebuilt.
            if (ml.light == null) continue;

            float dist2 = (ml.light.transform.position - camPos).sqrMagnitude;
            // A light turned back on elsewhere is no longer one the culler holds off.
            if (ml.light.enabled) _lights[i].wasEnabled = false;

            if (ml.light.enabled && dist2 > disableR2)
            {
                ml.light.enabled   = false;
                _lights[i].wasEnabled = true;
            }
            // Only a light the culler switched off comes back on; one turned off elsewhere stays off.
            else if (!ml.light.enabled && ml.wasEnabled && dist2 <= enableR2)
            {
                ml.light.enabled   = true;
                _lights[i].wasEnabled = false;
            }
        }
    }

    private void OnDisable()
    {
        // Always restore the lights the culler switched off when it is stopped.
        EnableAll();
        _cachedCamera = null;
    }

    private void EnableAll()
    {
        if (_lights == null) return;
        for (int i = 0; i < _lights.Length; i++)
        {
            if (_lights[i].light != null && _lights[i].wasEnabled)
                _lights[i].light.enabled = true;
            _lights[i].wasEnabled = false;
        }
    }

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Rebuilds the managed light list. Call after spawning or removing lights at runtime.
    /// </summary>
    public void BuildLightList()
    {
        // The search includes inactive objects, so lights under disabled parents are managed once
        // those parents turn on.
        Light[] raw = childrenOnly
            ? GetComponentsInChildren<Light>(true)
            : FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        // Directional and rectangle area lights are excluded
        var filtered = new List<ManagedLight>(raw.Length);
        foreach (var l in raw)
        {
            // Only point, spot and other local lights are managed; directional and rectangle area
            // lights are never touched.
            if (l.type == LightType.Directional || l.type == LightType.Rectangle) continue;
            filtered.Add(new ManagedLight
            {
                light      = l,
                // A light this culler holds off stays held off across a rebuild.
                wasEnabled = _lights != null && System.Array.Exists(_lights, m => m.light == l && m.wasEnabled)
            });
        }

        _lights = filtered.ToArray();
    }

}
