using UnityEngine;

[RequireComponent(typeof(Collider))]
public class VineInteraction : MonoBehaviour
{
    static readonly int InteractionOffsetId = Shader.PropertyToID("_InteractionOffset");
    static readonly int PivotFromTopId      = Shader.PropertyToID("_PivotFromTop");

    [Header("Push Feel")]
    [Tooltip("How far the vine tips bend per unit of player speed (world units).")]
    [Range(0f, 1f)] public float pushStrength = 0.25f;

    [Tooltip("Maximum horizontal displacement regardless of player speed.")]
    [Range(0f, 1f)] public float maxDisplacement = 0.4f;

    [Header("Spring Physics")]
    [Tooltip("Spring stiffness — higher = snappier return.")]
    [Range(1f, 50f)] public float springStiffness = 18f;

    [Tooltip("Damping ratio — lower = more bounce, higher = faster settle. ~0.4 feels natural.")]
    [Range(0f, 2f)] public float dampingRatio = 0.4f;

    SpriteRenderer[]       _renderers;
    MaterialPropertyBlock  _mpb;

    /// <summary>
    /// Tracks only one player at a time; a second body entering replaces the first.
    /// </summary>
    Rigidbody _playerRb;
    bool      _playerInside;
    float     _displacement;
    float     _springVelocity;

    void Awake()
    {
        _renderers = GetComponentsInChildren<SpriteRenderer>();
        _mpb = new MaterialPropertyBlock();
    }

    void OnDisable()
    {
        _playerInside   = false;
        _playerRb       = null;
        _springVelocity = 0f;
        _displacement   = 0f;
        PushDisplacement(0f);
    }

    void Update()
    {
        float target = 0f;

        if (_playerInside && _playerRb != null)
        {
            float playerVelX = _playerRb.linearVelocity.x;
            // Example: a speed of 3 at strength 0.25 gives 0.75, which is clamped to 0.4.
            target = Mathf.Clamp(playerVelX * pushStrength, -maxDisplacement, maxDisplacement);
        }

        // Spring: accelerate towards target, then damp.
        float dampingCoeff = 2f * Mathf.Sqrt(springStiffness) * dampingRatio;
        float spring  = (target - _displacement) * springStiffness;
        _springVelocity += spring * Time.deltaTime;
        // Damping is applied as exponential decay, so it depends less on frame rate than
        // subtracting a term each frame.
        _springVelocity *= Mathf.Exp(-dampingCoeff * Time.deltaTime);
        _displacement   += _springVelocity * Time.deltaTime;

        // Settle and skip shader update when at rest (avoids SetPropertyBlock every frame).
        if (Mathf.Abs(_displacement) < 0.0005f && Mathf.Abs(_springVelocity) < 0.001f)
        {
            _displacement   = 0f;
            _springVelocity = 0f;
            // With the player inside, the zero is still sent every frame; outside, the last value
            // written before settling stays on the renderers.
            if (!_playerInside) return;
        }

        PushDisplacement(_displacement);
    }

    void OnTriggerEnter(Collider other)
    {
        // attachedRigidbody is null when the collider lives on a child (common for player
        // hitboxes) — fall back to GetComponentInParent so child-collider players are caught too.
        Rigidbody rb = other.attachedRigidbody ?? other.GetComponentInParent<Rigidbody>();
        if (rb == null || !IsPlayer(other.transform)) return;
        _playerRb     = rb;
        _playerInside = true;

        // Play a one-shot rustle. Uses the vine's position rather than the player's so
        // the sound blooms from the plant itself.
        GameAudioManager.Instance?.Play(GameAudioManager.Instance.vineRustle, transform.position);
    }

    void OnTriggerExit(Collider other)
    {
        if (_playerRb == null) return;
        Rigidbody rb = other.attachedRigidbody ?? other.GetComponentInParent<Rigidbody>();
        // Other colliders leaving, and other colliders belonging to the same player, are ignored
        // only if they have a different rigidbody.
        if (rb != _playerRb) return;
        _playerInside = false;
        _playerRb     = null;
    }

    // Walk the hierarchy in case the tagged object uses the child-collider pattern.
    static bool IsPlayer(Transform t)
    {
        for (; t != null; t = t.parent)
            if (t.CompareTag("Player")) return true;
        return false;
    }

    void PushDisplacement(float value)
    {
        foreach (var sr in _renderers)
        {
            if (sr == null) continue;
            sr.GetPropertyBlock(_mpb);
            // Both this and VineSway write PivotFromTop as 1; the block is read first so the wind
            // values VineSway set are kept.
            _mpb.SetFloat(PivotFromTopId, 1f);
            _mpb.SetFloat(InteractionOffsetId, value);
            sr.SetPropertyBlock(_mpb);
        }
    }
}
