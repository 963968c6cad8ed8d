using UnityEngine;

/// <summary>
/// Runs in edit mode too, so the sway also moves transforms in the editor. OnDisable restores them
/// so swayed poses are not left in the scene.
/// </summary>
[ExecuteAlways]
public class FoliageSway : MonoBehaviour
{
    // ── Rotation ────────────────────────────────────────────────────────────
    [Header("Rotation Sway")]
    [Tooltip("Maximum rotation angle in degrees. 8–20 is a gentle breeze; 20–40 is strong wind. " +
             "Leaves rotate around their pivot point.")]
    [Range(0f, 60f)]
    public float maxAngle = 18f;

    [Tooltip("Speed of the primary sway cycle in Hz. 0.8–1.5 = gentle; 1.5–3 = gusty; 3+ = very strong wind.")]
    [Range(0f, 6f)]
    public float swaySpeed = 1.3f;

    // ── High-frequency flutter layer ─────────────────────────────────────────
    [Header("Micro Flutter")]
    [Tooltip("Additional high-frequency flutter angle layered on top of the primary sway. " +
             "Mimics individual leaf trembling. 3–10 degrees works well.")]
    [Range(0f, 30f)]
    public float flutterAngle = 6f;

    [Tooltip("Speed multiplier for the flutter layer relative to swaySpeed. " +
             "Values around 2.5–4 give a convincing leaf-trembling feel.")]
    [Range(1f, 8f)]
    public float flutterSpeedMult = 3.1f;

    // ── Horizontal position drift ────────────────────────────────────────────
    [Header("Horizontal Drift")]
    [Tooltip("Peak horizontal position offset in world units applied on top of the rotation. " +
             "Adds a subtle drifting quality independent of the pivot position. " +
             "0.02–0.08 is barely perceptible but adds realism.")]
    [Range(0f, 0.3f)]
    public float driftAmount = 0.04f;

    // ── Per-sprite phase offset ──────────────────────────────────────────────
    [Header("Phase Variation")]
    [Tooltip("How much world position is used to offset each sprite's phase. " +
             "Higher values make neighbouring leaves more desynchronised. 0.8–2.0 covers most cases.")]
    [Range(0f, 5f)]
    public float positionPhaseScale = 1.2f;

    [Tooltip("Each sprite also gets a random phase added at component start. " +
             "This breaks symmetry between sprites that happen to share the same X.")]
    [Range(0f, Mathf.PI * 2f)]
    public float randomPhaseRange = 6.28f;

    // ── Performance ──────────────────────────────────────────────────────────
    [Header("Performance")]
    [Tooltip("How many times per second the sway is updated in Play Mode. " +
             "30 is indistinguishable from 60 for slow organic motion.")]
    [Range(5f, 60f)]
    public float updateRate = 30f;

    // ── Internal state ───────────────────────────────────────────────────────
    private float _updateInterval;
    private float _nextUpdateTime;
    private SpriteRenderer[] _renderers;
    private LeafState[] _leaves;

    // ────────────────────────────────────────────────────────────────────────
    // Lifecycle
    // ────────────────────────────────────────────────────────────────────────

    private void OnEnable()
    {
        // OnDisable has put the leaves back and dropped their states, so re-enabling captures the
        // poses they hold now, edits made while disabled included.
        BuildLeafStates();
        _updateInterval = 1f / Mathf.Max(updateRate, 1f);
        // Zero lets the first visible Update animate straight away instead of waiting one
        // interval.
        _nextUpdateTime  = 0f;
    }

    /// <summary>
    /// Puts every leaf back to its captured rest pose when the component is turned off.
    /// </summary>
    private void OnDisable()
    {
        ResetLeaves();
        _leaves = null;
    }

    /// <summary>Rebuilds leaf states when the component or its inspector values change.</summary>
    private void OnValidate()
    {
        // While disabled the leaves rest unswayed and OnEnable captures them afresh.
        if (!isActiveAndEnabled) return;
        // Inspector edits, such as a new positionPhaseScale, only affect phases after this
        // rebuild, because phases are baked per leaf.
        BuildLeafStates();
    }

    private void Update()
    {
        // Null until BuildLeafStates has run at least once.
        if (_leaves == null) return;

        // Skip the entire sway loop if no leaf is on screen.
        if (!IsAnyRendererVisible()) return;

        float time = Time.unscaledTime;
        // The throttle runs on unscaled time. At updateRate 30 the interval is 1/30 ≈ 0.033 s, so
        // at 60 fps roughly every other frame animates.
        if (time < _nextUpdateTime) return;

        // Recomputed on each tick so updateRate changes apply without re-enabling. The Max with 1
        // keeps the interval finite.
        _updateInterval = 1f / Mathf.Max(updateRate, 1f);
        _nextUpdateTime  = time + _updateInterval;

        // The wave input is scaled game time, so the sway pose follows Time.time.
        AnimateLeaves(Time.time);
    }

    // ────────────────────────────────────────────────────────────────────────
    // Setup
    // ────────────────────────────────────────────────────────────────────────

