using UnityEngine;

/// <summary>
/// Permanent character aura: a small ring of glowing cyan/blue orbs floating
/// around the sprite centre, plus an optional Point Light for ambient character glow.
///
/// Uses a soft radial-gradient texture generated at runtime so no art asset is
/// needed. If an Additive material is assigned in the Inspector that is used
/// instead. If no material is assigned the script creates a Particles/Additive
/// material automatically as a fallback.
///
/// Inspector controls:
///   - All size/light parameters are [Range] sliders in the Inspector.
///   - [ColorUsage(true, true)] exposes an HDR colour picker so you can push
///     auraColor above 1.0 (e.g. 0.3, 0.7, 1.5) to activate screen bloom.
/// </summary>
public class CharacterAuraEffect : MonoBehaviour
{
    // ---------------------------------------------------------------- Inspector
    [Header("Aura Material  (leave null for procedural fallback)")]
    [Tooltip("Additive/Unlit URP Particles material for the aura orbs.")]
    public Material auraMaterial;

    [Header("Aura Color  (HDR intensity > 1 activates Bloom)")]
    [ColorUsage(showAlpha: true, hdr: true)]
    public Color auraColor = new Color(0.30f, 0.70f, 1.50f, 1f); // HDR: bright blue-cyan

    [Header("Aura Orbs")]
    [Range(0f, 80f)]
    public float auraEmissionRate = 20f;       // orbs emitted per second
    [Range(0.05f, 2.0f)]
    public float auraRadius = 0.40f;           // spawn sphere radius (world units)
    [Range(0.2f, 2.5f)]
    public float auraLifetime = 0.75f;         // seconds per orb
    [Range(0.02f, 0.3f)]
    public float auraOrbSize = 0.09f;          // tiny orb — simulates glowing specks
    [Range(0f, 1.5f)]
    public float auraRiseSpeed = 0.35f;        // upward drift speed (world units/s)

    [Header("Character Point Light")]
    public bool enablePointLight = true;
    [Range(0f, 8f)]
    public float lightIntensity = 2.5f;
    [Range(0.5f, 8f)]
    public float lightRange = 3.0f;
    [Tooltip("Local position offset for the point light. Increase Y to lift it above the character centre.")]
    public Vector3 lightOffset = new Vector3(0f, 0.8f, 0f);

    // ---------------------------------------------------------------- private
    private ParticleSystem _aura;
    private Light          _light;
    private Texture2D      _circleTex;
    private Material       _fallbackMat;

    // Cached values so we only rebuild when something actually changed
    private Color  _prevAuraColor;
    private float  _prevEmissionRate;
    private float  _prevRadius;
    private float  _prevLifetime;
    private float  _prevOrbSize;
    private float  _prevRiseSpeed;
    private bool   _prevEnableLight;
    private float  _prevLightIntensity;
    private float  _prevLightRange;
    private Vector3 _prevLightOffset;

    // ---------------------------------------------------------------- Unity
    private void Awake()
    {
        // The texture must exist before BuildAura, because the fallback material reads _circleTex
        // as its main texture.
        _circleTex = CreateSoftCircleTexture(64);
        BuildAura();
        if (enablePointLight) BuildPointLight();
        CacheCurrentValues();
    }

    private void Update()
    {
        ApplyLiveChanges();
    }

    private void OnDestroy()
    {
        // A texture or material created at runtime is not released with the component, so it is
        // destroyed here explicitly.
        if (_circleTex != null) Destroy(_circleTex);
        if (_fallbackMat != null) Destroy(_fallbackMat);
    }

