/*
 * Carves a moving hole trail into a DiggableWall and plays dust, debris and glow particles while
 * the character burrows. OnBurrowStart resets a 64-slot ring of timestamped points and starts the
 * emitters. Each Update then adds a point after every holeSpacing of travel and sends the wall a
 * list of segments, each a pair of 2D positions packed in a Vector4, together with a radius.
 * Segments whose older end has outlived holeLifetime are dropped, so the hole closes behind the
 * character. OnBurrowEnd or BurrowDeathFade stops emission and records an exit time; after that
 * the radius shrinks linearly to zero, then the wall's holes are cleared and the wall is released.
 */
using System.Collections;
using UnityEngine;

// ---------------------------------------------------------------------------
// BurrowVisuals
//
// Drives a radial-mask hole in the DiggableWall that follows the character
// while burrowing, plus dust, debris and glow-trail particles.
//
// Public contract:
//   OnBurrowStart(Vector2 entryDir, DiggableWall wall)
//   OnBurrowEnd()
//   BurrowDeathFade(float duration)  — IEnumerator
//   SetBurrowDirection(Vector2 dir)
//
// Inspector tuning guide:
//   holeRadius          – world-space size of the carved hole (default 0.42)
//   holeLifetime        – seconds for one hole point to fully close (default 0.7)
//   holeSpacing         – metres of travel between each new hole point (default 0.1)
//   holeVerticalOffset  – shifts hole center up from feet; increase if hole is too low (default 1)
//   exitFadeDuration    – seconds hole stays open after exiting the wall (default 0.25)
// ---------------------------------------------------------------------------
public class BurrowVisuals : MonoBehaviour
{
    // ── inspector ────────────────────────────────────────────────────────────

    [Header("Hole Trail")]
    [Tooltip("World-space radius of the hole at full size.")]
    [SerializeField] private float holeRadius = 0.42f;
    [Tooltip("Seconds for each hole point to fully close.")]
    [SerializeField] private float holeLifetime = 0.7f;
    [Tooltip("Min travel distance before a new hole point is added.")]
    [SerializeField] private float holeSpacing = 0.1f;
    [Tooltip("Vertical offset in world units applied to every hole position. " +
             "Use this to shift the hole center up from the foot pivot to the " +
             "character's visual centre. Increase if the hole appears too low.")]
    [SerializeField] private float holeVerticalOffset = 1f;
    [Tooltip("Seconds over which the crack fades out after the character exits the wall.")]
    [SerializeField] private float exitFadeDuration = 0.25f;

    [Header("Dust Particles")]
    [Tooltip("Local-space position offset of the dust emitter relative to the character pivot.")]
    [SerializeField] private Vector3 dustOffset = Vector3.zero;
    [Tooltip("How many dust particles are emitted per second while burrowing.")]
    [SerializeField] private float dustEmissionRate = 35f;
    [Tooltip("Min/max lifetime of each dust particle in seconds.")]
    [SerializeField] private Vector2 dustLifetime = new Vector2(0.25f, 0.55f);
    [Tooltip("Min/max speed of each dust particle when emitted.")]
    [SerializeField] private Vector2 dustSpeed = new Vector2(0.4f, 1.2f);
    [Tooltip("Min/max size of each dust particle.")]
    [SerializeField] private Vector2 dustSize = new Vector2(0.05f, 0.18f);
    [Tooltip("Main dust color. Alpha controls overall opacity.")]
    [SerializeField] private Color dustColor = new Color(0.82f, 0.65f, 0.28f, 0.75f);

    [Header("Debris Particles")]
    [Tooltip("Local-space position offset of the debris emitter relative to the character pivot.")]
    [SerializeField] private Vector3 debrisOffset = Vector3.zero;
    [Tooltip("How many debris chunks are emitted per second while burrowing.")]
    [SerializeField] private float debrisEmissionRate = 18f;
    [Tooltip("Min/max lifetime of each debris particle.")]
    [SerializeField] private Vector2 debrisLifetime = new Vector2(0.20f, 0.50f);
    [Tooltip("Min/max speed of each debris chunk.")]
    [SerializeField] private Vector2 debrisSpeed = new Vector2(0.3f, 1.0f);
    [Tooltip("Min/max size of each debris chunk. These are larger than dust.")]
    [SerializeField] private Vector2 debrisSize = new Vector2(0.08f, 0.22f);
    [Tooltip("Main debris color. Slightly darker than dust to read as solid chunks.")]
    [SerializeField] private Color debrisColor = new Color(0.65f, 0.48f, 0.18f, 1f);
    [Tooltip("Sorting order for the debris renderer. Must be higher than the " +
             "character to appear in front of it while digging.")]
    [SerializeField] private int debrisSortingOrder = 10;

