using System.Collections.Generic;
using UnityEngine;

// Manages multiple pooled VFX_Trail_Void segments attached to the character.
//
// Each segment covers a specific cross-section of the character body (e.g. feet,
// mid-body, head). All segments share the same widthCurve, which tapers from
// flat at the character (Time 0) to a sharp point at the tail (Time 1). Because
// they taper together the overall shape reads as one body-shaped comet rather
// than separate ribbons alongside each limb.
//
// Trigger sources:
//   - Dash:         Movement.IsDashing (not while clinging)
//   - Boost burrow: DiggingAbility.IsBoostBurrowing
//   - Burrow launch: a DiggingAbility.OnBurrowLaunch subscriber, because
//                   the same Animator Jump Twirl state is also used by double-jump.
//   - Clinging:     wall-stick no longer tails, but any existing tail is cleared.
//
// SetWidthScale scales every band's width by a shared normalized factor.
public class BodyVoidTrail : MonoBehaviour
{
    [System.Serializable]
    public class BodyBand
    {
        [System.NonSerialized]
        public GameObject       instance;   // runtime pool slot; never serialised
        [System.NonSerialized]
        public TrailRenderer[]  trails;

        [Tooltip("Label shown in the Inspector for clarity. Has no runtime effect.")]
        public string label           = "Band";

        [Tooltip("World-space Y offset from the character root pivot. " +
                 "0 = feet level, 1 = mid-body, 2 = head for a 2-unit character.")]
        public float  worldYOffset    = 1f;

        [Tooltip("Width of this band's trail in world units. " +
                 "Should match the body cross-section width at this height. " +
                 "The character is ~1 world unit wide.")]
        public float  trailWidth      = 1.2f;
    }

    [Header("Prefab")]
    [Tooltip("The VFX_Trail_Void prefab from Vefects/Trails VFX URP/VFX/Particles.")]
    [SerializeField] private GameObject trailPrefab;

    [Header("Body Bands")]
    [Tooltip("Each band is a horizontal slice of the character body. " +
             "3\u20135 bands covering feet-to-head give a full-body trail. " +
             "All bands converge at the tail because they share the same widthCurve.")]
    [SerializeField] private List<BodyBand> bands = new List<BodyBand>
    {
        new BodyBand { label = "Lower Body", worldYOffset = 0.4f, trailWidth = 1.1f },
        new BodyBand { label = "Mid Body",   worldYOffset = 1.0f, trailWidth = 1.4f },
        new BodyBand { label = "Upper Body", worldYOffset = 1.6f, trailWidth = 1.1f },
        new BodyBand { label = "Head",       worldYOffset = 2.1f, trailWidth = 0.7f },
    };

    [Header("Trail Timing")]
    [Tooltip("How long (seconds) the trail ribbon persists behind the character. " +
             "0.7\u20131.2 gives an Ori-length comet tail.")]
    [SerializeField] private float trailTime         = 0.9f;

    [Tooltip("Minimum world-space distance the character must move before a new " +
             "ribbon vertex is emitted. Lower = smoother curve. " +
             "0.03\u20130.06 recommended.")]
    [SerializeField] private float minVertexDistance = 0.04f;

