// Stand-in for URP's pipeline hooks and components: RenderPipelineManager camera events, camera data, Light2D.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // Called once a frame by the frame loop: each enabled camera of an active GameObject "renders", by depth.
        internal static void RenderFrame()
        {
            var cams = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
            Array.Sort(cams, (a, b) => a.depth.CompareTo(b.depth));
            var ctx = new ScriptableRenderContext();
            foreach (var cam in cams)
            {
                if (cam == null || !cam.isActiveAndEnabled) continue;
                beginCameraRendering?.Invoke(ctx, cam);
                endCameraRendering?.Invoke(ctx, cam);
            }
        }

        internal static void ResetState() { beginCameraRendering = null; endCameraRendering = null; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public class Light2D : MonoBehaviour { }
}
