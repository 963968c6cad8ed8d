using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Distance-constrained rope / chain hanging back-and-forth from a fixed top anchor.
///
/// SWING MECHANICS
///   Verlet integration gives natural pendulum inertia: segments continue
///   oscillating from accumulated velocity. A dynamic bottom anchor (the main
///   chain's ChainJunction) drags the top of a linked chain forward each swing.
///
/// BOTTOM ANCHOR
///   If BottomAnchorTransform is set, the last simulated pin follows that
///   Transform's world position. Drag ChainJunction for the main chain;
///   each short platform chain keeps its own bottom sprite in local space
///   (BottomAnchorTransform stays null).
///
/// INTER-CHAIN LINKING
///   Assign TopLinkedChain on each platform chain to drive it from the main
///   chain's live BottomWorldPosition instead of the static Start position.
///
/// SETUP
///   Each link SpriteRenderer must point UP (sprite local +Y = up the chain).
///   No custom script on link sprites is required.
/// </summary>
[DefaultExecutionOrder(200)] // Runs after default-order scripts
public class ChainRope : MonoBehaviour
{
    // ── Structure ──────────────────────────────────────────────────────────

    [Header("Segments")]
    [Tooltip("Chain link Transforms ordered top → bottom. Leave empty and enable Auto Populate to fill automatically from children.")]
    [SerializeField] private Transform[] segments;
    [Tooltip("Gather every direct child with a SpriteRenderer into segments on Start.")]
    [SerializeField] private bool autoPopulateFromChildren = true;
    [Tooltip("Sort segments by descending local Y on Start so the topmost sprite is first.")]
    [SerializeField] private bool sortByLocalY = true;

    [Header("Top Anchor")]
    [Tooltip("Fixed world-space attachment point (ceiling / branch). Leave null to lock the top " +
             "to the chain's initial world position at Start. Ignored when Top Linked Chain is assigned.")]
    [SerializeField] private Transform topAnchor;

    [Tooltip("Link this chain's TOP to the live BOTTOM of another ChainRope. " +
             "Use this on every short platform chain to track the main chain's junction. " +
             "When set, Top Anchor is ignored and this component is driven by the linked chain.")]
    [SerializeField] private ChainRope topLinkedChain;

    [Header("Bottom Anchor")]
    [Tooltip("If set, the rope's BOTTOM pin follows this Transform's world position each tick. " +
             "Assign the ChainJunction child of the swinging platform on the main chain. " +
             "Leave null for short platform chains — their bottom is fixed in local space.")]
    [SerializeField] private Transform bottomAnchorTransform;

    [Header("Simulation")]
    [Tooltip("Total rope length as a multiple of the straight-line anchor span. " +
             "1.0 = taut. 1.05–1.15 = gentle catenary sag. Increase if the platform's bounce " +
             "makes the chain painfully taut.")]
    [SerializeField] private float ropeLengthScale = 1.08f;

    [Tooltip("Effective gravity applied to the rope (local-space magnitude). " +
             "12–20 gives a satisfying weighty chain feel.")]
    [SerializeField] private float gravity = 14f;

    [Tooltip("Per-tick velocity damping. 0.97–0.99 settles in 2–4 oscillations.")]
    [SerializeField, Range(0.9f, 1f)] private float damping = 0.985f;

    [Tooltip("Constraint iterations per physics tick. 6–10 = stiff. More = stiffer but CPU-heavier.")]
    [SerializeField] private int iterations = 8;

    // ── Runtime ────────────────────────────────────────────────────────────

    private Vector3[]   _pos;
    private Vector3[]   _prev;
    private float       _segLen;
    private Vector3     _topWorldFixed;
    /// <summary>
    /// Bottom pin used when no bottom anchor transform is set. It is never updated after Start.
    /// </summary>
    private Vector3     _botLocal;       // cached initial local bottom pos for fallback
    private bool        _ready;

    // Chains that depend on this chain as their linked top — driven from here
    // to guarantee post-simulation update order.
    private List<ChainRope> _dependents;

    /// <summary>
    /// Number of fixed 0.016 s steps run at Start, about 1.3 s of simulated settling.
    /// </summary>
    private const int PreSettleSteps = 80;

    // ── Public Read-Only ───────────────────────────────────────────────────

