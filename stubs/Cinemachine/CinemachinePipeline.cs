// Stand-in for Cinemachine 3's camera pipeline: stages, camera state and extensions.
using UnityEngine;

namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }

        // Host API: clears the camera registry and the recorded impulses between tests.
        internal static void ResetState()
        {
            CinemachineVirtualCameraBase.ResetRegistry();
            CinemachineImpulseSource.ResetState();
        }
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;

        public Vector3 GetCorrectedPosition() => RawPosition + PositionCorrection;
        public Quaternion GetCorrectedOrientation()
        {
            var c = OrientationCorrection;
            return c.x == 0f && c.y == 0f && c.z == 0f && c.w == 0f ? RawOrientation : RawOrientation * c;
        }
    }

    public abstract class CinemachineExtension : MonoBehaviour
    {
        public CinemachineVirtualCameraBase ComponentOwner => GetComponent<CinemachineVirtualCameraBase>();

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        public virtual void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
    }
}
