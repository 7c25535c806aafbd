using System;
using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The trees and hills around the land, built from a seed so the scene is the same on
    /// every run. Close to the land there is a thin fringe, mostly bushes. Further out the
    /// forest thickens. The town gets a wood around it with a clear margin next to it, and a
    /// ring of low hills stands beyond everything. The road band along the south edge is
    /// left bare.
    ///
    /// One draw call per kind for all of them (RenderMeshInstanced).
    /// </summary>
    public sealed class Scenery : MonoBehaviour
    {
        static readonly string[] Kinds =
        {
            "env_tree_pine_a", "env_tree_pine_b", "env_tree_pine_c", "env_tree_round",
            "env_tree_oak", "env_tree_birch_a", "env_tree_birch_b", "env_tree_birch_c",
            "env_tree_birch_d", "env_bush", "env_bush_elder_a", "env_bush_elder_b",
            "env_bush_spindle_a", "env_bush_spindle_b", "env_bush_spindle_c",
        };
        /// <summary>
        /// There is one weight per Kinds entry, in the same order, and each table sums to 1. Pick
        /// returns the last kind for any roll the sum does not reach.
        /// </summary>
        static readonly float[] Shares = {0.2f, 0.14f, 0.08f, 0.22f, 0.12f, 0.025f, 0.025f,
                                          0.025f, 0.025f, 0.02f, 0.02f, 0.02f, 0.03f, 0.03f, 0.02f};
        // Near the land the mix leans towards birches and bushes.
        static readonly float[] FringeShares = {0.02f, 0.02f, 0.02f, 0.14f, 0.1f, 0.05f, 0.05f,
                                                0.05f, 0.05f, 0.05f, 0.09f, 0.09f, 0.09f, 0.09f, 0.09f};
        /// <summary>
        /// 1023 is the most instances each RenderMeshInstanced call here is given, so larger lists
        /// are drawn in chunks.
        /// </summary>
        const int BatchSize = 1023;
        const float TreeStart = 22f;  // from the land's edge out to the forest proper
        const float TreeDepth = 52f;
        const float TreeSpacing = 2f;
        // the margin around the town kept clear of trees
        const float TownClearance = 4f;
        // how far the wood reaches around the town
        const float TownWood = 44f;
        const float HillDistance = 75f;
        // how far in from the forest's inner edge the sparse fringe reaches
        const float FringeDepth = 9f;

        readonly List<Kind> _trees = new List<Kind>();
        GameState _game;
        bool _dirty = true;
        Kind _hills;
        static readonly Dictionary<string, float> KindHeight = new Dictionary<string, float>
        {
            ["env_tree_pine_a"] = 11f, ["env_tree_pine_b"] = 8.5f, ["env_tree_pine_c"] = 6f,
            ["env_tree_birch_a"] = 7f, ["env_tree_birch_b"] = 7f, ["env_tree_birch_c"] = 6.5f,
            ["env_tree_birch_d"] = 6f,
        };

        public static Scenery Create(GameState game, Transform parent)
        {
            var root = new GameObject("Scenery");
            root.transform.SetParent(parent, false);
            var s = root.AddComponent<Scenery>();
            s._game = game;
            game.LandChanged += s.MarkDirty;
            s.LoadKinds();
            return s;
        }

        void OnDestroy()
        {
            if (_game != null) _game.LandChanged -= MarkDirty;
        }

        void MarkDirty() => _dirty = true;

        void LoadKinds()
        {
            foreach (var name in Kinds)
            {
                var kind = new Kind();
                if (ModelLibrary.TryGetMesh(name, out var mesh, out var materials, out var toModel))
                {
                    kind.Mesh = mesh;
                    kind.Materials = materials;
                    // a kind with a known height (KindHeight, metres) is scaled so its mesh
                    // stands that tall
                    if (KindHeight.TryGetValue(name, out var targetHeight))
                    {
                        // The floor keeps a flat mesh from causing a division by zero.
                        const float minExtent = 0.01f; // a model with nothing to measure
                        var bounds = mesh.bounds;
                        // This is the model's up axis after toModel's scaling. Its length times
                        // the bounds' Y size gives the mesh's height as placed. A mesh 2 tall
                        // under a 0.5 scale measures 1, so a target of 11 scales it by 11.
                        var extent = toModel.MultiplyVector(Vector3.up);
                        var height = Mathf.Max(minExtent,
                            (extent * bounds.size.y).magnitude); // the mesh's height, scaled in
                        toModel = Matrix4x4.Scale(Vector3.one * (targetHeight / height)) * toModel;
                    }
                    kind.MeshToModel = toModel;
                }
                else
                {
                    // A missing kind stays in _trees so that Pick's indices still line up with
                    // Kinds.
                    kind.Missing = true; // no model in the pack for it: nothing of that kind is placed
                    Debug.LogWarning($"Scenery: no model '{name}' in Resources/Models; that kind won't be placed.");
                }
                _trees.Add(kind);
            }
            // plain green hills on the horizon
            _hills = new Kind
                {Mesh = Palette.Sphere, Materials = new[] {Palette.Solid(0x4a6446)}};
        }

        /// The bounding box of the owned land, in the ground's metres.
        UnityEngine.Rect LandBounds()
        {
            var minX = float.MaxValue; var minY = float.MaxValue;
            var maxX = float.MinValue; var maxY = float.MinValue;
            foreach (var c in _game.Land.Owned)
            {
                var p = c.MinTile;
                minX = Mathf.Min(minX, p.X); minY = Mathf.Min(minY, p.Y);
                // Each owned entry covers 12 tiles from its MinTile in X and Y.
                maxX = Mathf.Max(maxX, p.X + 12); maxY = Mathf.Max(maxY, p.Y + 12);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        void Rebuild()
        {
            _dirty = false;
            foreach (var k in _trees) k.Matrices.Clear();
            _hills.Matrices.Clear();
            // When there is no land, the cleared lists leave the scene empty, and LandBounds is
            // never called with an empty set.
            if (_game.Land.Count == 0) return;

            var land = LandBounds();
            var inner = Rect.MinMaxRect(land.xMin - TreeStart, land.yMin - TreeStart,
                land.xMax + TreeStart, land.yMax + TreeStart);
            var outer = Rect.MinMaxRect(inner.xMin - TreeDepth, inner.yMin - TreeDepth,
                inner.xMax + TreeDepth, inner.yMax + TreeDepth);

            // the road and sidewalk band along the south edge stays bare
            var roadTop = land.yMin;
            // This matches the road's outer edge and its sidewalk, plus 2.5 to spare, below the
            // land's south edge.
            var roadBottom = land.yMin - RoadView.RoadOuter - RoadView.SidewalkWidth - 2.5f;

            // the town keeps a clear margin, with a wood around it that stops level with its
            // far edge
            var hasTown = CityView.Area(_game, out var town);
            var clear = hasTown
                ? Rect.MinMaxRect(town.xMin - TownClearance, town.yMin - TownClearance,
                    town.xMax + TownClearance, town.yMax + TownClearance)
                : default(Rect);
            var wood = hasTown
                ? Rect.MinMaxRect(town.xMin - TownClearance - TownWood, town.yMin - TownClearance - TownWood,
                    town.xMax + TownClearance + TownWood, town.yMax)
                : default(Rect);

            // Cells every two metres, each with a jittered offset. Inside the inner rect only
            // a sparse fringe near its edge. Outside it the forest thickens with distance.
            var rng = new System.Random(4242);
            for (var pz = outer.yMin; pz < outer.yMax; pz += TreeSpacing)
            {
                for (var px = outer.xMin; px < outer.xMax; px += TreeSpacing)
                {
                    var x = px + (float) rng.NextDouble() * TreeSpacing * 0.8f;
                    var z = pz + (float) rng.NextDouble() * TreeSpacing * 0.8f;
                    var roll = rng.NextDouble();
                    if (z < roadTop && z > roadBottom) continue;
                    // Cells inside the wood are left to the town's own loop below, so that area is
                    // filled only once.
                    if (hasTown && wood.Contains(new Vector2(x, z))) continue;
                    Kind kind;
                    float scale;
                    if (inner.Contains(new Vector2(x, z)))
                    {
                        var depth = DistanceInside(inner, x, z);
                        // Inside the inner rect, trees grow only within FringeDepth of its edge.
                        // Chance falls from 0.2 at the edge to 0.02 at depth 9.
                        if (depth > FringeDepth || roll > Mathf.Lerp(0.2f, 0.02f, depth / FringeDepth)) continue;
                        kind = _trees[PickFringe(rng.NextDouble())];
                        scale = 0.65f + (float) rng.NextDouble() * 0.5f;
                    }
                    else
                    {
                        var distance = DistanceOutside(inner, x, z);
                        // Chance rises from 0.35 at the inner edge to 0.92 at 8 metres out, and
                        // stays there beyond that.
                        if (roll > Mathf.Lerp(0.35f, 0.92f, Mathf.Clamp01(distance / 8f))) continue;
                        kind = _trees[Pick(rng.NextDouble())];
                        scale = 0.8f + (float) rng.NextDouble() * 0.7f;
                    }
                    if (kind.Missing) continue;
                    var rotation = Quaternion.Euler(0f, (float) rng.NextDouble() * 360f, 0f);
                    kind.Matrices.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), rotation, Vector3.one * scale) * kind.MeshToModel);
                }
            }

            // the wood around the town, thickening away from the clear margin
            if (hasTown)
            {
                for (var pz = wood.yMin; pz < wood.yMax; pz += TreeSpacing)
                {
                    for (var px = wood.xMin; px < wood.xMax; px += TreeSpacing)
                    {
                        var x = px + (float) rng.NextDouble() * TreeSpacing * 0.8f;
                        var z = pz + (float) rng.NextDouble() * TreeSpacing * 0.8f;
                        // The grid covers the wood's rect, but jitter can push a point past its
                        // edge or into the clear margin, so both cases are checked.
                        if (clear.Contains(new Vector2(x, z)) || !wood.Contains(new Vector2(x, z))) continue;
                        if (z < roadTop && z > roadBottom) continue;
                        var roll = rng.NextDouble();
                        var distance = DistanceOutside(clear, x, z);
                        Kind kind;
                        float scale;
                        // Within 3 metres of the clear margin, about a third of cells get the
                        // fringe's smaller mix. The rest use the thickening rule.
                        if (distance < 3f && roll < 0.35)
                        {
                            kind = _trees[PickFringe(rng.NextDouble())];
                            scale = 0.7f + (float) rng.NextDouble() * 0.5f;
                        }
                        else
                        {
                            if (roll > Mathf.Lerp(0.35f, 0.92f, Mathf.Clamp01(distance / 7f))) continue;
                            kind = _trees[Pick(rng.NextDouble())];
                            scale = 0.8f + (float) rng.NextDouble() * 0.7f;
                        }
                        if (kind.Missing) continue;
                        var rotation = Quaternion.Euler(0f, (float) rng.NextDouble() * 360f, 0f);
                        kind.Matrices.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), rotation, Vector3.one * scale) * kind.MeshToModel);
                    }
                }
            }

            // a ring of low hills beyond the forest
            for (var i = 0; i < 24; i++)
            {
                // Each of the 24 hills gets its own slice of the circle, with up to 0.6 of a slice
                // of jitter, so no two hills swap order.
                var a = (i + (float) rng.NextDouble() * 0.6f) / 24 * Mathf.PI * 2;
                // The hills sit on an ellipse HillDistance beyond the forest's outer half-size on
                // each axis.
                var p = new Vector3(land.center.x + Mathf.Cos(a) * (outer.width / 2 + HillDistance), 0,
                    land.center.y + Mathf.Sin(a) * (outer.height / 2 + HillDistance));
                var w = 90f + (float) rng.NextDouble() * 60f;
                var h = 9f + (float) rng.NextDouble() * 9f;
                // Sinking each hill by 0.45 of its height leaves only its top above the ground.
                // The yaw turns its long side to face the centre.
                _hills.Matrices.Add(Matrix4x4.TRS(p + Vector3.down * h * 0.45f,
                    Quaternion.Euler(0, 90f - a * Mathf.Rad2Deg, 0), new Vector3(w, h, w * 0.5f)));
            }
        }

        static int Pick(double roll) => Pick(roll, Shares);
        static int PickFringe(double roll) => Pick(roll, FringeShares);

        static int Pick(double roll, float[] shares)
        {
            var total = 0f;
            for (var k = 0; k < shares.Length; k++)
            {
                total += shares[k];
                if (roll < total) return k;
            }
            // If float rounding leaves the total just under 1, a roll above it still lands on the
            // last kind.
            return shares.Length - 1;
        }

        static float DistanceOutside(Rect r, float x, float z)
        {
            // This is zero on any axis where the point lies inside the rect, so corners get their
            // true diagonal distance.
            var dx = Mathf.Max(r.xMin - x, 0, x - r.xMax);
            var dz = Mathf.Max(r.yMin - z, 0, z - r.yMax);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// This is the distance to the nearest side. It is negative for a point outside the rect,
        /// so call it only for points inside.
        /// </summary>
        static float DistanceInside(Rect r, float x, float z) =>
            Mathf.Min(x - r.xMin, r.xMax - x, z - r.yMin, r.yMax - z);

        void LateUpdate()
        {
            if (_dirty) Rebuild();
            foreach (var k in _trees) Draw(k, ShadowCastingMode.On);
            Draw(_hills, ShadowCastingMode.Off);
        }

        static void Draw(Kind k, ShadowCastingMode shadows)
        {
            if (k.Matrices.Count == 0) return;
            // Huge bounds keep the instances from being culled as a group. Per-instance culling is
            // not done here.
            var bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            // Submeshes beyond the materials' count, or materials beyond the submeshes, are
            // skipped.
            for (var sub = 0; sub < k.Materials.Length && sub < k.Mesh.subMeshCount; sub++)
            {
                var rp = new RenderParams(k.Materials[sub])
                {
                    worldBounds = bounds,
                    shadowCastingMode = shadows,
                    receiveShadows = true,
                };
                // Each call draws its chunk starting at start in the list, without copying the
                // list.
                for (var start = 0; start < k.Matrices.Count; start += BatchSize)
                    Graphics.RenderMeshInstanced(rp, k.Mesh, sub, k.Matrices, Mathf.Min(BatchSize, k.Matrices.Count - start), start);
            }
        }

        sealed class Kind
        {
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// Placement is TRS times MeshToModel, so this fitting is applied in the model's own
            /// space before the scale and turn of each instance.
            /// </summary>
            public Matrix4x4 MeshToModel = Matrix4x4.identity; // applied before each instance's placement
            public readonly List<Matrix4x4> Matrices = new List<Matrix4x4>();
            public bool Missing;
        }
    }
}