    [Header("Activation")]
    [Tooltip("Shared width curve for every band. " +
             "Time 0 = trail head (at body), Time 1 = tail tip. " +
             "Starting at 1 and ending at 0 makes all bands converge to one sharp point.")]
    [SerializeField] private AnimationCurve widthCurve
        = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);

    private Movement   _movement;
    private Rigidbody  _rb;
    private DiggingAbility _digging;
    private Animator   _animator;
    private GravityShiftAbility _gravityShift;
    private bool       _emitting;
    private bool       _wasClinging;
    private bool       _burrowLaunched;    // true after a burrow launches; keeps tail alive
    private bool       _wasInJumpTwirl;    // tracks twirl→exit transition
    private float      _burrowLaunchTimer; // seconds since launch fired; used as timeout
    // Safety timeout for the burrow-launch tail.
    private const float BurrowLaunchTimeout = 2f;

    void Awake()
    {
        _movement      = GetComponent<Movement>();
        _rb            = GetComponent<Rigidbody>();
        _digging       = GetComponent<DiggingAbility>();
        _animator      = GetComponent<Animator>();
        _gravityShift  = GetComponent<GravityShiftAbility>();

        // GravityShiftAbility may live on the Movement object or on a parent.
        if (_gravityShift == null && _movement != null)
            _gravityShift = _movement.GetComponent<GravityShiftAbility>();

        if (_gravityShift == null)
            _gravityShift = GetComponentInParent<GravityShiftAbility>();
    }

    void OnEnable()
    {
        if (_digging != null)
            _digging.OnBurrowLaunch += HandleBurrowLaunch;
    }

    void OnDisable()
    {
        if (_digging != null)
            _digging.OnBurrowLaunch -= HandleBurrowLaunch;
    }

    /// <summary>
    /// The launch direction is ignored. This resets _wasInJumpTwirl so a twirl left over from an
    /// earlier double-jump can't end the new tail on the first frame.
    /// </summary>
    void HandleBurrowLaunch(Vector2 dir)
    {
        _burrowLaunched    = true;
        _wasInJumpTwirl    = false;
        _burrowLaunchTimer = 0f;
    }

    void Start()
    {
        if (trailPrefab == null)
        {
            Debug.LogError("[BodyVoidTrail] No trail prefab assigned.", this);
            enabled = false;
            return;
        }
        SpawnBands();
    }

    void OnDestroy()
    {
        // Band instances are children of this object, so they are destroyed with it anyway. This
        // also catches any that were re-parented elsewhere.
        foreach (BodyBand b in bands)
            if (b.instance != null) Destroy(b.instance);
    }

    private static readonly int JumpTwirlStateHash = Animator.StringToHash("Jump Twirl");

    void SpawnBands()
    {
        foreach (BodyBand b in bands)
        {
            b.instance = Instantiate(trailPrefab, Vector3.zero, Quaternion.identity);
            b.instance.name = "VoidTrail_" + b.label;
            // Passing false keeps local values, so the band sits at worldYOffset in the
            // character's local space, which is scaled by the parent.
            b.instance.transform.SetParent(transform, false);
            b.instance.transform.localPosition = new Vector3(0f, b.worldYOffset, 0f);
            b.instance.transform.localRotation = Quaternion.identity;

            // Disable any AudioSource left on the prefab root.
            AudioSource aus = b.instance.GetComponent<AudioSource>();
            if (aus != null) aus.enabled = false;

            // Including inactive children means trails under disabled children also get the timing
            // and width settings.
            b.trails = b.instance.GetComponentsInChildren<TrailRenderer>(true);

            foreach (TrailRenderer tr in b.trails)
            {
                tr.time               = trailTime;
                tr.minVertexDistance  = minVertexDistance;
                // Width is trailWidth × widthCurve(t). For the Mid Body band that is 1.4 at the
                // body and 0 at the tail with the default curve.
                tr.widthMultiplier    = b.trailWidth;
                tr.widthCurve         = widthCurve;
                tr.emitting           = false;
            }
        }
    }

    void LateUpdate()
    {
        // Tick the burrow-launch timeout
        if (_burrowLaunched)
        {
            // The timeout runs on scaled time, so it pauses with Time.timeScale. If the Jump Twirl
            // state is never entered or exited, this still ends the tail after 2 seconds.
            _burrowLaunchTimer += Time.deltaTime;
            if (_burrowLaunchTimer >= BurrowLaunchTimeout)
            {
                _burrowLaunched    = false;
                _wasInJumpTwirl    = false;
                _burrowLaunchTimer = 0f;
            }
        }

        bool shouldEmit      = DetermineEmitting();
        bool isClinging      = _gravityShift != null && _gravityShift.IsClinging;

        // Clear stale trail ribbon points when entering cling so the old
        // ribbon history doesn't render separated from the character.
        if (isClinging && !_wasClinging)
        {
            ClearTrails();
        }

        _wasClinging = isClinging;

        // The renderers are touched only when the state flips, not every frame. _emitting starts
        // false, which matches the emitting = false set in SpawnBands.
        if (shouldEmit != _emitting)
        {
            _emitting = shouldEmit;
            SetEmitting(_emitting);
        }
    }

    bool DetermineEmitting()
    {
        if (_movement == null) return false;
        // Dash — emit while dashing unless clinging.
        if (_movement.IsDashing)
        {
            // While dashing and clinging at once, the dash source is skipped, but a boost burrow
            // or burrow launch can still emit.
            if (_gravityShift == null || !_gravityShift.IsClinging)
                return true;
        }
        if (_digging != null)
        {
            // Boost burrow — tail is tracked directly by the burrow state.
            if (_digging.IsBoostBurrowing) return true;
            // Burrow launch — the shared Jump Twirl clip means we cannot infer the source
            // from animation alone. DiggingAbility tells us when the burrow-launch flow
            // starts, then we keep the firefly tail alive until that flow ends.
            if (_burrowLaunched)
            {
                // With no Animator there is no twirl to watch, so only the timeout in LateUpdate
                // ends the burrow-launch tail.
                if (_animator != null)
                {
                    if (IsInJumpTwirlState())
                    {
                        _wasInJumpTwirl = true;   // still spinning — keep trail alive
                        return true;
                    }

                    // This is reached only once the twirl has been seen and then left, so a launch
                    // that hasn't reached the twirl yet falls through and keeps emitting.
                    if (_wasInJumpTwirl)
                    {
                        // Twirl animation just finished — burrow decay is over, kill tail
                        _burrowLaunched    = false;
                        _wasInJumpTwirl    = false;
                        _burrowLaunchTimer = 0f;
                        return false;
                    }
                }

                // Twirl not started yet (launch fires before animator transition) — keep emitting
                return true;
            }
        }

        return false;
    }

    bool IsInJumpTwirlState()
    {
        if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == JumpTwirlStateHash)
            return true;

        // Also check if transitioning INTO twirl so there's no 1-frame gap
        if (_animator.IsInTransition(0))
        {
            if (_animator.GetNextAnimatorStateInfo(0).shortNameHash == JumpTwirlStateHash)
                return true;
        }

        return false;
    }

    void SetEmitting(bool emit)
    {
        foreach (BodyBand b in bands)
        {
            // trails is null until Start runs SpawnBands, or if Start disabled the component for a
            // missing prefab.
            if (b.trails == null) continue;
            foreach (TrailRenderer tr in b.trails)
                tr.emitting = emit;
        }
    }

    // Clears all currently tracked trail ribbon points across every band.
    // Call this before the firefly snaps to a new position (e.g. onto the
    // wall during cling) so the old ribbon tail doesn't render disconnected
    // from the character.
    public void ClearTrails()
    {
        foreach (BodyBand b in bands)
        {
            if (b.trails == null) continue;
            foreach (TrailRenderer tr in b.trails)
                tr.Clear();
        }
    }

    // All bands share the same width curve so scaling them by the same
    // normalizedScale (0 = invisible, 1 = full size) keeps the shape intact.
    public void SetWidthScale(float normalizedScale)
    {
        foreach (BodyBand b in bands)
        {
            if (b.trails == null) continue;
            // The width is recomputed from trailWidth rather than the current multiplier, so
            // repeated calls don't compound. A scale of 0.5 gives the Mid Body band 0.7.
            foreach (TrailRenderer tr in b.trails)
                tr.widthMultiplier = b.trailWidth * normalizedScale;
        }
    }
}
