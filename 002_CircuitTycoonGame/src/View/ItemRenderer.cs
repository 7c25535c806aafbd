using System.Collections.Generic;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Logistics;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// Draws every item riding the belts as GPU-instanced batches, one per item type.
    /// Thousands of items means thousands of transforms: GameObjects would cost a frame.
    ///
    /// Belt items are regenerated from lane geometry each frame, so the renderer keeps no
    /// per-item state between frames.
    /// </summary>
    public sealed class ItemRenderer : MonoBehaviour
    {
        /// <summary>
        /// Larger buckets are drawn in several calls of at most 1023 instances.
        /// </summary>
        const int BatchSize = 1023; // Graphics.DrawMeshInstanced hard limit
        const float ItemHeight = 0.095f;
        const float FallbackHeight = 0.15f;
        const float LaneOffset = 0.22f;
        const float PickRadius = 0.16f;
        // Unit-cube fallback size for items without a model.
        static readonly Vector3 ItemScale = new Vector3(0.24f, 0.10f, 0.24f);
        sealed class Bucket
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Scale;
            public float Lift;
            public Matrix4x4 MeshToModel = Matrix4x4.identity;
            public readonly List<Matrix4x4> Matrices = new List<Matrix4x4>(256);
        }
        readonly Dictionary<string, Bucket> _buckets = new Dictionary<string, Bucket>();
        /// <summary>
        /// Parallel to _drawnItem, index for index; both hold only the last frame's belt items, so
        /// Pick and CountOnBelts see that frame.
        /// </summary>
        readonly List<Vector3> _drawnAt = new List<Vector3>(1024); // items on belts, for the pointer
        readonly List<string> _drawnItem = new List<string>(1024);
        GameState _game;
        Material _hoverMaterial;

        /// <summary>Where to draw the hover marker, or null for none.</summary>
        public Vector3? Hover { get; set; }

        /// <summary>Items drawn last frame.</summary>
        public int LastDrawnCount { get; private set; }

        public static ItemRenderer Create(GameState game, Transform parent)
        {
            var go = new GameObject("Items");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<ItemRenderer>();
            view._game = game;
            return view;
        }

        void LateUpdate()
        {
            // Belt treads scroll at the belt's speed, scaled by the game speed.
            int speed = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1;
            BeltTread.Animate(BeltTread.BeltTilesPerSecond(
                _game.Content.Building("belt").BeltSpeed) * speed);
            // The buckets persist per item type; only their matrices are cleared each frame.
            foreach (var b in _buckets.Values) b.Matrices.Clear();
            _drawnAt.Clear();
            _drawnItem.Clear();

            int total = 0;
            foreach (var line in _game.Belts.Lines)
            {
                // One cursor per lane instead of a scan over all items: a lane's items are
                // sorted by position, so the segment a position falls on never moves backwards
                // within a lane.
                var segs = line.Segments;
                for (int lane = 0; lane < 2; lane++)
                {
                    Lane l = line.Lanes[lane];
                    int pos = 0, seg = 0;
                    for (int i = 0; i < l.Count; i++)
                    {
                        LaneItem item = l[i];
                        // Gap is the distance from the previous item, so positions accumulate
                        // along the lane.
                        pos += item.Gap;
                        while (seg + 1 < segs.Count && segs[seg + 1].Start <= pos) seg++;
                        if (!ItemPosition(line, seg, pos, lane, out Vector3 world, out Vector3 tangent))
                            continue;

                        var bucket = BucketFor(item.Item);
                        Vector3 pos2 = world + Vector3.up * bucket.Lift;
                        Quaternion rot2 = Quaternion.LookRotation(tangent);
                        var trs = Matrix4x4.TRS(pos2, rot2, bucket.Scale);
                        // The model's own mesh-to-model correction is applied before the
                        // placement.
                        bucket.Matrices.Add(trs * bucket.MeshToModel);
                        _drawnAt.Add(world);
                        _drawnItem.Add(item.Item);
                        total++;
                    }
                }
            }
            LastDrawnCount = total;

            if (Hover is Vector3 h)
            {
                if (_hoverMaterial == null) _hoverMaterial = Palette.Solid(0xFF_D5_4F);
                var trs = Matrix4x4.TRS(h + Vector3.up * 0.005f, Quaternion.identity,
                    new Vector3(0.34f, 0.010f, 0.34f));
                var hp = new RenderParams(_hoverMaterial);
                Graphics.RenderMesh(in hp, Palette.Cube, 0, trs);
            }

            // One huge fixed box, so the instanced batches are never culled as a whole.
            var drawBounds = new Bounds(Vector3.zero, Vector3.one * 100_000f);
            foreach (var bucket in _buckets.Values)
            {
                if (bucket.Matrices.Count == 0) continue;
                // A mesh can carry more than one material; each submesh draws with its own.
                for (int s = 0; s < bucket.Materials.Length && s < bucket.Mesh.subMeshCount; s++)
                {
                    var rp = new RenderParams(bucket.Materials[s]);
                    rp.worldBounds = drawBounds;
                    rp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    rp.receiveShadows = true;
                    for (int start = 0; start < bucket.Matrices.Count; start += BatchSize)
                        Graphics.RenderMeshInstanced(rp, bucket.Mesh, s,
                            bucket.Matrices, Mathf.Min(BatchSize, bucket.Matrices.Count - start), start);
                }
            }
        }

        /// <summary>Closest item under the ray (so you get what you aimed at), with where it is.</summary>
        public bool Pick(Ray ray, out string item, out Vector3 at)
        {
            item = null; at = default;
            // The closest item whose centre lies within PickRadius of the ray.
            float best = float.MaxValue;
            for (int i = 0; i < _drawnAt.Count; i++)
            {
                // Aims at a point 0.06 above the item's recorded position, near its visual centre.
                Vector3 p = _drawnAt[i] + Vector3.up * 0.06f - ray.origin;
                float along = Vector3.Dot(p, ray.direction);
                // Items behind the ray's origin, or farther than the best match so far, are
                // rejected before the distance test.
                if (along <= 0f || along >= best) continue;
                if ((p - ray.direction * along).sqrMagnitude > PickRadius * PickRadius) continue;
                best = along;
                item = _drawnItem[i];
                at = _drawnAt[i];
            }
            return item != null;
        }

        public int CountOnBelts(string item)
        {
            int n = 0;
            foreach (var d in _drawnItem) if (d == item) n++;
            return n;
        }

        Bucket BucketFor(string item)
        {
            if (_buckets.TryGetValue(item, out var b)) return b;
            if (ModelLibrary.TryGetMesh("item_" + item, out var mesh, out var mats, out var toModel))
            {
                // real model, authored at item size
                b = new Bucket { Mesh = mesh, Materials = mats, Scale = Vector3.one, Lift = 0f,
                                 MeshToModel = toModel };
            }
            else
            {
                b = new Bucket { Mesh = Palette.Cube, Materials = new[] { Palette.Solid(_game.Content.Item(item).Color) },
                                 Scale = ItemScale, Lift = FallbackHeight - ItemHeight };
            }
            _buckets[item] = b;
            return b;
        }

        static bool ItemPosition(TransportLine line, int segIndex, int pos, int lane,
                                 out Vector3 world, out Vector3 tangent)
        {
            var seg = line.Segments[segIndex];
            var b = seg.Belt;
            Vector3 flow = WorldMap.Dir(b.Facing);
            Vector3 center = WorldMap.TileCenter(b.Origin);
            // Position units are 256 per tile; t counts from the segment's end back towards pos,
            // so t runs 0 to 1 along the flow.
            float t = (seg.Length - (pos - seg.Start)) / 256f;
            Vector3 path;

            if (b.IsEntrance)
            {
                world = default; tangent = flow;
                // On an entrance belt only the first 0.55 of the tile is drawn; on an exit belt
                // only the part from 0.45 on.
                if (t > 0.55f) return false;
                path = center - flow * 0.5f + flow * t;
                tangent = flow;
            }
            else if (b.IsExit)
            {
                world = default; tangent = flow;
                if (t < 0.45f) return false;
                path = center - flow * 0.5f + flow * t;
                tangent = flow;
            }
            else if (b.CurveFrom is Direction from)
            {
                // A quarter arc between the feeding side and the belt's own facing.
                Vector3 inDir = WorldMap.Dir(from);
                Vector3 enter = center - inDir * 0.5f + flow * 0.5f;
                Vector3 startPath = -flow * 0.5f;
                Vector3 endPath = inDir * 0.5f;
                float phase = Mathf.Clamp01(t) * Mathf.PI * 0.5f;
                // A quarter circle of radius 0.5 centred on the inner corner: at phase 0 it is at
                // the feeding edge, at phase π/2 at the outgoing edge.
                path = enter + startPath * Mathf.Cos(phase) + endPath * Mathf.Sin(phase);
                tangent = (-startPath * Mathf.Sin(phase) + endPath * Mathf.Cos(phase)).normalized;
            }
            else
            {
                path = center - flow * 0.5f + flow * t;
                tangent = flow;
            }

            // Perpendicular in XZ, so the lanes stay on either side of the tangent even along
            // curves.
            var across = new Vector3(-tangent.z, 0f, tangent.x);
            float offset = lane == 0 ? LaneOffset : -LaneOffset;
            world = path + across * offset + Vector3.up * ItemHeight;
            return true;
        }
    }
}
