/*
 * Item stock keyed by item id, with a running Total kept beside a sorted count map so totals need
 * no summing. Add and TryRemove are the only mutators, and an item whose count reaches zero leaves
 * the map. StockTransfer and ForkliftTrip hold the timing and cargo of a stock move and of a
 * forklift run.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    public sealed class Warehouse
    {
        private readonly SortedDictionary<string, int> _items = new SortedDictionary<string, int>();

        public int Capacity { get; internal set; }
        public int Total { get; private set; }

        public IEnumerable<KeyValuePair<string, int>> Items => _items;

        /// <summary>
        /// A null id counts as zero rather than throwing.
        /// </summary>
        public int Count(string item) => item != null && _items.TryGetValue(item, out var n) ? n : 0;

        internal void Add(string item, int count)
        {
            // Zero or negative counts are ignored, so Add never lowers stock; Capacity is not
            // checked here.
            if (count <= 0) return;
            _items[item] = Count(item) + count;
            Total += count;
        }

        internal bool TryRemove(string item, int count)
        {
            int have = Count(item);
            // Removal is all-or-nothing: asking for 5 with 3 held returns false and changes
            // nothing.
            if (count <= 0 || have < count) return false;
            if (have == count) _items.Remove(item);
            else _items[item] = have - count;
            Total -= count;
            return true;
        }
    }

    public sealed class StockTransfer
    {
        public int Id;
        public bool ToWarehouse;
        public string Item = null!;
        public int Count;
        public int DockId;
        public long LoadArrive;
        public long LoadDepart;
        public long UnloadArrive;
        public long UnloadDepart;
        public long Exit;
    }

    public sealed class ForkliftTrip
    {
        public int Id;
        public int DockId;
        public List<GridPos> Path = null!;
        public ForkliftPhase Phase;
        public int Ticks;
        public int LegTicks;
        public readonly SortedDictionary<string, int> Load = new SortedDictionary<string, int>();

        public int LoadCount
        {
            get
            {
                int total = 0;
                // The load is summed on every read rather than kept as a running total.
                foreach (var kv in Load) total += kv.Value;
                return total;
            }
        }
    }
}
