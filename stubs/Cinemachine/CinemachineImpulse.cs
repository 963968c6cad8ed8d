// Stand-in for Cinemachine 3's impulses: sources record each impulse; listeners shake their camera with it.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineImpulseDefinition
    {
        public int ImpulseChannel = 1;
        public float ImpulseDuration = 0.2f;
    }

    public struct RecordedImpulse
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public int Channel;
        public float Time;
        public float Duration;
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition = new CinemachineImpulseDefinition();

        // Every impulse generated since the last reset, oldest first (the oldest are dropped past 1024).
        static readonly List<RecordedImpulse> s_Recorded = new List<RecordedImpulse>();
        public static IReadOnlyList<RecordedImpulse> Recorded => s_Recorded;
        internal static void ResetState() => s_Recorded.Clear();

        public void GenerateImpulse(Vector3 velocity)
        {
            if (s_Recorded.Count >= 1024) s_Recorded.RemoveAt(0);
            s_Recorded.Add(new RecordedImpulse
            {
                Position = transform.position, Velocity = velocity, Channel = ImpulseDefinition.ImpulseChannel,
                Time = Time.time, Duration = ImpulseDefinition.ImpulseDuration
            });
        }
    }

    // Adds each running impulse to the camera position at the Noise stage, fading linearly over its duration.
    public class CinemachineImpulseListener : CinemachineExtension
    {
        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Noise) return;
            var all = CinemachineImpulseSource.Recorded;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                float age = Time.time - all[i].Time;
                if (age > 10f) break;
                if (age >= 0f && age < all[i].Duration) state.PositionCorrection += all[i].Velocity * (1f - age / all[i].Duration);
            }
        }
    }
}
