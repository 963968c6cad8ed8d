// Stand-in for Unity's ParticleSystem: modules that write through, play state, and particle counts (no rendering).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component, IEngineTick
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // Constant, the larger of two constants, or the curve at t (0..1) times its multiplier.
            internal float Value(float t) => mode switch
            {
                ParticleSystemCurveMode.Constant => constant,
                ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(t) * curveMultiplier : curveMultiplier,
                _ => constantMax,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public Burst(float time, short minCount, short maxCount) { this.time = time; this.minCount = minCount; this.maxCount = maxCount; }
        }

        // Modules are handles onto the system: `var main = ps.main; main.loop = false;` changes ps.
        public sealed class MainModule
        {
            internal MainModule Copy() => (MainModule)MemberwiseClone();
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule
        {
            internal EmissionModule Copy() => (EmissionModule)MemberwiseClone();
            internal Burst[] m_Bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public void SetBursts(Burst[] bursts) => m_Bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }

        public sealed class ShapeModule
        {
            internal ShapeModule Copy() => (ShapeModule)MemberwiseClone();
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }

        public sealed class VelocityOverLifetimeModule
        {
            internal VelocityOverLifetimeModule Copy() => (VelocityOverLifetimeModule)MemberwiseClone();
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            internal ColorOverLifetimeModule Copy() => (ColorOverLifetimeModule)MemberwiseClone();
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class SizeOverLifetimeModule
        {
            internal SizeOverLifetimeModule Copy() => (SizeOverLifetimeModule)MemberwiseClone();
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public sealed class RotationOverLifetimeModule
        {
            internal RotationOverLifetimeModule Copy() => (RotationOverLifetimeModule)MemberwiseClone();
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        MainModule m_Main = new MainModule();
        EmissionModule m_Emission = new EmissionModule();
        ShapeModule m_Shape = new ShapeModule();
        VelocityOverLifetimeModule m_Velocity = new VelocityOverLifetimeModule();
        ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        RotationOverLifetimeModule m_Rotation = new RotationOverLifetimeModule();
        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_Velocity;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rotation;

        // Remaining life (seconds) of each live particle.
        List<float> m_Particles = new List<float>();
        bool m_Playing, m_Emitting, m_Paused, m_AwakePending = true;
        float m_RateAccumulator;

        public float time { get; set; }
        public int particleCount => m_Particles.Count;
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isEmitting => m_Emitting && !m_Paused;

        protected internal override void OnAddedInternal()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        protected internal override void OnAfterClone()
        {
            m_Main = m_Main.Copy();
            m_Emission = m_Emission.Copy();
            m_Emission.m_Bursts = (Burst[])m_Emission.m_Bursts.Clone();
            m_Shape = m_Shape.Copy();
            m_Velocity = m_Velocity.Copy();
            m_Color = m_Color.Copy();
            m_Size = m_Size.Copy();
            m_Rotation = m_Rotation.Copy();
            // A clone starts fresh and plays on its own awake when playOnAwake is set.
            m_Particles = new List<float>();
            m_Playing = m_Emitting = m_Paused = false;
            m_AwakePending = true;
            time = m_RateAccumulator = 0f;
        }

        void ForEach(bool withChildren, Action<ParticleSystem> action)
        {
            action(this);
            if (withChildren && gameObject != null)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                    if (ps != this) action(ps);
        }

        public void Play(bool withChildren = true) => ForEach(withChildren, ps => ps.PlaySelf());
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => ForEach(withChildren, ps => ps.StopSelf(stopBehavior));

        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++)
                m_Particles.Add(m_Main.startLifetime.Value(Progress));
            if (m_Particles.Count > 0) m_Playing = true;
        }

        float Progress => m_Main.duration > 0f ? Mathf.Clamp01(time / m_Main.duration) : 0f;

        void PlaySelf()
        {
            m_AwakePending = false;
            if (m_Paused) { m_Paused = false; return; }
            if (m_Emitting) return;
            m_Playing = m_Emitting = true;
            time = m_RateAccumulator = 0f;
        }

        void StopSelf(ParticleSystemStopBehavior behavior)
        {
            m_AwakePending = false;
            m_Emitting = m_Paused = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles.Clear();
            m_Playing = m_Particles.Count > 0;
            time = 0f;
        }

        void IEngineTick.EngineTick()
        {
            if (m_AwakePending) { m_AwakePending = false; if (m_Main.playOnAwake) PlaySelf(); }
            if (!m_Playing || m_Paused) return;
            float dt = Time.deltaTime;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
                if ((m_Particles[i] -= dt) <= 0f) m_Particles.RemoveAt(i);
            if (m_Emitting) Advance(dt);
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        // Emits over [time, time + dt): rate-over-time and the bursts whose time falls in that span.
        void Advance(float dt)
        {
            float start = time, end = time + dt, duration = Mathf.Max(m_Main.duration, 0.0001f);
            if (m_Emission.enabled)
            {
                m_RateAccumulator += Mathf.Max(0f, m_Emission.rateOverTime.Value(Progress)) * dt;
                int n = (int)m_RateAccumulator;
                m_RateAccumulator -= n;
                Emit(n);
                EmitBursts(start, Mathf.Min(end, duration));
            }
            if (end < duration) { time = end; return; }
            if (!m_Main.loop) { time = duration; m_Emitting = false; return; }
            time = end - duration;
            if (m_Emission.enabled) EmitBursts(0f, time);
        }

        void EmitBursts(float from, float to)
        {
            foreach (var b in m_Emission.m_Bursts)
                if (b.time >= from && b.time < to)
                    Emit(Random.Range(b.minCount, Mathf.Max(b.minCount, b.maxCount) + 1));
        }
    }
}
