using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Kinematic puzzle platform that sways and bounces on damped springs.
///
/// Ambient wind oscillators keep the platform gently breathing even with no player present.
/// When a player steps on:
///   - Landing fires a downward velocity impulse and angular nudge toward the landing side.
///   - Continuous weight pushes the tilt toward the player's side.
///   - Grounded riders inherit the platform's vertical velocity plus the tilt-driven
///     vertical velocity at their X position via FixedUpdate.
///
/// Physics approach:
///   Rigidbody stays kinematic (MovePosition/MoveRotation in FixedUpdate).
///   No Hinge Joint — tilt is applied directly around the Z axis via a
///   damped spring-mass integrator.
/// </summary>
[DefaultExecutionOrder(100)]
[RequireComponent(typeof(Rigidbody))]
public class SwingingPlatform : MonoBehaviour
{
    // ── Tilt spring ─────────────────────────────────────────────────── //
    [Header("Tilt")]
    [Tooltip("Angular spring stiffness — pulls the tilt back to horizontal. " +
             "3–6 gives a responsive seesaw feel around the platform's own centre.")]
    [SerializeField] private float tiltSpringK = 4f;

    [Tooltip("Angular damping. 1.5–2.5 settles the tilt within 1–2 oscillations.")]
    [SerializeField, Range(0f, 5f)] private float tiltDamping = 2f;

    [Tooltip("Maximum tilt in degrees either side. 6–10° is clearly visible " +
             "and reactive without sliding the player off.")]
    [SerializeField] private float maxTiltDegrees = 8f;

    // ── Vertical bounce ──────────────────────────────────────────────── //
    [Header("Bounce")]
    [Tooltip("Vertical spring stiffness. Higher = faster, snappier bounce. 20–40 is natural.")]
    [SerializeField] private float bounceSpringK = 25f;

    [Tooltip("Damping ratio for the vertical bounce. 0.3–0.5 = bouncy (2–3 oscillations). " +
             "0.8–1.0 = critically damped, no lingering.")]
    [SerializeField, Range(0f, 2f)] private float bounceDampRatio = 0.4f;

    [Tooltip("Maximum vertical displacement from rest in world units. 0.3–0.6 is visible.")]
    [SerializeField] private float maxVertOffset = 0.5f;

    // ── Ambient wind ─────────────────────────────────────────────────── //
    [Header("Ambient Wind")]
    [Tooltip("Master scale for all wind oscillators. 0.04–0.08 is 'alive without visible reason'. " +
             "0 = no ambient motion.")]
    [SerializeField] private float windStrength = 0.06f;

    [Tooltip("Frequency of the slow primary swell (Hz). Suggest 0.15–0.25.")]
    [SerializeField] private float windFreq0 = 0.19f;

    [Tooltip("Frequency of the mid-range ripple (Hz). Suggest 0.4–0.6.")]
    [SerializeField] private float windFreq1 = 0.53f;

    [Tooltip("Frequency of the high-frequency micro-flutter (Hz). Suggest 1.0–1.4.")]
    [SerializeField] private float windFreq2 = 1.17f;

    [Tooltip("Phase seed for the wind oscillators. Give each platform in the scene a different " +
             "value (e.g. 0, 2.4, 4.8) so they sway on independent rhythms rather than in sync.")]
    [SerializeField] private float windPhaseOffset;

    // ── Player interaction ───────────────────────────────────────────── //
    [Header("Player Interaction")]
    [Tooltip("Vertical velocity impulse (downward) applied when the player lands. " +
             "Creates the bounce dip. 1.0–2.0 for a clearly felt but not alarming dip.")]
    [SerializeField] private float landingBounceImpulse = 1.5f;

    [Tooltip("Angular velocity impulse toward the landing edge on the first contact frame. " +
             "0.2–0.5 for a responsive tilt toward where the player lands.")]
    [SerializeField] private float landingTiltImpulse = 0.35f;

    [Tooltip("Continuous angular acceleration toward the player's side while standing. " +
             "Simulates weight shift. 0.4–0.8 rad/s².")]
    [SerializeField] private float weightTiltStrength = 0.6f;

    [Tooltip("Tag used to identify player characters.")]
    [SerializeField] private string playerTag = "Player";

    [Tooltip("Half-extents of the overlap detection box sitting above the platform surface. " +
             "Match XZ to the platform's footprint in world units. Y just above the surface.")]
    [SerializeField] private Vector3 detectHalfExtents = new Vector3(2f, 0.5f, 2f);

    [Tooltip("World-space Y offset from the platform centre to the detection box centre.")]
    [SerializeField] private float detectYOffset = 0.6f;

    // Pre-allocated (no GC in FixedUpdate) — max 8 overlapping player colliders
    private readonly int[] _prevIds = new int[8];
    private readonly int[] _currIds = new int[8];
    private readonly Collider[] _overlapBuffer = new Collider[8];
    private readonly List<Rigidbody> _onPlatform = new List<Rigidbody>(4);