    /// <summary>
    /// World position of the last rope pin. Read by another ChainRope's
    /// TopLinkedChain to snap its top pin to this chain's live tip.
    /// </summary>
    public Vector3 BottomWorldPosition
    {
        get
        {
            // Dynamic anchor takes precedence
            if (bottomAnchorTransform != null)
                return bottomAnchorTransform.position;
            // Fallback: read from simulation (valid only after Start init)
            if (!_ready) return transform.position;
            // Converted to world space because the simulation stores node positions in this
            // transform's local space.
            return transform.TransformPoint(_pos[_pos.Length - 1]);
        }
    }

    // ── Unity Lifecycle ────────────────────────────────────────────────────

    private void Awake()
    {
        if (_dependents == null)
            _dependents = new List<ChainRope>();
        // Registration happens in Awake, so the parent already knows this chain before any
        // FixedUpdate runs.
        topLinkedChain?.RegisterDependent(this);
    }

    private void Start()
    {
        // Gather segments from children if requested
        if (autoPopulateFromChildren)
        {
            var found = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                if (child.GetComponent<SpriteRenderer>() != null)
                    found.Add(child);
            }
            // Auto populate replaces any segments assigned in the inspector.
            segments = found.ToArray();
        }

        // With fewer than 2 segments _ready stays false, so this chain never steps. Dependents it
        // would drive are never stepped either.
        if (segments == null || segments.Length < 2)
        {
            Debug.LogWarning(
                $"[ChainRope] '{name}': needs at least 2 segments to simulate.", this);
            return;
        }

        // Sort by descending local Y (topmost sprite = index 0) so the rope
        // simulation and visual placement are geometrically consistent.
        if (sortByLocalY)
            System.Array.Sort(segments,
                (a, b) => b.localPosition.y.CompareTo(a.localPosition.y));

        // ── Resolve world-space anchors BEFORE touching _pos ──────────────

        // Top anchor:
        //   1. Linked chain → snap to that chain's bottom (platform chains)
        //   2. Explicit anchor Transform → snap to it
        //   3. Initial position of first segment → locked at Start
        Vector3 topWorld;
        if (topLinkedChain != null)
        {
            // The linked chain may not have run Start yet; BottomWorldPosition
            // falls back to its anchor or transform position in that case.
            topWorld = topLinkedChain.BottomWorldPosition;
        }
        else
        {
            // With no anchor, the top pin is fixed at the first segment's world position at Start;
            // it is never re-read from the anchor afterwards.
            _topWorldFixed = topAnchor != null
                ? topAnchor.position
                : segments[0].position;
            topWorld = _topWorldFixed;
        }

        // Bottom anchor — the pin used in each Verlet step
        Vector3 botWorld = bottomAnchorTransform != null
            ? bottomAnchorTransform.position
            : transform.TransformPoint(segments[segments.Length - 1].localPosition);

        // Cache initial bottom local position for the fixed fallback path
        _botLocal = segments[segments.Length - 1].localPosition;

        // Convert both pins to local space
        Vector3 topLocal = transform.InverseTransformPoint(topWorld);
        Vector3 botLocal = transform.InverseTransformPoint(botWorld);
        // There is one node more than segments: each sprite spans node i to node i+1.
        int     nodeCount  = segments.Length + 1;

        _pos  = new Vector3[nodeCount];
        _prev = new Vector3[nodeCount];

        // Pre-fill with a straight line between the two pins
        for (int i = 0; i < nodeCount; i++)
        {
            float t   = (float)i / (nodeCount - 1);
            _pos[i]   = Vector3.Lerp(topLocal, botLocal, t);
            _prev[i]  = _pos[i];
        }

        // Rest length per link from the straight pin span, e.g. a span of 4 with 4 segments at
        // 1.08 gives 1.08 per link. If the bottom anchor moves away from the top, the chain can be
        // pulled tighter than this.
        _segLen = Vector3.Distance(topLocal, botLocal)
                  * ropeLengthScale / segments.Length;

        _ready = true;

