using System.Collections.Generic;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The roads and the lanes on them, as nodes and directed links.
    /// </summary>
    public sealed class LaneGraph
    {
        public readonly List<Vector3> Nodes = new List<Vector3>();
        public readonly List<List<int>> Out = new List<List<int>>();
        private readonly Dictionary<Vector2Int, int> _at = new Dictionary<Vector2Int, int>();

        /// <summary>
        /// The node there, or a new one. Points in the same 5 cm cell are the _same_ node,
        /// which is what lets two roads built as separate polylines join at a shared corner.
        /// </summary>
        public int Node(float x, float z)
        {
            // Coordinates are multiplied by 20 and rounded, so points within the same 5 cm cell
            // share a node; 1.02 and 1.04 both land in cell 20 and 21 respectively only when they
            // round apart.
            var key = new Vector2Int(Mathf.RoundToInt(x * 20f), Mathf.RoundToInt(z * 20f));
            if (_at.TryGetValue(key, out int n)) return n;

            // Nodes keep the first point's exact position, not the cell centre, and always sit at
            // height zero.
            Nodes.Add(new Vector3(x, 0, z));
            Out.Add(new List<int>());
            _at[key] = Nodes.Count - 1;
            return Nodes.Count - 1;
        }

        public void Link(int a, int b)
        {
            // Self-links and duplicate links are dropped, so a polyline with a repeated point or a
            // road traced twice adds nothing new.
            if (a != b && !Out[a].Contains(b)) Out[a].Add(b);
        }

        public void Chain(IList<Vector3> points)
        {
            // Links run from each point to the next only, so a chain is one-way; a two-way road
            // needs the points chained in both directions.
            for (int i = 1; i < points.Count; i++)
                Link(Node(points[i - 1].x, points[i - 1].z),
                     Node(points[i].x, points[i].z));
        }
    }

    /// <summary>A way in to a lot, at the kerb, and the frontage it is set on.</summary>
    public readonly struct Driveway
    {
        public readonly float X;     // along the side, world metres
        public readonly float Kerb;   // edge of the verge, nearest the road
        public readonly float Park;   // a parked car's line

        public Driveway(float x, float kerb, float park) { X = x; Kerb = kerb; Park = park; }
    }
}
