/*
 * Shows storage in two tabs, the stockroom and the warehouse. Sell, send and bring actions clamp
 * the quantity, call the game state and report the outcome as a toast. Rebuild draws the tab strip
 * and the selected tab, and records a signature made of the held item kinds, the pending order
 * count and the truck count. Refresh rebuilds everything when that signature changes. Otherwise it
 * only replays the label closures in _refresh. Both tabs end with the list of trucks in transit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Research;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// Storage on two tabs: the stockroom inside the factory and the warehouse on the street. Trucks carry
/// stock between them.
/// </summary>
internal sealed class StockroomWindow : Window
{
    /// <summary>
    /// The signature the current layout was built from; Refresh compares it with a fresh one.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Selects which tab Rebuild draws; the constructor can open the window on the warehouse tab.
    /// </summary>
    private bool _warehouseTab;

    public StockroomWindow(UIRoot ui, bool warehouse = false) : base(ui, "Storage") => _warehouseTab = warehouse;

    private GameState Game => Owner.Game;

    /// <summary>
    /// Includes item keys but not their counts. Selling part of a stack leaves it unchanged and
    /// only the labels update. A new item kind, a new or finished delivery, or a change in trucks
    /// forces a full Rebuild.
    /// </summary>
    private string Signature() => string.Join(",", Game.Stockroom.Items.Select(kv => kv.Key)) + "|"
        + Game.Purchasing.Pending.Count + "|" + string.Join(",", Game.Warehouse.Items.Select(kv => kv.Key)) + "|" + Game.Transfers.Count;

    private readonly List<Action> _refresh = new();

    public override void Rebuild()
    {
        Body.Clear();
        _refresh.Clear();
        // Stored before building, so later Refresh calls compare against the layout drawn here.
        _signature = Signature();

        var tabs = Ui.Row("window-tabs");
        var inStock = Ui.Btn("Stockroom", () => SwitchTab(false), "window-tab");
        var inWarehouse = Ui.Btn("Warehouse", () => SwitchTab(true), "window-tab");
        inStock.EnableInClassList("btn-selected", !_warehouseTab);
        inWarehouse.EnableInClassList("btn-selected", _warehouseTab);
        tabs.Add(inStock);
        tabs.Add(inWarehouse);
        Body.Add(tabs);

        // Only the selected tab's content is built, and its closures are the only ones in
        // _refresh.
        if (_warehouseTab) { BuildWarehouse(); return; }
        BuildStock();
    }

    private void SwitchTab(bool warehouse)
    {
        // Clicking the tab that is already selected does nothing and avoids a pointless Rebuild.
        if (_warehouseTab == warehouse) return;
        _warehouseTab = warehouse;
        Rebuild();
    }

    private void BuildWarehouse()
    {
        Body.Add(Ui.Text(
            $"Your warehouse on the main street. Send stock here from the Stockroom tab to free up the factory; " +
            $"trucks carry it both ways (up to {100} items a truck).", "muted"));

        var fill = Ui.Text("", "value");
        Body.Add(fill);
        Ui.Progress(Body, out var bar);
        _refresh.Add(() =>
        {
            fill.text = $"{Game.Warehouse.Total} / {Game.Warehouse.Capacity} items";
            // A capacity of zero yields an empty bar instead of a division by zero. For example,
            // 250 of 1000 items fills the bar to 0.25.
            Ui.SetFill(bar, Game.Warehouse.Capacity > 0 ? (float)Game.Warehouse.Total / Game.Warehouse.Capacity : 0f);
        });

        if (!Game.Warehouse.Items.Any())
            Body.Add(Ui.Text("Empty. Use 'To warehouse' on the Stockroom tab for anything you want to store here.", "muted"));

        // ToList snapshots the entries sorted by display name before the rows are built.
        foreach (var kv in Game.Warehouse.Items.OrderBy(kv => Owner.ItemName(kv.Key), StringComparer.CurrentCultureIgnoreCase).ToList())
        {
            var def = Game.Content.Item(kv.Key);
            var row = Ui.El("list-row");
            row.Add(Ui.ItemIcon(def));
            row.Add(Ui.Text(def.Name, "name-col"));
            var count = Ui.Text("", "num-col", "grow");
            row.Add(count);
            _refresh.Add(() => count.text = Game.Warehouse.Count(def.Id).ToString());
            row.Add(Ui.Btn("Bring 10", () => Bring(def, 10), "btn-small"));
            // "Bring all" reads the warehouse count at click time, not at build time.
            row.Add(Ui.Btn("Bring all", () => Bring(def, Game.Warehouse.Count(def.Id)), "btn-small", "btn-primary"));
            Body.Add(row);
        }

        TrucksOnTheRoad();
    }

    private void TrucksOnTheRoad()
    {
        if (Game.Transfers.Count == 0) return;
        Body.Add(Ui.Text("Trucks on the road", "subtitle"));
        foreach (var t in Game.Transfers)
        {
            // Copies the loop variable so each closure keeps its own transfer.
            var transfer = t;
            var row = Ui.El("list-row");
            row.Add(Ui.Text($"{transfer.Count} x {Owner.ItemName(transfer.Item)} "
                + (transfer.ToWarehouse ? "to the warehouse" : "to the stockroom"), "grow"));
            var eta = Ui.Text("", "num-col");
            row.Add(eta);
            // Remaining ticks are divided by 60 and clamped at zero. For example, 120 ticks left
            // shows "2s", and an overdue truck shows "0s".
            _refresh.Add(() => eta.text = $"{Math.Max(0f, (transfer.UnloadDepart - Game.Tick) / 60f):0}s");
            Body.Add(row);
        }
    }

    private void Bring(ItemDef def, int qty)
    {
        // Clamps to what the warehouse holds, so "Bring 10" with 4 stored brings 4. Zero or fewer
        // returns without a toast.
        qty = Math.Min(qty, Game.Warehouse.Count(def.Id));
        if (qty <= 0) return;
        var result = Game.BringFromWarehouse(def.Id, qty);
        if (result.Ok) Owner.Toast($"A truck is bringing {qty} x {def.Name} back to the stockroom.");
        else Owner.Toast(result.Error, NoticeKind.Bad);
    }

    private void BuildStock()
    {
        Body.Add(Ui.Text(
            $"Anything without a market price sells back as surplus for {Game.Econ.SurplusBuyback * 100:0}% of what its parts cost.", "muted"));
        if (!Game.Stockroom.Items.Any())
            Body.Add(Ui.Text("The stockroom is empty. Buy parts from the supplier (P).", "muted"));

        var info = Ui.Text("", "muted");
        Body.Add(info);
        _refresh.Add(() => info.text =
            $"Stock room: {Game.Stockroom.Total:N0} / {Game.Econ.StockRoomCapacity:N0} (room for {Game.StockRoomFreeSpace:N0} more, counting deliveries on the way)\n" +
            $"Warehouse in town: {Game.Warehouse.Total:N0} / {Game.Warehouse.Capacity:N0} (room for {Game.WarehouseFreeSpace:N0} more)");

        foreach (var kv in Game.Stockroom.Items.OrderBy(kv => Owner.ItemName(kv.Key), StringComparer.CurrentCultureIgnoreCase).ToList())
        {
            var def = Game.Content.Item(kv.Key);
            var row = Ui.El("list-row");
            row.Add(Ui.ItemIcon(def));
            row.Add(Ui.Text(def.Name, "name-col"));
            var count = Ui.Text("", "num-col", "grow");
            row.Add(count);
            _refresh.Add(() => count.text = Game.Stockroom.Count(def.Id).ToString());

            // Price and sell buttons appear only for items the market accepts. The price label
            // adds " surplus" or " each" on every refresh.
            if (Game.Market.CanSell(def.Id))
            {
                var each = Ui.Text("", "num-col", "muted");
                row.Add(each);
                _refresh.Add(() => each.text = Money.Format(Game.Market.PriceOf(def.Id))
                    + (Game.Market.IsSurplus(def.Id) ? " surplus" : " each"));
                row.Add(Ui.Btn("Sell 1", () => Sell(def, 1), "btn-small"));
                row.Add(Ui.Btn("Sell 10", () => Sell(def, 10), "btn-small"));
                row.Add(Ui.Btn("Sell all", () => Sell(def, Game.Stockroom.Count(def.Id)), "btn-small", "btn-primary"));
            }
            // Offers the whole stock count; ToWarehouse trims it to the free space.
            row.Add(Ui.Btn("To warehouse", () => ToWarehouse(def, Game.Stockroom.Count(def.Id)), "btn-small"));
            Body.Add(row);
        }

        if (Game.Purchasing.Pending.Count > 0)
        {
            Body.Add(Ui.Text("On the way", "subtitle"));
            foreach (var order in Game.Purchasing.Pending)
            {
                // Local copy captured by the ETA closure for this order.
                var o = order;
                var row = Ui.El("list-row");
                row.Add(Ui.Text($"{o.Quantity} x {Owner.ItemName(o.Item)}", "grow"));
                var eta = Ui.Text("", "num-col");
                row.Add(eta);
                _refresh.Add(() => eta.text = $"{Math.Max(0f, (o.ArrivalTick - Game.Tick) / 60f):0}s");
                Body.Add(row);
            }
        }

        TrucksOnTheRoad();
    }

    private void ToWarehouse(ItemDef def, int qty)
    {
        // Clamps to the warehouse's free space, so 40 in stock with 25 free sends 25. A result of
        // zero or less means either no free space or nothing in stock, and the toast names
        // whichever applies.
        qty = Math.Min(qty, Game.WarehouseFreeSpace);
        if (qty <= 0) { Owner.Toast(Game.WarehouseFreeSpace <= 0 ? "The warehouse is full." : "None in stock.", NoticeKind.Bad); return; }
        var result = Game.SendToWarehouse(def.Id, qty);
        if (result.Ok) Owner.Toast($"Sending {qty} x {def.Name} to the warehouse by truck.");
        else Owner.Toast(result.Error, NoticeKind.Bad);
    }

    private void Sell(ItemDef def, int qty)
    {
        qty = Math.Min(qty, Game.Stockroom.Count(def.Id));
        if (qty <= 0) return;
        // Proceeds are measured as the change in cash, because the price per unit comes from the
        // market rather than from this window.
        var before = Game.Finance.Cash;
        var result = Game.SellFromStockroom(def.Id, qty);
        if (result.Ok) Owner.Toast($"Sold {qty} x {def.Name} for {Money.Format(Game.Finance.Cash - before)}");
        else Owner.Toast(result.Error, NoticeKind.Bad);
    }

    public override void Refresh()
    {
        // Rebuilds first when the signature has changed, so the closures run next belong to the
        // current layout.
        if (Signature() != _signature) Rebuild();
        foreach (var r in _refresh) r();
    }
}
