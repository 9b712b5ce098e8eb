// Stand-in for the Unity engine (ui): not Unity's code. Written from the toolkit's calls; a UI Toolkit element tree without layout.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum SliderDirection { Horizontal }
    public enum LineCap { Butt, Round }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase<T> where T : EventBase<T>, new() { }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }
    public sealed class PointerDownEvent : EventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : EventBase<PointerUpEvent> { }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { }
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>> { public T newValue { get; internal set; } }

    public interface IPanel { VisualElement Pick(Vector2 point); }

    internal sealed class Panel : IPanel
    {
        readonly VisualElement root;

        internal Panel(VisualElement root) => this.root = root;

        /// No layout: only elements the host gave a rectangle (UnityStandIn.Ui.SetRect) can be hit.
        public VisualElement Pick(Vector2 point) => Pick(root, point);

        /// The last drawn element under the point that is shown and picks by position: children draw
        /// after their parent, later siblings after earlier ones; display none hides the whole branch.
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.value == DisplayStyle.None) return null;
            for (int i = e.children.Count - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(e.children[i], point);
                if (hit != null) return hit;
            }
            Rect? r = e.bound;
            bool inside = r.HasValue && point.x >= r.Value.xMin && point.x < r.Value.xMax && point.y >= r.Value.yMin && point.y < r.Value.yMax;
            return inside && e.pickingMode == PickingMode.Position ? e : null;
        }
    }

    public static class RuntimePanelUtils
    {
        /// Panels draw at scale 1: panel and screen coordinates agree.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class VisualElement
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly Dictionary<Type, List<Delegate>> callbacks = new Dictionary<Type, List<Delegate>>();
        /// Set on a UIDocument's root only, which spans the screen.
        internal Panel rootPanel;
        /// Where the host's layout put the element on the panel (UnityStandIn.Ui.SetRect); null: nowhere.
        internal Rect? bound;

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public int childCount => children.Count;
        public IStyle style { get; } = new InlineStyle();
        public bool enabledSelf { get; private set; } = true;
        public IPanel panel => parent != null ? parent.panel : rootPanel;
        public Rect layout => rootPanel != null ? new Rect(0f, 0f, Screen.width, Screen.height) : Rect.zero;
        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => Scheduler.Instance;

        public void Add(VisualElement child) => Insert(children.Count, child);

        public void Insert(int index, VisualElement element)
        {
            element.RemoveFromHierarchy();
            children.Insert(index, element);
            element.parent = this;
        }

        public void RemoveAt(int index)
        {
            children[index].parent = null;
            children.RemoveAt(index);
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void SetEnabled(bool value) => enabledSelf = value;
        public void MarkDirtyRepaint() { }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (!callbacks.TryGetValue(typeof(TEventType), out List<Delegate> list)) callbacks[typeof(TEventType)] = list = new List<Delegate>();
            list.Add(callback);
        }

        /// Runs this element's callbacks for the event; events do not travel the tree.
        internal void Send<TEventType>(TEventType evt) where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks.TryGetValue(typeof(TEventType), out List<Delegate> list))
                foreach (EventCallback<TEventType> callback in list.ToArray()) callback(evt);
        }
    }

    public static class UQueryExtensions
    {
        /// The first element, in depth-first order from e itself, of type T with the name given.
        public static T Q<T>(this VisualElement e, string name) where T : VisualElement
        {
            if (e is T match && e.name == name) return match;
            foreach (VisualElement child in e.children)
            {
                T found = child.Q<T>(name);
                if (found != null) return found;
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name) => e.Q<VisualElement>(name);
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label(string text = "") { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button(Action clickEvent = null) { clicked += clickEvent; }
        public event Action clicked;
        internal void Click() => clicked?.Invoke();
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).RegisterCallback(callback);
            return true;
        }
    }

    /// value stays within lowValue..highValue; a changed value raises ChangeEvent.
    public class Slider : VisualElement, INotifyValueChanged<float>
    {
        float low, high, current;

        public Slider(float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
        {
            low = start;
            high = end;
            current = start;
        }

        public float lowValue { get => low; set { low = value; SetValueWithoutNotify(current); } }
        public float highValue { get => high; set { high = value; SetValueWithoutNotify(current); } }

        public float value
        {
            get => current;
            set
            {
                float previous = current;
                SetValueWithoutNotify(value);
                if (current != previous) Send(new ChangeEvent<float> { newValue = current });
            }
        }

        public void SetValueWithoutNotify(float newValue) => current = Mathf.Clamp(newValue, Mathf.Min(low, high), Mathf.Max(low, high));
    }

    public class ScrollView : VisualElement { }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// Draws nothing.
    public class Painter2D
    {
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void Stroke() { }
        public void Fill() { }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
    }

    /// Runs each item once when its time (ms of Time.realtimeSinceStartup) has come, before LateUpdate.
    internal sealed class Scheduler : IVisualElementScheduler
    {
        internal static readonly Scheduler Instance = new Scheduler();
        static readonly List<Item> items = new List<Item>();

        static Scheduler()
        {
            UnityStandIn.Engine.Resetting += items.Clear;
            UnityStandIn.Engine.BeforeLateUpdate += Run;
        }

        static long Now => (long)Math.Round(Time.realtimeSinceStartup * 1000.0);

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new Item { action = updateEvent, due = Now };
            items.Add(item);
            return item;
        }

        static void Run()
        {
            foreach (Item item in items.ToArray())
                if (item.due <= Now && items.Remove(item)) item.action();
        }

        sealed class Item : IVisualElementScheduledItem
        {
            internal Action action;
            internal long due;

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                due = Now + delayMs;
                return this;
            }

            public void Pause() => items.Remove(this);
        }
    }

    /// Its root spans the screen and holds a copy of visualTreeAsset, made on enable (or when the asset is set while enabled).
    public sealed class UIDocument : MonoBehaviour
    {
        VisualTreeAsset tree;

        public VisualElement rootVisualElement { get; private set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => tree;
            set
            {
                tree = value;
                if (isActiveAndEnabled) Build();
            }
        }

        void OnEnable() => Build();

        void Build()
        {
            rootVisualElement = new VisualElement();
            rootVisualElement.rootPanel = new Panel(rootVisualElement);
            if (tree != null) tree.CloneTree(rootVisualElement);
        }
    }
}

namespace UnityStandIn
{
    public static class Ui
    {
        /// Gives an element its rectangle on the panel, as Unity's layout would: pixels from the top
        /// left of the screen. Panel picking finds it there while it is shown.
        public static void SetRect(VisualElement element, Rect rect) => element.bound = rect;

        /// A user's click: pointer down, up, clicked, capture out. Nothing happens on a disabled button.
        public static void Click(Button button)
        {
            if (Press(button)) Release(button);
        }

        /// Pointer down on a button that stays held; false (and nothing sent) on a disabled button.
        public static bool Press(Button button)
        {
            for (VisualElement e = button; e != null; e = e.parent)
                if (!e.enabledSelf) return false;
            button.Send(new PointerDownEvent());
            return true;
        }

        /// Lets a held button go: pointer up, clicked, capture out.
        public static void Release(Button button)
        {
            button.Send(new PointerUpEvent());
            button.Click();
            button.Send(new PointerCaptureOutEvent());
        }
    }
}
