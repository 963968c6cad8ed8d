// Stand-in for Cinemachine 3's brain: picks the live virtual camera, blends, and drives its own Camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, Linear }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }

        internal float Weight(float t)
        {
            t = Mathf.Clamp01(t);
            switch (Style)
            {
                case Styles.EaseInOut: return t * t * (3f - 2f * t);
                case Styles.EaseIn: return 1f - (1f - t) * (1f - t);
                case Styles.EaseOut: return t * t;
                case Styles.Cut: return 1f;
                default: return t;
            }
        }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        // The OutputChannels of the virtual cameras this brain sees.
        public OutputChannels ChannelMask = (OutputChannels)(-1);

        CinemachineVirtualCameraBase m_Live;
        CinemachineVirtualCameraBase m_BlendFrom;
        CameraState m_BlendFromState, m_Output;
        CinemachineBlendDefinition m_Blend;
        float m_BlendElapsed;
        bool m_Blending;

        public ICinemachineCamera ActiveVirtualCamera => m_Live != null ? m_Live : null;

        // The active and enabled camera on this brain's channels with the highest priority; ties go to the latest enabled.
        CinemachineVirtualCameraBase PickLive()
        {
            CinemachineVirtualCameraBase best = null;
            var all = CinemachineVirtualCameraBase.s_Enabled;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var v = all[i];
                if (v == null) { all.RemoveAt(i); continue; }
                if (!v.isActiveAndEnabled || (v.OutputChannel & ChannelMask) == 0) continue;
                if (best == null || v.EffectivePriority > best.EffectivePriority
                    || (v.EffectivePriority == best.EffectivePriority && v.m_EnableStamp > best.m_EnableStamp)) best = v;
            }
            return best;
        }

        void LateUpdate()
        {
            // Always scaled time on LateUpdate here; the real brain can ignore Time.timeScale and
            // can also update in FixedUpdate.
            float dt = Time.deltaTime;
            var live = PickLive();
            if (live != m_Live)
            {
                // Only DefaultBlend is used; the real brain can also pick a blend per camera pair
                // from its custom blends asset.
                bool blend = m_Live != null && live != null && DefaultBlend.Style != CinemachineBlendDefinition.Styles.Cut && DefaultBlend.Time > 0f;
                if (blend)
                {
                    // A blend interrupted mid-way starts again from what is on screen now.
                    m_BlendFrom = m_Blending ? null : m_Live;
                    m_BlendFromState = m_Output;
                    m_Blend = DefaultBlend;
                    m_BlendElapsed = 0f;
                }
                m_Blending = blend;
                m_Live = live;
            }
            if (m_Live == null) { m_Blending = false; return; }

            var state = m_Live.UpdateState(dt);
            var pos = state.GetCorrectedPosition();
            var rot = state.GetCorrectedOrientation();
            var lens = state.Lens;
            if (m_Blending)
            {
                if (m_BlendFrom != null && m_BlendFrom.isActiveAndEnabled) m_BlendFromState = m_BlendFrom.UpdateState(dt);
                m_BlendElapsed += dt;
                float w = m_Blend.Weight(m_BlendElapsed / m_Blend.Time);
                var from = m_BlendFromState;
                pos = Vector3.Lerp(from.GetCorrectedPosition(), pos, w);
                rot = Quaternion.Slerp(from.GetCorrectedOrientation(), rot, w);
                lens.FieldOfView = Mathf.Lerp(from.Lens.FieldOfView, lens.FieldOfView, w);
                lens.OrthographicSize = Mathf.Lerp(from.Lens.OrthographicSize, lens.OrthographicSize, w);
                if (m_BlendElapsed >= m_Blend.Time) { m_Blending = false; m_BlendFrom = null; }
            }

            m_Output = new CameraState { RawPosition = pos, RawOrientation = rot, OrientationCorrection = Quaternion.identity, Lens = lens };
            transform.SetPositionAndRotation(pos, rot);
            var cam = GetComponent<Camera>();
            if (cam != null) { cam.fieldOfView = lens.FieldOfView; cam.orthographicSize = lens.OrthographicSize; }
        }
    }
}
