/*
 * Shows a compact panel of the accepted orders, sorted by nearest deadline, each with a progress
 * bar, a delivered count and a countdown. Refresh is meant to be called repeatedly: it rebuilds
 * the rows only when the list of active order ids changes, and otherwise just updates the bar
 * widths, counts and timers in place. The panel is hidden while there are no active orders, and
 * nothing happens while there is no game.
 */
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// The left-dock panel that keeps customer orders visible without opening a window: one row per accepted order,
/// how many of it have been delivered, and what's left of the deadline. The panel hides itself
/// while no order is taken. The time turns red once less than half a day is left.
/// </summary>
internal sealed class OrderTracker
{
    public readonly VisualElement Root;
    private readonly UIRoot _ui;
    private readonly Label _header;
    private readonly VisualElement _rows;
    /// <summary>
    /// Starts null so the first Refresh with a game always builds the rows.
    /// </summary>
    private string? _signature;
    /// <summary>
    /// Holds the live widgets for each built row, so later refreshes can update them without
    /// rebuilding.
    /// </summary>
    private readonly List<(CustomerOrder Order, VisualElement Fill, Label Progress, Label Timer)> _shown = new();

    public OrderTracker(UIRoot ui)
    {
        _ui = ui;
        Root = Ui.El("panel", "goal-tracker", "order-tracker");

        VisualElement header = Ui.Row();
        _header = Ui.Text("", "goal-header", "grow");
        header.Add(_header);
        header.Add(Ui.Btn("Open", () => _ui.OpenWindow(new OrdersWindow(_ui, true)), "btn-small"));
        Root.Add(header);

        _rows = Ui.El();
        Root.Add(_rows);
        // If the game is still null here, no rows are built until a later Refresh finds one.
        Refresh();
    }

    public void Refresh()
    {
        GameState? game = _ui.Game;
        if (game == null)
            return;
        List<CustomerOrder> active = game.ActiveOrders.OrderBy(o => o.EndTick).ToList();
        Root.style.display = active.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        _header.text = "ORDERS  " + active.Count + " / " + game.MaxActiveOrders;

        // Ids joined in deadline order, so the rows are rebuilt when an order is added, removed or
        // reordered, but not when only progress changes.
        string signature = string.Join(",", active.Select(o => o.Id));
        if (signature != _signature)
        {
            _signature = signature;
            _rows.Clear();
            _shown.Clear();
            foreach (CustomerOrder order in active)
            {
                VisualElement row = Ui.El("goal-row");
                VisualElement head = Ui.Row();
                head.Add(Ui.Text(order.Quantity + " " + game.Content.Item(order.Item).Name, "goal-title", "grow"));
                head.Add(Ui.Text(Money.Format(order.Total), "goal-reward"));
                row.Add(head);

                VisualElement bar = Ui.Row();
                VisualElement track = Ui.El("goal-bar", "grow");
                VisualElement fill = Ui.El("goal-fill");
                track.Add(fill);
                bar.Add(track);
                Label progress = Ui.Text("", "goal-count");
                bar.Add(progress);
                row.Add(bar);

                Label timer = Ui.Text("", "goal-count", "order-time");
                row.Add(timer);
                _rows.Add(row);
                _shown.Add((order, fill, progress, timer));
            }
        }

        foreach ((CustomerOrder order, VisualElement fill, Label progress, Label timer) in _shown)
        {
            // The Quantity check avoids dividing by zero. For example, 3 delivered of 12 gives a
            // 25% fill.
            fill.style.width = Length.Percent(order.Quantity > 0 ? (100f * order.Delivered / order.Quantity) : 0f);
            progress.text = order.Delivered + " / " + order.Quantity;
            timer.text = order.Customer + "  ·  " + OrdersWindow.TimeLeft(game, order.EndTick) + " left";
            // With 10800 ticks per day, 5400 is half a day. A deadline that has already passed
            // gives a negative gap and stays red.
            timer.EnableInClassList("bad", order.EndTick - game.Tick < 5400L);
        }
    }
}
