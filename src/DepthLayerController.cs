using UnityEngine;

/// <summary>
/// This runs in Edit mode too, so the blur shows in the Scene view without entering Play mode.
/// </summary>
[ExecuteAlways]
public class DepthLayerController : MonoBehaviour
{
    [Header("Blur")]
    [Tooltip("Gaussian blur radius in texels. 0 = sharp, 5–10 = gentle background softness, 10–20 = heavy distance blur. Each step adds a full ring of texture samples.")]
    [Range(0f, 20f)]
    [SerializeField] private float blurRadius = 0f;

    [Tooltip("Number of sample rings.\n  1 = 5-tap  (cheap, subtle softness)\n  2 = 9-tap  (balanced, standard DOF look)\n  3 = 13-tap (smooth, heavier blur)")]
    [Range(1, 3)]
    [SerializeField] private int blurQuality = 2;

    [Header("Resolution")]
    [Tooltip("Mip level bias. Higher values force lower-resolution mip levels, saving GPU texture bandwidth. Blurred layers can use 2–4 since the detail is lost to the blur anyway.\n\nRequires 'Generate Mip Maps' in the texture import settings.")]
    [Range(0f, 6f)]
    [SerializeField] private float mipBias = 0f;

    // Property IDs — declared once, reused every call.
    private static readonly int BlurRadiusID  = Shader.PropertyToID("_BlurRadius");
    /// <summary>
    /// The shader receives quality as a float, because property blocks have no int setter used
    /// here.
    /// </summary>
    private static readonly int BlurQualityID = Shader.PropertyToID("_BlurQuality");
    private static readonly int MipBiasID     = Shader.PropertyToID("_MipBias");

    private MaterialPropertyBlock _mpb;
    private SpriteRenderer[] _renderers;

    public float BlurRadius
    {
        get => blurRadius;
        // Setters clamp to the Inspector Range limits and push the new value at once.
        set { blurRadius = Mathf.Clamp(value, 0f, 20f); ApplyProperties(); }
    }

    public int BlurQuality
    {
        get => blurQuality;
        set { blurQuality = Mathf.Clamp(value, 1, 3); ApplyProperties(); }
    }

    public float MipBias
    {
        get => mipBias;
        set { mipBias = Mathf.Clamp(value, 0f, 6f); ApplyProperties(); }
    }

    // ---------------------------------------------------------------
    void Awake()
    {
        _mpb = new MaterialPropertyBlock();
        CacheRenderers();
    }

    void Start()
    {
        ApplyProperties();
    }

    void OnValidate()
    {
        // OnValidate can run before Awake in the editor, so the block is created on demand.
        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        CacheRenderers();
        ApplyProperties();
    }

    void OnTransformChildrenChanged()
    {
        CacheRenderers();
        ApplyProperties();
    }

    // The SpriteRenderer[] array doesn't update when a child is added or deleted;
    // it is only refreshed here. OnTransformChildrenChanged() calls this instead of
    // Update() to avoid re-caching renderers every frame.
    private void CacheRenderers()
    {
        // Passing true includes inactive sprites, so they already carry the settings when enabled.
        _renderers = GetComponentsInChildren<SpriteRenderer>(true);
    }

    // iterates through all extracted sprite renderers and send a property block to the material
    // mpb = "Material Property Block"
    // used instead of setting values on instantiated material copies, which would break batching
    private void ApplyProperties()
    {
        if (_renderers == null || _mpb == null) return;

        foreach (var sr in _renderers)
        {
            if (sr == null) continue;
            // The existing block is read first so properties set by other scripts are kept. Only
            // these three are overwritten.
            sr.GetPropertyBlock(_mpb);
            _mpb.SetFloat(BlurRadiusID, blurRadius);
            _mpb.SetFloat(BlurQualityID, blurQuality);
            _mpb.SetFloat(MipBiasID, mipBias);
            sr.SetPropertyBlock(_mpb);
        }
    }
}
