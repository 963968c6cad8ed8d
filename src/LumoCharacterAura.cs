using INab.VFXAssets;
using UnityEngine;
using UnityEngine.VFX;

// Attach to the Lumo root alongside LumoEnergyTrail.
//
// Instantiates the aura VFX prefab for CharacterEffect, detaches it to world
// space and bakes the skinned mesh every frame (SkinnedMeshRenderer.BakeMesh),
// writing world-space vertices to the VFX's "Mesh Renderer" property.
// CharacterEffect's property binder is disabled; the transform uniforms are
// set once when the effect starts.
//
// The particle rate is scaled by movement state, and an optional dash prefab
// is swapped in while dashing.

[RequireComponent(typeof(Rigidbody))]
public class LumoCharacterAura : MonoBehaviour
{
    [Header("INab Character Effect")]
    [SerializeField] private CharacterEffect characterEffect;

    [Header("Effect Prefabs Per State")]
    [Tooltip("Default body aura prefab (idle / running / airborne). E.g. Mana.prefab")]
    [SerializeField] private GameObject defaultEffectPrefab;
    [Tooltip("Prefab to swap in during a dash. Leave null to keep the default effect.")]
    [SerializeField] private GameObject dashEffectPrefab;

    [Header("Particle Rate Multipliers")]
    [SerializeField] private float runRateMultiplier = 1f;
    [SerializeField] private float airRateMultiplier = 1.3f;
    [SerializeField] private float dashRateMultiplier = 2.5f;
    [SerializeField] private float idleRateMultiplier = 0.4f;

    [Header("Thresholds")]
    [SerializeField] private float runSpeedThreshold = 1.5f;

    [Header("References")]
    [SerializeField] private Movement movement;

    private Rigidbody _rb;
    private bool _isDashEffectActive;

    // Cached mesh — created once in Awake, reused every Update bake.
    private Mesh _bakedMesh;

    // Populated in ConfigureAndStart one frame after Start.
    private Transform _vfxRoot;
    private bool      _vfxReady;

    // Tracks which prefab is currently instantiated so swaps don't
    // accidentally carry state from the previous prefab.
    private GameObject _activePrefab;

    // Inspector-assigned prefab that hasn't been swapped in yet.
    // Set in OnValidate (main thread), consumed in Update (main thread).
    private GameObject _pendingSwap;

    // -------------------------------------------------------------------------

    private enum AuraState { Idle, Running, Airborne, Dashing }

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    private void Awake()
    {
        _rb       = GetComponent<Rigidbody>();
        if (movement == null) movement = GetComponent<Movement>();
        if (characterEffect == null) characterEffect = GetComponent<CharacterEffect>();

        if (characterEffect == null)
        {
            Debug.LogError("[LumoAura] CharacterEffect not found.", this);
            enabled = false;
            return;
        }

        _bakedMesh = new Mesh { name = "AuraVFXBake" };

        // Instantiate the VFX child NOW, before any other script's Start() runs.
        // This ensures LumoCharacterAura.Start() (and its coroutine) can safely
        // call StartEffect() regardless of script execution order.
        if (characterEffect.vfxComponent == null)
            InstantiateVfxNow();
    }

    private void Start()
    {
        StartCoroutine(ConfigureAndStart());
    }

    // -------------------------------------------------------------------------

    private void Update()
    {
        // Drain any prefab swap requested via the Inspector.
        if (_pendingSwap != null)
        {
            // The swap is applied here rather than in OnValidate so that Destroy, Instantiate and
            // StartCoroutine run from Update; the request is cleared at once so it fires only one
            // time.
            SwapPrefab(_pendingSwap);
            _pendingSwap = null;
        }

        // This stays false for the frame between a swap and the end of its ConfigureAndStart, so
        // no mesh or rate is pushed into an effect that has not been set up yet.
        if (!_vfxReady || characterEffect == null) return;

        // The mesh is baked before rate and swap handling, so it always goes to the instance that
        // was live at the start of this frame.
        PushBakedMesh();

        AuraState state = GetState();
        HandlePrefabSwap(state);
        ApplyRateMultiplier(state);
    }

    // -------------------------------------------------------------------------

    // Fires when the Inspector value changes — queues a prefab swap for Update().
    private void OnValidate()
    {
        // Edits made in edit mode are ignored, and before the first ConfigureAndStart finishes
        // there is no live effect to swap, so changes are only queued once the aura is running.
        if (!Application.isPlaying || !_vfxReady) return;

        GameObject desired = defaultEffectPrefab != null
            ? defaultEffectPrefab
            : characterEffect?.effectPrefab;

        // A swap is queued only when the wanted prefab differs from the live one, so re-validating
        // with the same value never rebuilds the effect.
        if (desired != null && desired != _activePrefab)
            _pendingSwap = desired;
    }

