using System.Collections;
using UnityEngine;

/// <summary>
/// Plate‑level glow only. Door opening is managed entirely by CoopDoorSystem;
/// this script just drives the emissive material on the plate mesh(es) so the
/// player can see that a character is standing on each plate.
///
/// Call OnPlateEntered / OnPlateExited from your trigger-zone script.
/// </summary>
public class PressurePlate : MonoBehaviour
{
    // ── Plate glow ─────────────────────────────────────────────────────────────
    [Header("Plate Glow")]
    [Tooltip("MeshRenderers on the plate that glow when pressed (PA1.001 and PA2.001).")]
    [SerializeField] private MeshRenderer[] plateRenderers;

    [Tooltip("HDR emission colour. Matches the ability unlock stone at (0, 4.8, 10.79).")]
    [SerializeField] private Color glowColor = new Color(0f, 4.80317f, 10.7930f, 1f);

    [Tooltip("Multiplier on top of glowColor. 1 = raw HDR value. Raise to push bloom further.")]
    [SerializeField] private float glowIntensity = 1.0f;

    [Tooltip("Seconds to fade emission in after the plate is pressed.")]
    [SerializeField] private float fadeInDuration = 2f;

    [Tooltip("Seconds to fade emission out after the player steps off.")]
    [SerializeField] private float fadeOutDuration = 0.6f;

    // ── Private state ──────────────────────────────────────────────────────────
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");

    private Material[] _plateMats;
    /// <summary>
    /// Keeps the current glow level, so a fade that is interrupted restarts from where it was, not
    /// from 0 or 1.
    /// </summary>
    private float _emissionScale;     // 0 = off, 1 = full
    private Coroutine _fadeRoutine;

    // ── Public read-only ───────────────────────────────────────────────────────
    public bool IsOccupied { get; private set; }

    // ── Lifecycle ──────────────────────────────────────────────────────────────

    private void Awake()
    {
        InitMaterials();
    }

    private void OnDestroy()
    {
        // These are per-renderer copies made through .material. This component owns them and
        // destroys them here.
        if (_plateMats == null) return;
        foreach (Material m in _plateMats)
            if (m != null) Destroy(m);
    }

    // ── Public API ─────────────────────────────────────────────────────────────

    /// <summary>Call from your trigger-zone script when a character steps onto the plate.</summary>
    public void OnPlateEntered()
    {
        // Occupancy changes at once, separately from the glow fade.
        IsOccupied = true;
        BeginFade(target: 1f, duration: fadeInDuration);
    }

    /// <summary>Call from your trigger-zone script when a character steps off the plate.</summary>
    public void OnPlateExited()
    {
        IsOccupied = false;
        BeginFade(target: 0f, duration: fadeOutDuration);
    }

    // ── Inspector test helpers ─────────────────────────────────────────────────

    /// <summary>
    /// Right‑click this component in the Inspector and choose "Test — Simulate Press"
    /// to trigger a full glow fade without needing a character in play.
    /// </summary>
    [ContextMenu("Test — Simulate Press")]
    private void TestPress() => OnPlateEntered();

    /// <summary>Right‑click → "Test — Simulate Release" to fade the glow back off.</summary>
    [ContextMenu("Test — Simulate Release")]
    private void TestRelease() => OnPlateExited();

    /// <summary>Instantly set the emission to fully on (no fade) for inspector preview.</summary>
    [ContextMenu("Test — Force Full Glow")]
    private void TestFullGlow()
    {
        // The context menu can run before Awake. InitMaterials returns early if the materials
        // already exist.
        InitMaterials();
        _emissionScale = 1f;
        ApplyEmissionAll(1f);
    }

    /// <summary>Instantly turn the emission off for inspector preview.</summary>
    [ContextMenu("Test — Force Glow Off")]
    private void TestGlowOff()
    {
        InitMaterials();
        _emissionScale = 0f;
        ApplyEmissionAll(0f);
    }

    // ── Internal helpers ───────────────────────────────────────────────────────

    private void InitMaterials()
    {
        // With no renderers, _plateMats stays null and every emission update returns early.
        if (plateRenderers == null || plateRenderers.Length == 0) return;
        // Copies are made only once, so later calls keep the same materials.
        if (_plateMats != null) return;   // already created

        _plateMats = new Material[plateRenderers.Length];

        for (int i = 0; i < plateRenderers.Length; i++)
        {
            // A null renderer leaves a null slot, which ApplyEmissionAll skips with ?.
            if (plateRenderers[i] == null) continue;
            Material m = plateRenderers[i].material;   // instantiates a unique copy
            // This turns on the shader's emission variant, so _EmissionColor has an effect.
            m.EnableKeyword("_EMISSION");
            _plateMats[i] = m;
        }

        // Start fully dark.
        ApplyEmissionAll(0f);
    }

    private void BeginFade(float target, float duration)
    {
        // Stops the running fade so two routines never write _emissionScale at the same time.
        if (_fadeRoutine != null)
        {
            StopCoroutine(_fadeRoutine);
            _fadeRoutine = null;
        }
        _fadeRoutine = StartCoroutine(FadeRoutine(target, duration));
    }

    private IEnumerator FadeRoutine(float target, float duration)
    {
        // The duration is fixed whatever the starting level, so releasing at half glow still takes
        // fadeOutDuration to reach 0.
        float start = _emissionScale;
        float elapsed = 0f;

        // If duration is zero or less, the loop is skipped and the glow jumps straight to target.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            _emissionScale = Mathf.Lerp(start, target, elapsed / duration);
            ApplyEmissionAll(_emissionScale);
            yield return null;
        }

        _emissionScale = target;
        ApplyEmissionAll(target);
        _fadeRoutine = null;
    }

    private void ApplyEmissionAll(float scale)
    {
        if (_plateMats == null) return;
        // Alpha is scaled as well. With intensity 1 and scale 0.5, the default colour becomes (0,
        // 2.40, 5.40, 0.5).
        Color emissionColor = glowColor * (glowIntensity * scale);
        foreach (Material m in _plateMats)
            m?.SetColor(EmissionColorID, emissionColor);
    }
}
