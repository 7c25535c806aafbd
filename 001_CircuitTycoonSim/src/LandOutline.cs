using System;
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>
    /// The edge of the owned land as closed corner loops, measured in tiles.
    /// </summary>
    public static class LandOutline
    {
        /// <summary>The side of one land extension (a plot) in tiles.</summary>
        public const int ExtensionSize = SimConstants.ChunkSize;

        /// <summary>
        /// The tile of the starting plot's loading doorway; FrontGate uses it only while the tile
        /// is owned and the tile south of it is not.
        /// </summary>
        public static readonly GridPos StartingGate = new GridPos(6, 0);

        /// <summary>
        /// Returns an arbitrary key; callers only need some corner that still has edges. Throws on
        /// an empty dictionary.
        /// </summary>
        private static (int, int) FirstKey(Dictionary<(int, int), List<(int, int)>> edges)
        {
            foreach (var k in edges.Keys) return k;
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Consumes one outgoing edge from a corner and returns its end, dropping the corner once
        /// it has no edges left so the outer loop in Loops can end.
        /// </summary>
        private static (int X, int Y) TakeEdge(Dictionary<(int, int), List<(int, int)>> edges, (int X, int Y) from, (int X, int Y)? incoming)
        {
            var outs = edges[from];
            int pick = 0;
            // With a single outgoing edge, or at the start of a walk, the first edge is taken.
            if (outs.Count > 1 && incoming is { } i)
            {
                // At a corner two loops touch at, take the first left turn, which hugs the land.
                int bx = i.X, by = i.Y;
                for (int k = 0; k < outs.Count; k++)
                {
                    int dx = outs[k].Item1 - from.X, dy = outs[k].Item2 - from.Y;
                    // A positive cross product of the incoming and outgoing directions means a
                    // left turn; e.g. incoming (1,0) and outgoing (0,1) give 1.
                    if (bx * dy - by * dx > 0) { pick = k; break; }
                }
            }
            var e = outs[pick];
            outs.RemoveAt(pick);
            if (outs.Count == 0) edges.Remove(from);
            return e;
        }

        /// <summary>Consecutive collinear corners collapsed.</summary>
        private static List<Vec2> Simplify(List<(int X, int Y)> loop, int size)
        {
            var pts = new List<Vec2>();
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = loop[(i + n - 1) % n];
                var cur = loop[i];
                var next = loop[(i + 1) % n];
                int cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                if (cross != 0) pts.Add(new Vec2(cur.X * size, cur.Y * size));
            }
            return pts;
        }

        /// <summary>
        /// Shoelace formula; positive for counterclockwise loops with Y up. Loops gives outer edges
        /// that orientation, so enclosed holes come out negative.
        /// </summary>
        public static double SignedArea(IReadOnlyList<Vec2> loop)
        {
            double s = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        /// <summary>
        /// Moves every corner by the sum of the normals of its two edges, so at a right angle both
        /// sides end up exactly distance away; e.g. normals (0,-1) and (1,0) move the corner by
        /// (d,-d). A negative distance moves it inward.
        /// </summary>
        public static List<Vec2> Offset(IReadOnlyList<Vec2> loop, double distance)
        {
            var outward = new List<Vec2>(loop.Count);
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = loop[(i + n - 1) % n];
                var cur = loop[i];
                var next = loop[(i + 1) % n];
                var toPrev = OutwardNormal(prev, cur);
                var toNext = OutwardNormal(cur, next);
                outward.Add(cur + (toPrev + toNext) * distance);
            }
            return outward;
        }

        /// <summary>
        /// The right-hand normal of a-&gt;b, which points away from the land because the interior
        /// is on the left. A zero-length edge gives a zero vector instead of dividing by zero.
        /// </summary>
        public static Vec2 OutwardNormal(Vec2 a, Vec2 b)
        {
            var d = b - a;
            double len = d.Length;
            return len < 1e-9 ? new Vec2(0, 0) : new Vec2(d.Y / len, -d.X / len);
        }

        /// <summary>
        /// The boundary loop of the owned land with the largest area.
        /// </summary>
        public static List<Vec2> MainLoop(Land land)
        {
            List<Vec2> best = null;
            double bestArea = 0;
            foreach (var loop in Loops(land))
            {
                double a = SignedArea(loop);
                if (a > bestArea) { bestArea = a; best = loop; }
            }
            return best;
        }

        /// <summary>
        /// The tile in the wall where the loading bay sits: the starting plot's doorway while it still exists, then the
        /// bottom edge's widest gap.
        /// </summary>
        public static bool FrontGate(Land land, out GridPos tile)
        {
            tile = default;
            // The doorway only counts while it is still on the wall, meaning the tile south of it
            // is not owned.
            if (land.OwnsTile(StartingGate) && !land.OwnsTile(StartingGate + Direction.South.Offset()))
            {
                tile = StartingGate;
                return true;
            }
            var loop = MainLoop(land);
            if (loop == null) return false;
            // Collinear runs are already one corner.
            double bottom = double.MaxValue;
            double widest = 0;
            Vec2 from = default, to = default;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                // Only edges running +X are kept; those are bottom sides, with land above them.
                if (System.Math.Abs(a.Y - b.Y) > 1e-9 || b.X <= a.X) continue;
                double w = b.X - a.X;
                // A lower edge always replaces the current one; an edge at the same height
                // replaces it only if it is wider.
                if (a.Y < bottom - 1e-9 || (System.Math.Abs(a.Y - bottom) < 1e-9 && w > widest))
                { bottom = a.Y; widest = w; from = a; to = b; }
            }
            if (widest <= 0) return false;
            // The tile at the middle of the edge, rounded down; an edge from x 0 to 24 gives x 12,
            // in the row just above the edge line.
            tile = new GridPos((int)System.Math.Floor((from.X + to.X) / 2), (int)System.Math.Round(from.Y));
            return true;
        }

        /// <summary>Every boundary loop of the owned land.</summary>
        public static List<List<Vec2>> Loops(Land land)
        {
            int size = SimConstants.ChunkSize;
            // Directed boundary edges keyed by their start corner; each corner has exactly one outgoing edge once the region is simple.
            var edges = new Dictionary<(int, int), List<(int, int)>>();
            void Edge(int x0, int y0, int x1, int y1)
            {
                if (!edges.TryGetValue((x0, y0), out var out_)) edges[(x0, y0)] = out_ = new List<(int, int)>();
                out_.Add((x1, y1));
            }
            // Works on chunk coordinates; Simplify scales the result to tiles at the end.
            foreach (var c in land.Owned)
            {
                // Each side of the chunk without an owned neighbour gets an edge, oriented so the interior is on the left.
                int x = c.X, y = c.Y;
                if (!land.Owns(new ChunkPos(x, y - 1))) Edge(x, y, x + 1, y);       // bottom side, +X
                if (!land.Owns(new ChunkPos(x + 1, y))) Edge(x + 1, y, x + 1, y + 1); // right side, +Y
                if (!land.Owns(new ChunkPos(x, y + 1))) Edge(x + 1, y + 1, x, y + 1); // top side, -X
                if (!land.Owns(new ChunkPos(x - 1, y))) Edge(x, y + 1, x, y);        // left side, -Y
            }

            var loops = new List<List<Vec2>>();
            while (edges.Count > 0)
            {
                // Walk from any corner with edges remaining; where corners touch (plots meeting at a point) take the turn
                // that keeps hugging the land, so each pass peels exactly one boundary loop off.
                var start = FirstKey(edges);
                var corners = new List<(int X, int Y)> { start };
                (int X, int Y) cur = start;
                (int X, int Y)? prevDir = null;
                while (true)
                {
                    var next = TakeEdge(edges, cur, prevDir);
                    prevDir = (next.X - cur.X, next.Y - cur.Y);
                    cur = next;
                    // Each walk ends when it returns to its start corner, and every edge it
                    // crossed has been consumed.
                    if (cur == start) break;
                    corners.Add(cur);
                }
                loops.Add(Simplify(corners, size));
            }
            return loops;
        }
    }
}
