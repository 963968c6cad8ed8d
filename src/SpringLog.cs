using System.Collections;
using UnityEngine;

/// <summary>
/// A log suspended from a tree branch by a spring hinge. When the player
/// lands on it the log swings via a Z-axis rotation around the branch
/// attachment point, following a damped response curve, then settles back
/// to rest.
///
/// The log stays pinned to its hinge point no matter how far it rotates.
///
/// Uses kinematic MoveRotation — no physics joints or spring constants needed.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class SpringLog : MonoBehaviour
{
    [Header("Hinge")]
    [Tooltip("Local-space position of the hinge point (the end bolted to the tree/wall). " +
             "The orange disc gizmo shows where this is in world space.")]
    [SerializeField] private Vector3 localHingeOffset = new Vector3(-4f, 0f, 0f);

    [Header("Dip")]
    [Tooltip("Peak dip angle in degrees at maximum impact speed.")]
    [SerializeField] private float maxDipAngle = 8f;

    [Tooltip("Dip response curve. X = 0–1 normalised time, Y = angle multiplier.\n" +
             "Slow onset, heavily damped, minimal overshoot — like a real wooden branch.")]
    [SerializeField] private AnimationCurve dipCurve = new AnimationCurve(
        new Keyframe(0.00f,  0.000f,  0f, 2.5f),   // slow onset
        new Keyframe(0.28f,  1.000f,  0f, 0f),     // gentle peak
        new Keyframe(0.58f,  0.070f,  0f, 0f),     // damped bounce
        new Keyframe(0.76f, -0.025f,  0f, 0f),     // minimal overshoot
        new Keyframe(1.00f,  0.000f,  0f, 0f));

    [Tooltip("Total animation duration in seconds.")]
    [SerializeField] private float dipDuration = 2.0f;

    [Tooltip("Flip rotation direction if the log dips the wrong way.")]
    [SerializeField] private bool flipDirection = false;

    // ---------------------------------------------------------------
    // Private
    // ---------------------------------------------------------------

    private Rigidbody _rb;
    private Vector3   _restPosition;
    private Quaternion _restRotation;
    private Vector3   _hingeWorld;
    private float     _currentAngle;
    private Coroutine _dipRoutine;

    // ---------------------------------------------------------------
    // Unity callbacks
    // ---------------------------------------------------------------

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();

        // Kinematic: no physics forces, no weird corrections.
        // We drive rotation entirely through MoveRotation/MovePosition.
        _rb.isKinematic  = true;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.useGravity   = false;
        _rb.constraints  = RigidbodyConstraints.None;

        // Capture rest state before any player interaction
        _restPosition = transform.position;
        _restRotation = transform.rotation;

        // Compute hinge world-space anchor
        _hingeWorld = _restPosition + _restRotation * localHingeOffset;
    }

    private void FixedUpdate()
    {
        // At an angle of exactly 0 the log is snapped back to its rest pose. This happens at the
        // end of DipRoutine, which sets the angle to 0.
        if (_currentAngle == 0f)
        {
            _rb.MovePosition(_restPosition);
            _rb.MoveRotation(_restRotation);
            return;
        }

        float sign = flipDirection ? -1f : 1f;

        // Rotate around the log's own Z axis.
        Vector3    logZ  = _restRotation * Vector3.forward;
        Quaternion sweep = Quaternion.AngleAxis(sign * _currentAngle, logZ);

        // Orbit the log's centre around the hinge so the hinge end stays pinned.
        Vector3    newPos = _hingeWorld + sweep * (_restPosition - _hingeWorld);
        Quaternion newRot = sweep * _restRotation;

        _rb.MovePosition(newPos);
        _rb.MoveRotation(newRot);
    }

    // ---------------------------------------------------------------
    // Public
    // ---------------------------------------------------------------

    /// <summary>
    /// Triggers the dip based on how fast the player was falling when they landed.
    /// </summary>
    public void Dip(float impactSpeed)
    {
        // An impact speed of 12 or more gives the full angle. Example: speed 6 with maxDipAngle 8
        // gives normalized 0.5 and a peak of lerp(3.6, 8, 0.5) = 5.8°.
        float normalized = Mathf.Clamp01(impactSpeed / 12f);
        // Even a soft landing produces a visible dip — minimum 45% of max angle
        float peakAngle  = Mathf.Lerp(maxDipAngle * 0.45f, maxDipAngle, normalized);

        GameAudioManager.Instance?.Play(GameAudioManager.Instance.springLogBounce, transform.position);

        // Stopping the old routine first keeps two coroutines from writing _currentAngle at once.
        // The new dip starts from the current angle, so it may jump.
        if (_dipRoutine != null) StopCoroutine(_dipRoutine);
        _dipRoutine = StartCoroutine(DipRoutine(peakAngle));
    }

    /// <summary>
    /// Called when the player jumps off. Replaces any running dip with a small
    /// upward spring rebound.
    /// </summary>
    public void Release(float upSpeed)
    {
        // Below 1.5 the landing dip that is already running is left as it is.
        if (upSpeed < 1.5f) return;

        // A negative angle mirrors the curve, so the log rises. Example: upSpeed 4 gives 1°, and
        // the result is capped at a quarter of maxDipAngle, which is 2° by default.
        float angle = Mathf.Clamp(upSpeed * 0.25f, 0f, maxDipAngle * 0.25f);
        if (_dipRoutine != null) StopCoroutine(_dipRoutine);
        _dipRoutine = StartCoroutine(DipRoutine(-angle));
    }

    // ---------------------------------------------------------------
    // Coroutine
    // ---------------------------------------------------------------

    private IEnumerator DipRoutine(float peakAngle)
    {
        float elapsed = 0f;

        while (elapsed < dipDuration)
        {
            // Time advances in Update, and FixedUpdate reads the most recent angle. A dipDuration
            // of 0 or less skips the loop and returns straight to rest.
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / dipDuration);
            // A curve value of exactly 0 at the start of the dip snaps the log to rest for that
            // physics step.
            _currentAngle = peakAngle * dipCurve.Evaluate(t);
            yield return null;
        }

        _currentAngle = 0f;
        _dipRoutine   = null;
    }
}
