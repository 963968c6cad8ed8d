/*
 * Adds procedural motion to a child visual rig from the body's Rigidbody velocity. The motion is a
 * lean from horizontal acceleration and speed, a tilt matching the ground slope, and a vertical
 * offset from a damped spring driven by vertical acceleration plus a landing push-down. LateUpdate
 * estimates acceleration by differencing velocity against the previous frame, so _prevVelocity is
 * stored every frame even while other code has taken over rotation or position through the two
 * override flags. Rotation is written as a local Z angle, and position as an offset from the rig's
 * local position captured in Awake, whose X and Z are kept.
 */
using UnityEngine;

public class RigController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The visual rig child transform to manipulate (e.g. rig_deform).")]
    [SerializeField] private Transform rigTransform;
    [Tooltip("Rigidbody source of velocity data. Auto-found in parent if left empty.")]
    [SerializeField] private Rigidbody rb;

    [Header("Lean")]
    [Tooltip("Maximum tilt angle in degrees the rig can reach in either direction.")]
    [SerializeField] private float maxLeanAngle = 28f;
    [Tooltip("How strongly horizontal acceleration drives the lean.")]
    [SerializeField] private float accelLeanScale = 0.14f;
    [Tooltip("Subtle constant forward lean proportional to horizontal speed.")]
    [SerializeField] private float velocityLeanScale = 0.6f;
    [Tooltip("Spring smoothing time for lean. Lower = snappier.")]
    [SerializeField] private float leanSmoothTime = 0.07f;

    [Header("Slope Tilt")]
    [Tooltip("How closely the rig aligns with the terrain normal. 1 = full slope angle, 0 = disabled.")]
    [SerializeField, Range(0f, 1f)] private float slopeTiltScale = 0.85f;
    [Tooltip("Max degrees the rig can tilt to match a slope.")]
    [SerializeField] private float maxSlopeTilt = 25f;
    [Tooltip("Smooth time for slope tilt interpolation. Higher = more gradual/dreamy.")]
    [SerializeField] private float slopeTiltSmoothTime = 0.12f;

    [Header("Y Velocity Lag — Spring")]
    [Tooltip("How strongly vertical acceleration drives the rig downward/upward. This is the main dial for Ori-style 'limbs trail behind the body' feel. 0.5–1.0 is noticeable; 1.5+ is very exaggerated.")]
    [SerializeField] private float yLagInertia = 1.1f;
    [Tooltip("Spring stiffness — how quickly the offset springs back to zero. Lower = slower, more floaty return. 12–20 is a good range.")]
    [SerializeField] private float yLagSpringK = 15f;
    [Tooltip("Spring damping — lower values allow the spring to overshoot and oscillate, which creates the natural 'squash at the apex' moment. 3–5 is readable.")]
    [SerializeField] private float yLagSpringD = 4f;
    [Tooltip("Maximum world-space Y offset the spring can produce in either direction.")]
    [SerializeField] private float maxYLag = 0.6f;

    [Header("Landing Push-Down")]
    [Tooltip("How much the rig sinks per unit of impact speed. 0.012 means a 15 m/s impact pushes the rig down ~0.18 m before springing back.")]
    [SerializeField] private float landingPushScale = 0.012f;
    [Tooltip("Maximum downward offset from the landing push-down.")]
    [SerializeField] private float maxLandingPush = 0.2f;
    [Tooltip("Smooth time for the push-down spring recovery. Higher = slower spring-back.")]
    [SerializeField] private float landingPushSmoothTime = 0.18f;

    public bool RotationOverrideActive { get; set; }
    public bool PositionOverrideActive { get; set; }
    public float CurrentSlopeTilt => _slopeTilt;

    private float _lean;
    private float _leanVel;
    private Vector3 _prevVelocity;

    private float _slopeTilt;
    private float _slopeTiltVel;

    private Movement _movement;

    private Vector3 _rigOriginalPosition;
    private float _rigYOffset;
    private float _rigYSpringVelocity;
    private float _landingPushOffset;
    private float _landingPushVel;

    /// <summary>
    /// A new landing replaces any push still recovering and starts it from rest: 20 m/s gives 0.24,
    /// clamped to 0.2 below rest height, and negative speeds give no push.
    /// </summary>
    public void RegisterLanding(float impactSpeed)
    {
        float push = Mathf.Clamp(impactSpeed * landingPushScale, 0f, maxLandingPush);
        _landingPushOffset = -push;
        _landingPushVel    = 0f;
    }

    void Awake()
    {
        if (rb == null)
            rb = GetComponentInParent<Rigidbody>();
        if (rigTransform == null)
            rigTransform = transform.Find("rig_deform");
        _movement = GetComponentInParent<Movement>();

        // The local position at Awake is treated as rest; every vertical offset below is added to
        // it.
        if (rigTransform != null)
            _rigOriginalPosition = rigTransform.localPosition;
    }

    void LateUpdate()
    {
        if (rigTransform == null || rb == null) return;

        Vector3 vel = rb.linearVelocity;
        // A zero delta, as when the time scale is 0, falls back to 0.016 so the acceleration
        // divisions stay finite.
        float dt = Time.deltaTime > 0f ? Time.deltaTime : 0.016f;

        if (!RotationOverrideActive)
        {
            // Example: vel.x going from 0 to 5 in 0.02 s gives 250 × 0.14 + 5 × 0.6 = 38, negated
            // to -38 and clamped to -28 before the facing sign.
            float targetLean = ((vel.x - _prevVelocity.x) / dt * accelLeanScale)
                             + (vel.x * velocityLeanScale);
            targetLean = Mathf.Clamp(-targetLean, -maxLeanAngle, maxLeanAngle);
            // Multiplied by facing like the slope tilt below, as the rig is mirrored when facing left.
            if (_movement != null) targetLean *= _movement.facingDirection;
            _lean = Mathf.SmoothDamp(_lean, targetLean, ref _leanVel, leanSmoothTime);

            float targetSlopeTilt = 0f;
            if (_movement != null && _movement.isGrounded)
            {
                Vector3 n = _movement.groundNormal;
                int facing = _movement.facingDirection;
                // Example: a ground normal tilted 20° toward +X gives SignedAngle -20, so raw is
                // 17 with the default scale 0.85, inside the 25 limit.
                float raw = -Vector3.SignedAngle(Vector3.up, n, Vector3.forward) * slopeTiltScale;
                targetSlopeTilt = Mathf.Clamp(raw, -maxSlopeTilt, maxSlopeTilt) * facing;
            }
            _slopeTilt = Mathf.SmoothDamp(_slopeTilt, targetSlopeTilt, ref _slopeTiltVel, slopeTiltSmoothTime);

            rigTransform.localRotation = Quaternion.Euler(0f, 0f, _lean + _slopeTilt);
        }

        if (!PositionOverrideActive)
        {
            // Semi-implicit Euler step of a damped spring: velocity is updated first, then offset
            // from the new velocity.
            float vyAccel = (vel.y - _prevVelocity.y) / dt;
            float restoringAccel = -yLagSpringK * _rigYOffset - yLagSpringD * _rigYSpringVelocity;
            float forcingAccel = -vyAccel * yLagInertia;
            // Example: vy jumping from 0 to 10 in 0.02 s gives vyAccel 500 and forcing -550, so
            // from rest the spring velocity becomes -11 and the offset -0.22, dipping the rig.
            _rigYSpringVelocity += (restoringAccel + forcingAccel) * dt;
            _rigYOffset += _rigYSpringVelocity * dt;
            _rigYOffset = Mathf.Clamp(_rigYOffset, -maxYLag, maxYLag);

            _landingPushOffset = Mathf.SmoothDamp(_landingPushOffset, 0f, ref _landingPushVel, landingPushSmoothTime);

            float totalY = _rigYOffset + _landingPushOffset;
            rigTransform.localPosition = new Vector3(
                _rigOriginalPosition.x,
                _rigOriginalPosition.y + totalY,
                _rigOriginalPosition.z);
        }

        // Stored even when both overrides are active, so the acceleration is right on the first
        // frame an override ends.
        _prevVelocity = vel;
    }
}
