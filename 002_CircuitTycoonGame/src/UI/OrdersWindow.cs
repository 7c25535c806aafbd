/*
 * Has two tabs: offers the player can accept or decline, and accepted orders with live progress.
 * Rebuild recreates the whole body from the game state and stores one update closure per row in
 * _refresh. Refresh rebuilds only when the set of orders or their accepted flags change, then runs
 * every closure so the timers and counts keep moving. Accept and Decline both go through Report,
 * which shows any error as a toast and then rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// Offers the player can take, with the item, the bulk size, what each unit pays, the bonus for
/// finishing, and how long until the offer ends; and a second tab with the accepted orders,
/// their delivery progress, the time left and how many of the item the stockroom holds.
/// </summary>
internal sealed class OrdersWindow : Window
{
    private string? _signature;
    /// <summary>
    /// Static, so the chosen tab is shared by every instance and carries over the next time the
    /// window is opened.
    /// </summary>
    private static bool _activeTab;
    private readonly List<Action> _refresh = new();

    public OrdersWindow(UIRoot ui, bool activeTab = false) : base(ui, "Customer Orders", wide: true)
    {
        // Only ever forces the Active tab. Passing false keeps whichever tab was last shown.
        if (activeTab)
            _activeTab = true;
    }

    private GameState Game
        => Owner.Game!;

    /// <summary>
    /// Adds the accepted flag, so accepting an offer changes the signature even when the set of ids
    /// stays the same.
    /// </summary>
    private string Signature()
        => string.Join(",", Game.CustomerOrders.Select(o => o.Id + (o.Accepted ? "a" : "o")));

    public override void Rebuild()
    {
        Body.Clear();
        _refresh.Clear();
        // Stored before building so the next Refresh does not rebuild straight away.
        _signature = Signature();
        int active = Game.ActiveOrders.Count();

        VisualElement tabs = Ui.Row("window-tabs");
        Button offers = Ui.Btn("Offers (" + Game.OrderOffers.Count() + ")", () => SwitchTab(false), "window-tab");
        Button activeTabButton = Ui.Btn("Active (" + active + " / " + Game.MaxActiveOrders + ")", () => SwitchTab(true), "window-tab");
        offers.EnableInClassList("btn-selected", !_activeTab);
        activeTabButton.EnableInClassList("btn-selected", _activeTab);
        tabs.Add(offers);
        tabs.Add(activeTabButton);
        Body.Add(tabs);
        if (_activeTab)
            BuildActive();
        else
            BuildOffers(active);
    }

    private void SwitchTab(bool active)
    {
        // Clicking the tab that is already selected does nothing, so the body is not rebuilt.
        if (_activeTab == active)
            return;
        _activeTab = active;
        Rebuild();
    }

    private void BuildOffers(int active)
    {
        Body.Add(Ui.Text("Orders pay a fixed price per item (the market price drop doesn't apply) plus a bonus when you deliver " +
            "them all in time. Sales of that item go to the order first, from trucks or the stockroom. You can take " +
            Game.MaxActiveOrders + " at a time. " +
            "Delivering on time builds your reputation (" + Game.CurrentReputationLevel.Name + "), which brings more and better orders.", "muted"));
        List<CustomerOrder> offers = Game.OrderOffers.OrderBy(o => o.EndTick).ToList();
        if (offers.Count == 0)
            Body.Add(Ui.Text("No offers right now. New ones come in every morning.", "muted"));
        foreach (CustomerOrder order in offers)
        {
            CustomerOrder o = order;
            VisualElement row = Card(o);
            VisualElement buttons = Ui.Row();
            Label expires = Ui.Text("", "muted", "grow");
            buttons.Add(expires);
            // The countdown is updated through _refresh on every Refresh rather than written once.
            _refresh.Add(() => expires.text = "Offer ends in " + TimeLeft(o.EndTick) + ". You'd have " + o.Days + " days to deliver.");
            buttons.Add(Ui.Btn("Decline", () => Report(Game.DeclineOrder(o)), "btn-small"));
            Button accept = Ui.Btn("Accept", () => Report(Game.AcceptOrder(o)), "btn-small", "btn-primary");
            // The active count is taken when the tab is built. Report rebuilds after each accept,
            // so the button state is recalculated once the limit is reached.
            accept.SetEnabled(active < Game.MaxActiveOrders);
            buttons.Add(accept);
            row.Add(buttons);
            Body.Add(row);
        }
    }

    private void BuildActive()
    {
        List<CustomerOrder> orders = Game.ActiveOrders.OrderBy(o => o.EndTick).ToList();
        if (orders.Count == 0)
            Body.Add(Ui.Text("No orders taken. Accept one from the Offers tab.", "muted"));
        foreach (CustomerOrder order in orders)
        {
            CustomerOrder o = order;
            VisualElement row = Card(o);
            Ui.Progress(row, out VisualElement fill);
            Label status = Ui.Text("", "value");
            row.Add(status);
            _refresh.Add(() =>
            {
                Ui.SetFill(fill, (float)o.Delivered / o.Quantity);
                status.text = o.Delivered + " / " + o.Quantity + " delivered  ·  " + TimeLeft(o.EndTick) +
                    " left  ·  have " + Game.Stockroom.Count(o.Item) + " in the stockroom";
                // Uses the same half-day threshold (5400 ticks) as the tracker panel.
                status.EnableInClassList("bad", o.EndTick - Game.Tick < 5400L);
            });
            Body.Add(row);
        }
    }

    private VisualElement Card(CustomerOrder o)
    {
        ItemDef item = Game.Content.Item(o.Item);
        VisualElement row = Ui.El("list-row", "order-card");
        VisualElement head = Ui.Row();
        head.Add(Ui.ItemIcon(item, 36f));
        VisualElement summary = Ui.El("grow");
        summary.Add(Ui.Text(o.Quantity + " x " + item.Name, "value"));
        summary.Add(Ui.Text(o.Premium ? "★ " + o.Customer + "  ·  PREMIUM CLIENT" : o.Customer, o.Premium ? "warn" : "muted"));
        summary.Add(Ui.Text("+" + GameState.OrderReputation(o) + " reputation if delivered on time", "muted"));
        head.Add(summary);
        VisualElement figures = Ui.El();
        figures.Add(Ui.Text(Money.Format(o.UnitPrice) + " each", "num-col"));
        figures.Add(Ui.Text("+" + Money.Format(o.Bonus) + " bonus", "num-col", "good"));
        head.Add(figures);
        Label total = Ui.Text(Money.Format(o.Total), "num-col", "value");
        head.Add(total);
        row.Add(head);
        return row;
    }

    /// <summary>
    /// Instance shortcut. The static overload below is also used by the tracker panel.
    /// </summary>
    private string TimeLeft(long endTick)
        => TimeLeft(Game, endTick);

    public static string TimeLeft(GameState game, long endTick)
    {
        // There are 10800 ticks per day, and time already past is clamped to zero. For example,
        // 16200 ticks gives "1.5 days", 5400 gives "12 hours", and a passed deadline gives "0
        // hours".
        double days = Math.Max(0, endTick - game.Tick) / 10800d;
        return days >= 1 ? days.ToString("0.#") + " days" : (days * 24).ToString("0") + " hours";
    }

    private void Report(CommandResult result)
    {
        if (!result.Ok)
            Owner.Toast(result.Error!, NoticeKind.Warn);
        // Rebuilds after a failure too, so the tabs and buttons match the game state.
        Rebuild();
    }

    public override void Refresh()
    {
        // After a rebuild, _refresh holds only the closures for the new rows, so the loop below
        // updates the current widgets.
        if (Signature() != _signature)
            Rebuild();
        foreach (Action tick in _refresh)
            tick();
    }
}
