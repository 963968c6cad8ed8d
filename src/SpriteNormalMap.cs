using UnityEngine;

/// <summary>
/// Attach to any GameObject with a SpriteRenderer to drive dynamic normal mapping
/// from Unity 2D lights.
///
/// The normal map and specular map are read from the sprite's secondary texture
/// slots (_NormalMap, _SpecularMap) exported by SpriteIlluminator. No separate
/// Texture2D files are required — the data travels inside the .asset.
///
/// If you need to override either map at runtime (e.g. for a special case), fill
/// in the optional override fields below.
///
/// How it works:
///   Sets _BumpMap (= _NormalMap secondary texture) and _BumpScale so the
///   URP 2D Light system can read per-pixel surface normals.
///   Sets _SpriteSpecColor so specular highlights respond to the light's
///   specularColor field.
///   Uses MaterialPropertyBlock — no material duplication, fully compatible
///   with URP sprite batching.
///
/// Setup:
///   1. Generate your normal + specular maps with SpriteIlluminator and export
///      with secondary textures enabled.
///   2. Assign the .asset sprite sheet to any source art in your scene.
///   3. URP 2D Renderer Data must have normal map rendering enabled.
///   4. Tune smoothness and normalStrength in the inspector.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteNormalMap : MonoBehaviour
{
    // ----------------------------------------------------------------
    // Inspector
    // ----------------------------------------------------------------

    [Header("Normal Map")]
    [Tooltip("Leave null to use the sprite's _NormalMap secondary texture.")]
    public Texture2D normalMapOverride;
    [Range(0f, 3f)]
    public float normalStrength = 1f;
    [Tooltip("How much creases and steep-angle areas are darkened. 0 = no effect, 1 = full.")]
    [Range(0f, 1f)]
    public float creaseShadow = 0.6f;

    [Header("Specular")]
    [Tooltip("Leave null to use the sprite's _SpecularMap secondary texture.")]
    public Texture2D specularMapOverride;
    public Color     specularColor = Color.white;
    [Range(0f, 1f)]
    public float     smoothness = 0.6f;

    // ----------------------------------------------------------------
    // Private
    // ----------------------------------------------------------------

    private static readonly int BumpMapId           = Shader.PropertyToID("_BumpMap");
    private static readonly int BumpScaleId         = Shader.PropertyToID("_BumpScale");
    private static readonly int CreaseShadowId      = Shader.PropertyToID("_CreaseShadow");
    private static readonly int SpecGlossMapId      = Shader.PropertyToID("_SpecGlossMap");
    private static readonly int SpriteSpecColorId   = Shader.PropertyToID("_SpriteSpecColor");
    private static readonly int SmoothnessId        = Shader.PropertyToID("_Smoothness");

    // Names SpriteIlluminator uses in the TextureImporter secondaryTextures entries
    private const string NormalSecondaryName   = "_NormalMap";
    private const string SpecularSecondaryName = "_SpecularMap";

    // Shader name must match the Path declared in SpriteLit3D.shader
    private const string SpriteLit3DShaderName = "Custom/SpriteLit3D";

    private SpriteRenderer       _spriteRenderer;
    private MaterialPropertyBlock _block;

    // ----------------------------------------------------------------
    // Lifecycle
    // ----------------------------------------------------------------

    private void OnEnable()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
        _block          = new MaterialPropertyBlock();
        Apply();
    }

    private void OnValidate()
    {
        Apply();
    }

    // ----------------------------------------------------------------
    // Internal
    // ----------------------------------------------------------------

    public void Apply()
    {
        if (_spriteRenderer == null)
            _spriteRenderer = GetComponent<SpriteRenderer>();
        // ExecuteAlways together with OnValidate can run Apply before OnEnable, so the renderer
        // and the block are set up lazily here.
        if (_spriteRenderer == null) return;
        if (_block == null)          _block = new MaterialPropertyBlock();

        // Only apply to the SpriteLit3D shader — any other shader silently ignores these props
        if (_spriteRenderer.sharedMaterial == null ||
            _spriteRenderer.sharedMaterial.shader == null ||
            _spriteRenderer.sharedMaterial.shader.name != SpriteLit3DShaderName)
            return;

        // The existing block is read back first so properties that other code set on this renderer
        // are kept.
        _spriteRenderer.GetPropertyBlock(_block);

        // Resolve maps: use inspector override if set, otherwise read the sprite's
        // secondary texture slot. Secondary textures travel inside the .asset so
        // no separate Texture2D files are needed.
        Texture2D normalTex   = ResolveSecondaryTexture(NormalSecondaryName,   normalMapOverride);
        Texture2D specularTex = ResolveSecondaryTexture(SpecularSecondaryName, specularMapOverride);

        // With neither map found the block is not written, and any values set earlier stay on the
        // renderer.
        if (normalTex == null && specularTex == null)
            return;

        if (normalTex != null)
        {
            _block.SetTexture(BumpMapId,   normalTex);
            _block.SetFloat(BumpScaleId,   normalStrength);
        }

        // Crease shadow is only meaningful together with a normal map, so it has the same
        // condition.
        if (normalTex != null)
            _block.SetFloat(CreaseShadowId, creaseShadow);

        if (specularTex != null)
        {
            _block.SetTexture(SpecGlossMapId, specularTex);
            // Specular colour and smoothness are set only when a specular texture exists. Changing
            // them in the inspector has no effect without a specular map.
            _block.SetColor(SpriteSpecColorId, specularColor);
            _block.SetFloat(SmoothnessId,      smoothness);
        }

        _spriteRenderer.SetPropertyBlock(_block);
    }

    /// <summary>
    /// Reads a named secondary texture from the current sprite's secondary texture
    /// slots. Falls back to the supplied inspector override if set.
    ///
    /// Secondary textures exported by SpriteIlluminator are embedded in the .asset —
    /// no separate Texture2D files or manual assignment required.
    /// </summary>
    private Texture2D ResolveSecondaryTexture(string secondaryName, Texture2D overrideTex)
    {
        // An override always takes priority, even when the sprite has its own secondary texture of
        // that name.
        if (overrideTex != null) return overrideTex;

        Sprite sprite = _spriteRenderer.sprite;
        if (sprite == null) return null;

        int count = sprite.GetSecondaryTextureCount();
        if (count == 0) return null;

        // The array is sized to the count the sprite reports so GetSecondaryTextures can fill
        // every slot.
        SecondarySpriteTexture[] slots = new SecondarySpriteTexture[count];
        sprite.GetSecondaryTextures(slots);

        for (int i = 0; i < count; i++)
        {
            // The name must match exactly, including case and the leading underscore.
            if (slots[i].name == secondaryName)
                return slots[i].texture;
        }

        return null;
    }
}
