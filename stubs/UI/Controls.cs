// Stand-in for Unity's UGUI controls: Button (onClick) and Slider (clamped value, onValueChanged on change).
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

    public class Slider : MonoBehaviour
    {
        public class SliderEvent : UnityEvent<float> { }

        float m_MinValue, m_MaxValue = 1f, m_Value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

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
