/*
 * Pushes wind settings into the property block of each child SpriteRenderer for a shader to
 * animate. It runs in edit mode too, so the inspector previews changes. OnEnable caches the
 * renderers, OnValidate re-sends values as they change, and OnDisable zeroes the strength.
 */
using UnityEngine;

[ExecuteAlways]
public class VineSway : MonoBehaviour
{
    static readonly int WindStrengthId  = Shader.PropertyToID("_WindStrength");
    static readonly int WindSpeedId     = Shader.PropertyToID("_WindSpeed");
    static readonly int WindFrequencyId = Shader.PropertyToID("_WindFrequency");
    static readonly int PivotFromTopId  = Shader.PropertyToID("_PivotFromTop");

    [Tooltip("Peak horizontal displacement in world units. 0 = no sway.")]
    [Range(0f, 0.5f)] public float strength = 0.12f;

    [Tooltip("How fast the wind cycles. Higher = faster, more frantic.")]
    [Range(0f, 10f)] public float speed = 2.0f;

    [Tooltip("Spatial phase variation along world X so neighbouring vines don't sway in perfect sync.")]
    [Range(0f, 5f)] public float frequency = 1f;

    SpriteRenderer[] _renderers;
    MaterialPropertyBlock _mpb;

    void OnEnable()
    {
        // Cached once per enable, so renderers added later are picked up only after re-enabling.
        _renderers = GetComponentsInChildren<SpriteRenderer>();
        _mpb = new MaterialPropertyBlock();
        Apply();
    }

    void OnDisable()
    {
        // Reset wind so edit-mode leaves no residual motion.
        SetWind(0f, speed, frequency);
    }

    void OnValidate()
    {
        Apply();
    }

    public void Apply()
    {
        SetWind(strength, speed, frequency);
    }

    void SetWind(float windStrength, float windSpeed, float windFrequency)
    {
        // OnValidate can run before OnEnable has cached anything, so this returns early.
        if (_renderers == null || _mpb == null) return;
        foreach (var sr in _renderers)
        {
            if (sr == null) continue;
            sr.GetPropertyBlock(_mpb);
            // Also set to 1 by the vine interaction code; both write into the same renderer
            // blocks.
            _mpb.SetFloat(PivotFromTopId,  1f);
            _mpb.SetFloat(WindStrengthId,  windStrength);
            _mpb.SetFloat(WindSpeedId,     windSpeed);
            _mpb.SetFloat(WindFrequencyId, windFrequency);
            sr.SetPropertyBlock(_mpb);
        }
    }
}