    [Header("Emissive Trail")]
    [Tooltip("Local-space offset of the emissive trail emitter relative to the character pivot.")]
    [SerializeField] private Vector3 trailOffset = Vector3.zero;
    [Tooltip("Particles per second for the emissive glow trail.")]
    [SerializeField] private float trailEmissionRate = 25f;
    [Tooltip("Min/max lifetime of each glow particle.")]
    [SerializeField] private Vector2 trailLifetime = new Vector2(0.08f, 0.22f);
    [Tooltip("Min/max speed of each glow particle.")]
    [SerializeField] private Vector2 trailSpeed = new Vector2(0.05f, 0.3f);
    [Tooltip("Min/max size of each glow particle.")]
    [SerializeField] private Vector2 trailSize = new Vector2(0.06f, 0.16f);
    [Tooltip("HDR color for the glow trail. Use values > 1 for bloom. " +
             "Warm orange-yellow by default to match the reference image.")]
    [SerializeField] private Color trailColor = new Color(2.0f, 1.2f, 0.35f, 1f);
    [Tooltip("Sorting order of the glow trail renderer.")]
    [SerializeField] private int trailSortingOrder = 8;

    // ── hole state ───────────────────────────────────────────────────────────

    private Rigidbody _rb;
    private Vector2 _dir = Vector2.right;
    private bool _active;

    /// <summary>
    /// Stays at float.MinValue until the first OnBurrowEnd or BurrowDeathFade, so the exit fade is
    /// measured from that call's time.
    /// </summary>
    private float _exitTime = float.MinValue;
    /// <summary>Seconds the hole takes to close after _exitTime: exitFadeDuration, or the death fade's duration.</summary>
    private float _exitFade;

    /// <summary>
    /// One sample of the trail: a hole centre in world XY and the Time.time at which it was
    /// recorded, which is used to age it out.
    /// </summary>
    private struct HolePoint
    {
        public Vector2 Pos;
        public float BirthTime;
    }

    /// <summary>
    /// Circular buffer of trail points; once 64 are stored, AddPoint overwrites the oldest. Its
    /// size must stay equal to _holeBuf's and to the literal 64 used in the index arithmetic below.
    /// </summary>
    private readonly HolePoint[] _ring = new HolePoint[64];
    /// <summary>
    /// Slot the next point will be written to, so the newest point is always at _ringHead - 1,
    /// wrapped.
    /// </summary>
    private int _ringHead;
    /// <summary>
    /// Number of valid points counting back from the newest; UpdateHoleTrail lowers it when old
    /// points expire.
    /// </summary>
    private int _ringCount;
    /// <summary>
    /// Position of the last recorded point, used to measure holeSpacing of travel before the next
    /// point is added.
    /// </summary>
    private Vector2 _lastAddPos;
    /// <summary>
    /// Reused each frame to pass segments to the wall without allocating: xy is one end of a
    /// segment and zw the other.
    /// </summary>
    private readonly Vector4[] _holeBuf = new Vector4[64];

    /// <summary>
    /// Wall currently being carved. It stays set after the burrow ends so the fade can finish, and
    /// becomes null once the holes are cleared.
    /// </summary>
    private DiggableWall _wall;

    // ── particle systems ─────────────────────────────────────────────────────

    private ParticleSystem _dustPS;
    private ParticleSystem _debrisPS;
    private ParticleSystem _trailPS;

    // ── unity lifecycle ──────────────────────────────────────────────────────

    private void Awake()
    {
        // All three emitters are created once here; later Inspector changes to their rates, sizes
        // or colours do not reach them.
        _rb       = GetComponent<Rigidbody>();
        _dustPS   = BuildDustSystem();
        _debrisPS = BuildDebrisSystem();
        _trailPS  = BuildTrailSystem();
    }

    // Called whenever an Inspector value changes — offsets update instantly
    // without needing to exit and re-enter play mode.
    private void OnValidate()
    {
        // Only the emitter positions are pushed to the live systems; the other particle settings
        // stay as they were when Awake built them.
        if (_dustPS   != null) _dustPS.transform.localPosition   = dustOffset;
        if (_debrisPS != null) _debrisPS.transform.localPosition = debrisOffset;
        if (_trailPS  != null) _trailPS.transform.localPosition  = trailOffset;
    }

