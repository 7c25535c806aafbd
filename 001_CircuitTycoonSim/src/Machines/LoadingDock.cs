using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim.Machines
{
    /// <summary>The loading dock: its stock goes out onto the belt it faces over two lanes, alternated,
    /// each lane following its own pattern of parts.</summary>
    public sealed class LoadingDock : Entity
    {
        public const int OutputIntervalTicks = 8;
        public const int MaxPartsPerLane = 4;
        /// <summary>
        /// Limits on the lane pattern; this class itself does not enforce them.
        /// </summary>
        public const int MaxPartCount = 20;

        internal GameState Game;

        /// <summary>Everything stocked, by item.</summary>
        public readonly SortedDictionary<string, int> Stock = new();

        /// <summary>
        /// A null item counts as zero instead of throwing from the dictionary.
        /// </summary>
        public int Count(string item)
            => item != null && Stock.TryGetValue(item, out var n) ? n : 0;

        public int Total
        {
            get { var t = 0; foreach (var kv in Stock) t += kv.Value; return t; }
        }

        internal void Add(string item, int count)
        {
            if (count <= 0) return;
            // Count is added unchecked; very large totals would overflow the int.
            Stock[item] = Count(item) + count;
        }

        internal bool TryRemove(string item, int count = 1)
        {
            var have = Count(item);
            // All or nothing: a partial amount removes nothing.
            if (count <= 0 || have < count) return false;
            if (have == count) Stock.Remove(item);
            else Stock[item] = have - count;
            return true;
        }

        internal IEnumerable<ItemAmount> DrainAll()
        {
            var all = new List<ItemAmount>();
            foreach (var kv in Stock) all.Add(new ItemAmount(kv.Key, kv.Value));
            Stock.Clear();
            return all;
        }

        /// <summary>Remove what no lane uses and return it.</summary>
        internal List<ItemAmount> DrainUnused()
        {
            // Stock kept for any lane's item stays; only items no pattern mentions come out.
            var used = new HashSet<string>(Items);
            var stale = new List<ItemAmount>();
            foreach (var kv in Stock)
                if (!used.Contains(kv.Key)) stale.Add(new ItemAmount(kv.Key, kv.Value));
            // Removal happens after the loop because a SortedDictionary cannot change while
            // enumerated.
            foreach (var s in stale) Stock.Remove(s.Item);
            return stale;
        }

        public readonly List<ItemAmount>[] Lanes = {
            new() , new()
        };
        /// <summary>
        /// Cursors are never wrapped; ItemForLane takes them modulo the pattern length.
        /// </summary>
        internal readonly int[] Cursor = new int[2]; // count of pieces already emitted per lane

        /// <summary>Distinct items across both lanes, in lane order.</summary>
        public IEnumerable<string> Items
        {
            get
            {
                var seen = new HashSet<string>();
                for (var l = 0; l < 2; l++)
                    foreach (var p in Lanes[l])
                        if (seen.Add(p.Item)) yield return p.Item;
            }
        }

        public int MostInARow(string item)
        {
            var max = 0;
            for (var l = 0; l < 2; l++)
                foreach (var p in Lanes[l])
                    if (p.Item == item) max = System.Math.Max(max, p.Count);
            return max;
        }

        /// <summary>The lane's own pattern, falling back to the other's when it has none.</summary>
        public List<ItemAmount> PatternFor(int lane)
            => Lanes[lane].Count > 0 ? Lanes[lane] : Lanes[1 - lane];

        /// <summary>Which part this lane emits next, per its own pattern.</summary>
        public string ItemForLane(int lane)
        {
            var pattern = PatternFor(lane);
            var lap = 0;
            foreach (var p in pattern) lap += p.Count;
            if (lap == 0) return null;
            // Example: pattern A×2, B×1 gives lap 3; cursor 4 gives 4%3=1, which is still A.
            var c = Cursor[lane] % lap;
            foreach (var p in pattern)
            {
                if (c < p.Count) return p.Item;
                c -= p.Count;
            }

            return null;
        }

        internal void ResetCursors()
        {
            Cursor[0] = 0;
            Cursor[1] = 0;
        }

        internal void Tick(GameState game)
        {
            if (_cooldown > 0)
            {
                _cooldown--;
                return;
            }

            // With no pattern set nothing is emitted, even with stock.
            if (!HasAnyItem) return;
            if (!game.IsAtOutsideWall(this)) return; // no belt face to emit onto
            var belt = game.World.At<Logistics.BeltEntity>(Origin + Facing.Offset());
            // A belt facing back at the dock cannot take its parts.
            if (belt == null || belt.IsExit || belt.Facing == Facing.Opposite()) return;
            for (var n = 0; n < 2; n++) // alternate lanes, falling back to the other
            {
                // Tries the preferred lane first, then the other; & 1 keeps the index 0 or 1.
                var lane = (_nextLane + n) & 1;
                var item = ItemForLane(lane);
                // A lane whose next part is out of stock waits; its cursor does not skip ahead.
                if (item == null || Count(item) <= 0) continue;
                if (!(belt.Facing == Facing
                        // Same way: queue up behind what's mid-belt on this lane.
                        ? game.Belts.TryInsertFromBehind(belt, lane, item)
                        // Across the belt: onto the lane nearest the dock.
                        : game.Belts.TryInsertAtCenter(belt, belt.NearLaneFor(Origin), item)))
                    continue;
                // Stock and cursor change only after the belt took the part.
                TryRemove(item);
                Cursor[lane]++;
                // The next emission starts on the other lane, so lanes alternate while both can be
                // fed.
                _nextLane = 1 - lane;
                // The wait starts after a success; failed tries retry next tick.
                _cooldown = OutputIntervalTicks;
                return;
            }
        }
        int _cooldown = 0;
        int _nextLane = 0; // round-robin between the lanes

        /// <summary>Default on.</summary>
        public bool AutoBuy { get; internal set; } = true;

        public bool FromWarehouse { get; internal set; }

        public bool HasAnyItem => Lanes[0].Count > 0 || Lanes[1].Count > 0;
    }
}
