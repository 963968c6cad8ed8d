using UnityEngine;
using System.Collections.Generic;

/// <summary>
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
}