    private void Update()
    {
        UpdateHoleTrail();
    }
    // ── public API ───────────────────────────────────────────────────────────

    public void OnBurrowStart(Vector2 entryDir, DiggableWall wall)
    {
        // When the character enters a different wall while the previous one is still fading, the
        // old wall's holes are cleared at once because only one wall is tracked.
        if (_wall != null && _wall != wall)
            _wall.ClearHoles();

        _active   = true;
        // Near-zero entry directions fall back to Vector2.right, so _dir is never a degenerate
        // vector.
        _dir      = entryDir.sqrMagnitude > 0.01f ? entryDir.normalized : Vector2.right;
        _wall     = wall;

        // Resetting the ring discards any trail left from an earlier burrow, including one still
        // fading out.
        _ringCount = 0;
        _ringHead  = 0;
        // Seeding a point at the entry position gives the live segment in UpdateHoleTrail an
        // anchor from the very first frame.
        _lastAddPos = CharacterCenter2D();
        AddPoint(_lastAddPos);

        // Start particle systems
        if (_dustPS != null && !_dustPS.isPlaying)   _dustPS.Play();
        if (_debrisPS != null && !_debrisPS.isPlaying) _debrisPS.Play();
        if (_trailPS != null && !_trailPS.isPlaying)  _trailPS.Play();

        // The wall receives the full hole radius up front; the per-frame radius sent by
        // UpdateHoleTrail is separate.
        _wall.SetCrackWidth(holeRadius);
    }

    public void OnBurrowEnd()
    {
        _active   = false;
        // The fade timer starts here; UpdateHoleTrail compares Time.time against this to scale and
        // finally clear the hole.
        _exitTime = Time.time;
        _exitFade = exitFadeDuration;
        StopParticles();
        // hole keeps rendering, fading out over exitFadeDuration
    }

    /// <summary>
    /// Stops emission and starts the hole's fade, as OnBurrowEnd does but over the given
    /// duration, then waits for it.
    /// </summary>
    public IEnumerator BurrowDeathFade(float duration)
    {
        _active = false;
        _exitTime = Time.time;
        _exitFade = duration;
        StopParticles();
        // Must be run with StartCoroutine; it returns when the fade should be complete, around the
        // same time UpdateHoleTrail clears the wall.
        yield return new WaitForSeconds(duration);
    }

    public void SetBurrowDirection(Vector2 dir)
    {
        // Unlike OnBurrowStart, the value is stored as given without normalising.
        if (dir.sqrMagnitude > 0.01f)
            _dir = dir;
    }

    // ── hole management ───────────────────────────────────────────────────────

    private void UpdateHoleTrail()
    {
        // With no wall, neither before the first burrow nor after a finished fade, nothing is
        // tracked or drawn.
        if (_wall == null) return;

        float now = Time.time;

        // Add new point while active
        if (_active)
        {
            Vector2 center = CharacterCenter2D();
            // Points are added only after at least holeSpacing of movement, so standing still adds
            // no points and the ring fills with distance, not time.
            if (Vector2.Distance(center, _lastAddPos) >= holeSpacing)
            {
                AddPoint(center);
                _lastAddPos = center;
            }
        }

        // After exit: fade out over the exit's fade duration by shrinking radius
        float radiusMul = 1f;
        if (!_active)
        {
            float sinceExit = now - _exitTime;
            // A fade duration of zero or less clears the hole on the first frame after exit, so
            // the division below never runs with a zero divisor.
            if (sinceExit >= _exitFade)
            {
                _wall.ClearHoles();
                _wall = null;
                return;
            }
            // Linear shrink: with exitFade 0.25 and 0.1 s since exit, radiusMul is 1 - 0.4 = 0.6,
            // so the default 0.42 radius becomes 0.252.
            radiusMul = 1f - (sinceExit / _exitFade);
        }

        int bufCount = 0;

        if (_active && _ringCount > 0)
        {
            // The live segment joins the character's current centre to the newest stored point, so
            // the hole reaches the character even before it has moved holeSpacing. With _ringHead
            // at 0, the newest index wraps to 63.
            int liveIdx = (_ringHead - 1 + 64) % 64;
            Vector2 c = CharacterCenter2D();
            _holeBuf[bufCount++] = new Vector4(c.x, c.y, _ring[liveIdx].Pos.x, _ring[liveIdx].Pos.y);
        }

        // Walks from newest to oldest, building a segment from each point to the next older one.
        // With 64 points that gives at most 63 segments, plus the live one, which fills _holeBuf
        // exactly.
        for (int i = 0; i < _ringCount - 1 && bufCount < 64; i++)
        {
            int ci = (_ringHead - 1 - i + 64) % 64;
            int ni = (_ringHead - 2 - i + 64) % 64;

            // Points are added in time order, so once the older end of a segment has expired,
            // every point beyond it has too.
            float age = now - _ring[ni].BirthTime;
            if (age >= holeLifetime)
            {
                // Keeps only the points from the newest through ci. Example: _ringHead 5 and
                // _ringCount 5; at i = 1 (ci 3, ni 2), if point 2 has expired, the count becomes 2
                // and slots 4 and 3 remain.
                _ringCount = i + 1;
                break;
            }

            _holeBuf[bufCount++] = new Vector4(
                _ring[ci].Pos.x, _ring[ci].Pos.y,
                _ring[ni].Pos.x, _ring[ni].Pos.y);
        }

        // Sent every frame, including frames with zero segments, so the wall's hole always matches
        // the current trail and fade radius.
        _wall.UpdateHoles(_holeBuf, bufCount, holeRadius * radiusMul);
    }