    private void BuildLeafStates()
    {
        // Reset first so transforms point to their true "at rest" local values.
        ResetLeaves();

        // Inactive children are excluded, so leaves activated later do not sway until the next
        // rebuild.
        _renderers = GetComponentsInChildren<SpriteRenderer>(includeInactive: false);
        _leaves    = new LeafState[_renderers.Length];

        for (int i = 0; i < _renderers.Length; i++)
        {
            var t = _renderers[i].transform;
            // Phases come from world position, so moving the parent and then rebuilding changes
            // every leaf's timing.
            float x = t.position.x;
            float y = t.position.y;

            // Stable per-sprite phase derived from its world X and Y position + a
            // random offset so two sprites that share the same X don't sway in sync.
            float posPhase  = (x * 1.61803f + y * 0.61803f) * positionPhaseScale;

            // Unique-looking per-sprite random phase using a cheap hash of X and Y.
            float randPhase = Mathf.Sin(x * 7.3891f + y * 3.1415f) * randomPhaseRange;

            float totalPhase = posPhase + randPhase;

            _leaves[i] = new LeafState
            {
                transform               = t,
                originalLocalPosition   = t.localPosition,
                originalLocalRotation   = t.localRotation,

                // Primary sway: main angle cycle
                primaryPhase  = totalPhase,

                // Flutter: offset by a different multiplier so the two layers
                // don't align, keeping the combined motion non-repeating.
                flutterPhase  = posPhase * 1.41421f + randPhase * 0.5f,

                // Position drift: smaller scale so it's a gentle counter-rock
                driftPhase    = posPhase * 0.72134f + randPhase * 0.3f,
            };
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Animation
    // ────────────────────────────────────────────────────────────────────────

    private void AnimateLeaves(float t)
    {
        float primaryTime  = t * swaySpeed;
        float flutterTime  = t * swaySpeed * flutterSpeedMult;

        for (int i = 0; i < _leaves.Length; i++)
        {
            // Taken by ref so the struct is read in place rather than copied.
            ref LeafState leaf = ref _leaves[i];
            // Children destroyed after the build are skipped rather than throwing.
            if (leaf.transform == null) continue;

            // ── Rotation ──────────────────────────────────────────────────
            //
            // Primary: two sine waves at different frequencies compounded so
            // the resulting motion has complex, non-repeating amplitude.
            float primaryPhase = leaf.primaryPhase;
            // The wave amplitudes sum to at most 1 + 0.4 = 1.4, so dividing by 1.4 keeps the
            // result within [-1, 1].
            float primaryAngle = (
                Mathf.Sin(primaryTime + primaryPhase) +
                Mathf.Sin(primaryTime * 1.7f + primaryPhase * 0.6f) * 0.4f
            ) / 1.4f; // normalise to approximately [-1, 1]

            // Flutter: lighter, faster secondary ripple.
            float flutterPhase = leaf.flutterPhase;
            float flutterFactor = (
                Mathf.Sin(flutterTime + flutterPhase) +
                Mathf.Sin(flutterTime * 2.3f + flutterPhase * 1.4f) * 0.3f
            ) / 1.3f; // normalise to approximately [-1, 1]

            // The peak angle is maxAngle + flutterAngle, for example 18 + 6 = 24 degrees with the
            // defaults.
            float totalAngle = primaryAngle * maxAngle + flutterFactor * flutterAngle;

            // Apply rotation relative to the original local rotation so that
            // prefab-authored tilts are preserved.
            leaf.transform.localRotation = leaf.originalLocalRotation * Quaternion.Euler(0f, 0f, totalAngle);

            // ── Position drift ────────────────────────────────────────────
            //
            // A gentle side-to-side offset that mimics the leaf body swinging
            // left/right. Only the X axis is drifted — Y is left alone to
            // keep the leaf from bobbing up and down, which looks unnatural.
            float driftPhase  = leaf.driftPhase;
            // Reuses the primary time base at 0.9× and 1.5×, so drift stays loosely coupled to the
            // main sway.
            float driftFactor = (
                Mathf.Sin(primaryTime * 0.9f + driftPhase) +
                Mathf.Sin(primaryTime * 1.5f + driftPhase * 1.1f) * 0.35f
            ) / 1.35f; // normalise

            Vector3 driftedPos = leaf.originalLocalPosition;
            // The offset stays within ±driftAmount around the rest X and is applied in local
            // space.
            driftedPos.x += driftFactor * driftAmount;
            leaf.transform.localPosition = driftedPos;
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Performance helpers
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns true if at least one leaf sprite is within any camera's
    /// frustum this frame. Checks both the editor Scene camera and Game camera.
    /// </summary>
    private bool IsAnyRendererVisible()
    {
        // Null before the first BuildLeafStates call, which counts as nothing visible.
        if (_renderers == null) return false;
        foreach (var r in _renderers)
            if (r != null && r.isVisible) return true;
        return false;
    }

    private void ResetLeaves()
    {
        // Null before any state has been built and while the component is disabled.
        if (_leaves == null) return;
        for (int i = 0; i < _leaves.Length; i++)
        {
            // Leaves whose transforms were destroyed are left alone.
            if (_leaves[i].transform == null) continue;
            _leaves[i].transform.localPosition = _leaves[i].originalLocalPosition;
            _leaves[i].transform.localRotation = _leaves[i].originalLocalRotation;
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Data
    // ────────────────────────────────────────────────────────────────────────

    private struct LeafState
    {
        public Transform  transform;
        public Vector3    originalLocalPosition;
        public Quaternion originalLocalRotation;
        public float      primaryPhase;
        public float      flutterPhase;
        public float      driftPhase;
    }
}
