using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fades posed copies of the skinned body from a fixed pool; each ghost is baked once at spawn,
/// then only its alpha changes until it returns to the pool.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class LumoGhostTrail : MonoBehaviour
{
    // ─── States ───────────────────────────────────────────────────────────────
    private enum TrailMode { None, Normal, Dash, Jump, DoubleJump }

    // ─── Inspector ────────────────────────────────────────────────────────────
    [Header("Mode")]
    [Tooltip("When true, only spawns during dashes.")]
    [SerializeField] public bool DashOnly = false;

    [Header("General")]
    [SerializeField] private float speedThreshold  = 2f;
    /// <summary>
    /// Hard cap on ghosts alive at once; when every entry is active, spawning skips silently until
    /// one expires.
    /// </summary>
    [SerializeField] private int   poolSize         = 40;

    [Tooltip("Ghost copies spawned per tick. Each is placed at an interpolated position between the previous and current frame so they fill the spatial gap. BakeMesh runs once per tick regardless of burst count, so cost is low.")]
    [SerializeField, Range(1, 8)] private int spawnBurst = 1;

    [Header("Normal Trail")]
    [SerializeField] private float normalSpawnInterval = 0.016f;
    [SerializeField] private float normalLifetime      = 0.18f;
    [SerializeField] private Color normalColor         = new Color(0.4f, 0.7f, 2.5f, 0.55f);

    [Header("Dash Trail")]
    [SerializeField] private float dashSpawnInterval   = 0.025f;
    [SerializeField] private float dashLifetime        = 0.45f;
    [SerializeField] private Color dashColor           = new Color(0.5f, 1f, 3.5f, 1f);

    [Header("Jump Trail")]
    [SerializeField] private float jumpSpawnInterval   = 0.05f;
    [SerializeField] private float jumpLifetime        = 0.3f;
    [SerializeField] private Color jumpColor           = new Color(0.35f, 0.65f, 2f, 0.9f);
    [SerializeField] private float jumpSpeedThreshold  = 3f;

    [Header("Double Jump Trail")]
    [Tooltip("Activates after the double jump is used and stays on until landing.")]
    [SerializeField] private float doubleJumpSpawnInterval = 0.04f;
    [SerializeField] private float doubleJumpLifetime      = 0.35f;
    [SerializeField] private Color doubleJumpColor         = new Color(0.8f, 0.4f, 2.5f, 0.9f);

    [Header("Shape")]
    [Tooltip("Pushes vertices outward along normals for the glow thickness.")]
    [SerializeField] private float inflateAmount = 0.06f;

    [Tooltip("< 1 = wide soft cloud. > 1 = tighter neon outline.")]
    [SerializeField] private float rimSharpness = 1.2f;

    [Tooltip("Minimum alpha at the silhouette edge.")]
    [Range(0f, 1f)]
    [SerializeField] private float rimMinAlpha = 0f;

    // Cache last sent values so we don't call SetFloat on every ghost every frame.
    private float _lastInflateAmount = float.NaN;
    /// <summary>
    /// NaN never equals itself, so the first Update always sees a change and pushes all three shape
    /// values.
    /// </summary>
    private float _lastRimSharpness  = float.NaN;
    private float _lastRimMinAlpha   = float.NaN;

    [Header("References")]
    [Tooltip("Auto-detected from children if left empty.")]
    [SerializeField] public SkinnedMeshRenderer skinnedMesh;

    [Tooltip("Must use Custom/GhostTrailAdditive shader.")]
    [SerializeField] public Material ghostMaterial;

    [SerializeField] private Movement movement;

    [Header("Sorting")]
    [SerializeField] private string ghostSortingLayer = "Default";
    [SerializeField] private int    ghostSortingOrder = 5; // below player (assumed 10), above background

    [Header("Placement")]
    [SerializeField]
    private float ghostWorldZ = 0f;

    [Tooltip("Pushes ghost vertices behind the character in Z so the opaque character mesh fails the ZTest and occludes the ghost naturally. Increase if ghosts still appear on top of the character.")]
    [SerializeField] private float ghostZBehindOffset = 0.1f;

    // ─── Runtime ──────────────────────────────────────────────────────────────
    private Rigidbody   _rb;
    /// <summary>
    /// Counts down to the next spawn; reset to zero when no mode is active so the first tick of a
    /// new mode spawns at once.
    /// </summary>
    private float       _spawnTimer;

    // Reused each tick — avoids two List<Vector3> heap allocations per tick.
    private readonly List<Vector3> _vertBuf  = new List<Vector3>(2048);
    private readonly List<Vector3> _normBuf  = new List<Vector3>(2048);
    private readonly List<Vector3> _worldVerts = new List<Vector3>(2048);
    private readonly List<Vector3> _worldNorms = new List<Vector3>(2048);

    // Set on the first bake, and again whenever the submesh count changes.
    private int _cachedSubMeshCount = -1;

    /// <summary>
    /// Position at the end of the previous Update; burst copies are spread from here to the current
    /// position.
    /// </summary>
    private Vector3     _prevPosition;

    // Bake scratch mesh, reused every tick — no per-tick allocations.
    private Mesh         _bakeScratch;

    /// <summary>
    /// Pool and active lists together always hold exactly poolSize entries; an entry moves between
    /// them, never in both.
    /// </summary>
    private readonly List<GhostEntry> _pool   = new List<GhostEntry>();
    private readonly List<GhostEntry> _active = new List<GhostEntry>();

    // Triangle arrays are identical for every ghost — read from the bake when the submesh count
    // changes, shared by all.
    private int[][]      _cachedTris;

    private static readonly int ColorId    = Shader.PropertyToID("_BaseColor");
    private static readonly int InflateId  = Shader.PropertyToID("_InflateAmt");
    private static readonly int RimPowerId = Shader.PropertyToID("_RimPower");
    private static readonly int RimMinId   = Shader.PropertyToID("_RimMin");

    // Minimum normalised-age delta before we push a new _BaseColor alpha to a ghost.
    // Fading is smooth enough that sub-1% steps are imperceptible.
    private const float AlphaChangeThreshold = 0.005f;

    // ─── Unity ────────────────────────────────────────────────────────────────

    private void Awake()
    {
        // Velocity from this body picks the mode, so a missing Movement still allows the Normal
        // trail.
        _rb = GetComponent<Rigidbody>();

        if (skinnedMesh == null)
            skinnedMesh = GetComponentInChildren<SkinnedMeshRenderer>();

        if (movement == null)
            movement = GetComponent<Movement>();

        if (skinnedMesh == null)
        {
            Debug.LogError("LumoGhostTrail: no SkinnedMeshRenderer found.", this);
            enabled = false;
            return;
        }

        // The character must keep skinning while off screen or BakeMesh would capture a stale
        // pose.
        skinnedMesh.updateWhenOffscreen = true;

        _bakeScratch = new Mesh { name = "GhostBakeScratch", hideFlags = HideFlags.HideAndDontSave };

        _prevPosition = transform.position;

        BuildPool();
    }

    // ─── Pool ─────────────────────────────────────────────────────────────────

    private GhostEntry CreateEntry(int index)
    {
        GameObject go = new GameObject($"__Ghost_{index}")
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        // NameToLayer returns -1 when the layer does not exist, in which case the ghost keeps the
        // default layer.
        int characterLayer = LayerMask.NameToLayer("Character");
        if (characterLayer >= 0) go.layer = characterLayer;

        Mesh mesh = new Mesh
        {
            name      = $"GhostMesh_{index}",
            hideFlags = HideFlags.HideAndDontSave,
            // World-space position lets Unity cull the ghost only when it truly leaves the camera.
            // Large bounds mean we never need to recompute them after SetVertices.
            bounds    = new Bounds(Vector3.zero, Vector3.one * 500f)
        };

        MeshFilter   mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();

        mf.sharedMesh            = mesh;
        mr.sharedMaterial        = ghostMaterial;
        mr.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows        = false;
        mr.sortingLayerName      = ghostSortingLayer;
        mr.sortingOrder          = ghostSortingOrder;

        // Entries start hidden and are only shown by Spawn.
        go.SetActive(false);

        return new GhostEntry
        {
            root = go,
            filter = mf,
            rend = mr,
            mesh = mesh,
            mpb  = new MaterialPropertyBlock()
        };
    }

    private void BuildPool()
    {
        for (int i = 0; i < poolSize; i++)
            _pool.Add(CreateEntry(i));
    }

    // ─── Update ───────────────────────────────────────────────────────────────

    private void Update()
    {
        // Without a material nothing spawns and nothing fades, so active ghosts freeze until one
        // is assigned.
        if (skinnedMesh == null || ghostMaterial == null) return;

        TrailMode mode = GetMode();

        if (mode != TrailMode.None)
        {
            // Only one spawn per frame even if deltaTime spans several intervals; a long frame
            // thins the trail rather than bursting.
            _spawnTimer -= Time.deltaTime;
            if (_spawnTimer <= 0f)
            {
                SpawnBurst(mode);
                _spawnTimer = Interval(mode);
            }
        }
        else
        {
            _spawnTimer = 0f;
        }

        float now = Time.time;

        // Detect whether any SetFloat value changed this frame.
        // In normal gameplay these never change, so the check costs 3 float comparisons.
        bool shapeParamsChanged = inflateAmount != _lastInflateAmount
                               || rimSharpness  != _lastRimSharpness
                               || rimMinAlpha   != _lastRimMinAlpha;

        if (shapeParamsChanged)
        {
            // Stored before the loop, so every active ghost in this frame receives the new values
            // through the forced upload.
            _lastInflateAmount = inflateAmount;
            _lastRimSharpness  = rimSharpness;
            _lastRimMinAlpha   = rimMinAlpha;
        }

        for (int i = _active.Count - 1; i >= 0; i--)
        {
            GhostEntry g        = _active[i];
            // Example: spawned 0.09 s ago with lifetime 0.18 gives 0.5, eased to 0.125 of the base
            // alpha.
            float      normAge  = (now - g.spawnTime) / g.lifetime;

            if (normAge >= 1f)
            {
                g.root.SetActive(false);
                // A ghost whose triangles were built for another submesh count rebuilds them on
                // its next spawn.
                if (g.topologySet && _cachedSubMeshCount != g.mesh.subMeshCount)
                    g.topologySet = false;
                _pool.Add(g);
                // Iterating backwards keeps RemoveAt from skipping the next entry.
                _active.RemoveAt(i);
                continue;
            }

            // Cubic ease-out: mathematically smooth fade with no resolution loss.
            // (1-x)^3 has zero first derivative at x=1 so there is no visible
            // kink at the end of the fade.
            float oneMinusNorm = 1f - normAge;
            float eased        = oneMinusNorm * oneMinusNorm * oneMinusNorm;
            float finalAlpha   = g.color.a * eased;

            // Skip the GPU property-block upload if alpha barely changed AND shape
            // params are the same. At 40 active ghosts this avoids dozens of GPU
            // commands per frame once the trail has settled.
            if (Mathf.Abs(finalAlpha - g.lastAlpha) > AlphaChangeThreshold || shapeParamsChanged)
            {
                g.lastAlpha = finalAlpha;
                // RGB keeps the HDR values above 1 so the glow survives; only alpha fades.
                g.mpb.SetColor(ColorId, new Color(g.color.r, g.color.g, g.color.b, finalAlpha));

                // Shape params only need re-sending when they actually change.
                // SetFloat itself is cheap, but calling it 40x per frame with
                // identical values wastes GPU command-buffer space.
                if (shapeParamsChanged)
                {
                    g.mpb.SetFloat(InflateId,   inflateAmount);
                    g.mpb.SetFloat(RimPowerId,  rimSharpness);
                    g.mpb.SetFloat(RimMinId,    rimMinAlpha);
                }

                g.rend.SetPropertyBlock(g.mpb);
            }
        }

        // World position is tracked per-ghost; nothing to move every frame.
        _prevPosition = transform.position;
    }

    private void OnDestroy()
    {
        foreach (GhostEntry g in _pool)
        {
            // Unity null checks cover objects already torn down by scene unload.
            if (g.root) Destroy(g.root);
            if (g.mesh) Destroy(g.mesh);
        }
        foreach (GhostEntry g in _active)
        {
            if (g.root) Destroy(g.root);
            if (g.mesh) Destroy(g.mesh);
        }
        _pool.Clear();
        _active.Clear();
        if (_bakeScratch != null) Destroy(_bakeScratch);
    }

    // ─── Spawn ────────────────────────────────────────────────────────────────

    private void SpawnBurst(TrailMode mode)
    {
        // Bail before BakeMesh so a full pool costs nothing.
        if (_pool.Count == 0) return;

        // Bake once from the current pose — all burst copies share the same
        // vertex snapshot. This is the key optimisation: BakeMesh is the only
        // expensive per-tick operation and it now runs once regardless of
        // how many copies we spawn.
        // Baked without scale: TransformPoint below applies the renderer's full transform.
        skinnedMesh.BakeMesh(_bakeScratch, useScale: false);

        // Cache triangle arrays on first use.
        int subCount = _bakeScratch.subMeshCount;
        // Triangles are re-read only when the submesh count changes; a same-count topology swap
        // would keep the old indices.
        if (subCount != _cachedSubMeshCount)
        {
            _cachedSubMeshCount = subCount;
            _cachedTris = new int[subCount][];
            for (int s = 0; s < subCount; s++)
                _cachedTris[s] = _bakeScratch.GetTriangles(s);
        }

        _bakeScratch.GetVertices(_vertBuf);
        _bakeScratch.GetNormals(_normBuf);

        // Use the current position as pivot for all copies.
        // Each copy is then offset by its share of the movement delta so they
        // appear spread along the path instead of all on top of each other.
        Vector3 currentPivot = transform.position;
        // The pivot sits on the ghost plane, so subtracting it leaves only the X and Y offset from
        // the character.
        currentPivot.z = ghostWorldZ;

        // Apply the Z offset, world-plane lock, and pivot translation once per burst.
        float ghostZ = currentPivot.z + ghostZBehindOffset;
        Transform rendererTransform = skinnedMesh.transform;

        _worldVerts.Clear();
        _worldNorms.Clear();
        int vc = _vertBuf.Count;
        for (int vi = 0; vi < vc; vi++)
        {
            Vector3 transformed = rendererTransform.TransformPoint(_vertBuf[vi]);
            // All vertices flattened onto one plane just behind the character, so depth cannot
            // drift between bones.
            transformed.z = ghostZ;
            // Vertices are stored relative to the pivot so each copy can be placed by its root
            // position alone.
            _worldVerts.Add(transformed - currentPivot);
            _worldNorms.Add(rendererTransform.TransformDirection(_normBuf[vi]));
        }

        // Burst is limited by what the pool holds, never by what was requested.
        int count = Mathf.Min(spawnBurst, _pool.Count);
        for (int i = 0; i < count; i++)
        {
            // Position spread: copy 0 = previous frame, copy (burst-1) = current frame.
            float   t          = count > 1 ? (float)i / (count - 1) : 1f;
            Vector3 rootPos  = Vector3.Lerp(_prevPosition, transform.position, t);
            rootPos.z        = ghostWorldZ;          // keep locked to camera plane
            Spawn(mode, rootPos, currentPivot);
        }
    }
    /// <summary>
    /// Takes the last pool entry to avoid shifting the list, then uploads the shared vertex
    /// snapshot from SpawnBurst.
    /// </summary>
    private void Spawn(TrailMode mode, Vector3 rootPos, Vector3 currentPivot)
    {
        if (_pool.Count == 0) return;

        GhostEntry g = _pool[_pool.Count - 1];
        _pool.RemoveAt(_pool.Count - 1);

        // Vertices precomputed in SpawnBurst; just upload to the pool mesh.
        g.mesh.SetVertices(_worldVerts);
        g.mesh.SetNormals(_worldNorms);

        // Topology only changes when pool mesh topology changes (very rare); an entry pooled
        // before the baked submesh count changed rebuilds it here.
        if (!g.topologySet || g.mesh.subMeshCount != _cachedTris.Length)
        {
            // Count must be set before SetTriangles, which rejects an index beyond the current
            // submesh count.
            g.mesh.subMeshCount = _cachedTris.Length;
            for (int s = 0; s < _cachedTris.Length; s++)
                g.mesh.SetTriangles(_cachedTris[s], s);
            g.topologySet = true;
        }

        g.root.transform.SetPositionAndRotation(rootPos, Quaternion.identity);
        g.root.transform.localScale = Vector3.one;
        g.root.SetActive(true);

        g.spawnTime = Time.time;

        // Lifetime and colour are frozen at spawn; a later mode change does not alter existing
        // ghosts.
        g.lifetime = mode switch
        {
            TrailMode.Dash       => dashLifetime,
            TrailMode.Jump       => jumpLifetime,
            TrailMode.DoubleJump => doubleJumpLifetime,
            _                    => normalLifetime
        };

        g.color = mode switch
        {
            TrailMode.Dash       => dashColor,
            TrailMode.Jump       => jumpColor,
            TrailMode.DoubleJump => doubleJumpColor,
            _                    => normalColor
        };

        // Negative sentinel makes the first fade frame differ by more than the threshold.
        g.lastAlpha = -1f; // force first alpha push

        g.mpb.SetColor(ColorId,    g.color);
        g.mpb.SetFloat(InflateId,  inflateAmount);
        g.mpb.SetFloat(RimPowerId, rimSharpness);
        g.mpb.SetFloat(RimMinId,   rimMinAlpha);

        g.rend.SetPropertyBlock(g.mpb);

        _active.Add(g);
    }

    // ─── Mode detection ───────────────────────────────────────────────────────

    private TrailMode GetMode()
    {
        if (movement != null)
        {
            if (movement.IsDashing) return TrailMode.Dash;
            // Checked after the dash test, so DashOnly still lets dashes through but blocks every
            // other mode.
            if (DashOnly) return TrailMode.None;

            if (movement.HasDoubleJumped && !movement.isGrounded)
                return TrailMode.DoubleJump;

            // Speed is |x| + |y|, not the vector length; at 2 and 2 it reads 4 where the length is
            // about 2.83.
            if (!movement.isGrounded && (Mathf.Abs(_rb.linearVelocity.x) + Mathf.Abs(_rb.linearVelocity.y)) >= jumpSpeedThreshold)
                return TrailMode.Jump;
        }

        return (Mathf.Abs(_rb.linearVelocity.x) + Mathf.Abs(_rb.linearVelocity.y)) >= speedThreshold ? TrailMode.Normal : TrailMode.None;
    }

    private float Interval(TrailMode mode) => mode switch
    {
        TrailMode.Dash       => dashSpawnInterval,
        TrailMode.Jump       => jumpSpawnInterval,
        TrailMode.DoubleJump => doubleJumpSpawnInterval,
        _                    => normalSpawnInterval
    };

    // ─── Data ─────────────────────────────────────────────────────────────────

    private class GhostEntry
    {
        public GameObject            root;
        public MeshFilter            filter;
        public MeshRenderer          rend;
        public Mesh                  mesh;
        public MaterialPropertyBlock mpb;
        public float                 spawnTime;
        public float                 lifetime;
        public Color                 color;
        public bool                  topologySet;
        // Last uploaded alpha, used to skip redundant GPU property block updates.
        public float                 lastAlpha;
    }
}
