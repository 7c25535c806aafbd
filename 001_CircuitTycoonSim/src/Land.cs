using System;
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>The set of chunks the player owns.</summary>
    public sealed class Land
    {
        /// <summary>Chunks in a row below this one may not be bought.</summary>
        public const int SouthernmostRow = 0;

        public IReadOnlyList<ChunkPos> Owned => _ordered;
        public int Count => _owned.Count;
        public bool Owns(ChunkPos c) => _owned.Contains(c);
        public bool OwnsTile(GridPos p) => _owned.Contains(p.Chunk);

        public static bool IsSouthOfLimit(ChunkPos c) => c.Y < SouthernmostRow;

        /// <summary>Only the edge of what's owned may be bought; you expand outward from what you hold.
        /// Chunk neighbours rather than tile ones.</summary>
        public bool IsBuyable(ChunkPos c)
        {
            // Owned chunks, and those south of the limit, are never buyable, even when adjacent.
            if (_owned.Contains(c) || IsSouthOfLimit(c)) return false;
            return _owned.Contains(new ChunkPos(c.X + 1, c.Y))
                || _owned.Contains(new ChunkPos(c.X - 1, c.Y))
                || _owned.Contains(new ChunkPos(c.X, c.Y + 1))
                || _owned.Contains(new ChunkPos(c.X, c.Y - 1));
        }

        public IEnumerable<ChunkPos> Frontier()
        {
            // A chunk bordering several owned ones is yielded once; order follows purchase order.
            var seen = new HashSet<ChunkPos>();
            foreach (var o in _ordered)
            foreach (var c in new[]
                     {
                         new ChunkPos(o.X + 1, o.Y), new ChunkPos(o.X - 1, o.Y),
                         new ChunkPos(o.X, o.Y + 1), new ChunkPos(o.X, o.Y - 1)
                     })
                if (!_owned.Contains(c) && !IsSouthOfLimit(c) && seen.Add(c))
                    yield return c;
        }

        /// <summary>Price of the next plot -- it grows geometrically with however many are owned.</summary>
        public long NextPlotPrice(EconomyConfig econ)
            => (long)Math.Round(econ.PlotBasePrice
                                * Math.Pow(econ.PlotPriceGrowth, Math.Max(0, _owned.Count - 1)));

        internal void Add(ChunkPos c)
        {
            // Duplicates are ignored so _ordered never lists a chunk twice.
            if (_owned.Add(c)) _ordered.Add(c);
        }

        readonly HashSet<ChunkPos> _owned = new();
        readonly List<ChunkPos> _ordered = new();
    }
}
