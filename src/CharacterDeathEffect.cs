/*
 * Drives a character's death and respawn visuals. Awake sets up the effects: transparent copies of
 * the skinned mesh's materials, whose alpha and emission can be animated, plus an unlit flash
 * material, a configured particle burst and a child point light. The public Play and Prepare
 * methods start coroutines that share these objects, the Rigidbody and the global Time.timeScale.
 * DeathRoutine slows time, flashes, lifts and fades the body, while DeathInstantRoutine hides the
 * mesh and fires a detached light and a half-screen flash. Respawn runs either as RespawnRoutine
 * or as PrepareForRespawn followed by ActivateAfterRespawn, with SpawnRespawnBurst optional. Every
 * timed loop advances on unscaled time, so effects keep their real-second length while slow motion
 * is active.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// These attributes make Unity add the three components, so the GetComponent calls in Awake find
/// them.
/// </summary>
[RequireComponent(typeof(Movement))]
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(Rigidbody))]
public class CharacterDeathEffect : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Auto-detected if empty.")]
    [SerializeField] private SkinnedMeshRenderer skinnedMesh;

    [Header("Fade Materials")]
    [Tooltip("Transparent .mat from Assets/Materials/Fade/, one per sub-mesh slot IN ORDER.")]
    [SerializeField] private Material[] fadeMaterials;

    [Header("Death — Slow Lift")]
    [SerializeField] private float liftSpeed    = 3.5f;
    [SerializeField] private float liftDuration = 2.2f;

    [Header("Death — Emissive Flash")]
    [Tooltip(
        "HDR color used for the death flash material AND the flash point light. " +
        "Top character: bright purple e.g. (4,0,8,1). Bottom: bright orange e.g. (8,3,0,1).")]
    [SerializeField] private Color deathEmissiveColor = new Color(4f, 0f, 0f, 1f);
    /// <summary>
    /// Split into halves: with 0.18 the emission is held for 0.09 real seconds, then faded back
    /// over 0.09.
    /// </summary>
    [SerializeField] private float flashDuration  = 0.18f;
    private const float FlashRampDuration = 0.06f;
    [Tooltip("Number of red flashes on death. Each flash is a sharp on/off pulse.")]
    [SerializeField] private int   flashCount     = 3;
    [Tooltip("Gap in real seconds between successive flashes.")]
    [SerializeField] private float flashGap       = 0.07f;

    [Header("Death — Ori Flash Light")]
    [Tooltip("Peak intensity of the point light that erupts from the character on death (Candela). " +
        "Requires URP Bloom post-processing for the overexposure halo effect. " +
        "Typical range: 10000–100000.")]
    [SerializeField] private float maxFlashIntensity     = 50000f;
    [Tooltip("Radius of the death flash point light in world units.")]
    [SerializeField] private float flashLightRange       = 10f;
    [Tooltip("Seconds for the flash light to fade to zero after the character vanishes.")]
    [SerializeField] private float flashLightFadeDuration = 0.5f;

    [Header("Death — VFX")]
    [SerializeField] private UnityEngine.VFX.VisualEffect deathVFX;

    [Header("Death — Particles")]
    [SerializeField] private ParticleSystem deathParticles;
    /// <summary>
    /// Used for the particle start color, every color-over-lifetime key and the particle material's
    /// base color.
    /// </summary>
    [SerializeField] private Color particleColor = Color.white;

    [Header("Death — Slow Motion")]
    [SerializeField] private float deathTimeScale       = 0.05f;
    [SerializeField] private float slowMoRecoverDuration = 0.5f;

    [Header("Death — Fade Out")]
    [SerializeField] private float fadeOutDuration = 1.8f;

    [Header("Respawn")]
    [SerializeField] private float respawnHoldDuration = 0.4f;
    /// <summary>
    /// Real seconds the character stays kinematic and invisible at the air spawn before gravity
    /// returns and the fade-in starts.
    /// </summary>
    [SerializeField] private float fadeInDuration      = 2f;

    [Header("Character Identity")]
    [Tooltip("True for the top-world character (top camera viewport), false for the bottom. " +
        "Controls which half of the screen flashes and fades on death.")]
    [SerializeField] private bool isTopCharacter = false;

    /// <summary>
    /// Both death routines set this at their start; FrozenWorldPosition is set only by
    /// DeathRoutine, once the lift ends.
    /// </summary>
    public Vector3 DeathWorldPosition  { get; private set; }
    public Vector3 FrozenWorldPosition { get; private set; }

    // Shader property IDs used for transparent fade & emissive flash
    static readonly int BaseColorProp   = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionColorProp = Shader.PropertyToID("_EmissionColor");
    static readonly int SurfaceProp     = Shader.PropertyToID("_Surface");
    static readonly int BlendSrcProp    = Shader.PropertyToID("_SrcBlend");
    static readonly int BlendDstProp    = Shader.PropertyToID("_DstBlend");
    static readonly int ZWriteProp      = Shader.PropertyToID("_ZWrite");
    static readonly int AlphaClipProp   = Shader.PropertyToID("_AlphaClip");

    Movement               _movement;
    Animator               _animator;
    Rigidbody              _rb;
    /// <summary>
    /// The renderer's original material array, captured in Awake and put back by
    /// RestoreOpaqueMaterials; these belong to the assets and are never destroyed here.
    /// </summary>
    Material[]             _opaqueMats;
    /// <summary>
    /// Material copies owned by this component, which the fade, alpha and emissive-flash code
    /// modifies; OnDestroy destroys them.
    /// </summary>
    Material[]             _fadeInstances;
    Color                  _restEmission;
    bool                   _useFallbackFade;
    static readonly int    DeathHash   = Animator.StringToHash("Death");
    static readonly int    RespawnHash = Animator.StringToHash("Respawn");

    // Flash Materials
    Material _deathFlashMat;
    /// <summary>
    /// Normally a child of the character; DeathInstantRoutine detaches it into the world and
    /// PrepareForRespawn re-parents it.
    /// </summary>
    Light    _flashLight;
    // Created here when none is assigned, and removed in OnDestroy.
    GameObject _generatedParticles;
    /// <summary>
    /// Created only when the particle shader is found, and destroyed in OnDestroy.
    /// </summary>
    Material   _particleMat;
    
    void Awake()
    {
        _movement = GetComponent<Movement>();
        _animator = GetComponent<Animator>();
        _rb       = GetComponent<Rigidbody>();

        if (skinnedMesh == null)
            skinnedMesh = GetComponentInChildren<SkinnedMeshRenderer>();

        if (skinnedMesh == null)
        {
            Debug.LogWarning($"[CharacterDeathEffect] '{name}': No SkinnedMeshRenderer found.", this);
            // Returning here leaves the material and effect fields null; the material helpers and
            // EmissiveFlash check for that and do nothing.
            return;
        }

        _opaqueMats = skinnedMesh.sharedMaterials;

        // Build fade materials (editor fadeMaterials OR runtime fallback)
        if (fadeMaterials != null && fadeMaterials.Length > 0)
        {
            // The swapped array has one slot per fadeMaterials entry, so the order must match the
            // sub-meshes.
            _fadeInstances = new Material[fadeMaterials.Length];
            for (int i = 0; i < fadeMaterials.Length; i++)
            {
                if (fadeMaterials[i] == null) continue;
                // Copies are animated so the alpha and emission changes never touch the material
                // assets.
                _fadeInstances[i] = new Material(fadeMaterials[i]);
                // Alpha starts at 1 so the mesh looks the same the moment the copies are swapped
                // in.
                SetAlpha(_fadeInstances[i], 1f);
            }
            _useFallbackFade = false;
        }
        else
        {
            // Runtime fallback builds from originals, stored separately
            Debug.Log($"[CharacterDeathEffect] '{name}': No Fade Materials assigned — using runtime fallback.", this);
            // One copy per existing slot; null slots stay null and are skipped by every helper.
            _fadeInstances = new Material[_opaqueMats.Length];
            for (int i = 0; i < _opaqueMats.Length; i++)
            {
                if (_opaqueMats[i] == null) continue;
                _fadeInstances[i] = new Material(_opaqueMats[i]);
                MakeTransparent(_fadeInstances[i]);
                SetAlpha(_fadeInstances[i], 1f);
            }
            _useFallbackFade = true;
        }

        // Cache rest emission from the FIRST fade material (all share same base color typically)
        if (_fadeInstances.Length > 0 && _fadeInstances[0] != null
                                      && _fadeInstances[0].HasProperty(EmissionColorProp))
            _restEmission = _fadeInstances[0].GetColor(EmissionColorProp);
        else
            _restEmission = Color.black;

        // Find the URP unlit shader, with a built-in unlit fallback
        Shader urpUnlit = Shader.Find("Universal Render Pipeline/Unlit"); 
        // Shader.Find returns null for a shader not present in the build; if both lookups fail,
        // _deathFlashMat stays null.
        if (urpUnlit == null)
        {
            urpUnlit = Shader.Find("Unlit/Color");
        }

        if (urpUnlit != null)
        {
            _deathFlashMat = new Material(urpUnlit);
            // The pipeline's unlit shader exposes _BaseColor; the built-in one takes its color
            // through Material.color.
            if (_deathFlashMat.HasProperty(BaseColorProp))
                _deathFlashMat.SetColor(BaseColorProp, deathEmissiveColor);
            else
                _deathFlashMat.color = deathEmissiveColor;
        }

        // With no system assigned, a standalone GameObject is made to host one.
        if (deathParticles == null)
        {
            var partGo = new GameObject($"DeathParticles_{name}");
            // A generated particle object is not parented to the character and survives scene
            // loads, so OnDestroy removes it with this component.
            DontDestroyOnLoad(partGo);
            _generatedParticles = partGo;
            deathParticles = partGo.AddComponent<ParticleSystem>();
        }
        // Runs for assigned and generated systems alike, overwriting the settings of an assigned
        // one too.
        ConfigureDeathParticles();

        // Ori-style point light flash
        CreateFlashLight();
    }

    /// <summary>Creates (or re-creates) the death flash point light as a child of this character.</summary>
    void CreateFlashLight()
    {
        // Placed at local zero so it follows the character; its intensity stays 0 until a death
        // sets it.
        var lightGo = new GameObject("DeathFlashLight");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = Vector3.zero;
        _flashLight           = lightGo.AddComponent<Light>();
        _flashLight.type      = LightType.Point;
        _flashLight.range     = flashLightRange;
        _flashLight.intensity = 0f;
        float h, s, v;
        // Hue and saturation are kept and value is set to 1: (4,0,8) gives hue 0.75 and saturation
        // 1, so the light color is (0.5,0,1).
        Color.RGBToHSV(deathEmissiveColor, out h, out s, out v);
        _flashLight.color = Color.HSVToRGB(h, s, 1f);
    }

    /// <summary>
    /// Only the runtime-created material copies are destroyed; the shared opaque materials belong
    /// to the asset. The flash light (which may be detached) and a generated particle object go
    /// too.
    /// </summary>
    void OnDestroy()
    {
        // Only runtime copies are destroyed; null slots are skipped.
        if (_fadeInstances != null)
            foreach (var m in _fadeInstances)
                if (m != null) Destroy(m);

        if (_deathFlashMat != null) Destroy(_deathFlashMat);
        if (_particleMat != null) Destroy(_particleMat);
        // The light's whole GameObject is destroyed, whether or not it is still a child.
        if (_flashLight != null) Destroy(_flashLight.gameObject);
        if (_generatedParticles != null) Destroy(_generatedParticles);
    }

    // -------------------------------------------------------
    // Animation driven version
    // -------------------------------------------------------
    public Coroutine PlayDeath()
    {
        // Returning the Coroutine lets a caller yield until the mesh has faded out and the VFX has
        // stopped.
        return StartCoroutine(DeathRoutine());
    }

    public Coroutine PlayRespawn(Vector3 airSpawnPosition)
    {
        return StartCoroutine(RespawnRoutine(airSpawnPosition));
    }

    // -------------------------------------------------------
    // Instant visual-only version
    // Freezes the RB; no animator, no respawn.
    // -------------------------------------------------------
    public Coroutine PlayDeathInstant()
    {
        // The returned coroutine ends on its first frame, while the light fade and the screen
        // flash it started keep running.
        return StartCoroutine(DeathInstantRoutine());
    }

    
    
    /// <summary>
    /// Called BEFORE the character is respawned.
    /// Keeps RB frozen and places character at spawn — no blink, no VFX.
    /// </summary>
    public void PrepareForRespawn(Vector3 spawnPos)
    {
        // Stop VFX before anything else
        if (deathVFX != null)
            deathVFX.Stop();

        // Re-parent flash light before anything tries to use it
        if (_flashLight != null)
        {
            // Passing false keeps local values, so the next line puts the light back at the
            // character's origin.
            _flashLight.transform.SetParent(transform, false);
            _flashLight.transform.localPosition = Vector3.zero;
            _flashLight.intensity = 0f;
        }
        else
        {
            // If the light object no longer exists, a new child light is built in its place.
            CreateFlashLight();
        }
        
        // Kinematic keeps the body at the spawn point until ActivateAfterRespawn.
        _rb.isKinematic        = true;
        _rb.linearVelocity     = Vector3.zero;
        transform.position     = spawnPos;
        // This also resets the fade copies to alpha 1, ready for the next death.
        RestoreOpaqueMaterials();
        // Shows the mesh again after DeathInstantRoutine disabled it.
        if (skinnedMesh != null) skinnedMesh.enabled = true;
        // Clears any slow motion still set by DeathRoutine.
        Time.timeScale         = 1f;
    }

    /// <summary>
    /// Unfreezes RB so gravity makes the character fall after respawn.
    /// </summary>
    public void ActivateAfterRespawn()
    {
        // Meant to follow PrepareForRespawn, which left the body kinematic.
        _rb.isKinematic    = false;
        _rb.useGravity     = true;
        _rb.linearVelocity = Vector3.zero;
    }

    /// <summary>Spawns a brief flash burst at the current position for respawn.</summary>
    public void SpawnRespawnBurst()
    {
        StartCoroutine(RespawnBurstRoutine(transform.position));
    }

    IEnumerator RespawnBurstRoutine(Vector3 position)
    {
        // A separate world object, not a child, so the burst stays where the respawn happened; it
        // is destroyed when the fade ends.
        var lightGo = new GameObject("RespawnBurst");
        lightGo.transform.position = position;
        var light      = lightGo.AddComponent<Light>();
        light.type     = LightType.Point;
        light.range    = flashLightRange;
        // 40% of the death peak, 20000 with the default 50000.
        light.intensity = maxFlashIntensity * 0.4f;
        // Same hue as the death color, at full brightness
        Color.RGBToHSV(deathEmissiveColor, out float rh, out float rs, out _);
        light.color = Color.HSVToRGB(rh, rs, 1f);

        float start = light.intensity;
        const float respawnBurstDuration = 1f;
        float elapsed = 0f;
        while (elapsed < respawnBurstDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Linear fade to 0 over one real second: after 0.25 s the intensity is 75% of the
            // start.
            light.intensity = Mathf.Lerp(start, 0f, Mathf.Clamp01(elapsed / respawnBurstDuration));
            yield return null;
        }
        Destroy(lightGo);
    }

    // -------------------------------------------------------
    // DeathRoutine — animation driven
    // -------------------------------------------------------
    IEnumerator DeathRoutine()
    {
        DeathWorldPosition = transform.position;
        // Swapping first means the emissive flash and the fade act on the copies the renderer is
        // drawing.
        SwapToFadeMaterials();

        _animator.SetTrigger(DeathHash);
        // Velocity is cleared and gravity turned off so only the scripted lift moves the body.
        _rb.linearVelocity = Vector3.zero;
        _rb.useGravity     = false;

        // Slow motion begins here; the lift loop below counts unscaled time, so it lasts
        // liftDuration real seconds.
        Time.timeScale = deathTimeScale;

        // Not yielded, so the flashes run alongside the lift.
        StartCoroutine(EmissiveFlash()); // red flash

        if (deathParticles != null) { deathParticles.transform.position = DeathWorldPosition; deathParticles.Play(true); }
        if (deathVFX != null)       deathVFX.Play();

        float elapsed = 0f;
        while (elapsed < liftDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // The upward speed falls linearly to zero: with 3.5 and 2.2, at 1.1 s the velocity is
            // 1.75.
            _rb.linearVelocity = Vector3.up * liftSpeed * (1f - elapsed / liftDuration);
            yield return null;
        }

        _rb.linearVelocity = Vector3.zero;
        // Kinematic holds the body where the lift ended for the rest of the routine.
        _rb.isKinematic    = true;
        FrozenWorldPosition = transform.position;

        // Recovery and fade run one after another; with the defaults the routine takes about 2.2 +
        // 0.5 + 1.8 = 4.5 real seconds, longer if the game is paused during recovery.
        yield return StartCoroutine(RecoverTimeScale());
        yield return FadeMesh(1f, 0f, fadeOutDuration);

        // The VFX is stopped only once the mesh is fully transparent.
        if (deathVFX != null) deathVFX.Stop();
    }

    // -------------------------------------------------------
    // DeathInstantRoutine
    // Visual: VFX, particles, flash light, screen color.
    // Freezes the RB but does NOT touch Time.timeScale.
    // -------------------------------------------------------
    IEnumerator DeathInstantRoutine()
    {
        DeathWorldPosition = transform.position;
        Debug.Log($"[DeathEffect] '{name}' — instant death at {DeathWorldPosition}");

        // Freeze physics immediately — no floating into steam
        _rb.linearVelocity = Vector3.zero;
        _rb.useGravity     = false;
        // Velocity, gravity and kinematic are all set in one frame, so the body stops where it
        // died.
        _rb.isKinematic    = true;

        // Instantly hide the mesh so the flash is the only thing
        // that reads as "death".
        if (skinnedMesh != null)
            skinnedMesh.enabled = false;

        // Play CPU particle burst at the REAL death position
        if (deathParticles != null)
        {
            // The system simulates in world space, so moving it here leaves the burst at the death
            // point.
            deathParticles.transform.position = DeathWorldPosition;
            deathParticles.Play(true);
        }

        // Play VFX graph — character is instantly invisible
        if (deathVFX != null) deathVFX.Play();

        // Spawn Ori-style point light at the death position
        if (_flashLight != null)
        {
            // Detach from character so it lingers after character vanishes
            _flashLight.transform.position = DeathWorldPosition;
            // worldPositionStays keeps the light at the death position while the character is
            // later moved away.
            _flashLight.transform.SetParent(null, worldPositionStays: true);
            // Keep the character's hue (purple stays purple, orange stays orange)
            // but at full brightness.
            Color.RGBToHSV(deathEmissiveColor, out float fh, out float fs, out float fv);
            _flashLight.color     = Color.HSVToRGB(fh, fs, 1f); // same hue, full brightness
            _flashLight.intensity = maxFlashIntensity;
            // FadeLightOut reads the peak just set; afterwards the light stays detached at
            // intensity 0 until PrepareForRespawn.
            StartCoroutine(FadeLightOut());
        }

        // Top character triggers the top camera viewport flash; bottom triggers bottom viewport
        if (ScreenFader.Instance != null)
            StartCoroutine(ScreenFader.Instance.FlashScreenHalf(
                isTopCharacter, deathEmissiveColor, 1f, flashLightFadeDuration));
        
        Debug.Log($"[DeathEffect] '{name}' — DeathInstantRoutine complete");
        
        // The routine finishes on the frame it starts; it is a coroutine only so PlayDeathInstant
        // can return a Coroutine.
        yield break;
    }

    IEnumerator FadeLightOut()
    {
        if (_flashLight == null) yield break;
        // Fades from whatever intensity is current, so the peak must be set before starting.
        float startIntensity = _flashLight.intensity;
        float elapsed = 0f;
        while (elapsed < flashLightFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            _flashLight.intensity = Mathf.Lerp(startIntensity, 0f,
                                               Mathf.Clamp01(elapsed / flashLightFadeDuration));
            yield return null;
        }
        // When flashLightFadeDuration is zero or less, the loop is skipped and this line alone
        // turns the light off.
        _flashLight.intensity = 0f;
    }

    // -------------------------------------------------------
    // RespawnRoutine
    // -------------------------------------------------------
    IEnumerator RespawnRoutine(Vector3 airSpawnPosition)
    {
        // Any slow motion is cleared before the respawn hold.
        Time.timeScale = 1f;
        _rb.isKinematic       = true;
        transform.position    = airSpawnPosition;
        SwapToFadeMaterials();
        // The copies are swapped in at alpha 0, so the character is invisible during the hold.
        SetMeshAlpha(0f);

        // Counted in real seconds, regardless of Time.timeScale.
        yield return new WaitForSecondsRealtime(respawnHoldDuration);

        _rb.isKinematic    = false;
        _rb.useGravity     = true;
        _rb.linearVelocity = Vector3.zero;
        _animator.SetTrigger(RespawnHash);

        // Fades in on the transparent copies, then the opaque originals go back on the renderer.
        yield return FadeMesh(0f, 1f, fadeInDuration);
        RestoreOpaqueMaterials();
        yield return null;
        // The coroutine ends once animator layer 0 is in a state not named Respawn, so a caller
        // yielding on PlayRespawn waits for that animation as well.
        yield return new WaitUntil(() => !_animator.GetCurrentAnimatorStateInfo(0).IsName("Respawn"));
    }

    // -------------------------------------------------------
    // Material helpers
    // -------------------------------------------------------
    void SwapToFadeMaterials()
    {
        // Does nothing when Awake stopped early.
        if (skinnedMesh == null || _fadeInstances == null) return;
        skinnedMesh.sharedMaterials = _fadeInstances;
    }

    void RestoreOpaqueMaterials()
    {
        if (skinnedMesh == null || _opaqueMats == null) return;
        // Swapping back ends the transparent rendering, and the copies are reset to alpha 1 for
        // the next swap.
        skinnedMesh.sharedMaterials = _opaqueMats;
        if (_fadeInstances != null)
            foreach (var m in _fadeInstances)
                SetAlpha(m, 1f);
    }

    /// <summary>
    /// Linear fade over real seconds, ending exactly on the target: from 1 to 0 over 1.8 s, alpha
    /// is 0.75 at 0.45 s; a duration of zero or less jumps straight to the target.
    /// </summary>
    IEnumerator FadeMesh(float from, float to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            SetMeshAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }
        SetMeshAlpha(to);
    }

    void SetMeshAlpha(float alpha)
    {
        if (_fadeInstances == null) return;
        foreach (var mat in _fadeInstances)
            SetAlpha(mat, alpha);
    }

    static void SetAlpha(Material mat, float alpha)
    {
        if (mat == null) return;
        // Materials without _BaseColor are left unchanged, so a mesh slot using such a shader does
        // not fade.
        if (!mat.HasProperty(BaseColorProp)) return;
        // Only alpha changes; the RGB of the base color is kept.
        Color c = mat.GetColor(BaseColorProp);
        c.a = alpha;
        mat.SetColor(BaseColorProp, c);
    }

    /// <summary>
    /// Each property is written only if the shader has it, so unknown shaders get just the queue,
    /// keyword and tag changes.
    /// </summary>
    static void MakeTransparent(Material mat)
    {
        if (mat == null) return;
        if (mat.HasProperty(SurfaceProp))   mat.SetFloat(SurfaceProp,   1f);
        if (mat.HasProperty(BlendSrcProp))  mat.SetFloat(BlendSrcProp,  (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (mat.HasProperty(BlendDstProp))  mat.SetFloat(BlendDstProp,  (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (mat.HasProperty(ZWriteProp))    mat.SetFloat(ZWriteProp,    0f);
        if (mat.HasProperty(AlphaClipProp)) mat.SetFloat(AlphaClipProp, 0f);
        // The transparent render queue is drawn after opaque geometry.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // The keyword selects the shader's transparent variant, and the RenderType tag below marks
        // it to match.
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.SetOverrideTag("RenderType", "Transparent");
    }

    IEnumerator RecoverTimeScale()
    {
        // Starts from the current scale, deathTimeScale when called from DeathRoutine.
        float startScale = Time.timeScale;
        float elapsed    = 0f;

        while (elapsed < slowMoRecoverDuration)
        {
            // While paused, wait and let PauseMenu manage the scale
            if (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused)
            {
                // If something else has already brought time back to normal speed, the ramp stops
                // early.
                if (Time.timeScale >= 1f)
                    break;

                // Elapsed time only advances while not paused, so a pause extends the ramp instead
                // of using it up.
                elapsed += Time.unscaledDeltaTime;
                // With 0.05 and 0.5 s, after 0.25 s the scale is 0.05 + 0.5 × 0.95 = 0.525.
                Time.timeScale = Mathf.Lerp(startScale, 1f, elapsed / slowMoRecoverDuration);
            }
            yield return null;
        }

        // Final clamp — but never override if paused
        if (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused)
            Time.timeScale = 1f;
    }

    IEnumerator EmissiveFlash()
    {
        // Nothing to flash when Awake stopped early or there were no copies.
        if (_fadeInstances == null || _fadeInstances.Length == 0) yield break;

        // Flash ALL emissive-capable materials.
        var emissiveMats = System.Array.FindAll(_fadeInstances, m =>
            m != null && m.HasProperty(EmissionColorProp));
        // Only copies whose shader has _EmissionColor take part; with none, the routine ends.
        if (emissiveMats.Length == 0) yield break;

        // Cache rest emission per material
        var restColors = new Color[emissiveMats.Length];
        // Each material's own emission is stored, so each returns to its own value.
        for (int i = 0; i < emissiveMats.Length; i++)
            restColors[i] = emissiveMats[i].GetColor(EmissionColorProp);

        for (int flash = 0; flash < flashCount; flash++)
        {
            // ON — sharp spike
            foreach (var mat in emissiveMats)
            {
                // The _EMISSION keyword makes the shader render the emission, and it stays enabled
                // after the flashes.
                mat.SetColor(EmissionColorProp, deathEmissiveColor);
                mat.EnableKeyword("_EMISSION");
            }
            float onTime = flashDuration * 0.5f;
            yield return WaitRealtime(onTime);

            // OFF — quick fade back to rest
            float fadeTime = flashDuration * 0.5f;
            float elapsed  = 0f;
            while (elapsed < fadeTime)
            {
                elapsed += Time.unscaledDeltaTime;
                // t can go past 1 on the last frame; Color.Lerp clamps it, and the loop below sets
                // the exact rest colors.
                float t   = elapsed / fadeTime;
                for (int i = 0; i < emissiveMats.Length; i++)
                    emissiveMats[i].SetColor(EmissionColorProp,
                        Color.Lerp(deathEmissiveColor, restColors[i], t));
                yield return null;
            }
            for (int i = 0; i < emissiveMats.Length; i++)
                emissiveMats[i].SetColor(EmissionColorProp, restColors[i]);

            // Gap before next flash
            if (flash < flashCount - 1)
                yield return WaitRealtime(flashGap);
        }
    }

    static IEnumerator WaitRealtime(float seconds)
    {
        // Polls real time each frame, so Time.timeScale has no effect; the wait ends on the first
        // frame at or past the end time.
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end) yield return null;
    }
    // =====================================================================
    // Particles
    // =====================================================================
    void ConfigureDeathParticles()
    {
        if (deathParticles == null) return;

        // Every ParticleSystem comes with this renderer, including one added at runtime.
        var renderer = deathParticles.GetComponent<ParticleSystemRenderer>();

        // Soft glowing particles.
        // Create a simple unlit alpha-blended material.
        Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // If the shader is missing, the renderer keeps its current material and _particleMat stays
        // null.
        if (particleShader != null)
        {
            var mat = new Material(particleShader);
            // The string names match the cached property IDs; these values make the material
            // alpha-blended without depth writes.
            mat.SetFloat("_Surface", 1f);           // transparent
            mat.SetFloat("_SrcBlend", (float) UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite",   0f);
            if (mat.HasProperty(BaseColorProp)) mat.SetColor(BaseColorProp, particleColor);
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            renderer.material = mat;
            _particleMat = mat;
        }

        // Small sphere mesh — particles as soft glowing dots
        GameObject sphereGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Only the primitive's sphere mesh is kept; the temporary object is destroyed.
        Mesh sphereMesh = sphereGo.GetComponent<MeshFilter>().sharedMesh;
        Destroy(sphereGo);
        if (sphereMesh != null)
        {
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh       = sphereMesh;
        }

        // Module structs write straight through to the particle system, so no reassignment is
        // needed.
        var main = deathParticles.main;
        main.loop            = false;
        main.playOnAwake     = false;
        // Each particle gets a random value between the two constants.
        main.startLifetime   = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
        main.startSpeed      = new ParticleSystem.MinMaxCurve(6f,   20f);
        main.startSize       = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
        main.startColor      = new ParticleSystem.MinMaxGradient(particleColor);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The cap of 120 is above the largest burst of 80.
        main.maxParticles    = 120;

        var emission = deathParticles.emission;
        emission.enabled      = true;
        emission.rateOverTime = 0f;
        // One burst of 60 to 80 particles at time 0 with no rate emission, so each Play gives a
        // single puff.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 60, 80) });

        var shape = deathParticles.shape;
        shape.enabled   = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius    = 0.4f;

        var col = deathParticles.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] {
                new GradientColorKey(particleColor, 0f),
                new GradientColorKey(particleColor, 0.6f),
                new GradientColorKey(particleColor, 1f)
            },
            new[] {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.5f),
                new GradientAlphaKey(0f, 1f)
            });
        // The color stays fixed while alpha holds at 1 until half the lifetime, then falls to 0 at
        // the end.
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var sol = deathParticles.sizeOverLifetime;
        sol.enabled = true;
        var sizeCurve = new AnimationCurve();
        sizeCurve.AddKey(0f,   1f);
        sizeCurve.AddKey(0.6f, 0.9f);
        sizeCurve.AddKey(1f,   0f);
        // Size multiplier goes from 1 to 0.9 at 60% of the lifetime, then down to 0.
        sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        // Clears anything emitted during setup; the system then plays only when a death routine
        // calls Play.
        deathParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
