/*
 * Buys supplier parts for the stock room or for a loading dock and delivers them on later ticks.
 * BuyParts prices the order, charges for it and queues it in Purchasing with an arrival tick
 * rounded up to a delivery run. TickDeliveries moves arrived orders into the stock room, or onto a
 * forklift for an existing dock. Dock lanes are set directly or split from a recipe. Restock tops
 * up a dock from the warehouse or the supplier, counting stock already on its way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        public Purchasing Purchasing { get; } = new Purchasing();

        /// <summary>
        /// Raised for each arrived order, whether it went to the stock room or a forklift.
        /// </summary>
        public event Action<PartOrder> PartsDelivered;

        /// <summary>Orders parts for the stock room, or for a dock (no bulk discount, plus the delivery fee). They
        /// come on the first delivery run at least Econ.DeliveryTicks away.</summary>
        public CommandResult BuyParts(string item, int quantity, LoadingDock dock = null)
        {
            if (!Content.TryGetItem(item, out var def) || !def.Purchasable) return CommandResult.Fail("The supplier doesn't sell that.");
            if (quantity <= 0) return CommandResult.Fail("Order at least one.");
            if (dock != null && GetEntity(dock.Id) != dock) return CommandResult.Fail("That loading dock is gone.");
            // Price before discount: unit price times quantity.
            long cost = def.BuyPrice * quantity;
            // The bulk discount applies only to stock-room orders. For example, 100 parts at 100
            // each with a 0.1 discount cost 9000 instead of 10000.
            if (dock == null && quantity >= Econ.BulkDiscountQuantity) cost = (long)Math.Round(cost * (1 - Econ.BulkDiscount));
            long fee = dock != null ? Econ.DockDeliveryFee : 0;
            // Affordability includes the dock fee, so the whole charge must fit.
            if (!Finance.CanAfford(cost + fee)) return CommandResult.Fail($"Not enough cash: {quantity} x {def.Name} cost {Money.Format(cost + fee)}.");
            int room = StockRoomFreeSpace;
            // Stock-room orders must fit the free space; dock orders skip this check.
            if (dock == null && quantity > room)
                return CommandResult.Fail(room <= 0 ? "The stock room is full, counting deliveries on the way."
                    : $"The stock room only has room for {room} more, counting deliveries on the way.");
            Finance.Book(-cost, LedgerCategory.Parts);
            if (fee > 0) Finance.Book(-fee, LedgerCategory.Deliveries);
            // Max keeps the run length at least 1 for the division below.
            long earliest = Tick + Econ.DeliveryTicks, run = Math.Max(1, Econ.DeliveryRunTicks);
            // Arrival rounds up to the next multiple of the run length. For example, earliest 130
            // with runs of 50 gives (130 + 49) / 50 * 50 = 150. DockId 0 marks a stock-room order.
            Purchasing.Orders.Add(new PartOrder { Item = item, Quantity = quantity, ArrivalTick = (earliest + run - 1) / run * run, DockId = dock?.Id ?? 0 });
            return CommandResult.Success;
        }

        /// <summary>Orders that have arrived: into the stock room, or onto a forklift to their dock.</summary>
        void TickDeliveries()
        {
            // Most ticks have nothing due, so this skips the loop entirely.
            if (Purchasing.Orders.Count == 0 || Purchasing.Orders.All(o => o.ArrivalTick > Tick)) return;
            // The snapshot allows removal from the order list inside the loop.
            foreach (var o in Purchasing.Orders.Where(o => o.ArrivalTick <= Tick).ToList())
            {
                Purchasing.Orders.Remove(o);
                // If the dock is gone, the parts go to the stock room instead. The forklift starts
                // at the front gate when there is one, else at the stock room front.
                if (o.DockId != 0 && GetEntity(o.DockId) is LoadingDock d)
                    StartForklift(LandOutline.FrontGate(Land, out var gate) ? gate : StockRoomFront, d, o.Item, o.Quantity);
                else Stockroom.Add(o.Item, o.Quantity);
                PartsDelivered?.Invoke(o);
            }
        }

        /// <summary>Sets a lane's parts in order, each that many in a row; stock no lane uses goes to the stock room.</summary>
        public CommandResult SetDockLane(LoadingDock d, int lane, IEnumerable<ItemAmount> parts)
        {
            // A null list clears the lane.
            var list = parts?.ToList() ?? new List<ItemAmount>();
            if (lane < 0 || lane > 1) return CommandResult.Fail("A dock has two lanes.");
            if (list.Count > LoadingDock.MaxPartsPerLane) return CommandResult.Fail($"A lane takes up to {LoadingDock.MaxPartsPerLane} parts.");
            foreach (var p in list)
            {
                if (!Content.TryGetItem(p.Item, out _)) return CommandResult.Fail("There's no such item.");
                if (p.Count < 1 || p.Count > LoadingDock.MaxPartCount)
                    return CommandResult.Fail($"A lane sends 1 to {LoadingDock.MaxPartCount} of a part in a row.");
            }
            // Replaces the lane's contents entirely.
            d.Lanes[lane].Clear();
            d.Lanes[lane].AddRange(list);
            d.ResetCursors();
            // Stock the new lane setup no longer uses is returned to the stock room.
            ToStockroom(d.DrainUnused());
            RaiseChanged(d);
            return CommandResult.Success;
        }

        /// <summary>Both lanes carry the recipe's inputs in its ratio, heaviest first onto the lighter lane.</summary>
        public CommandResult SetDockForRecipe(LoadingDock d, string recipeId)
        {
            if (!Content.TryGetRecipe(recipeId, out var recipe)) return CommandResult.Fail("There's no such recipe.");
            // Rejects recipes with more inputs than two lanes hold, or an input count above what
            // one entry can send.
            if (recipe.Inputs.Length > 2 * LoadingDock.MaxPartsPerLane || recipe.Inputs.Any(i => i.Count > LoadingDock.MaxPartCount))
                return CommandResult.Fail($"{recipe.Name} needs more parts than a dock's two lanes can carry.");
            var lanes = new[] { new List<ItemAmount>(), new List<ItemAmount>() };
            var load = new int[2];
            // Greedy balancing: the largest counts are placed first so the smaller ones can even
            // out the loads.
            foreach (var p in recipe.Inputs.OrderByDescending(p => p.Count))
            {
                // Goes to lane 1 if lane 0 is full, to lane 0 if lane 1 is full, else to the
                // lighter lane, with ties to lane 0. For example, counts 3, 2 and 1 go to lanes 0,
                // 1 and 1, giving loads of 3 and 3.
                int f = lanes[0].Count >= LoadingDock.MaxPartsPerLane ? 1 : lanes[1].Count >= LoadingDock.MaxPartsPerLane ? 0 : load[0] <= load[1] ? 0 : 1;
                lanes[f].Add(p);
                load[f] += p.Count;
            }
            for (int lane = 0; lane < 2; lane++)
            {
                d.Lanes[lane].Clear();
                d.Lanes[lane].AddRange(lanes[lane]);
            }
            d.ResetCursors();
            ToStockroom(d.DrainUnused());
            RaiseChanged(d);
            return CommandResult.Success;
        }

        public void SetDockAutoBuy(LoadingDock d, bool on)
        {
            d.AutoBuy = on;
            RaiseChanged(d);
        }

        public void SetDockFromWarehouse(LoadingDock d, bool on)
        {
            d.FromWarehouse = on;
            RaiseChanged(d);
        }

        /// <summary>Units of the item in orders, transfers and forklifts bound for this dock.</summary>
        public int IncomingToDock(LoadingDock d, string item) =>
            Purchasing.PendingQuantity(item, d.Id)
            + _transfers.Where(t => t.DockId == d.Id && t.Item == item).Sum(t => t.Count)
            + _forklifts.Where(f => f.DockId == d.Id).Sum(f => f.Load.TryGetValue(item, out var n) ? n : 0);

        /// <summary>A part under Econ.AutoBuyThreshold, counting what's on its way, brings Econ.AutoBuyBatch more:
        /// from the warehouse when ticked and stocked, else from the supplier with auto-buy.</summary>
        void Restock(LoadingDock d)
        {
            // Without either source enabled, the dock is never restocked.
            if (!d.AutoBuy && !d.FromWarehouse) return;
            foreach (var item in d.Items)
            {
                // Counting incoming stock stops a new batch each time this runs while one is
                // already coming. For example, threshold 10 with 4 held and 8 on the way gives 12,
                // so nothing is ordered.
                if (d.Count(item) + IncomingToDock(d, item) >= Econ.AutoBuyThreshold) continue;
                int stored = Warehouse.Count(item);
                // The warehouse is used first when enabled and stocked, sending at most one batch.
                // Otherwise the supplier is used through BuyParts, whose result is not checked.
                if (d.FromWarehouse && stored > 0) SendFromWarehouse(item, Math.Min(stored, Econ.AutoBuyBatch), d.Id);
                else if (d.AutoBuy && Content.Item(item).Purchasable) BuyParts(item, Econ.AutoBuyBatch, d);
            }
        }
    }
}
