// Stand-in for Unity: UnityEngine.EventSystems (event system, event data, handler interfaces) and the Input System UI module.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

    /// <summary>
    /// This stub's MoveDirection has only Left, Right and None, so code that reads Up or Down will
    /// not compile; Unity's enum also has Up = 1 and Down = 3.
    /// </summary>
    public enum MoveDirection { Left = 0, Right = 2, None = 4 }

    public class BaseEventData
    {
        /// <summary>
        /// This stub ignores the event system argument and has no used flag or Use(); Unity's
        /// BaseEventData keeps the system and offers selectedObject, currentInputModule, used and
        /// Use().
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// There is no Middle button here; Unity's InputButton has Left, Right and Middle.
        /// </summary>
        public enum InputButton { Left, Right }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        // The UI's share of the frame (layout when canvases update, then dirty graphics) and its statics' reset.
        static UIBehaviour()
        {
            Canvas.willRenderCanvases += LayoutGroup.LayoutAll;
            Engine.Render += Graphic.RebuildAll;
            Engine.ResetDone += () => { EventSystem.systems.Clear(); Graphic.active.Clear(); LayoutGroup.active.Clear(); ContentSizeFitter.active.Clear(); };
        }
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        internal static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        public GameObject currentSelectedGameObject { get; private set; }
        bool selecting;
        PointerEventData pointerData;
        readonly List<GameObject> hovered = new List<GameObject>();

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer = null)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (selected == currentSelectedGameObject) return;
                var data = pointer ?? new BaseEventData(this);
                Send<IDeselectHandler>(currentSelectedGameObject, h => h.OnDeselect(data));
                currentSelectedGameObject = selected;
                Send<ISelectHandler>(currentSelectedGameObject, h => h.OnSelect(data));
            }
            finally { selecting = false; }
        }

        // Player helpers: what the input module does when the pointer is put on an object and pressed.
        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            var system = current;
            // Unity's input module raycasts to find what lies under the pointer. Click gives the
            // events to the target directly, so an object covered by another still gets the click.
            if (!system || !target || !target.activeInHierarchy) return;
            var data = system.Point(target);
            data.button = button;
            var click = system.Press(target, data);
            system.Release(target, data, click);
        }

        public static void Drag(GameObject from, GameObject to)
        {
            var system = current;
            if (!system || !from || !from.activeInHierarchy || !to || !to.activeInHierarchy) return;
            var data = system.Point(from);
            data.button = PointerEventData.InputButton.Left;
            var click = system.Press(from, data);
            system.Point(to);
            // Unity starts a drag only after the pointer has moved past the drag threshold, and it
            // first sends OnInitializePotentialDrag. Here any drag handler under the pressed
            // object begins at once, with no threshold and no such call.
            if (data.pointerDrag)
            {
                Send<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
                data.dragging = true;
                click = null;
                if (data.pointerPress != data.pointerDrag) { Send<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data)); data.pointerPress = null; }
                Send<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
            }
            system.Release(to, data, click);
        }

        public static void Select(GameObject target) => current?.SetSelectedGameObject(target);

        public static void Type(string text)
        {
            var selected = current ? current.currentSelectedGameObject : null;
            var field = selected ? selected.GetComponent<TMP_InputField>() : null;
            if (!field || !field.isFocused) throw new InvalidOperationException("No TMP_InputField is being edited.");
            foreach (char c in text) field.Key(c);
        }

        // Moves the pointer (and the mouse) onto the target: exit on what it leaves, enter on what it reaches.
        PointerEventData Point(GameObject target)
        {
            pointerData ??= new PointerEventData(this);
            if (target.transform is RectTransform rect)
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                pointerData.position = RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[2]) / 2);
                Mouse.current?.SetPosition(pointerData.position);
            }
            if (!pointerData.pointerEnter)
            {
                foreach (var go in hovered.ToArray()) Send<IPointerExitHandler>(go, h => h.OnPointerExit(pointerData));
                hovered.Clear();
            }
            if (pointerData.pointerEnter == target) return pointerData;
            Transform common = null;
            for (var a = pointerData.pointerEnter ? pointerData.pointerEnter.transform : null; a && !common; a = a.parent)
                for (var b = target.transform; b && !common; b = b.parent) if (a == b) common = a;
            for (var t = pointerData.pointerEnter ? pointerData.pointerEnter.transform : null; t && t != common; t = t.parent)
            { Send<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(pointerData)); hovered.Remove(t.gameObject); }
            pointerData.pointerEnter = target;
            for (var t = target.transform; t && t != common; t = t.parent)
            { Send<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(pointerData)); hovered.Add(t.gameObject); }
            return pointerData;
        }

        GameObject Press(GameObject target, PointerEventData data)
        {
            if (GetEventHandler<ISelectHandler>(target) != currentSelectedGameObject) SetSelectedGameObject(null, data);
            var click = GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data)) ?? click;
            data.pointerDrag = GetEventHandler<IDragHandler>(target);
            return click;
        }

        void Release(GameObject target, PointerEventData data, GameObject click)
        {
            Send<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            if (click && click == GetEventHandler<IPointerClickHandler>(target)) Send<IPointerClickHandler>(click, h => h.OnPointerClick(data));
            else if (data.dragging) ExecuteHierarchy<IDropHandler>(target, h => h.OnDrop(data));
            if (data.dragging) Send<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            data.pointerPress = data.pointerDrag = null; data.dragging = false;
        }

        // ExecuteEvents: a handler is an enabled component of an active object; the hierarchy
        // variants take the object itself or else its nearest parent that has one.
        static List<T> Handlers<T>(GameObject go)
        {
            var result = new List<T>();
            if (go && go.activeInHierarchy)
                foreach (var component in go.GetComponents<Component>())
                    if (component is T handler && (component is not Behaviour behaviour || behaviour.isActiveAndEnabled)) result.Add(handler);
            return result;
        }

        static bool Send<T>(GameObject go, Action<T> call)
        {
            var handlers = Handlers<T>(go);
            foreach (var handler in handlers)
                try { call(handler); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Count > 0;
        }

        static GameObject GetEventHandler<T>(GameObject go)
        {
            for (var t = go ? go.transform : null; t; t = t.parent) if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call)
        {
            var handler = GetEventHandler<T>(go);
            Send(handler, call);
            return handler;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// This module has an empty body, so mouse and keyboard state never become UI events; only the
    /// static EventSystem helpers send them. Unity's module reads the Input System and sends
    /// pointer, navigation and submit events itself.
    /// </summary>
    public class InputSystemUIInputModule : EventSystems.UIBehaviour { }
}
