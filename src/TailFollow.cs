/*
 * Gives each tail bone its own angle and angular velocity, seeded in Awake from the bone's current
 * local Z and advanced each LateUpdate by a spring toward a target. Bones share that target except
 * for the wave phase. The per-bone arrays are sized once from tailBones in Awake and indexed in
 * step with it, and null slots are skipped in both methods.
 */
using UnityEngine;

// Drives the DEF-tail chain bones with a spring-damped local-Z angle made of a
// velocity lag plus a run wave. Runs at DefaultExecutionOrder 10 and keeps
// local X/Y intact.
[DefaultExecutionOrder(10)]
public class TailFollow : MonoBehaviour
{
    [Header("Bones — assign root → tip in order")]
    [Tooltip("Drag DEF-tail through DEF-tail.007 here in chain order.")]
    [SerializeField] private Transform[] tailBones;

    [Header("Physics Lag")]
    [Tooltip("How strongly each bone chases its target angle. Higher = stiffer.")]
    [SerializeField] private float stiffness = 18f;
    [Tooltip("Damping applied to bone angular velocity. Prevents oscillation.")]
    [SerializeField] private float damping = 6f;
    [Tooltip("Max angular speed each bone can reach (degrees/sec).")]
    [SerializeField] private float maxAngularSpeed = 420f;
    [Tooltip("How much body horizontal velocity contributes to tail deflection. Positive = tail lags behind (trails opposite to movement).")]
    [SerializeField] private float velocityInfluence = 2.2f;

    [Header("Run Wave")]
    [Tooltip("Amplitude of the sine wave in degrees. Controls how wide the wag is.")]
    [SerializeField] private float waveAmplitude = 22f;
    [Tooltip("How fast the sine wave cycles (Hz).")]
    [SerializeField] private float waveFrequency = 2.8f;
    [Tooltip("Phase offset between successive bones (radians). Higher = tighter, shorter wave pattern.")]
    [SerializeField] private float wavePhaseStep = 0.55f;
    [Tooltip("Speed threshold above which the run wave starts fading in.")]
    [SerializeField] private float runSpeedThreshold = 1f;
    [Tooltip("Speed at which the run wave reaches full amplitude.")]
    [SerializeField] private float runSpeedFull = 5f;

    private float[] _angularVelocities;
    private float[] _currentAngles;   // local Z angle we track

    private Rigidbody _rb;
    private float _waveTime;
    private const float WaveBlendSpeed = 4f;

    void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _angularVelocities = new float[tailBones.Length];
        _currentAngles = new float[tailBones.Length];
        for (int i = 0; i < tailBones.Length; i++)
        {
            if (tailBones[i] == null) continue;
            _currentAngles[i] = tailBones[i].localEulerAngles.z;
            // Wrapping above 180 keeps angles in -180..180, e.g. 350 becomes -10, so the spring
            // does not start by swinging the long way round.
            if (_currentAngles[i] > 180f) _currentAngles[i] -= 360f;
        }
    }

    void LateUpdate()
    {
        if (tailBones == null || tailBones.Length == 0) return;

        float dt = Time.deltaTime;

        // Horizontal velocity of the body — drives the velocity-lag component.
        float velX = (_rb != null) ? _rb.linearVelocity.x : 0f;
        float absVelX = Mathf.Abs(velX);

        // Run wave fades in above the run speed threshold.
        float runBlend = Mathf.InverseLerp(runSpeedThreshold, runSpeedFull, absVelX);
        // The wave clock advances even when runBlend is zero, so the wave resumes mid-cycle when
        // running starts.
        _waveTime += dt;

        for (int i = 0; i < tailBones.Length; i++)
        {
            if (tailBones[i] == null) continue;

            // Target angle = velocity lag + run wave.
            float velocityTarget = -velX * velocityInfluence;
            // The velocity target above is shared by all bones, e.g. velX 4 gives -8.8°. Each
            // bone's wave lags the previous one by 0.55 rad, so the wave travels from root to tip.
            float waveTarget = waveAmplitude * runBlend * Mathf.Sin(_waveTime * waveFrequency * Mathf.PI * 2f - i * wavePhaseStep);
            float rawTarget = velocityTarget + waveTarget;

            // Spring toward target.
            float delta = rawTarget - _currentAngles[i];
            _angularVelocities[i] += delta * stiffness * dt;
            // Each frame removes damping × dt of the velocity, e.g. 6 × 0.016 ≈ 10%.
            _angularVelocities[i] -= _angularVelocities[i] * damping * dt;
            _angularVelocities[i] = Mathf.Clamp(_angularVelocities[i], -maxAngularSpeed, maxAngularSpeed);
            _currentAngles[i] += _angularVelocities[i] * dt;

            // Apply the Z angle while preserving local X/Y.
            Vector3 e = tailBones[i].localEulerAngles;
            e.z = _currentAngles[i];
            tailBones[i].localEulerAngles = e;
        }
    }
}
