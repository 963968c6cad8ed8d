// Stand-in for Unity's UnityEngine.EventSystems: the pointer handler interfaces and their event data, and an
// EventSystem that, each Update, raycasts the mouse against the screen-space UI and sends the pointer and drag events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Each Update reads the mouse and finds the topmost raycast-target graphic through RaycastTop
    /// and ScreenRect. It sends enter and exit when the hovered object changes, down on press, drag
    /// while held, and up and click on release. Handler resolves each event to the first active
    /// handler up the parent chain, and m_Pressed and m_Dragged carry a press into later frames.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        GameObject m_Hovered, m_Pressed, m_Dragged;
        Vector2 m_LastPosition;

        void Update()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            var data = new PointerEventData(this) { position = mouse.position.ReadValue() };
            var hit = RaycastTop(data.position);
            if (hit != m_Hovered)
            {
                Send<IPointerExitHandler>(m_Hovered, h => h.OnPointerExit(data));
                Send<IPointerEnterHandler>(hit, h => h.OnPointerEnter(data));
                m_Hovered = hit;
            }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                m_Pressed = Handler<IPointerClickHandler>(hit) != null ? hit : null;
                // Any movement after this press triggers drag calls, with no drag threshold and no
                // begin-drag event as there are in Unity.
                m_Dragged = hit;
                Send<IPointerDownHandler>(hit, h => h.OnPointerDown(data));
            }
            // A pointer moved while held drags what it pressed.
            else if (mouse.leftButton.isPressed && !data.position.Equals(m_LastPosition)) Send<IDragHandler>(m_Dragged, h => h.OnDrag(data));
            m_LastPosition = data.position;
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                Send<IPointerUpHandler>(hit, h => h.OnPointerUp(data));
                if (m_Pressed != null && Handler<IPointerClickHandler>(hit) == Handler<IPointerClickHandler>(m_Pressed))
                    Send<IPointerClickHandler>(hit, h => h.OnPointerClick(data));
                m_Pressed = null;
            }
        }

        // The first component up the hierarchy that handles the event, as Unity's event handlers are found.
        static Component Handler<T>(GameObject go)
        {
            for (var t = go?.transform; t != null; t = t.parent)
                foreach (var c in t.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return c;
            return null;
        }

        static void Send<T>(GameObject go, System.Action<T> call) where T : class
        {
            if (go == null) return;
            if (Handler<T>(go) is T handler) call(handler);
        }

        // The topmost raycast-target graphic under the point: highest canvas order, then last drawn.
        static GameObject RaycastTop(Vector2 point)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach (var g in Object.FindAll<Graphic>(false))
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget) continue;
                var canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.enabled) continue;
                if (g.GetComponentsInParent<CanvasGroup>().Any(cg => !cg.blocksRaycasts)) continue;
                if (!ScreenRect((RectTransform)g.transform).Contains(point)) continue;
                if (canvas.sortingOrder >= bestOrder) { best = g.gameObject; bestOrder = canvas.sortingOrder; }
            }
            return best;
        }

        /// <summary>A screen-space overlay RectTransform's rectangle in pixels (scale and rotation aside).</summary>
        public static Rect ScreenRect(RectTransform rt)
        {
            if (!(rt.parent is RectTransform parent) || rt.GetComponent<Canvas>() != null && parent.GetComponentInParent<Canvas>() == null)
                return new Rect(0f, 0f, Screen.width, Screen.height);
            var p = ScreenRect(parent);
            var min = new Vector2(p.x, p.y) + Vector2.Scale(p.size, rt.anchorMin) + rt.offsetMin;
            var max = new Vector2(p.x, p.y) + Vector2.Scale(p.size, rt.anchorMax) + rt.offsetMax;
            return new Rect(min, max - min);
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
}
