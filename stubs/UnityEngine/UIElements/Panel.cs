// Stand-in for the Unity engine: the UI document, its panel (focus, picking, the scheduler that the
// frame loop ticks), panel settings, style sheet assets and the vector painter (drawing nothing).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        private readonly IPanel _panel;
        internal Focusable focused;

        internal FocusController(IPanel panel) { _panel = panel; }

        /// <summary>The focused element, as long as it is still in this panel.</summary>
        public Focusable focusedElement => focused is VisualElement e && e.panel == _panel ? focused : null;
    }

    /// <summary>The panel of one UIDocument: its tree and the scheduled callbacks of the elements in it.</summary>
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();
        private static long _now;
        internal readonly List<Item> items = new List<Item>();

        // Items only exist in panels, so the scheduler joins the frame loop with the first panel.
        static Panel() => PlayerLoop.AfterLateUpdate += () => Tick((long)(Time.unscaledTime * 1000f));

        public Panel()
        {
            visualTree = new VisualElement();
            focusController = new FocusController(this);
            visualTree.SetPanel(this);
            All.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public VisualElement Pick(Vector2 point) => visualTree.Pick(point);

        /// <summary>Runs the scheduled callbacks that are due, in the panels that hold them.</summary>
        internal static void Tick(long nowMs)
        {
            _now = nowMs;
            foreach (var p in All.ToArray())
            {
                foreach (var item in p.items.ToArray()) item.Run(p);
            }
        }

        internal sealed class Item : IVisualElementScheduledItem
        {
            private readonly VisualElement _element;
            private readonly Action _action;
            private long _due, _interval = -1;

            public Item(VisualElement element, Action action)
            {
                _element = element;
                _action = action;
                _due = _now;
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                _due = _now + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                _interval = intervalMs;
                return this;
            }

            internal void Run(Panel p)
            {
                // Removed earlier in this tick, for instance with its element.
                if (!p.items.Contains(this) || _now < _due) return;
                if (_interval < 0)
                {
                    p.items.Remove(this);
                    _element.scheduled.Remove(this);
                }
                else _due = _now + Math.Max(_interval, 1);
                try
                {
                    _action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>The panel is not scaled, so panel and screen points are the same.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => screen;
    }

    public sealed class UIDocument : MonoBehaviour
    {
        private readonly Panel _panel = new Panel();

        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement => _panel.visualTree;

        private void OnDestroy() => Panel.All.Remove(_panel);
    }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public float match { get; set; }
    }

    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Draws nothing: nothing is rendered headless.</summary>
    public class Painter2D
    {
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 p) { }
        public void Arc(Vector2 c, float r, Angle start, Angle end) { }
        public void ClosePath() { }
        public void Fill() { }
        public void Stroke() { }
    }
}
