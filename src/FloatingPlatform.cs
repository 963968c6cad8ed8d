using UnityEngine;

/// <summary>
/// Realistic floating platform. Playable characters land on it and feel its weight —
/// the platform pitches forward/back and bobs vertically in response.
///
/// The platform never follows any character externally. Multiple characters can occupy
/// different positions on the platform simultaneously; each contributes independent torque
/// proportional to their horizontal offset from the platform centre, and a shared vertical
/// impulse on landing. This produces the see-saw / surfing effect without any double-applied
/// "bump" artifact when characters stand at different distances from centre.
///
/// Grounded riders are carried by setting their vertical velocity to the platform surface's
/// downward velocity beneath them, unless they are launching upward.
///
/// Rigidbody configuration (applied in Awake):
///   isKinematic          = true
///   interpolation        = Interpolate
///   collisionDetection   = ContinuousSpeculative
/// </summary>
[RequireComponent(typeof(Rigidbody))]
[DefaultExecutionOrder(100)]
public class FloatingPlatform : MonoBehaviour
{
    [Header("Tilt")]
    [Tooltip("Angular spring stiffness — pulls tilt back to horizontal. 3–5 is natural.")]
    [SerializeField] private float tiltSpringK = 3.5f;
    [Tooltip("Angular damping. 1.5–2.5 settles within 1–2 oscillations.")]
    [SerializeField, Range(0f, 5f)] private float tiltDamping = 1.8f;
    [Tooltip("Maximum tilt in degrees either side of centre.")]
    [SerializeField] private float maxTiltDegrees = 5f;

    [Header("Bounce")]
    [Tooltip("Vertical spring stiffness. Lower = slower, more floaty. 8–15 recommended.")]
    [SerializeField] private float bounceSpringK = 10f;
    [Tooltip("Damping ratio. 0.25 = visibly bouncy. 0.6 = settles quickly.")]
    [SerializeField, Range(0f, 2f)] private float bounceDampRatio = 0.28f;
    [Tooltip("Maximum vertical displacement from rest in world units.")]
    [SerializeField] private float maxVertOffset = 0.5f;

    [Header("Ambient Sway (Water)")]
    [Tooltip("Tilt amplitude driven by the ambient water oscillation (degrees peak).")]
    [SerializeField] private float ambientTiltStrength = 0.9f;
    [Tooltip("Vertical bob amplitude at rest (world units peak). " +
             "Platforms bob gently at all times without any player input.")]
    [SerializeField] private float ambientBobStrength = 0.03f;
    [Tooltip("Primary slow swell frequency (Hz).")]     [SerializeField] private float swayFreq0 = 0.17f;
    [Tooltip("Mid-range ripple frequency (Hz).")]        [SerializeField] private float swayFreq1 = 0.47f;
    [Tooltip("High-frequency micro-flutter frequency (Hz).")] [SerializeField] private float swayFreq2 = 1.13f;

    [Header("Player Interaction")]
    [Tooltip("Downward vertical velocity given to the platform when a player lands. " +
             "Creates the characteristic dip.")]
    [SerializeField] private float landingBounceImpulse = 2.2f;
    [Tooltip("Angular velocity toward the landing edge on first contact.")]
    [SerializeField] private float landingTiltImpulse = 0.4f;
    [Tooltip("Continuous seesaw torque while a character stands off-centre.")]
    [SerializeField] private float weightTiltStrength = 0.25f;
    [Tooltip("Downward vertical velocity given to the platform when a player jumps off. " +
             "Simulates the push-off reaction — the platform briefly dips as the character leaves.")]
    [SerializeField] private float jumpReactionImpulse = 1.5f;
    [Tooltip("Half-extents of the overlap box used to detect characters above the platform. " +
             "Match to the platform footprint in world units.")]
    [SerializeField] private Vector3 detectHalfExtents = new Vector3(2f, 0.4f, 2f);
    [Tooltip("World-space Y offset from platform centre to detection box centre.")]
    [SerializeField] private float detectYOffset = 0.5f;
    [Tooltip("Tag identifying player characters.")]
    [SerializeField] private string playerTag = "Player";
    [Tooltip("Per-platform phase offset so nearby platforms sway out of sync.")]
    [SerializeField] private float windPhaseOffset = 0f;

    private Rigidbody    _rb;
    private Vector3      _restPos;
    private Quaternion   _baseRot;
    private float        _fixedZ;

    private float _tiltAngle;
    private float _tiltVelocity;
    private float _vertOffset;
    private float _vertVelocity;
    private float _swayTime;
    private float _bobTime;

    // Fixed-size arrays instead of HashSet — avoids .NET managed heap churn every frame.
    private readonly int[]      _prevIds     = new int[8];
    private readonly int[]      _currIds     = new int[8];
    private readonly Collider[] _overlapBuffer = new Collider[8];
    private int _prevCount;
    private int _currCount;

