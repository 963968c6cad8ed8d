// Stand-in for Cinemachine 3's virtual cameras: priority, lens, follow target and the position composer.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct PrioritySettings
    {
        public bool Enabled;
        public int Value;
        public static implicit operator PrioritySettings(int value) => new PrioritySettings { Enabled = true, Value = value };
    }

    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
    }

    // Which brains see a camera (a brain sees the cameras whose OutputChannel is in its ChannelMask).
    [System.Flags]
    public enum OutputChannels { Default = 1, Channel01 = 2, Channel02 = 4, Channel03 = 8 }

    public interface ICinemachineCamera { }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public PrioritySettings Priority;
        public OutputChannels OutputChannel = OutputChannels.Default;

        // Cameras active and enabled, with the order they were enabled in (latest wins priority ties).
        internal static readonly List<CinemachineVirtualCameraBase> s_Enabled = new List<CinemachineVirtualCameraBase>();
        static int s_Stamp;
        internal int m_EnableStamp;
        int m_Frame = int.MinValue;
        CameraState m_State;

        internal static void ResetRegistry() { s_Enabled.Clear(); s_Stamp = 0; }
        internal int EffectivePriority => Priority.Enabled ? Priority.Value : 0;

        void OnEnable() { s_Enabled.Remove(this); s_Enabled.Add(this); m_EnableStamp = ++s_Stamp; }
        void OnDisable() => s_Enabled.Remove(this);
        void OnDestroy() => s_Enabled.Remove(this);

        internal virtual CameraState BuildRawState() => new CameraState
        {
            RawPosition = transform.position, RawOrientation = transform.rotation,
            OrientationCorrection = Quaternion.identity, Lens = new LensSettings { FieldOfView = 40f, OrthographicSize = 10f }
        };

        // Runs the pipeline once a frame: raw state, then each enabled extension for Body, Aim, Noise, Finalize.
        // deltaTime is -1 when the camera was not updated on the previous frame, as after going live.
        internal CameraState UpdateState(float deltaTime)
        {
            int frame = Time.frameCount;
            if (m_Frame == frame) return m_State;
            if (m_Frame != frame - 1) deltaTime = -1f;
            m_Frame = frame;
            var state = BuildRawState();
            var extensions = GetComponents<CinemachineExtension>();
            for (var stage = CinemachineCore.Stage.Body; stage <= CinemachineCore.Stage.Finalize; stage++)
                foreach (var ext in extensions)
                    if (ext != null && ext.enabled) ext.InvokePostPipelineStageCallback(this, stage, ref state, deltaTime);
            return m_State = state;
        }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = new LensSettings { FieldOfView = 40f, OrthographicSize = 10f };
        public Transform Follow;

        // With a Follow target and a position composer, the camera sits CameraDistance behind the target
        // (plus TargetOffset) along its own forward, and its transform follows.
        internal override CameraState BuildRawState()
        {
            var state = base.BuildRawState();
            state.Lens = Lens;
            var composer = GetComponent<CinemachinePositionComposer>();
            if (composer != null && composer.enabled && Follow != null)
            {
                state.RawPosition = Follow.position + composer.TargetOffset - state.RawOrientation * Vector3.forward * composer.CameraDistance;
                transform.position = state.RawPosition;
            }
            return state;
        }
    }

    public class CinemachinePositionComposer : MonoBehaviour
    {
        public Vector3 TargetOffset;
        public float CameraDistance = 10f;
        // Seconds the camera takes to catch up with the target on each axis (kept, not applied here).
        public Vector3 Damping = Vector3.one;
    }
}