    private void OnEnable()
    {
        // OnDisable stopped the effect, so a re-enable after setup starts it again.
        if (_vfxReady) characterEffect?.StartEffect();
    }

    private void OnDisable()
    {
        // Stop the effect when this component is disabled.
        characterEffect?.StopEffect();
    }

    private void OnDestroy()
    {
        // The baked mesh is created at runtime and not owned by any asset, so it must be destroyed
        // here.
        if (_bakedMesh != null) Destroy(_bakedMesh);

        // The VFX child is a plain instantiated GameObject — nothing else owns it,
        // so we must clean it up ourselves.
        if (_vfxRoot != null)
            Destroy(_vfxRoot.gameObject);
    }

    // -------------------------------------------------------------------------

    // Instantiates the VFX child and wires it into CharacterEffect.
    private void InstantiateVfxNow(GameObject prefabOverride = null)
    {
        GameObject prefab = prefabOverride != null
            ? prefabOverride
            : defaultEffectPrefab != null
                ? defaultEffectPrefab
                : characterEffect.effectPrefab;

        if (prefab == null)
        {
            Debug.LogError("[LumoAura] No effect prefab assigned.", this);
            return;
        }

        // Destroy any leftover instance CharacterEffect may have made in its own
        // Awake before this Awake had a chance to set effectPrefab.
        if (characterEffect.instantiatedEffectPrefab != null)
        {
            Destroy(characterEffect.instantiatedEffectPrefab);
            characterEffect.instantiatedEffectPrefab = null;
        }

        // The new instance starts as a child of Lumo at zero offset; ConfigureAndStart later
        // detaches it to world space.
        GameObject instance = Instantiate(prefab, transform);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale    = Vector3.one;
        instance.name = prefab.name + " (Instance) [Aura Effect]";

        // Set fields directly — fields are public in CharacterEffect so this works
        // at any point in the frame regardless of script execution order.
        characterEffect.effectPrefab               = prefab;
        // These public fields are written directly so CharacterEffect's StartEffect and StopEffect
        // act on this instance.
        characterEffect.instantiatedEffectPrefab   = instance;
        characterEffect.vfxComponent               = instance.GetComponent<VisualEffect>();
        characterEffect.vfxBinder                  = instance.GetComponent<UnityEngine.VFX.Utility.VFXPropertyBinder>();
        _activePrefab                              = prefab;

        if (characterEffect.vfxComponent == null)
            Debug.LogError("[LumoAura] VisualEffect not found on prefab root — " +
                "check the Mana prefab hierarchy.", this);
    }

    // -------------------------------------------------------------------------

    // Yield one frame so all components complete their own Awake + first Start
    // before we operate.
    private System.Collections.IEnumerator ConfigureAndStart()
    {
        // Waiting one frame lets every component finish Awake and Start; CharacterEffect may
        // assign or replace vfxComponent during its own setup.
        yield return null;

        VisualEffect vfx = characterEffect?.vfxComponent;
        if (vfx == null)
        {
            Debug.LogError("[LumoAura] vfxComponent null after Start. " +
                "Ensure CharacterEffect.effectPrefab is set.", this);
            yield break;
        }

        _vfxRoot = vfx.transform;

        // 1. Detach to world space so Lumo's motion has no effect on the VFX root.
        _vfxRoot.SetParent(null, false);
        // After detaching, the root sits at the world origin with identity rotation and unit
        // scale. Baked vertices are already in world space, so any other pose would offset them a
        // second time.
        _vfxRoot.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        _vfxRoot.localScale = Vector3.one;

        // 2. Disable CharacterEffect's property binder; the mesh is baked and
        //    pushed manually every frame.
        if (characterEffect.vfxBinder != null)
            characterEffect.vfxBinder.enabled = false;

        // 3. Set always-on uniforms.
        if (vfx.HasBool("Use Skinned Mesh"))
            vfx.SetBool("Use Skinned Mesh", false);
        // Each uniform is written only if the graph exposes it, so prefabs with fewer properties
        // still start without errors.
        if (vfx.HasVector3("Transform_position"))
            vfx.SetVector3("Transform_position", Vector3.zero);
        if (vfx.HasVector3("Transform_angles"))
            vfx.SetVector3("Transform_angles", Vector3.zero);
        if (vfx.HasVector3("Transform_scale"))
            vfx.SetVector3("Transform_scale", Vector3.one);

        // 4. Bake + push mesh at world-space origin so Play() sees non-zero vertices.
        PushBakedMesh();

        // 5. Start the effect explicitly.
        characterEffect.StartEffect();
        _vfxReady = true;

        Debug.Log($"[LumoAura] Ready — " +
            $"HasMesh(Mesh Renderer)={vfx.HasMesh("Mesh Renderer")}  " +
            $"HasBool(Use Skinned Mesh)={vfx.HasBool("Use Skinned Mesh")}  " +
            $"root pos={_vfxRoot.position}", this);
    }