    // Stores each player's Rigidbody Y velocity last frame, to detect the positive spike at jump.
    private readonly System.Collections.Generic.Dictionary<int, float> _prevVelocityY =
        new System.Collections.Generic.Dictionary<int, float>(8);

    // Rigidbodies (non-kinematic) whose Y velocity should be tracked.
    // Used so the platform knows which players are currently riding it.
    private readonly System.Collections.Generic.List<Rigidbody> _onPlatform =
        new System.Collections.Generic.List<Rigidbody>(4);

    // -------------------------------------------------------------------------

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _rb.isKinematic            = true;
        _rb.useGravity             = false;
        _rb.interpolation          = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    private void Start()
    {
        _restPos  = transform.position;
        _baseRot  = transform.rotation;
        _fixedZ   = transform.position.z;
        // Bob runs half a cycle (π seconds) behind sway, so tilt and bob don't peak together from
        // the start.
        _swayTime = windPhaseOffset;
        _bobTime  = windPhaseOffset + Mathf.PI;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        _swayTime += dt;
        _bobTime  += dt;

        // Ambient tilt — driven by water oscillation, not by characters.
        float bgTiltAccel = ambientTiltStrength * Mathf.Deg2Rad * (
            Mathf.Sin(_swayTime * Mathf.PI * 2f * swayFreq0) +
            Mathf.Sin(_swayTime * Mathf.PI * 2f * swayFreq1) * 0.45f +
            Mathf.Sin(_swayTime * Mathf.PI * 2f * swayFreq2) * 0.20f);
        _tiltVelocity += bgTiltAccel * dt;
        _tiltVelocity -= tiltSpringK * _tiltAngle * dt;
        // This is an exponential decay per step. Example: with 1.8 damping and dt 0.02, velocity
        // is multiplied by about 0.965 each step.
        _tiltVelocity *= Mathf.Exp(-tiltDamping * dt);

        // Ambient bob — always active so platforms never look frozen.
        float bgBobAccel = ambientBobStrength * (
            Mathf.Sin(_bobTime * Mathf.PI * 2f * swayFreq0) +
            Mathf.Sin(_bobTime * Mathf.PI * 2f * swayFreq1) * 0.4f);
        // Scaling by bounceSpringK keeps the ambient bob amplitude roughly the same when spring
        // stiffness is changed.
        _vertVelocity += bgBobAccel * dt * bounceSpringK;

        float bobAccel = -bounceSpringK * _vertOffset -
                         2f * bounceDampRatio * Mathf.Sqrt(bounceSpringK) * _vertVelocity;
        _vertVelocity += bobAccel * dt;

        // Unconditional clear so _onPlatform never holds a stale reference to a
        // character that is no longer detected.
        _onPlatform.Clear();
        ApplyPlayerInteraction(dt);

        // Angular integration with nonlinear clamp: discard only the velocity that
        // would push beyond the limit so the platform doesn't ricochet at the boundary.
        float prevTilt = _tiltAngle;
        _tiltAngle += _tiltVelocity * dt;
        float maxTiltRad = maxTiltDegrees * Mathf.Deg2Rad;
        if (Mathf.Abs(_tiltAngle) > maxTiltRad)
        {
            _tiltAngle    = Mathf.Sign(_tiltAngle) * maxTiltRad;
            // The velocity is reversed and shrunk to 4%, so the platform settles against the limit
            // with only a tiny rebound.
            _tiltVelocity *= -0.04f;
        }
        float deltaTilt = _tiltAngle - prevTilt;

        // Vertical integration with proportional velocity clamp at each boundary.
        float prevVert = _vertOffset;
        _vertOffset   += _vertVelocity * dt;
        _vertOffset    = Mathf.Clamp(_vertOffset, -maxVertOffset, maxVertOffset);
        if (Mathf.Abs(_vertOffset) >= maxVertOffset)
            _vertVelocity *= -0.1f;
        float deltaVert = _vertOffset - prevVert;

        Vector3 newPos = _restPos + Vector3.up * _vertOffset;
        Quaternion newRot = Quaternion.AngleAxis(_tiltAngle * Mathf.Rad2Deg, Vector3.forward) * _baseRot;

        // Keep locked to the starting Z plane regardless of any runtime offsets in rest position.
        newPos.z = _fixedZ;

        // Carry any player currently in contact with the platform.
        CarryPlayers(deltaTilt, deltaVert);

        // Rigidbody.MovePosition drives the Rigidbody's interpolation buffer instead of
        // setting transform.position directly, which would otherwise fight the smoothing
        // every frame and produce continuous jitter.
        _rb.MovePosition(newPos);
        _rb.MoveRotation(newRot);
    }

    // -------------------------------------------------------------------------

