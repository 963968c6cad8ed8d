using UnityEngine;

/// <summary>
/// Turns the character's model (flipTarget) to face Movement.facingDirection.
///
/// The model is mirrored through the sign of its local z scale (+ = facing right, − = facing
/// left), which turns over at turnSpeed so a flip reads as a quick turn. Its local rotation is
/// the base rotation: upright Euler(0, 90, 0), or the tilt that GravityShiftAbility sets
/// through OverrideBaseRotation while clinging.
/// </summary>
[RequireComponent(typeof(Movement))]
public class FacingDirectionRotator : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("The model transform that is turned and mirrored. Left empty, this object's first child is used (or this object without children).")]
    public Transform flipTarget;

    [Header("Turn")]
    [Tooltip("How fast the model turns from one facing to the other, in z-scale units per second (2 = one full turn). 0 turns at once.")]
    [SerializeField] private float turnSpeed = 14f;

    // ── Runtime state ─────────────────────────────────────────────────────────

    private static readonly Quaternion UprightRotation = Quaternion.Euler(0f, 90f, 0f);

    private Movement   _movement;
    private Quaternion _baseRotation = UprightRotation;
    private float      _scaleZ = 1f;   // size of flipTarget's z scale, kept while its sign flips
    private float      _facing = 1f;   // −1..1, moves toward Movement.facingDirection

    /// <summary>The base rotation the model holds now (upright, or the cling tilt).</summary>
    public Quaternion LockedRotation => _baseRotation;

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Awake()
    {
        _movement = GetComponent<Movement>();
        if (flipTarget == null)
            flipTarget = transform.childCount > 0 ? transform.GetChild(0) : transform;

        _scaleZ = Mathf.Abs(flipTarget.localScale.z) > 0.0001f ? Mathf.Abs(flipTarget.localScale.z) : 1f;
        _facing = _movement != null && _movement.facingDirection < 0 ? -1f : 1f;
        Apply();
    }

    private void LateUpdate()
    {
        if (_movement == null) return;
        float target = _movement.facingDirection < 0 ? -1f : 1f;
        _facing = turnSpeed > 0f
            ? Mathf.MoveTowards(_facing, target, turnSpeed * Time.deltaTime)
            : target;
        Apply();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Replaces the upright base rotation (GravityShiftAbility tilts the model onto surfaces with it).</summary>
    public void OverrideBaseRotation(Quaternion rotation)
    {
        _baseRotation = rotation;
        Apply();
    }

    /// <summary>Faces the given direction at once, skipping the turn.</summary>
    public void UnsuppressAndSnap(int facing)
    {
        _facing = facing < 0 ? -1f : 1f;
        Apply();
    }

    // ── Internals ─────────────────────────────────────────────────────────────

    private void Apply()
    {
        // Mid-turn the scale never reaches zero, so the model's matrix stays invertible; its sign
        // is the facing the turn is heading to.
        float z = Mathf.Abs(_facing) < 0.05f
            ? 0.05f * (_movement != null && _movement.facingDirection < 0 ? -1f : 1f)
            : _facing;

        Vector3 scale = flipTarget.localScale;
        scale.z = _scaleZ * z;
        flipTarget.localScale    = scale;
        flipTarget.localRotation = _baseRotation;
    }
}
