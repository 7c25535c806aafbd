// Stand-in for the Unity engine: the UI Toolkit element tree, its callbacks and event dispatch,
// queries and the per-element scheduler. There is no layout engine: only placed elements have a rectangle.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public interface IEventHandler { }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(Type type, Action<EventBase> call, bool trickle)> _callbacks = new List<(Type, Action<EventBase>, bool)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            _callbacks.Add((typeof(TEventType), e => callback((TEventType)e), useTrickleDown == TrickleDown.TrickleDown));
        }

        internal void Invoke(EventBase e, bool trickle)
        {
            // A copy, so a callback that registers more callbacks doesn't break the loop.
            foreach (var (type, call, t) in _callbacks.ToArray())
            {
                if (t != trickle || type != e.GetType()) continue;
                // As in Unity, a failing callback is logged and the others still run.
                try
                {
                    call(e);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        public virtual void Focus() { }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private bool _enabledSelf = true;
        private Panel _panel;
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        internal readonly List<Panel.Item> scheduled = new List<Panel.Item>();

        private static readonly Rect NoLayout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => this;
        DisplayStyle IResolvedStyle.display => _style.display.value;
        public IPanel panel => _panel;
        public IVisualElementScheduler schedule => this;
        public StyleSheetSet styleSheets => new StyleSheetSet(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>Where Add, Insert, Clear, childCount and the indexer act; ScrollView moves it inward.</summary>
        public virtual VisualElement contentContainer => this;

        // Nothing lays the tree out, so sizes are unknown (NaN), as in Unity before the first layout. Only an
        // element placed by its inline left and top has a world rectangle: that one, sized by its inline
        // width and height, inside its parent's (or the panel's origin where the parent's is unknown).
        public Rect layout => NoLayout;
        public Rect worldBound
        {
            get
            {
                if (!_style.Placed) return NoLayout;
                var at = parent == null || float.IsNaN(parent.worldBound.x) ? new Rect() : parent.worldBound;
                return new Rect(at.x + _style.left.value.value, at.y + _style.top.value.value, _style.width.value.value, _style.height.value.value);
            }
        }
        public Rect contentRect => NoLayout;
        public Vector2 WorldToLocal(Vector2 p) => p;

        public int childCount => contentContainer._children.Count;
        public VisualElement this[int i] => contentContainer._children[i];
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();

        public void Add(VisualElement c) => Insert(contentContainer._children.Count, c);

        public void Insert(int i, VisualElement c)
        {
            var into = contentContainer;
            if (into != this)
            {
                into.Insert(i, c);
                return;
            }
            // An element has one parent: adding it elsewhere moves it.
            if (c.parent == this && _children.IndexOf(c) < i) i--;
            c.RemoveFromHierarchy();
            _children.Insert(i, c);
            c.parent = this;
            c.SetPanel(_panel);
        }

        public void Remove(VisualElement c)
        {
            if (c.parent != contentContainer) throw new ArgumentException("Not a child of this element.");
            c.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
            SetPanel(null);
        }

        public void Clear()
        {
            foreach (var c in contentContainer._children.ToArray()) c.RemoveFromHierarchy();
        }

        public void AddToClassList(string c) { if (!_classes.Contains(c)) _classes.Add(c); }
        public void RemoveFromClassList(string c) => _classes.Remove(c);
        public bool ClassListContains(string c) => _classes.Contains(c);

        public void EnableInClassList(string c, bool e)
        {
            if (e) AddToClassList(c);
            else RemoveFromClassList(c);
        }

        public void SetEnabled(bool v) => _enabledSelf = v;
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = parent; p != null; p = p.parent)
            {
                if (p is T t) return t;
            }
            return null;
        }

        public override void Focus()
        {
            if (focusable && _panel != null) _panel.focusController.focused = this;
        }

        /// <summary>Nothing is drawn headless, so there is nothing to repaint.</summary>
        public void MarkDirtyRepaint() { }

        /// <summary>
        /// Dispatches an event at this element: trickle-down callbacks from the root, then this
        /// element's, then (for bubbling events) bubble-up callbacks to the root, until stopped.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target = this;
            // A press gives the keyboard focus to the nearest focusable element under it, or to none.
            if (e is PointerDownEvent && _panel != null)
            {
                var f = this;
                while (f != null && !f.focusable) f = f.parent;
                _panel.focusController.focused = f;
            }
            var path = new List<VisualElement>();
            if (e.bubbles)
            {
                for (var p = parent; p != null; p = p.parent) path.Add(p);
            }
            // StopPropagation lets the current element's other callbacks run, but no further element's.
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Invoke(e, true);
            if (e.stopped) return;
            Invoke(e, true);
            Invoke(e, false);
            foreach (var p in path)
            {
                if (e.stopped) return;
                p.Invoke(e, false);
            }
        }

        internal IEnumerable<VisualElement> DescendantsAndSelf()
        {
            yield return this;
            foreach (var c in _children.ToArray())
            {
                foreach (var d in c.DescendantsAndSelf()) yield return d;
            }
        }

        internal VisualElement Pick(Vector2 point)
        {
            if (_style.display.value == DisplayStyle.None) return null;
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                var hit = _children[i].Pick(point);
                if (hit != null) return hit;
            }
            return pickingMode == PickingMode.Position && worldBound.Contains(point) ? this : null;
        }

        internal void SetPanel(Panel p)
        {
            if (_panel == p) return;
            _panel?.items.RemoveAll(scheduled.Contains);
            _panel = p;
            if (p != null)
            {
                p.items.AddRange(scheduled);
                SendEvent(new AttachToPanelEvent { destinationPanel = p });
            }
            foreach (var c in _children) c.SetPanel(p);
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action updateEvent)
        {
            var item = new Panel.Item(this, updateEvent);
            scheduled.Add(item);
            _panel?.items.Add(item);
            return item;
        }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return e.Query<T>(name, className).First();
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, x => (name == null || x.name == name) && (className == null || x.ClassListContains(className)));
        }
    }

    /// <summary>A search of an element and its descendants, in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly Func<T, bool> _match;

        internal UQueryBuilder(VisualElement root, Func<T, bool> match)
        {
            _root = root;
            _match = match;
        }

        public UQueryBuilder<T> Where(Func<T, bool> p)
        {
            var match = _match;
            return new UQueryBuilder<T>(_root, x => match(x) && p(x));
        }

        public T First()
        {
            foreach (var x in Matches()) return x;
            return null;
        }

        public void ForEach(Action<T> a)
        {
            foreach (var x in Matches()) a(x);
        }

        private IEnumerable<T> Matches()
        {
            foreach (var e in _root.DescendantsAndSelf())
            {
                if (e is T t && _match(t)) yield return t;
            }
        }
    }

    /// <summary>Which element holds each pointer; a capture is only a flag here.</summary>
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) return;
            // Taking the pointer from another element tells that element it lost it.
            Release(pointerId);
            Captures[pointerId] = handler;
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return Captures.TryGetValue(pointerId, out var h) && h == handler;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) Release(pointerId);
        }

        private static void Release(int pointerId)
        {
            if (!Captures.Remove(pointerId, out var h)) return;
            (h as VisualElement)?.SendEvent(new PointerCaptureOutEvent());
        }
    }
}
