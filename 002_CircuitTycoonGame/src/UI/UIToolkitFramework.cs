/*
 * Provides static helpers that create UI Toolkit elements with USS classes already applied, and a
 * Window base class with a title header, a close button and a scrolling body. Subclasses fill Body
 * in Rebuild and update the shown values in Refresh. Closing goes through the owning UIRoot, which
 * calls back OnClosed. ShopWindow builds one row per useful part, sorted by name, and keeps a
 * per-row refresh action so that stock counts update without rebuilding the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>Small helpers for building UI Toolkit controls in code.</summary>
    public static class Ui
    {
        /// <summary>
        /// Applies the classes in the order given; with none it returns a bare element.
        /// </summary>
        public static VisualElement El(params string[] classes)
        {
            var e = new VisualElement();
            foreach (var c in classes) e.AddToClassList(c);
            return e;
        }

        /// <summary>
        /// Adds "row" after the caller's classes.
        /// </summary>
        public static VisualElement Row(params string[] classes)
        {
            var e = El(classes);
            e.AddToClassList("row");
            return e;
        }

        public static Label Text(string text, params string[] classes)
        {
            var l = new Label(text);
            foreach (var c in classes) l.AddToClassList(c);
            return l;
        }

        public static Button Btn(string text, Action onClick, params string[] classes)
        {
            // The caller's handler goes in through the constructor, and the click sound is added
            // to the same clicked event, so every button built here plays it.
            var b = new Button(onClick) { text = text };
            // Keyboard hotkeys drive the game, so buttons never take focus.
            b.focusable = false;
            b.clicked += () => AudioManager.Play("ui_click", 0.5f, 0.05f, 0.06f);
            b.AddToClassList("btn");
            foreach (var c in classes) b.AddToClassList(c);
            return b;
        }

        public static VisualElement Swatch(uint rgb)
        {
            var e = El("swatch");
            e.style.backgroundColor = Palette.ToColor(rgb);
            return e;
        }

        /// <summary>
        /// An item's picture by its id, falling back to a flat colour swatch.
        /// </summary>
        public static VisualElement ItemIcon(ItemDef item, float size = 32f)
        {
            var e = El("item-icon");
            e.style.width = size;
            e.style.height = size;
            // The size is set before the texture check, so the picture and the colour fallback
            // come out the same size.
            var tex = Resources.Load<Texture2D>("Icons/item_" + item.Id);
            if (tex != null) e.style.backgroundImage = new StyleBackground(tex);
            else e.style.backgroundColor = Palette.ToColor(item.Color);
            return e;
        }

        public static VisualElement Spacer()
        {
            var e = El("grow");
            // The spacer ignores picking so clicks in the gap reach what lies behind it.
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        /// <summary>A horizontal progress bar; set style width of the returned fill.</summary>
        public static VisualElement Progress(VisualElement parent, out VisualElement fill)
        {
            var bar = El("progress");
            fill = El("progress-fill");
            // The fill starts empty, and SetFill sets its width later.
            fill.style.width = Length.Percent(0);
            bar.Add(fill);
            parent.Add(bar);
            return bar;
        }

        public static void SetFill(VisualElement fill, float fraction)
        {
            // Clamping keeps the bar inside its track: 1.3 gives 100% and -0.2 gives 0%.
            fill.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
        }

        public static void Show(VisualElement e, bool visible)
        {
            // Switches display rather than visibility, so a hidden element takes no space in the
            // layout.
            e.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Let pointer events pass through this element to whatever is behind
        /// it - icons, labels and bars over a clickable row, so the row itself
        /// hovers and receives the click.
        /// </summary>
        public static T Ignore<T>(T e) where T : VisualElement
        {
            // Returns the same element so the call can wrap a constructor inline.
            e.pickingMode = PickingMode.Ignore;
            return e;
        }
    }

    /// <summary>
    /// One of the game-window panels.
    /// </summary>
    public abstract class Window
    {
        protected readonly UIRoot Owner;
        public readonly VisualElement Root;
        protected readonly VisualElement Body;
        private readonly Label _title;

        /// <summary>
        /// Subclasses clear and refill Body here. Refresh should only change values on elements
        /// this method built.
        /// </summary>
        public abstract void Rebuild();

        protected Window(UIRoot ui, string title, bool wide = false)
        {
            Owner = ui;
            Root = Ui.El("panel", "window");
            if (wide) Root.AddToClassList("window-wide");
            var header = Ui.El("window-header");
            _title = Ui.Text(title, "title");
            header.Add(_title);
            header.Add(Ui.Spacer());
            header.Add(Ui.Btn("X", Close, "btn-small"));
            Root.Add(header);
            // Only the body scrolls; the header with the title and the close button stays in
            // place.
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("window-body");
            Root.Add(scroll);
            // Body is the scroll view's content container, so whatever subclasses add to it
            // scrolls.
            Body = scroll.contentContainer;
        }

        /// <summary>
        /// Write-only, so a subclass can retitle the header after construction.
        /// </summary>
        protected string Title { set => _title.text = value; }

        public void Close() => Owner.CloseWindow(this);

        /// <summary>Refresh the values shown in a window that is already built.</summary>
        public virtual void Refresh() { }

        /// <summary>Called when the window is closed; release any subscriptions.</summary>
        public virtual void OnClosed() { }
    }

    /// <summary>
    /// The parts supplier.
    /// </summary>
    internal sealed class ShopWindow : Window
    {
        /// <summary>
        /// One action per part row, each updating that row's stock label. It is cleared together
        /// with Body so old rows are never refreshed.
        /// </summary>
        private readonly List<Action> _refresh = new List<Action>();

        public ShopWindow(UIRoot ui) : base(ui, "Parts Supplier", true) { }

        private GameState Game => Owner.Game;

        public override void Rebuild()
        {
            Body.Clear();
            _refresh.Clear();
            var econ = Game.Econ;
            // DeliveryTicks / 60 is integer division: 300 gives "5s" and 90 gives "1s". A
            // BulkDiscount of 0.15 prints as "15%".
            Body.Add(Ui.Text($"Deliveries take {econ.DeliveryTicks / 60}s. Orders of {econ.BulkDiscountQuantity}+ get {econ.BulkDiscount * 100:0}% off.", "muted"));
            foreach (var item in Game.UsefulParts().OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var row = Ui.El("list-row");
                row.Add(Ui.ItemIcon(item));
                var names = Ui.El("name-col");
                names.Add(Ui.Text(item.Name));
                names.Add(Ui.Text(item.Description, "muted"));
                row.Add(names);
                row.Add(Ui.Text(Money.Format(item.BuyPrice) + " ea", "num-col"));
                var stock = Ui.Text("", "num-col", "grow");
                row.Add(stock);
                foreach (var qty in new[] { 1, 10, 50, 200 })
                {
                    int q = qty;
                    // Each buy button passes its result to Report. Only a failure gives visible
                    // feedback; the stock label catches up on the next Refresh.
                    row.Add(Ui.Btn($"+{qty}", () => Report(Game.BuyParts(item.Id, q)), "btn-small"));
                }
                _refresh.Add(() =>
                {
                    // Parts on order appear in brackets after the stock count, e.g. "have 12
                    // (+50)". The brackets are left out when nothing is pending.
                    int pending = Game.Purchasing.PendingQuantity(item.Id);
                    stock.text = pending > 0
                        ? $"have {Game.Stockroom.Count(item.Id)} (+{pending})"
                        : $"have {Game.Stockroom.Count(item.Id)}";
                });
                Body.Add(row);
            }
        }

        private void Report(CommandResult result)
        {
            if (!result.Ok) Owner.Toast(result.Error, NoticeKind.Bad);
        }

        public override void Refresh()
        {
            // Does nothing until Rebuild has filled the list.
            foreach (var r in _refresh) r();
        }
    }
}
