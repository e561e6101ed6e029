// Stand-in for UnityEngine's events, event-system handlers and uGUI widgets: components holding values, nothing draws.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Nothing in this stub sets current, unlike Unity, where an EventSystem becomes current
        /// when it is enabled.
        /// </summary>
        public static EventSystem current;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The argument is dropped here, while Unity's BaseEventData keeps it to answer
        /// currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public InputButton button;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity's interactable check also honours parent CanvasGroups, which this condition
            // leaves out.
            if (eventData.button == PointerEventData.InputButton.Left && interactable && enabled && gameObject.activeInHierarchy)
            {
                onClick.Invoke();
            }
        }

        // A clone gets its own empty event instead of sharing the original's.
        internal override void AfterClone()
        {
            onClick = new ButtonClickedEvent();
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }
}
