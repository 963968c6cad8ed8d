using UnityEngine;

/// <summary>
/// One-shot dirt burst for a menu button. MenuButton calls Burst() when the button is
/// pressed, by pointer or by keyboard confirm. Emits from the ParticleSystem on this
/// GameObject (or the one assigned), without touching its looping emission.
/// </summary>
public class DirtParticleEffect : MonoBehaviour
{
    [Header("Particles")]
    [Tooltip("Particle system the dirt is emitted from. Left empty, the one on this GameObject is used.")]
    [SerializeField] private ParticleSystem particles;
    [Tooltip("How many dirt particles one press throws.")]
    [SerializeField] private int burstCount = 24;

    private void Awake()
    {
        if (particles == null) particles = GetComponent<ParticleSystem>();
    }

    /// <summary>Throws one burst of dirt particles.</summary>
    public void Burst()
    {
        if (particles == null) return;
        particles.Emit(burstCount);
    }
}