    // -------------------------------------------------------------------------
    // Per-frame

    // BakeMesh captures all skin-weight and blend-shape deformations at once.
    // TransformPoints converts skeleton-local bake output to world space so
    // SetMesh always matches where Lumo's mesh currently appears on screen.
    private void PushBakedMesh()
    {
        if (_vfxRoot == null || _bakedMesh == null) return;

        VisualEffect vfx = characterEffect?.vfxComponent;
        if (vfx == null || !vfx.HasMesh("Mesh Renderer")) return;
        SkinnedMeshRenderer smr = characterEffect.meshRenderer as SkinnedMeshRenderer;
        if (smr == null) return;

        // Bake current deformed pose (also captures blend shapes in a single call).
        smr.BakeMesh(_bakedMesh, false);

        // BakeMesh returns vertices in the renderer's local coordinates, unscaled, so
        // TransformPoint applies the renderer's scale once.
        // Transform to world space so the Initialize block receives absolute positions.
        Vector3[] verts = _bakedMesh.vertices;
        Transform rendererTransform = smr.transform;
        // Each vertex is converted one at a time, every frame, so the cost grows with the mesh
        // vertex count.
        for (int i = 0; i < verts.Length; i++)
            verts[i] = rendererTransform.TransformPoint(verts[i]);

        _bakedMesh.SetVertices(verts);
        // Bounds are recalculated because the world-space vertices lie far from the bake-space
        // bounds.
        _bakedMesh.RecalculateBounds();

        vfx.SetMesh("Mesh Renderer", _bakedMesh);
    }

    // -------------------------------------------------------------------------

    private AuraState GetState()
    {
        // Priority order is dash, then airborne, then horizontal speed. Only |x| velocity counts
        // toward running, so a vertical fall speed never sets Running.
        if (movement != null && movement.IsDashing) return AuraState.Dashing;
        if (movement != null && !movement.isGrounded) return AuraState.Airborne;
        if (Mathf.Abs(_rb.linearVelocity.x) >= runSpeedThreshold) return AuraState.Running;
        return AuraState.Idle;
    }

    private void HandlePrefabSwap(AuraState state)
    {
        // The swap logic needs both prefabs; if either is missing, the current effect is kept for
        // every state, dashing included.
        if (dashEffectPrefab == null || defaultEffectPrefab == null) return;

        bool dashing = state == AuraState.Dashing;
        // The flag makes this edge-triggered: one swap when a dash begins and one when it ends,
        // not one every frame.
        if (dashing && !_isDashEffectActive)
        {
            SwapPrefab(dashEffectPrefab);
            _isDashEffectActive = true;
        }
        else if (!dashing && _isDashEffectActive)
        {
            SwapPrefab(defaultEffectPrefab);
            _isDashEffectActive = false;
        }
    }

    // Called only from Update().
    private void SwapPrefab(GameObject prefab)
    {
        // Lowering the ready flag first stops Update from touching the new instance until its
        // coroutine has detached it and called StartEffect again.
        _vfxReady = false;

        // Destroy the old VFX child so it doesn't linger alongside the new instance.
        if (_vfxRoot != null)
        {
            Destroy(_vfxRoot.gameObject);
            _vfxRoot = null;
        }

        // Clear CharacterEffect runtime fields before re-instantiation.
        characterEffect.effectPrefab             = prefab;
        // These are nulled before InstantiateVfxNow so it does not destroy the object just removed
        // through _vfxRoot a second time.
        characterEffect.vfxComponent             = null;
        characterEffect.instantiatedEffectPrefab = null;

        InstantiateVfxNow(prefab);
        // Every swap starts a fresh one-frame-delayed setup, because the new instance is still
        // parented to Lumo and its binder is still enabled.
        StartCoroutine(ConfigureAndStart());
    }

    private void ApplyRateMultiplier(AuraState state)
    {
        var vfx = characterEffect?.vfxComponent;
        if (vfx == null || !vfx.HasFloat("Rate Multiplier")) return;

        float mult = state switch
        {
            AuraState.Dashing  => dashRateMultiplier,
            AuraState.Airborne => airRateMultiplier,
            AuraState.Running  => runRateMultiplier,
            _                  => idleRateMultiplier
        };
        vfx.SetFloat("Rate Multiplier", mult);
    }
}
