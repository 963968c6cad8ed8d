using UnityEngine;

/// <summary>
/// Bends a bush sprite proportionally to player speed, with a
/// damped spring return when the player leaves.
///
/// Attach to each bush GameObject alongside a Collider (trigger).
/// Requires the bush material to expose an _InteractionOffset property.
///
/// How it works:
///   Each frame while the player is inside the trigger, the target tip offset
///   is computed from the player Rigidbody's horizontal velocity, clamped to
///   [-maxDisplacement, +maxDisplacement]. A spring equation drives the
///   displacement toward that target. Once it settles near zero with no
///   player inside, the shader write is skipped.
/// </summary>
[RequireComponent(typeof(Collider))]
public class BushInteraction : MonoBehaviour
{
    // ── Push Feel ─────────────────────────────────────────────────────────
    [Header("Push Feel")]
    [Tooltip("How far the bush bends per unit of player speed (world units).")]
    [Range(0f, 1f)]
    public float pushStrength = 0.25f;

    [Tooltip("Maximum horizontal displacement regardless of player speed.")]
    [Range(0f, 1f)]
    public float maxDisplacement = 0.40f;

    // ── Spring Physics ────────────────────────────────────────────────────
    [Header("Spring Physics")]
    [Tooltip("Spring stiffness — higher = snappier return.")]
    [Range(1f, 50f)]
    public float springStiffness = 18f;

    [Tooltip("Damping ratio — lower = more bounce, higher = faster settle. ~0.4 feels natural.")]
    [Range(0f, 2f)]
    public float dampingRatio = 0.4f;

    // ── Shader ────────────────────────────────────────────────────────────
    private static readonly int InteractionOffsetId =
        Shader.PropertyToID("_InteractionOffset");

    // ── Runtime State ─────────────────────────────────────────────────────
    private SpriteRenderer[]       _renderers;
    private MaterialPropertyBlock  _mpb;
    private Rigidbody              _playerRb;

    private bool  _playerInside;
    private float _displacement;   // current spring output
    private float _springVelocity; // spring velocity

    // ─────────────────────────────────────────────────────────────────────

    private void Awake()
    {
        _renderers = GetComponentsInChildren<SpriteRenderer>(false);
        _mpb       = new MaterialPropertyBlock();
    }

    private void OnDisable()
    {
        // Guard against leaked state if disabled while player is inside
        _playerInside    = false;
        _playerRb        = null;
        _springVelocity  = 0f;
        _displacement    = 0f;
        // Clears the shader offset so a bush disabled mid-bend does not stay bent.
        PushDisplacement(0f);
    }

    private void Update()
    {
        // 1. Compute target displacement
        float target = 0f;
        if (_playerInside && _playerRb != null)
        {
            // The bend target follows the player's signed horizontal speed, e.g. a speed of 4 ×
            // 0.25 gives 1.0, clamped to 0.4.
            target = Mathf.Clamp(
                _playerRb.linearVelocity.x * pushStrength,
                -maxDisplacement,
                 maxDisplacement);
        }

        // 2. Spring / damper step
        float omega  = 2f * Mathf.Sqrt(springStiffness) * dampingRatio;
        float force  = (target - _displacement) * springStiffness;
        _springVelocity  += force * Time.deltaTime;
        _springVelocity  *= Mathf.Exp(-omega * Time.deltaTime);
        // Velocity is updated before position (semi-implicit Euler), which stays stable at the
        // frame rate's time step.
        _displacement    += _springVelocity * Time.deltaTime;

        // 3. Snap to rest when settled (velocity near zero)
        if (Mathf.Abs(_displacement) < 0.0005f &&
            Mathf.Abs(_springVelocity)  < 0.001f)
        {
            _displacement   = 0f;
            _springVelocity = 0f;
            // A settled bush still writes zero while the player is inside; it skips the write only
            // when it is empty and at rest.
            if (!_playerInside) return; // skip MPB write when at rest with no player
        }

        // 4. Push to shader
        PushDisplacement(_displacement);
    }

    // ── Trigger Events ────────────────────────────────────────────────────

    private void OnTriggerEnter(Collider other)
    {
        // The rigidbody comes from the collider or its parents; a collider with neither is ignored
        // even if it is tagged Player.
        var rb = other.attachedRigidbody
               ?? other.GetComponentInParent<Rigidbody>();
        if (rb == null) return;
        if (!IsPlayer(other.transform)) return;

        _playerRb       = rb;
        _playerInside   = true;

        GameAudioManager.Instance?.Play(
            GameAudioManager.Instance.bushRustle,
            transform.position);
    }

    private void OnTriggerExit(Collider other)
    {
        if (_playerRb == null) return;

        var rb = other.attachedRigidbody
               ?? other.GetComponentInParent<Rigidbody>();
        // Only the same rigidbody that entered clears the state, so other objects leaving do not
        // reset the bend.
        if (rb != _playerRb) return;

        _playerInside = false;
        _playerRb     = null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    /// <summary>
    /// Climbs the transform hierarchy until a "Player" tag is found or the root is reached.
    /// </summary>
    private static bool IsPlayer(Transform t)
    {
        while (t != null)
        {
            if (t.CompareTag("Player")) return true;
            t = t.parent;
        }
        return false;
    }

    private void PushDisplacement(float value)
    {
        foreach (var sr in _renderers)
        {
            if (sr == null) continue;
            // The existing block is read first so other per-renderer properties are kept while the
            // offset is overwritten.
            sr.GetPropertyBlock(_mpb);
            _mpb.SetFloat(InteractionOffsetId, value);
            sr.SetPropertyBlock(_mpb);
        }
    }
}
