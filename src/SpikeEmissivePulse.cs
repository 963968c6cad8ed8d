/*
 * Makes child renderers with an authored emission colour glow in a slow pulse. Awake scans the
 * children once and stores, for each renderer, its base emission colour and a starting phase.
 * Update scales each stored colour by a sine wave and sends it through one shared
 * MaterialPropertyBlock, so the shared materials themselves are not edited. Renderers added after
 * Awake are not animated.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animates emissive intensity on every renderer child of a spike hazard
/// using a sine wave, giving the rocks a pulsing glow without any new assets.
///
/// Reads _EmissionColor as the base (100% brightness) colour then oscillates
/// between minIntensity and maxIntensity times that base.
/// </summary>
public class SpikeEmissivePulse : MonoBehaviour
{
    [Header("Pulse Shape")]
    [Tooltip("Minimum emissive intensity multiplier. Keep above 0 so rocks are never fully dark.")]
    [SerializeField] private float minIntensity = 0.65f;

    [Tooltip("Maximum emissive intensity multiplier.")]
    [SerializeField] private float maxIntensity = 1.0f;

    [Tooltip("Pulses per second.")]
    [SerializeField] private float frequency = 0.4f;

    [Tooltip("Randomises the starting phase of each renderer so they don't all pulse in sync.")]
    [SerializeField] private bool randomisePhase = true;

    // ---------------------------------------------------------------
    // Private state
    // ---------------------------------------------------------------

    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private struct PulseEntry
    {
        public Renderer renderer;
        public Color    baseEmission;
        public float    phase;
    }

    private readonly List<PulseEntry> _entries = new List<PulseEntry>();
    private MaterialPropertyBlock     _mpb;

    // ---------------------------------------------------------------
    // Unity callbacks
    // ---------------------------------------------------------------

    private void Awake()
    {
        _mpb = new MaterialPropertyBlock();

        foreach (Renderer r in GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            // Read emission colour from shared material (authored value)
            Color baseEmission = Color.clear;
            bool  hasEmission  = false;

            // Only the first material that qualifies supplies the base colour; any later materials
            // on the same renderer are ignored.
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                if (!m.IsKeywordEnabled("_EMISSION")) continue;
                Color ec = m.GetColor(EmissionColorId);
                // A colour whose brightest channel is below 0.01 counts as no emission, so the
                // loop moves on to the renderer's next material.
                if (ec.maxColorComponent < 0.01f) continue;
                baseEmission = ec;
                hasEmission  = true;
                break;
            }

            // Renderers with no qualifying material get no entry, so Update leaves them alone.
            if (!hasEmission) continue;

            _entries.Add(new PulseEntry
            {
                renderer     = r,
                baseEmission = baseEmission,
                phase        = randomisePhase ? Random.Range(0f, Mathf.PI * 2f) : 0f
            });
        }
    }

    private void Update()
    {
        // Converts pulses per second into radians; at the default 0.4, one full cycle takes 2.5
        // seconds.
        float t      = Time.time * frequency * Mathf.PI * 2f;
        float range  = maxIntensity - minIntensity;

        foreach (PulseEntry entry in _entries)
        {
            float wave      = Mathf.Sin(t + entry.phase);
            // Maps the sine from -1..1 onto 0..1 before scaling; with the defaults, a wave of 0
            // gives 0.65 + 0.35 × 0.5 = 0.825.
            float intensity = minIntensity + range * ((wave + 1f) * 0.5f);
            _mpb.SetColor(EmissionColorId, entry.baseEmission * intensity);
            entry.renderer.SetPropertyBlock(_mpb);
        }
    }
}