    // ---------------------------------------------------------------- Live tune
    /// <summary>
    /// Applies any Inspector changes since the values were last cached without
    /// requiring a Play-save or script recompile. Only touches the ParticleSystem
    /// module properties that are safe to change at runtime.
    /// </summary>
    private void ApplyLiveChanges()
    {
        // Nothing is applied before Awake has built the particle system.
        if (_aura == null) return;

        // Any change rewrites all particle modules together rather than tracking which value
        // moved.
        bool colourOrShapeChanged =
            auraColor          != _prevAuraColor    ||
            auraEmissionRate   != _prevEmissionRate ||
            auraRadius         != _prevRadius       ||
            auraLifetime       != _prevLifetime     ||
            auraOrbSize        != _prevOrbSize      ||
            auraRiseSpeed      != _prevRiseSpeed;

        if (colourOrShapeChanged)
        {
            var main = _aura.main;
            // Per-orb alpha is random between 0.30 and 0.90. The colour-over-lifetime fade
            // multiplies on top of it.
            main.startColor    = new ParticleSystem.MinMaxGradient(
                new Color(auraColor.r, auraColor.g, auraColor.b, 0.30f),
                new Color(auraColor.r, auraColor.g, auraColor.b, 0.90f));
            // Each orb lives between 55% and 100% of auraLifetime. With 0.75, that is 0.41 s to
            // 0.75 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(auraLifetime * 0.55f, auraLifetime);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(0f, auraRiseSpeed);
            // Orb size varies from 40% to 100% of auraOrbSize. With 0.09, that is 0.036 to 0.09.
            main.startSize     = new ParticleSystem.MinMaxCurve(auraOrbSize * 0.4f, auraOrbSize);

            var emission = _aura.emission;
            emission.rateOverTime = auraEmissionRate;

            var shape = _aura.shape;
            shape.radius = auraRadius;

            var vel = _aura.velocityOverLifetime;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Upward drift is 20% to 70% of auraRiseSpeed. With 0.35, that is 0.07 to 0.245
            // units/s. X and Z stay zero so the orbs only rise.
            vel.y = new ParticleSystem.MinMaxCurve(auraRiseSpeed * 0.2f, auraRiseSpeed * 0.7f);
        }

        // The light follows auraColor too, so a colour change counts as a light change. This block
        // only runs when a light already exists.
        bool lightChanged = _light != null && (
            enablePointLight != _prevEnableLight      ||
            lightIntensity   != _prevLightIntensity    ||
            lightRange       != _prevLightRange        ||
            lightOffset      != _prevLightOffset       ||
            auraColor        != _prevAuraColor);

        if (lightChanged)
        {
            _light.enabled           = enablePointLight;
            // Only RGB is copied, and the aura colour's alpha is ignored for the light. HDR
            // components above 1 pass through.
            _light.color             = new Color(auraColor.r, auraColor.g, auraColor.b);
            _light.intensity         = lightIntensity;
            _light.range             = lightRange;
            _light.transform.localPosition = lightOffset;
        }
        else if (_light == null && enablePointLight && enablePointLight != _prevEnableLight)
        {
            // Light was disabled at build time; create it now if newly enabled
            BuildPointLight();
        }

        // The cache is refreshed only after values were applied, so unchanged frames keep
        // comparing against the last applied state.
        if (colourOrShapeChanged || lightChanged)
            CacheCurrentValues();
    }

    private void CacheCurrentValues()
    {
        _prevAuraColor    = auraColor;
        _prevEmissionRate = auraEmissionRate;
        _prevRadius       = auraRadius;
        _prevLifetime     = auraLifetime;
        _prevOrbSize      = auraOrbSize;
        _prevRiseSpeed    = auraRiseSpeed;
        _prevEnableLight  = enablePointLight;
        _prevLightIntensity = lightIntensity;
        _prevLightRange   = lightRange;
        _prevLightOffset  = lightOffset;
    }

