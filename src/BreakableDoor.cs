/*
 * Turns a door into falling debris when a turret shot hits it. A collision or trigger contact from
 * a Projectile or TurretProjectile flagged as a turret shot destroys the shot, plays a break sound
 * and starts a coroutine. The coroutine hides the door, splits its renderer bounds into a grid of
 * rock or cube shards with random position, scale, spin and an outward velocity along
 * blastDirection, then fires screen shake and OnDoorDestroyed. Each frame it adds its own gravity,
 * switches shard colliders off after a delay and fades per-shard transparent material copies, then
 * destroys the shards, their materials and the door. A _destroyed flag lets the break start only
 * once.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;

public class BreakableDoor : MonoBehaviour
{
    // ── Shard Configuration (reused for stone rock / shatter effect) ──────

    [Header("Shards")]

    [Tooltip("Rock / stone Mesh assets to randomly pick from for each shard. Assign SM_Rock FBX meshes here for a natural stone fracture look.")]
    [SerializeField] private Mesh[] shardMeshes;

    /// <summary>
    /// Shard count is shardColumns × shardRows, so the defaults give 3 × 4 = 12 shards.
    /// </summary>
    [Tooltip("Number of shard columns across the door width.")]
    [SerializeField] private int shardColumns = 3;

    [Tooltip("Number of shard rows along the door height.")]
    [SerializeField] private int shardRows = 4;

    [Tooltip("Base uniform scale applied to each shard mesh. Tune so the rock chunks visually fill the door cell.")]
    [SerializeField] private float shardMeshScale = 0.28f;

    [Tooltip("Additional random scale variance per shard (±fraction of shardMeshScale).")]
    [SerializeField, Range(0f, 0.6f)] private float shardScaleVariance = 0.35f;

    [Header("Shard Physics")]

    [Tooltip("Primary explosion direction — shards blast away from the incoming projectile. Normalised automatically. Default is rightward (+X).")]
    [SerializeField] private Vector2 blastDirection = Vector2.right;

    [Tooltip("World-space speed of the outward blast for each shard. Each shard gets a random value in [half, full].")]
    [SerializeField] private float shardBlastSpeed = 14f;

    [Tooltip("Perpendicular (lateral) spread added to each shard's blast so they fan out.")]
    [SerializeField] private float shardSpread = 6f;

    [Tooltip("Downward gravity scale applied to shards while they fall. Higher values make them crumble faster.")]
    [SerializeField] private float shardGravityScale = 2.2f;

    [Tooltip("Peak random angular speed applied to each shard on break (degrees/sec).")]
    [SerializeField] private float shardAngularImpulse = 420f;

    [Header("Shard Fade")]

    [Tooltip("Seconds after break before shard colliders are disabled. Keeping this short prevents debris from blocking characters after the door shatters.")]
    [SerializeField] private float shardColliderDisableDelay = 0.4f;

    /// <summary>
    /// Over the default 1.5 s timeline, colliders go off at 0.4 s, fading runs from 0.6 s to 1.5 s,
    /// and then everything is destroyed.
    /// </summary>
    [Tooltip("Seconds after break before shards begin fading out.")]
    [SerializeField] private float shardFadeDelay = 0.6f;

    [Tooltip("Seconds it takes for shards to fade from fully opaque to invisible.")]
    [SerializeField] private float shardFadeDuration = 0.9f;

    [Header("Screen Shake")]

    [Tooltip("Optional CinemachineImpulseSource to fire a screen-shake on break. If null, no shake is generated.")]
    [SerializeField] private CinemachineImpulseSource impactImpulseSource;

    [Tooltip("Impulse vector fired when the door shatters. The magnitude controls shake strength; direction biases the camera displacement.")]
    [SerializeField] private Vector3 impactImpulseVector = new Vector3(0.6f, -0.3f, 0f);

    // ── Runtime State ─────────────────────────────────────────────────────

    private bool _destroyed;

    /// <summary>
    /// Raised once, right after the shards are spawned and the shake fires.
    /// </summary>
    public event System.Action OnDoorDestroyed;

    /// <summary>
    /// Solid collisions and trigger overlaps both lead to the same check, so the door breaks
    /// whichever kind of collider the shot uses.
    /// </summary>
    private void OnCollisionEnter(Collision col)
    {
        TryBreakFromCollider(col.gameObject);
    }
    private void OnTriggerEnter(Collider col)
    {
        TryBreakFromCollider(col.gameObject);
    }

    private bool TryBreakFromCollider(GameObject hitter)
    {
        // Set before the coroutine starts, so further hits during the shatter frames are ignored.
        if (_destroyed) return false;

        bool isTurret = false;
        // Only shots that report IsTurretShot count; any other object touching the door leaves it
        // intact.
        if (hitter.TryGetComponent<Projectile>(out var proj) && proj.IsTurretShot) isTurret = true;
        else if (hitter.TryGetComponent<TurretProjectile>(out var tproj) && tproj.IsTurretShot) isTurret = true;

        if (!isTurret) return false;

        // Flagged before the hitter is destroyed, so a second contact reported in the same physics
        // step cannot start a second shatter.
        _destroyed = true;

        // Destroy projectile immediately
        Destroy(hitter);

        // With no audio manager the whole call is skipped.
        GameAudioManager.Instance?.Play(GameAudioManager.Instance.doorBreak, transform.position);
        StartCoroutine(ShatterSequence());

        return true;
    }

    // ── Shatter Sequence ──────────────────────────────────────────────────

    private IEnumerator ShatterSequence()
    {
        // Only the first renderer found supplies bounds and material; without one, a 1×1×1 box at
        // the door's position stands in for the bounds.
        Renderer rend = GetComponentInChildren<Renderer>();
        Bounds bounds = rend != null ? rend.bounds : new Bounds(transform.position, Vector3.one);

        Material sourceMat = null;
        // Other renderer types leave sourceMat null, so shards keep their default material and
        // skip fading.
        if (rend is MeshRenderer mr) sourceMat = mr.sharedMaterial;
        else if (rend is SpriteRenderer sr) sourceMat = sr.sharedMaterial;

        // Disable the door's own visual and collider
        foreach (Collider c in GetComponentsInChildren<Collider>())
            c.enabled = false;
        // The door is hidden before the shards appear, so the two never show together.
        if (rend != null)
            rend.enabled = false;

        // Cell size of the grid; a 1.5-unit-wide door with 3 columns gives w = 0.5.
        float w = bounds.size.x / shardColumns;
        float h = bounds.size.y / shardRows;

        // Directional blast axes
        Vector3 forward = new Vector3(blastDirection.x, blastDirection.y, 0f).normalized;
        // The forward axis rotated 90° counter-clockwise; for the default +X blast, lateral is +Y.
        Vector3 lateral = new Vector3(-forward.y, forward.x, 0f);

        bool hasMeshes = shardMeshes != null && shardMeshes.Length > 0;
        var shards = new List<(GameObject go, Material mat, Rigidbody rb)>(shardColumns * shardRows);

        for (int c = 0; c < shardColumns; c++)
        {
            for (int r = 0; r < shardRows; r++)
            {
                // Cell centre plus up to ±30% jitter, so shards stay near their cell; with w =
                // 0.5, column 1 sits at min.x + 0.75 ± 0.15.
                Vector3 piecePos = bounds.min + new Vector3((c + 0.5f) * w, (r + 0.5f) * h, 0f);
                piecePos.x += Random.Range(-w * 0.3f, w * 0.3f);
                piecePos.y += Random.Range(-h * 0.3f, h * 0.3f);
                // All shards share the door's depth, and FreezePositionZ keeps them on that plane.
                piecePos.z  = bounds.center.z;

                // With the defaults the scale falls in 0.28 × [0.65, 1.35], so about 0.18 to 0.38.
                float scaleVar   = Random.Range(1f - shardScaleVariance, 1f + shardScaleVariance);
                float meshScale  = shardMeshScale * scaleVar;

                GameObject shardGo;
                MeshRenderer shardRenderer;

                if (hasMeshes)
                {
                    // The integer Random.Range excludes its upper bound, so every mesh index can
                    // be picked.
                    Mesh rockMesh = shardMeshes[Random.Range(0, shardMeshes.Length)];
                    shardGo = new GameObject("DoorShard");
                    var mf = shardGo.AddComponent<MeshFilter>();
                    mf.sharedMesh = rockMesh;
                    shardRenderer = shardGo.AddComponent<MeshRenderer>();
                    // Added after the mesh is assigned so the box fits the mesh bounds.
                    shardGo.AddComponent<BoxCollider>();
                }
                else
                {
                    // The primitive cube already has a MeshRenderer and BoxCollider, so neither is
                    // added here.
                    shardGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    shardGo.name = "DoorShard";
                    shardRenderer = shardGo.GetComponent<MeshRenderer>();
                }

                shardGo.transform.position   = piecePos;
                shardGo.transform.rotation   = Random.rotation;
                shardGo.transform.localScale = Vector3.one * meshScale;

                Material mat = null;
                if (sourceMat != null)
                {
                    // A separate copy per shard lets each one fade without changing the door's
                    // shared material; copies are destroyed after the loop.
                    mat = new Material(sourceMat);
                    EnableTransparency(mat);
                    shardRenderer.material = mat;
                }

                Rigidbody rb = shardGo.AddComponent<Rigidbody>();
                // Built-in gravity is off because the fade loop applies its own scaled gravity.
                rb.useGravity      = false;
                rb.constraints     = RigidbodyConstraints.FreezePositionZ;

                // Directional blast — shards that originate further along the
                // blast axis (high X relative to door) fly faster.
                float xInDoor   = Mathf.InverseLerp(bounds.min.x, bounds.max.x, piecePos.x);
                // The half-to-full random speed is scaled by 0.5 to 1.0 by horizontal position;
                // with speed 14, a shard at the left edge gets 3.5–7 and one at the right edge
                // gets 7–14.
                float outSpeed  = Random.Range(shardBlastSpeed * 0.5f, shardBlastSpeed)
                                  * Mathf.Lerp(0.5f, 1.0f, xInDoor);
                float latSpread = Random.Range(-shardSpread, shardSpread);
                rb.linearVelocity = forward * outSpeed + lateral * latSpread;
                Vector3 spinAxis = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                // 420 °/s becomes about 7.3 rad/s, about a random unit axis.
                rb.angularVelocity = spinAxis.normalized
                                     * shardAngularImpulse * Mathf.Deg2Rad;

                shards.Add((shardGo, mat, rb));
                // A fallback timer one second past the fade, so shards are still removed if the
                // coroutine stops early, for example when the door object is destroyed.
                Destroy(shardGo, shardFadeDelay + shardFadeDuration + 1f);
            }
        }

        // Fire camera impulse
        ScreenShakeManager.Instance?.ShakeBreakableDoorDestroyed();
        // Optional extra shake through Cinemachine; nothing happens when no source is assigned.
        impactImpulseSource?.GenerateImpulse(impactImpulseVector);

        OnDoorDestroyed?.Invoke();

        // Ignore collisions between shards so they don't bump each other
        var shardColliders = new List<Collider>(shards.Count);
        // Gathers each shard's collider so every pair can be excluded below.
        foreach (var shard in shards)
        {
            if (shard.go == null) continue;
            var sc = shard.go.GetComponent<Collider>();
            if (sc != null) shardColliders.Add(sc);
        }
        // Pairwise exclusion: 12 shards make 66 IgnoreCollision calls.
        for (int i = 0; i < shardColliders.Count; i++)
            for (int j = i + 1; j < shardColliders.Count; j++)
                Physics.IgnoreCollision(shardColliders[i], shardColliders[j]);

        // Gravity pull + timed fade-out loop
        float elapsed        = 0f;
        // Default 0.6 + 0.9 = 1.5 s, after which the loop ends.
        float totalLifetime  = shardFadeDelay + shardFadeDuration;
        bool collidersOff    = false;

        while (elapsed < totalLifetime)
        {
            // The loop advances once per rendered frame, so gravity and fading use Time.deltaTime
            // rather than fixed steps.
            elapsed += Time.deltaTime;

            foreach (var shard in shards)
            {
                if (shard.rb == null) continue;
                // With a scale of 2.2 this adds about 21.6 units/s² of downward acceleration.
                shard.rb.linearVelocity += Vector3.down * (shardGravityScale * 9.81f * Time.deltaTime);
            }

            // Runs once; collidersOff keeps later frames from disabling them again.
            if (!collidersOff && elapsed >= shardColliderDisableDelay)
            {
                collidersOff = true;
                foreach (var shard in shards)
                {
                    if (shard.go == null) continue;
                    foreach (Collider c in shard.go.GetComponentsInChildren<Collider>())
                        c.enabled = false;
                }
            }

            if (elapsed > shardFadeDelay)
            {
                float ft    = elapsed - shardFadeDelay;
                // Alpha falls linearly to 0; at elapsed 1.05 s, ft = 0.45 and alpha = 1 − 0.45/0.9
                // = 0.5.
                float alpha = Mathf.Clamp01(1f - ft / shardFadeDuration);

                foreach (var shard in shards)
                {
                    if (shard.mat != null)
                        SetAlpha(shard.mat, alpha);
                }
            }

            yield return null;
        }

        // Cleans up the material copies, which destroying the shard objects would not remove, then
        // the shards themselves.
        foreach (var shard in shards)
        {
            if (shard.mat != null) Destroy(shard.mat);
            if (shard.go  != null) Destroy(shard.go);
        }

        // Shards are not children of the door, so removing it last does not cut short their
        // motion.
        Destroy(gameObject);
    }

    // ── Transparent Material Helpers (URP 17 URP/Unlit) ──────────────────

    private static readonly int BaseColorID = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Fallback color property that SetAlpha uses when _BaseColor is absent.
    /// </summary>
    private static readonly int ColorID     = Shader.PropertyToID("_Color");

    // URP 17 URP/Unlit blend-control property IDs
    private static readonly int SrcBlendID      = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendID      = Shader.PropertyToID("_DstBlend");
    private static readonly int SrcBlendAlphaID = Shader.PropertyToID("_SrcBlendAlpha");
    private static readonly int DstBlendAlphaID = Shader.PropertyToID("_DstBlendAlpha");
    private static readonly int BlendID         = Shader.PropertyToID("_Blend");
    private static readonly int SurfaceID       = Shader.PropertyToID("_Surface");
    private static readonly int ZWriteID        = Shader.PropertyToID("_ZWrite");

    /// <summary>
    /// Configures URP's URP/Unlit material for alpha blending by setting the blend-control properties directly.
    /// </summary>
    private static void EnableTransparency(Material mat)
    {
        // ── URP Surface Type → Transparent ───────────────────────────
        mat.SetFloat(SurfaceID, 1f);
        // A blend value of 0 selects plain alpha blending for the transparent surface.
        mat.SetFloat(BlendID, 0f);

        // ── Blend factors: SrcAlpha / OneMinusSrcAlpha ───────────────
        mat.SetInt(SrcBlendID,       (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt(DstBlendID,       (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // The alpha channel keeps its source alpha over the destination rather than squaring it.
        mat.SetInt(SrcBlendAlphaID,  (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt(DstBlendAlphaID,  (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

        // ── Disable depth writes for correct transparent sorting ──────
        mat.SetFloat(ZWriteID, 0f);

        // ── Keywords (URP/Unlit specific) ────────────────────────────
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Premultiply and modulate are turned off so only the straight SrcAlpha blend above
        // applies.
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.DisableKeyword("_ALPHAMODULATE_ON");

        // ── Render queue ─────────────────────────────────────────────
        mat.SetOverrideTag("RenderType", "Transparent");
        // Moves the copy into the transparent queue so it draws after opaque geometry.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    /// <summary>
    /// Changes only the alpha and keeps RGB; a material with neither color property is left
    /// unchanged and stays opaque until destroyed.
    /// </summary>
    private static void SetAlpha(Material mat, float alpha)
    {
        if (mat.HasProperty(BaseColorID))
        {
            Color c = mat.GetColor(BaseColorID);
            c.a = alpha;
            mat.SetColor(BaseColorID, c);
        }
        else if (mat.HasProperty(ColorID))
        {
            Color c = mat.GetColor(ColorID);
            c.a = alpha;
            mat.SetColor(ColorID, c);
        }
    }
}