    private void AddPoint(Vector2 pos)
    {
        // Write before advancing the head so the new point is the one found at _ringHead - 1.
        _ring[_ringHead] = new HolePoint { Pos = pos, BirthTime = Time.time };
        _ringHead = (_ringHead + 1) % 64;
        if (_ringCount < 64) _ringCount++;
    }

    private Vector2 CharacterCenter2D()
    {
        Vector3 p = transform.position;
        // Only world X and Y are used; Z is dropped because the wall's holes are two-dimensional.
        return new Vector2(p.x, p.y + holeVerticalOffset);
    }

    // ── particle system builders ──────────────────────────────────────────────

    private void StopParticles()
    {
        // StopEmitting lets live particles finish their lifetime instead of vanishing, and the
        // isPlaying checks make repeated calls harmless.
        if (_dustPS   != null && _dustPS.isPlaying)   _dustPS.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (_debrisPS != null && _debrisPS.isPlaying)  _debrisPS.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (_trailPS  != null && _trailPS.isPlaying)   _trailPS.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    // Dust — soft, low-opacity clouds floating away from the burrow point.
    private ParticleSystem BuildDustSystem()
    {
        GameObject go = new GameObject("BurrowDust");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = dustOffset;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Leaves the new system idle and empty before it is configured, and playOnAwake is then
        // switched off, so emission starts only from OnBurrowStart.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop                  = true;
        main.playOnAwake           = false;
        // World simulation space leaves emitted particles where they spawned instead of dragging
        // them with the character, which turns them into a trail.
        main.simulationSpace       = ParticleSystemSimulationSpace.World;
        main.startLifetime         = new ParticleSystem.MinMaxCurve(dustLifetime.x, dustLifetime.y);
        main.startSpeed            = new ParticleSystem.MinMaxCurve(dustSpeed.x, dustSpeed.y);
        main.startSize             = new ParticleSystem.MinMaxCurve(dustSize.x, dustSize.y);
        main.startColor            = new ParticleSystem.MinMaxGradient(dustColor);
        main.gravityModifier       = new ParticleSystem.MinMaxCurve(0.05f);
        // The cap is well above steady demand: 35 per second at up to 0.55 s lifetime keeps about
        // 19 alive at once.
        main.maxParticles          = 200;

        var emission = ps.emission;
        emission.enabled      = true;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(dustEmissionRate);

        var shape = ps.shape;
        shape.enabled          = true;
        shape.shapeType        = ParticleSystemShapeType.Sphere;
        shape.radius           = 0.25f;
        shape.radiusThickness  = 1f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(dustColor, 0f),
                new GradientColorKey(dustColor, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f,      0f),
                new GradientAlphaKey(dustColor.a, 0.15f),
                new GradientAlphaKey(0f,      1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var sizeOL = ps.sizeOverLifetime;
        sizeOL.enabled = true;
        // Multiplier 1 on a curve from 1 to 0 shrinks each particle linearly to nothing by the end
        // of its life.
        sizeOL.size    = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(1f, 0f)));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode    = ParticleSystemRenderMode.Billboard;
        renderer.sortingOrder  = 5;
        renderer.material      = BuildAdditiveMaterial(dustColor);

        return ps;
    }

