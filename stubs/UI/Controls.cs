// Stand-in for Unity's UGUI controls: Button (onClick) and Slider (clamped value, onValueChanged on change, set
// by the pointer).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A click raises onClick while the button is active and enabled.
        public virtual void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled) onClick.Invoke(); }

        // Runtime listeners are not copied by Instantiate.
        protected internal override void OnAfterClone() { base.OnAfterClone(); onClick = new ButtonClickedEvent(); }
    }

    public class Slider : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }

        float m_MinValue, m_MaxValue = 1f, m_Value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        // A press or drag sets the value from the pointer's place along the slider, left to right.
        public virtual void OnPointerDown(PointerEventData eventData) => OnDrag(eventData);
        public virtual void OnDrag(PointerEventData eventData)
        {
            var r = EventSystem.ScreenRect((RectTransform)transform);
            Set(Mathf.Lerp(m_MinValue, m_MaxValue, Mathf.InverseLerp(r.x, r.x + r.width, eventData.position.x)));
        }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }

        protected internal override void OnAfterClone() { base.OnAfterClone(); onValueChanged = new SliderEvent(); }
    }
}