    // ---------------------------------------------------------------- Aura build
    private void BuildAura()
    {
        var auraGo = new GameObject("Aura");
        // Passing false keeps the local transform, so the aura starts at the character's pivot.
        auraGo.transform.SetParent(transform, false);
        auraGo.transform.localPosition = Vector3.zero;

        _aura = auraGo.AddComponent<ParticleSystem>();

        var main = _aura.main;
        main.loop            = true;
        main.startLifetime   = new ParticleSystem.MinMaxCurve(auraLifetime * 0.55f, auraLifetime);
        main.startSpeed      = new ParticleSystem.MinMaxCurve(0f, auraRiseSpeed);
        main.startSize       = new ParticleSystem.MinMaxCurve(auraOrbSize * 0.4f, auraOrbSize);
        main.startColor      = new ParticleSystem.MinMaxGradient(
            new Color(auraColor.r, auraColor.g, auraColor.b, 0.30f),
            new Color(auraColor.r, auraColor.g, auraColor.b, 0.90f));
        // In world space, emitted orbs stay where they spawned while the character moves, leaving
        // a short trail instead of sliding with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The worst case within the slider ranges is 80/s × 2.5 s = 200 live orbs, so the cap of
        // 250 is never the limiting factor.
        main.maxParticles    = 250;
        main.gravityModifier = 0f;

        var emission = _aura.emission;
        emission.rateOverTime = auraEmissionRate;

        var shape = _aura.shape;
        shape.enabled   = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius    = auraRadius;

        var vel = _aura.velocityOverLifetime;
        vel.enabled = true;
        vel.space   = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(auraRiseSpeed * 0.2f, auraRiseSpeed * 0.7f);

        // Fade in → hold → fade out
        var colLife = _aura.colorOverLifetime;
        colLife.enabled = true;
        // Colour keys are white, so only alpha changes and the start colour tint comes through
        // unaltered. The orb reaches full alpha at 18% of its life.
        var aGrad = new Gradient();
        aGrad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f,    0f),
                new GradientAlphaKey(1f,    0.18f),
                new GradientAlphaKey(0.8f,  0.65f),
                new GradientAlphaKey(0f,    1f)
            });
        colLife.color = new ParticleSystem.MinMaxGradient(aGrad);

        // Shrink out at rest
        var sizeLife = _aura.sizeOverLifetime;
        sizeLife.enabled = true;
        // This curve multiplies the start size. It ends at 0, so orbs shrink away instead of
        // popping out.
        sizeLife.size    = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(
                new Keyframe(0f,    1f),
                new Keyframe(0.55f, 0.75f),
                new Keyframe(1f,    0f)));

        var rend = auraGo.GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        // An assigned material is used as-is, and the orb tint still comes from startColor.
        rend.material   = auraMaterial != null
            ? auraMaterial
            : (_fallbackMat = BuildAdditiveMaterial(auraColor));
        rend.sortingLayerName = "Default";
        // Order 1 keeps the orbs in front of sprites at order 0 on the Default layer.
        rend.sortingOrder     = 1;

        _aura.Play();
    }

    private void BuildPointLight()
    {
        var lightGo = new GameObject("CharacterLight");
        lightGo.transform.SetParent(transform, false);
        // The offset is local, so the light moves with the character. Raise Y to lift it.
        lightGo.transform.localPosition = lightOffset;

        _light           = lightGo.AddComponent<Light>();
        _light.type      = LightType.Point;
        _light.color     = new Color(auraColor.r, auraColor.g, auraColor.b);
        _light.intensity = lightIntensity;
        _light.range     = lightRange;
        // No shadows, so the ambient glow costs no shadow maps.
        _light.shadows   = LightShadows.None;
    }

    // ---------------------------------------------------------------- Textures / Materials

    /// <summary>Generates a radial alpha-gradient circle used as orb sprite.</summary>
    private static Texture2D CreateSoftCircleTexture(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;

        // Centre sits between pixels. For size 64, half = 31.5, so the gradient is symmetric
        // across all four edges.
        float half = (size - 1) * 0.5f;
        for (int x = 0; x < size; x++)
        for (int y = 0; y < size; y++)
        {
            // Distance is normalised to the inscribed circle, so corner pixels clamp to 1 and get
            // alpha 0. With the 2.2 power, a pixel halfway out (dist 0.5) gets alpha ≈ 0.22.
            float dist  = Mathf.Clamp01(new Vector2(x - half, y - half).magnitude / half);
            float alpha = Mathf.Pow(1f - dist, 2.2f);
            tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
        }
        tex.Apply();
        return tex;
    }

    private Material BuildAdditiveMaterial(Color color)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                 ?? Shader.Find("Particles/Additive")
                 ?? Shader.Find("Sprites/Default");

        var mat = new Material(sh != null ? sh : Shader.Find("Hidden/InternalErrorShader"))
        {
            mainTexture = _circleTex
        };
        // Both colour names are set because the chosen shader may read either one. Setting a
        // property the shader lacks has no effect.
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_Color",     color);
        // One/One blending adds the orb colour onto what is behind it, so HDR values above 1 can
        // drive bloom.
        mat.SetInt("_SrcBlend",    (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_DstBlend",    (int)UnityEngine.Rendering.BlendMode.One);
        // Orbs write no depth, so overlapping orbs do not hide each other.
        mat.SetInt("_ZWrite",      0);
        // Queue 3500 draws the orbs after the default transparent queue (3000).
        mat.renderQueue = 3500;
        return mat;
    }
}