    // Debris — harder, more opaque chunks with gravity and a short upward burst.
    private ParticleSystem BuildDebrisSystem()
    {
        GameObject go = new GameObject("BurrowDebris");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = debrisOffset;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop                  = true;
        main.playOnAwake           = false;
        main.simulationSpace       = ParticleSystemSimulationSpace.World;
        main.startLifetime         = new ParticleSystem.MinMaxCurve(debrisLifetime.x, debrisLifetime.y);
        main.startSpeed            = new ParticleSystem.MinMaxCurve(debrisSpeed.x, debrisSpeed.y);
        main.startSize             = new ParticleSystem.MinMaxCurve(debrisSize.x, debrisSize.y);
        main.startColor            = new ParticleSystem.MinMaxGradient(debrisColor);
        // Unity's scripting API takes these angles in radians, so each chunk spawns at a random
        // angle anywhere in a full turn.
        main.startRotation         = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier       = new ParticleSystem.MinMaxCurve(0.15f);
        // About 18 per second at up to 0.5 s lifetime keeps roughly 9 chunks alive, well under
        // this cap.
        main.maxParticles          = 80;

        var emission = ps.emission;
        emission.enabled      = true;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(debrisEmissionRate);

        var shape = ps.shape;
        shape.enabled    = true;
        // Chunks fly out within a 40-degree cone from a base 0.2 units across, and gravityModifier
        // then pulls them down.
        shape.shapeType  = ParticleSystemShapeType.Cone;
        shape.angle      = 40f;
        shape.radius     = 0.2f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(debrisColor, 0f),
                new GradientColorKey(debrisColor, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var rotOL = ps.rotationOverLifetime;
        rotOL.enabled = true;
        // Each chunk spins at a random rate of up to half a turn per second in either direction.
        rotOL.z       = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode   = ParticleSystemRenderMode.Billboard;
        renderer.sortingOrder = debrisSortingOrder;
        // Debris uses the shader's default settings instead of the additive material, so it does
        // not glow the way the dust and trail do.
        renderer.material     = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));

        return ps;
    }

    // Trail — the glowing heat streak behind the character.
    private ParticleSystem BuildTrailSystem()
    {
        GameObject go = new GameObject("BurrowTrail");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = trailOffset;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop                  = true;
        main.playOnAwake           = false;
        main.simulationSpace       = ParticleSystemSimulationSpace.World;
        main.startLifetime         = new ParticleSystem.MinMaxCurve(trailLifetime.x, trailLifetime.y);
        main.startSpeed            = new ParticleSystem.MinMaxCurve(trailSpeed.x, trailSpeed.y);
        main.startSize             = new ParticleSystem.MinMaxCurve(trailSize.x, trailSize.y);
        main.startColor            = new ParticleSystem.MinMaxGradient(trailColor);
        main.gravityModifier       = new ParticleSystem.MinMaxCurve(0f);
        // About 25 per second at up to 0.22 s lifetime keeps roughly 6 glow particles alive.
        main.maxParticles          = 150;

        var emission = ps.emission;
        emission.enabled      = true;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(trailEmissionRate);

        var shape = ps.shape;
        shape.enabled         = true;
        shape.shapeType       = ParticleSystemShapeType.Sphere;
        shape.radius          = 0.1f;
        shape.radiusThickness = 1f;

        // Rapid fade so the trail streaks cleanly behind the character
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(trailColor, 0f),
                new GradientColorKey(trailColor, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.1f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        // Particles shrink to 10% of their start size rather than to zero, so the glow tapers
        // without disappearing before it fades out.
        var sizeOL = ps.sizeOverLifetime;
        sizeOL.enabled = true;
        sizeOL.size    = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(1f, 0.1f)));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode   = ParticleSystemRenderMode.Billboard;
        renderer.sortingOrder = trailSortingOrder;
        renderer.material     = BuildAdditiveMaterial(trailColor);

        return ps;
    }

    // Additive blend material for emissive/HDR glow effects.
    private static Material BuildAdditiveMaterial(Color baseColor)
    {
        Material mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        // These property names belong to the URP particle shader; setting the surface to
        // transparent is what lets the blend factors below take effect.
        mat.SetFloat("_Surface", 1f);   // 1 = transparent surface
        mat.SetFloat("_BlendOp", 0f);   // 0 = Add
        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // SrcAlpha with One adds the particle colour, scaled by its alpha, to what is behind it,
        // so overlapping particles brighten. HDR colours above 1 can then trigger bloom.
        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        // Depth writes are off so overlapping transparent particles do not hide one another.
        mat.SetFloat("_ZWrite", 0f);
        mat.SetColor("_BaseColor", baseColor);
        // The Transparent queue draws these particles after opaque geometry so the additive blend
        // has something to add onto.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return mat;
    }
}
