using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim.Machines
{
    /// <summary>A receive-only dock: items come off the belt here into the waiting stock, which is sold
    /// by the truckload -- or sent to the warehouse or the stockroom instead.</summary>
    public sealed class SellPort : Entity, Logistics.IBeltReceiver
    {
        internal GameState Game;

        /// <summary>Everything waiting, by kind.</summary>
        public readonly SortedDictionary<string, int> Waiting = new();

        /// <summary>Tick the oldest waiting item arrived; -1 while nothing waits.</summary>
        public long FirstWaitingTick { get; internal set; } = -1;

        public int WaitingCount { get; private set; }

        /// <summary>Cumulative items sold.</summary>
        public int ItemsSold { get; internal set; }

        /// <summary>Feeds the Warehouse instead of selling.</summary>
        public bool ToWarehouse { get; internal set; }

        /// <summary>Feeds the stockroom instead of selling.</summary>
        public bool ToStockRoom { get; internal set; }

        public bool Accepts(string item)
        {
            // Refuses when paused, for unknown items, or away from an outside wall, whatever the
            // mode.
            if (Paused || !Game.Content.TryGetItem(item, out var def) || !Game.IsAtOutsideWall(this))
                return false;
            // Stockroom mode skips the port's own capacity and the sellable check.
            if (ToStockRoom) return !Game.StockRoomFull;
            // Capacity is counted over all kinds waiting, not per kind.
            if (WaitingCount >= Capacity) return false;
            if (!ToWarehouse) return def.Sellable;
            return Game.WarehouseFreeSpace > 0;
        }


        public bool TryReceive(string item, int lane, int slot)
        {
            if (!Accepts(item)) return false;
            if (ToStockRoom)
            {
                Game.Stockroom.Add(item, 1);
                // Stockroom deliveries still count as sold though nothing waits or ships.
                ItemsSold++;
                return true;
            }

            Add(item, 1);
            // Only the first arrival sets the time, so it marks the oldest waiting item.
            if (FirstWaitingTick < 0) FirstWaitingTick = Game.Tick;
            return true;
        }

        internal void Add(string item, int count)
        {
            if (count <= 0) return;
            Waiting[item] = (Waiting.TryGetValue(item, out var n) ? n : 0) + count;
            WaitingCount += count;
        }

        internal void Remove(string item, int count)
        {
            var had = Waiting.TryGetValue(item, out var n) ? n : 0;
            // Removing more than held removes only what is there; unknown items are ignored.
            count = Math.Min(count, had);
            if (count <= 0) return;
            if (had == count) Waiting.Remove(item);
            else Waiting[item] = had - count;
            WaitingCount -= count;
            // Resets the wait clock when the last item leaves, matching the -1 rule.
            if (WaitingCount == 0) FirstWaitingTick = -1L;
        }
        internal List<string> TakeLoad(int max)
        {
            var load = new List<string>();
            // Keys are copied first because the loop removes entries as it empties them.
            foreach (var item in new List<string>(Waiting.Keys))
            {
                while (load.Count < max && Waiting[item] > 0)
                {
                    load.Add(item);
                    Waiting[item]--;
                    WaitingCount--;
                }
                if (Waiting[item] == 0)
                    Waiting.Remove(item);
                // A full load stops early, so later kinds wait for the next truck.
                if (load.Count >= max) break;
            }
            return load;
        }

        /// <summary>Empty the waiting stock and return it.</summary>
        internal System.Collections.Generic.IEnumerable<ItemAmount> DrainAll()
        {
            var stuff = new List<ItemAmount>();
            foreach (var kv in Waiting) stuff.Add(new ItemAmount(kv.Key, kv.Value));
            Waiting.Clear();
            WaitingCount = 0;
            FirstWaitingTick = -1;
            return stuff;
        }

        /// <summary>Tick the truck arrives; -1 while none is coming.</summary>
        public long TruckArrivalTick { get; internal set; } = -1;
        public bool TruckComing => TruckArrivalTick >= 0;
        /// <summary>Two shipments' worth.</summary>
        public int Capacity => Game.Econ.ShipmentSize * 2;
    }
}