    // ── Runtime state ────────────────────────────────────────────────── //
    private Rigidbody    _rb;
    private Vector3      _restPos;
    private Quaternion   _baseRot;
    private float        _fixedZ;
    private float        _tiltAngle;    // radians
    private float        _tiltVelocity; // rad/s
    private float        _vertOffset;   // world units
    private float        _vertVelocity; // units/s
    private float        _windTime;
    private int          _prevCount;    // entries in _prevIds
    private int          _currCount;    // entries in _currIds
    private float        _swingSign;    // direction of the creaking swing (0 = none)

    // ──────────────────────────────────────────────────────────────── //
    void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _rb.isKinematic              = true;
        _rb.useGravity               = false;
        _rb.interpolation            = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode   = CollisionDetectionMode.ContinuousSpeculative;
    }

    void Start()
    {
        _restPos  = transform.position;
        _baseRot  = transform.rotation;
        _fixedZ   = transform.position.z;
        _windTime = windPhaseOffset;
    }

    // ──────────────────────────────────────────────────────────────── //
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;

        // The previous tilt and offset are kept so the per-step deltas can be computed after
        // integration.
        float prevTilt = _tiltAngle;
        float prevVert = _vertOffset;
        _windTime += dt;

        // ── Wind forcing (angular torque) ──────────────────────────── //
        float twoPi = Mathf.PI * 2f;
        // The three sines are weighted 1, 0.45 and 0.20, so their sum stays within ±1.65. At the
        // default strength of 0.06, the wind torque never exceeds about 0.099 rad/s².
        float windForce =
            windStrength * (Mathf.Sin(_windTime * twoPi * windFreq0)
                          + Mathf.Sin(_windTime * twoPi * windFreq1) * 0.45f
                          + Mathf.Sin(_windTime * twoPi * windFreq2) * 0.20f);
        _tiltVelocity += windForce * dt;

        // ── Angular spring integration ─────────────────────────────── //
        _tiltVelocity -= tiltSpringK * _tiltAngle * dt;
        // Exponential decay damps the swing independently of the timestep. With tiltDamping 2 at a
        // 0.02 s step, velocity keeps about 96% each step.
        _tiltVelocity *= Mathf.Exp(-tiltDamping * dt);

        // ── Vertical spring integration ────────────────────────────── //
        float vertSpring = -bounceSpringK * _vertOffset
                         - 2f * bounceDampRatio * Mathf.Sqrt(bounceSpringK) * _vertVelocity;
        // The damping term 2·ζ·√k assumes unit mass. With k 25 and ζ 0.4, the damping coefficient
        // is 4.
        _vertVelocity += vertSpring * dt;

        // ── Player interaction: tilt from weight, vertical bounce ──── //
        _onPlatform.Clear();
        // This runs after the springs and before tilt integration, so rider impulses take effect
        // in the same step. _onPlatform is cleared just before it, so the list only holds this
        // step's riders.
        ApplyPlayerInteraction(dt);

        // ── Integrate tilt ─────────────────────────────────────────── //
        _tiltAngle += _tiltVelocity * dt;

        float maxTiltRad = maxTiltDegrees * Mathf.Deg2Rad;
        // The stored tilt is clamped to ±maxTiltDegrees, which is 8° or about 0.1396 rad by
        // default.
        if (Mathf.Abs(_tiltAngle) > maxTiltRad)
        {
            _tiltAngle     = Mathf.Sign(_tiltAngle) * maxTiltRad;
            // Hitting the tilt limit reverses and scales the angular velocity by 0.04, so 0.5
            // rad/s becomes -0.02 rad/s. The platform therefore rests against the stop instead of
            // rebounding.
            _tiltVelocity *= -0.04f; // heavily damped edge bounce
        }

        // Creak once per swing: when the platform, with a rider on it, starts swinging faster than
        // 0.08 rad/s in a direction it was not already swinging in. _prevCount has already been
        // updated this step, so it reflects current riders.
        float swingSign = (Mathf.Abs(_tiltVelocity) > 0.08f && _prevCount > 0) ? Mathf.Sign(_tiltVelocity) : 0f;
        if (swingSign != 0f && swingSign != _swingSign)
        {
            GameAudioManager.Instance?.PlayCharacter(
                GameAudioManager.Instance.swingingPlatformCreak, null);
        }
        _swingSign = swingSign;

        // ── Integrate vertical ─────────────────────────────────────── //
        _vertOffset += _vertVelocity * dt;
        _vertOffset  = Mathf.Clamp(_vertOffset, -maxVertOffset, maxVertOffset);

        // This reverses and shrinks the velocity to 10% at the vertical limit. Without it, the
        // offset would stay pinned to the clamp while velocity kept building.
        if (Mathf.Abs(_vertOffset) >= maxVertOffset)
            _vertVelocity *= -0.1f;

        // ── Movement delta for player carry ────────────────────────── //
        float deltaTilt = _tiltAngle - prevTilt;
        float deltaVert = _vertOffset - prevVert;

        // ── Build target transform ──────────────────────────────────── //
        Vector3    targetPos = _restPos + Vector3.up * _vertOffset;
        // The tilt is applied in world Z before the rest rotation, so the platform rocks in the
        // screen plane whatever its base orientation is.
        Quaternion targetRot = Quaternion.AngleAxis(_tiltAngle * Mathf.Rad2Deg, Vector3.forward) * _baseRot;

        // Clamp to fixed Z
        targetPos.z = _fixedZ;

        // ── Pass platform velocity to riding players ────────────────── //
        CarryPlayers(deltaTilt, deltaVert, dt);

        // The kinematic body moves through MovePosition and MoveRotation. With interpolation
        // enabled, riders and contacts follow it smoothly.
        _rb.MovePosition(targetPos);
        _rb.MoveRotation(targetRot);
    }

    // ──────────────────────────────────────────────────────────────── //
    // Scans for player colliders above the platform surface each frame.
    // Fires the landing impulse on contact entry.
    // Applies continuous weight-shift tilt torque from the player's X offset.
    // ──────────────────────────────────────────────────────────────── //
    void ApplyPlayerInteraction(float dt)
    {
        // Detection box sits just above the platform's surface in world space
        Vector3 detectCenter = transform.position + Vector3.up * detectYOffset;

        // Non-alloc overlap on all layers, ignoring triggers, then filter by tag.
        int hits = Physics.OverlapBoxNonAlloc(
            detectCenter, detectHalfExtents,
            _overlapBuffer, transform.rotation,
            ~0, QueryTriggerInteraction.Ignore);

        // Only the first 8 player colliders are tracked. Any beyond that still apply weight and
        // carry, but they count as newly landed every step.
        _currCount = 0;

        for (int i = 0; i < hits; i++)
        {
            Collider col = _overlapBuffer[i];
            if (col == null || !col.CompareTag(playerTag)) continue;

            int colId = col.gameObject.GetInstanceID();
            if (_currCount < _currIds.Length)
                _currIds[_currCount++] = colId;

            // ── Weight-shift tilt (continuous) ─────────────────────── //
            // Torque toward the player's side so the platform tilts into their weight.
            float perpX = col.transform.position.x - transform.position.x;
            // A player exactly over the centre applies no tilt, because Sign would otherwise pick
            // a side arbitrarily.
            if (!Mathf.Approximately(perpX, 0f))
            {
                // A positive X offset lowers tilt velocity, which rotates the platform clockwise
                // toward that side.
                _tiltVelocity -= Mathf.Sign(perpX) * weightTiltStrength * dt;
            }

            // ── Landing impulse (first-contact only) ───────────────── //
            if (!WasPresentLastFrame(colId))
            {
                // Downward vertical kick — the surface gives under the player's weight
                _vertVelocity -= landingBounceImpulse;

                // One-time angular nudge toward the landing edge
                if (!Mathf.Approximately(perpX, 0f))
                {
                    _tiltVelocity -= Mathf.Sign(perpX) * landingTiltImpulse;
                }

                // Play creak on landing
                GameAudioManager.Instance?.PlayCharacter(
                    GameAudioManager.Instance.swingingPlatformCreak, null);
                // Also play chainClink simultaneously for added depth on mooring sound
                GameAudioManager.Instance?.PlayCharacter(
                    GameAudioManager.Instance.chainClink, null);
            }

            // Record for carrying
            Rigidbody rb = col.attachedRigidbody;
            // Kinematic bodies are skipped because setting their velocity has no effect. A rider
            // with several colliders is added only once.
            if (rb != null && !rb.isKinematic && !_onPlatform.Contains(rb))
                _onPlatform.Add(rb);
        }

        // Copy current ids into the previous buffer — avoids any allocations
        Array.Copy(_currIds, _prevIds, _currCount);
        // Only the ids filled in this step are copied. Stale entries past _prevCount are never
        // read.
        _prevCount = _currCount;
    }

    // ──────────────────────────────────────────────────────────────── //
    // Gives each grounded riding player the platform's vertical velocity
    // plus the vertical velocity caused by the tilt at their X offset
    // from the platform's rest position (tiltVelocity * distX).
    // ──────────────────────────────────────────────────────────────── //
    void CarryPlayers(float deltaTilt, float deltaVert, float dt)
    {
        if (_onPlatform.Count == 0) return;

        foreach (Rigidbody rb in _onPlatform)
        {
            if (rb == null) continue;

            // Only carry grounded players
            Movement mv = rb.GetComponent<Movement>();
            // Riders without a Movement component are carried unconditionally.
            if (mv != null && !mv.isGrounded) continue;

            // The distance is measured from the rest X rather than the current X, which is the
            // same value since position only changes in Y.
            float distX = rb.position.x - _restPos.x;

            // Vertical carry directly from platform
            float carryVelY = _vertVelocity + _tiltVelocity * distX;

            // Only add velocity if the player isn't already moving up much faster than the surface
            if (rb.linearVelocity.y - carryVelY < 1.5f)
            {
                rb.linearVelocity = new Vector3(
                    rb.linearVelocity.x,
                    carryVelY,
                    0f);
            }
        }
    }

    // ──────────────────────────────────────────────────────────────── //
    bool WasPresentLastFrame(int id)
    {
        // Linear search is fine here because there are at most 8 ids.
        for (int i = 0; i < _prevCount; i++)
        {
            if (_prevIds[i] == id) return true;
        }
        return false;
    }
}
