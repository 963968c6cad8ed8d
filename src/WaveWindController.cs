using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Holds the Wave shader's wind strength at zero on the sprites under this object while in Edit
/// mode, unless EnableWaveInEditor is on, through a property block; their own values come back in
/// Play mode, when the preview is enabled, or when this component is disabled.
///
/// ExecuteAlways makes its lifecycle methods run in Edit mode and the Scene view as well as Play
/// mode.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public class WaveWindController : MonoBehaviour
{
    // -------------------------------------------------------------------------
    // Inspector
    // -------------------------------------------------------------------------

    [Header("Editor Settings")]
    [Tooltip("When disabled, wave wind is suppressed in Scene/Edit mode and only runs during Play mode.")]
    public bool EnableWaveInEditor = false;

    // -------------------------------------------------------------------------
    // Private state
    // -------------------------------------------------------------------------

    private const string WaveShaderName     = "Shader Graphs/Wave";
    /// <summary>
    /// Must match the property reference in the Wave shader exactly, spelling included.
    /// </summary>
    private const string WindStrengthParam  = "_WindStreght";

    private MaterialPropertyBlock _block;
    private bool _suppressionActive = false;

    private readonly List<SpriteRenderer> _renderers      = new List<SpriteRenderer>();
    private readonly List<float>          _originalValues  = new List<float>();

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    private void OnEnable()
    {
        CollectRenderers();
        UpdateSuppression();
    }

    private void OnDisable()
    {
        // A disabled controller hands the original values back, so no sprite stays frozen.
        SetSuppressed(false);
    }

    private void Update()
    {
        // Re-checked every update, so toggling EnableWaveInEditor or entering Play mode applies
        // at once.
        UpdateSuppression();
    }

    // -------------------------------------------------------------------------
    // Suppression
    // -------------------------------------------------------------------------

    private void UpdateSuppression()
    {
        // Wave wind is held at zero only in Edit mode with the editor preview off; Play mode
        // always waves.
        SetSuppressed(!Application.isPlaying && !EnableWaveInEditor);
    }

    /// <summary>
    /// Collects the SpriteRenderers under this object that use the Wave shader, with each one's
    /// wind strength from its material.
    /// </summary>
    private void CollectRenderers()
    {
        _renderers.Clear();
        _originalValues.Clear();
        foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            Material mat = sr.sharedMaterial;
            if (mat == null || mat.shader == null || mat.shader.name != WaveShaderName) continue;
            _renderers.Add(sr);
            _originalValues.Add(mat.HasProperty(WindStrengthParam) ? mat.GetFloat(WindStrengthParam) : 0f);
        }
    }

    /// <summary>
    /// Writes zero (suppressed) or each renderer's original value (restored) into its property
    /// block; nothing is written when the state does not change.
    /// </summary>
    private void SetSuppressed(bool suppress)
    {
        if (suppress == _suppressionActive) return;
        _suppressionActive = suppress;

        if (_block == null) _block = new MaterialPropertyBlock();
        for (int i = 0; i < _renderers.Count; i++)
        {
            SpriteRenderer sr = _renderers[i];
            if (sr == null) continue;
            // The existing block is read first so other per-renderer properties are kept.
            sr.GetPropertyBlock(_block);
            _block.SetFloat(WindStrengthParam, suppress ? 0f : _originalValues[i]);
            sr.SetPropertyBlock(_block);
        }
    }
}
