// Stand-in for the Unity engine, not the engine: events, UI components and the event system that
// the scripts use. The host calls the pointer handlers the way the engine's input module would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var call in calls.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var call in calls.ToList()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData { }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        internal void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (var entry in triggers.ToList()) if (entry.eventID == id) entry.callback.Invoke(data);
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        private GameObject pointerOver;

        private void OnEnable() => current = this;

        /// <summary>
        /// Reports whether the last pointer event was not an exit and its target still exists,
        /// while the engine asks its input module whether the pointer is over a UI object now.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOver;

        /// <summary>A pointer event on a UI object, as the engine's input module sends it: the object's
        /// event triggers run, and a click on an active, interactable button invokes it.</summary>
        public void Pointer(GameObject target, EventTriggerType type)
        {
            pointerOver = type == EventTriggerType.PointerExit ? null : target;
            var data = new PointerEventData();
            // Triggers run only on the target itself, and even when they are disabled, whereas the
            // engine sends the event up to the nearest parent with a handler and skips disabled or
            // inactive components.
            foreach (var trigger in target.GetComponents<EventTrigger>()) trigger.Execute(type, data);
            var button = target.GetComponent<Button>();
            // The button's own enabled flag is not checked here; the engine clicks only an enabled
            // button.
            if (type == EventTriggerType.PointerClick && button && target.activeInHierarchy && button.interactable) button.onClick.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Image : Graphic { }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        [SerializeField] private float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] private bool m_WholeNumbers;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
        /// <summary>Clamped to the range and rounded when whole numbers; listeners hear only a change.</summary>
        public float value { get => m_Value; set => Set(value); }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        [UnityEngine.SerializeField] private string m_text = "";
        public string text { get => m_text; set => m_text = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
