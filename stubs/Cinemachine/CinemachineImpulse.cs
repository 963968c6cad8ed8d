// Stand-in for Cinemachine 3's impulses: sources record each impulse; listeners shake their camera with those on their channels.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineImpulseDefinition
    {
        public int ImpulseChannel = 1;
    }

    public struct RecordedImpulse
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public int Channel;
        public float Time;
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
                Time = Time.time
            });
        }
    }

    // Adds each running impulse on its channels (a bit mask, as ImpulseChannel is) to the camera position at the
    // Noise stage, fading linearly over 0.2 s.
    public class CinemachineImpulseListener : CinemachineExtension
    {
        const float Duration = 0.2f;
        public int ChannelMask = 1;

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Noise) return;
            var all = CinemachineImpulseSource.Recorded;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                float age = Time.time - all[i].Time;
                if (age > 10f) break;
                if (age >= 0f && age < Duration && (all[i].Channel & ChannelMask) != 0) state.PositionCorrection += all[i].Velocity * (1f - age / Duration);
            }
        }
    }
}
