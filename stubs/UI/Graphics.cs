// Stand-in for Unity's UGUI graphics: Graphic, Image, RawImage (values kept; adding one makes the transform a RectTransform).
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;

        protected internal override void OnAddedInternal() { base.OnAddedInternal(); gameObject.EnsureRectTransform(); }
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
