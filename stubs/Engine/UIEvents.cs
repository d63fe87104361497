// Stand-in for Unity's event system (UnityEngine.EventSystems): the live EventSystem holds the selection
// and ExecuteEvents calls a handler interface on the target's enabled components.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Base for the selection-holding EventSystem, which registers itself while enabled, and for
    /// the ExecuteEvents dispatch it uses to tell targets they were deselected or selected.
    /// </summary>
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
    public interface IEventSystemHandler { }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public enum MoveDirection { Left, Up, Right, Down, None }
    public class BaseEventData
    {
        internal readonly EventSystem eventSystem;
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    }
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
    // The first enabled EventSystem is the current one.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject m_selected;
        bool m_selecting;
        public static EventSystem current => s_systems.Find(system => system);
        public GameObject currentSelectedGameObject => m_selected;
        public void SetSelectedGameObject(GameObject selected)
        {
            // A nested call made while a selection change is running is dropped silently here,
            // whereas Unity logs an error before returning.
            if (m_selecting || selected == m_selected) return;
            m_selecting = true;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute<IDeselectHandler>(m_selected, data, (handler, d) => handler.OnDeselect(d));
            m_selected = selected;
            ExecuteEvents.Execute<ISelectHandler>(m_selected, data, (handler, d) => handler.OnSelect(d));
            m_selecting = false;
        }
        protected override void OnEnable() { s_systems.Add(this); }
        protected override void OnDisable() { s_systems.Remove(this); }
    }
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (handler, data) => handler.OnSubmit(data);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (handler, data) => handler.OnMove((AxisEventData)data);
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target) return false;
            var handlers = new List<T>();
            foreach (var component in target.GetComponents<Component>())
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled)) handlers.Add(handler);
            // An exception thrown by one handler here stops the remaining handlers and reaches the
            // caller, whereas Unity catches and logs it per handler.
            foreach (var handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }
    }
}
