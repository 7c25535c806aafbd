/*
 * Builds an undirected graph of footpath points on the ground plane. Node snaps coordinates to a
 * 0.05 grid and reuses any node in the same cell, so paths drawn separately join wherever their
 * endpoints coincide. Link keeps adjacency lists symmetric, and RunX and Run build on it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    // Footpath graph: nodes merged on a 0.05 grid, joined by undirected links.
    public sealed class SidewalkGraph
    {
        public readonly List<Vector3> Nodes = new List<Vector3>();
        public readonly List<List<int>> Links = new List<List<int>>();
        readonly Dictionary<Vector2Int, int> _at = new Dictionary<Vector2Int, int>();

        public int Node(float x, float z)
        {
            // For example, x = 1.01 and x = 1.02 both give key 20 and share a node that keeps its
            // first position.
            var key = new Vector2Int(Mathf.RoundToInt(x * 20f), Mathf.RoundToInt(z * 20f));
            if (_at.TryGetValue(key, out int i)) return i;
            Nodes.Add(new Vector3(x, 0f, z)); Links.Add(new List<int>());
            _at[key] = Nodes.Count - 1;
            return Nodes.Count - 1;
        }
        public void Link(int a, int b)
        {
            // Self-links and duplicate links are ignored, and both lists are updated together.
            if (a == b || Links[a].Contains(b)) return;
            Links[a].Add(b); Links[b].Add(a);
        }
        public void RunX(float z, IEnumerable<float> xs)
        {
            // Sorting and then linking neighbours yields a single chain; equal x values merge into
            // one node and are skipped as self-links.
            var list = new List<float>(xs); list.Sort();
            for (int i = 1; i < list.Count; i++) Link(Node(list[i - 1], z), Node(list[i], z));
        }
        public void Run(float x0, float z0, float x1, float z1) => Link(Node(x0, z0), Node(x1, z1));
    }
}