        // Settle to gravity equilibrium before the first rendered frame. Skipped
        // for linked (platform) chains — the chain above feeds them new local
        // positions each tick, so pre-settling against the initial bottom anchor
        // would bake in wrong curvature.
        if (topLinkedChain == null)
        {
            for (int i = 0; i < PreSettleSteps; i++)
                Step(0.016f);
            // Sprites are placed right after settling, so the first rendered frame does not show a
            // straight chain.
            ApplyToSprites();
        }
    }

    private void FixedUpdate()
    {
        // Linked chains are driven externally by their parent's DriveStep()
        // to guarantee correct ordering (top-to-bottom in parent→child chains).
        if (topLinkedChain != null) return;
        // A chain whose parent never became ready is simply never driven.
        if (!_ready) return;

        Step(Time.fixedDeltaTime);
        ApplyToSprites();

        // Drive this chain's dependents after our sim is fully settled
        foreach (var dependent in _dependents)
            dependent.DriveStep(Time.fixedDeltaTime);
    }

    /// <summary>
    /// Called by the parent chain each FixedUpdate to drive this chain's
    /// simulation after the parent's simulation has already settled.
    /// </summary>
    public void DriveStep(float dt)
    {
        if (!_ready) return;
        Step(dt);
        ApplyToSprites();
        // Recurse into our own dependents
        foreach (var dependent in _dependents)
            dependent.DriveStep(dt);
    }

    /// <summary>Add a chain that uses this one as its TopLinkedChain.</summary>
    public void RegisterDependent(ChainRope dependent)
    {
        if (_dependents == null)
            _dependents = new List<ChainRope>();
        // Duplicates are skipped so a chain is not stepped twice per tick.
        if (!_dependents.Contains(dependent))
            _dependents.Add(dependent);
    }

    // ── Verlet Step ────────────────────────────────────────────────────────

    private void Step(float dt)
    {
        // Transform world gravity to local space so it remains correct if any
        // ancestor has rotation or scale.
        Vector3 localGravity = transform.InverseTransformVector(
            Vector3.down * (gravity * dt * dt));

        // Current local pins
        Vector3 topLocal = topLinkedChain != null
            ? transform.InverseTransformPoint(topLinkedChain.BottomWorldPosition)
            : transform.InverseTransformPoint(_topWorldFixed);

        Vector3 botLocal = bottomAnchorTransform != null
            ? transform.InverseTransformPoint(bottomAnchorTransform.position)
            : _botLocal;

        // ── Verlet integration for free (interior) nodes ─────────────────
        for (int i = 1; i < _pos.Length - 1; i++)
        {
            // Velocity is implied by the last move; damping 0.985 removes 1.5% of it per step.
            Vector3 velocity = (_pos[i] - _prev[i]) * damping;
            _prev[i]  = _pos[i];
            _pos[i]  += velocity + localGravity;
        }

        // ── Distance constraints (repeated for stiffness) ────────────────
        for (int iter = 0; iter < iterations; iter++)
        {
            // Re-apply pins at the start of each iteration
            _pos[0]              = topLocal;
            // Pins are re-applied before each pass so corrections never move the endpoints away
            // from the anchors.
            _pos[_pos.Length - 1] = botLocal;

            for (int i = 0; i < _pos.Length - 1; i++)
            {
                Vector3 delta = _pos[i + 1] - _pos[i];
                float   dist  = delta.magnitude;
                // Nodes that are on top of each other are skipped to avoid dividing by near zero.
                if (dist < 1e-5f) continue;

                float   diff   = (dist - _segLen) / dist;
                // Half the error goes to each side; beside a pin, only the free node moves, and
                // only by that half, so convergence there is slower.
                Vector3 correct = delta * (diff * 0.5f);

                if (i > 0)
                    _pos[i]     += correct;
                if (i + 1 < _pos.Length - 1)
                    _pos[i + 1] -= correct;
                // Pinned endpoints are not moved — they stay at the anchors
            }
        }

        // Final pin enforcement
        _pos[0]              = topLocal;
        _pos[_pos.Length - 1] = botLocal;
    }

    // ── Sprite Application ─────────────────────────────────────────────────

    private void ApplyToSprites()
    {
        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i] == null) continue;

            Vector3 a   = _pos[i];
            Vector3 b   = _pos[i + 1];

            // Midpoint in local chain space
            segments[i].localPosition = (a + b) * 0.5f;

            // Orient sprite along the direction from top node to bottom node.
            // Atan2(x, -y) keeps sprite local-Y pointing from b back toward a,
            // so a link hanging straight down has zero rotation.
            Vector3 dir = b - a;
            // For a near-zero length link, the previous rotation is kept rather than snapping to
            // an undefined angle.
            if (dir.sqrMagnitude > 1e-8f)
            {
                // Atan2(x, −y) gives 0° for a link hanging straight down and positive angles as it
                // swings toward +X.
                float angle = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
                segments[i].localRotation = Quaternion.Euler(0f, 0f, angle);
            }
        }
    }
}
