// Stand-in for Unity's UGUI canvas components: Canvas, CanvasGroup, CanvasScaler, GraphicRaycaster (state only).
namespace UnityEngine
{
    /// <summary>
    /// Adding a Canvas makes the object's transform a RectTransform; its other values are only
    /// stored.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        protected internal override void OnAddedInternal() { base.OnAddedInternal(); gameObject.EnsureRectTransform(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour { }
    public class GraphicRaycaster : MonoBehaviour { }
}