    private void ApplyPlayerInteraction(float dt)
    {
        Vector3 center = transform.position + Vector3.up * detectYOffset;
        // The buffer holds 8 hits. Extra overlaps, including non-players, are dropped silently,
        // which can hide players.
        int count = Physics.OverlapBoxNonAlloc(
            center, detectHalfExtents, _overlapBuffer,
            transform.rotation, ~0, QueryTriggerInteraction.Ignore);

        // Build current-frame ID list — no heap allocation, no managed objects.
        _currCount = 0;
        for (int i = 0; i < count; i++)
        {
            var col = _overlapBuffer[i];
            // Colliders are matched by tag only, so any tagged collider counts, even one without a
            // Rigidbody.
            if (col == null || !col.CompareTag(playerTag)) continue;

            // The ID is taken per GameObject, so one character with several tagged colliders on
            // separate objects counts once for each of them.
            int id = col.gameObject.GetInstanceID();
            if (_currCount < _currIds.Length)
                _currIds[_currCount++] = id;

            Rigidbody rb = col.attachedRigidbody;
            float playerVelY = rb != null ? rb.linearVelocity.y : 0f;

            // Seesaw: the character adds torque proportional to their horizontal distance
            // from centre. Each character contributes independently so stacked characters
            // at different positions create stronger combined tilt, not double-bump.
            float relX = col.transform.position.x - transform.position.x;
            if (!Mathf.Approximately(relX, 0f))
                _tiltVelocity -= Mathf.Sign(relX) * weightTiltStrength * dt;

            bool wasOnPlatform = WasPresentLastFrame(id);

            // Landing transitions.
            if (!wasOnPlatform)
            {
                // Character just entered the detection box from above — they are landing.
                // Give the platform a fixed downward vertical kick.
                _vertVelocity -= landingBounceImpulse;
                if (!Mathf.Approximately(relX, 0f))
                    _tiltVelocity -= Mathf.Sign(relX) * landingTiltImpulse;

                GameAudioManager.Instance?.PlayCharacter(
                    GameAudioManager.Instance.floatingPlatformSplash);
            }

            // Jump reaction: detect a positive velocity-Y spike on someone already standing.
            if (wasOnPlatform && rb != null)
            {
                // If the ID has no entry, prevY defaults to 0, so the first tracked step can count
                // as a spike.
                _prevVelocityY.TryGetValue(id, out float prevY);
                // Fires when the character moves upward at 4 u/s or more this frame while
                // last frame they were still below that speed.
                bool velocitySpike         = playerVelY >= 4f && prevY < 4f;
                if (velocitySpike)
                {
                    _vertVelocity -= jumpReactionImpulse;
                    if (!Mathf.Approximately(relX, 0f))
                        _tiltVelocity -= Mathf.Sign(relX) * landingTiltImpulse * 0.6f;
                }
            }

            if (rb != null)
                _prevVelocityY[id] = playerVelY;

            // Track non-kinematic rigidbodies so CarryPlayers can apply the platform velocity.
            if (rb != null && !rb.isKinematic && !_onPlatform.Contains(rb))
                _onPlatform.Add(rb);
        }

        // Evict stale entries for characters who left this frame.
        for (int i = 0; i < _prevCount; i++)
        {
            int id = _prevIds[i];
            bool stillPresent = false;
            for (int j = 0; j < _currCount; j++)
                if (_currIds[j] == id) { stillPresent = true; break; }
            if (!stillPresent)
                _prevVelocityY.Remove(id);
        }

        // Swap current ↔ previous.
        System.Array.Copy(_currIds, _prevIds, _currCount);
        _prevCount = _currCount;
    }

    private void CarryPlayers(float deltaTilt, float deltaVert)
    {
        if (_onPlatform.Count == 0) return;

        foreach (Rigidbody rb in _onPlatform)
        {
            if (rb == null) continue;

            // Only grounded characters ride the platform. Airborne characters keep
            // their own vertical speed and arc.
            Movement character = rb.GetComponent<Movement>();
            // Riders without a Movement component are always carried.
            if (character != null && !character.isGrounded) continue;

            // Vertical velocity of the platform surface under the rider: the bob plus
            // the tilt's contribution at the rider's horizontal offset from rest.
            float relX = rb.position.x - _restPos.x;
            // This is the small-angle surface speed. Example: a bob of -1, a tilt velocity of 0.2
            // rad/s and an offset of -2 give -1.4.
            float surfaceVelY = _vertVelocity + _tiltVelocity * relX;

            // Pull the rider down with a sinking surface unless they are launching upward.
            if (!(rb.linearVelocity.y - surfaceVelY >= 2f) && surfaceVelY < 0f)
                rb.linearVelocity = new Vector3(rb.linearVelocity.x, surfaceVelY, 0f);
        }
    }

    private bool WasPresentLastFrame(int id)
    {
        for (int i = 0; i < _prevCount; i++)
            if (_prevIds[i] == id) return true;
        return false;
    }
}
