using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The road around your land, rebuilt when it changes. A sidewalk, asphalt and a kerb
    /// follow the land's outline, with a dashed centre line and a lane loop each way for the
    /// cars. Along the south edge a straight highway runs off west and east. It has its own
    /// kerbs and centre line, and a sidewalk beside it. Each band is one flat, uv-mapped mesh.
    /// </summary>
    public sealed class RoadView : MonoBehaviour
    {
        // The distances out from the land's outline.
        public const float RoadInner = 0.45f;   // out to where the sidewalk meets the asphalt
        public const float RoadOuter = 4.45f;   // out to where the asphalt meets the kerb
        public const float InnerLane = 1.45f;
        public const float OuterLane = 3.45f;
        public const float LaneOffset = 1f;

        public LaneLoop Anticlockwise { get; private set; }
        public LaneLoop Clockwise { get; private set; }
        public bool Ready => Anticlockwise != null;
        /// The land's front gate tile, as the land outline reports it.
        public GridPos FrontGate { get; private set; }

        // The far ends of the highway along the south edge, on its centre line.
        public Vector3 HighwayWest { get; private set; }
        public Vector3 HighwayEast { get; private set; }

        /// The middle of the sidewalk strip beside the highway.
        public float SidewalkZ { get; private set; }

        /// Where the road's centre line runs, just past the west and east ends of the land's
        /// southernmost edge.
        public float RingWestX { get; private set; }
        public float RingEastX { get; private set; }
        public const float HighwayReach = 70f;
        const float RoadY = 0.012f;
        public const float SidewalkWidth = 1.3f;

        GameState _game;

        public static RoadView Create(GameState game, Transform parent)
        {
            var root = new GameObject("Road");
            root.transform.SetParent(parent, false);
            var view = root.AddComponent<RoadView>();
            view._game = game;
            game.LandChanged += view.MarkDirty;
            view.Rebuild();
            return view;
        }

        void OnDestroy()
        {
            if (_game != null) _game.LandChanged -= MarkDirty;
        }

        bool _dirty = true;

        void MarkDirty() => _dirty = true;

        void LateUpdate()
        {
            if (!_dirty) return;
            Rebuild();
        }

        void Rebuild()
        {
            _dirty = false;
            // Destroy only takes effect at the end of the frame, so the old children stay listed
            // until then. Counting down keeps every index valid while the loop runs. Each band's
            // mesh was made for it, so it goes too.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).GetComponent<MeshFilter>().sharedMesh);
                Destroy(transform.GetChild(i).gameObject);
            }
            // Clearing the lanes first keeps Ready false if the land has no main loop and the
            // method returns early.
            Anticlockwise = Clockwise = null;

            var centre = LandOutline.MainLoop(_game.Land);
            // With no main loop there is nothing to build: the old meshes are gone and Ready stays
            // false.
            if (centre == null) return;

            // The loop's extent, and where its southernmost edge starts and ends.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue;
            foreach (var p in centre)
            {
                minX = System.Math.Min(minX, p.X); maxX = System.Math.Max(maxX, p.X); minY = System.Math.Min(minY, p.Y);
            }
            // A point counts as on the south edge when its Y is within 1e-6 of the minimum, so a
            // long flat bottom gives its two ends. For points at (2,0), (10,0) and (10,8), southX0
            // is 2 and southX1 is 10.
            double southX0 = double.MaxValue, southX1 = double.MinValue;
            foreach (var p in centre)
                if (System.Math.Abs(p.Y - minY) <= 1e-6)
                {
                    southX0 = System.Math.Min(southX0, p.X);
                    southX1 = System.Math.Max(southX1, p.X);
                }

            // These are Z values for the highway's two edges, lined up with the ring's asphalt on
            // the south side. With minY 0, outer is -4.45, inner is -0.45 and the centre line is
            // -2.45.
            var outer = (float)minY - RoadOuter;
            var inner = (float)minY - RoadInner;
            var centreLine = (inner + outer) / 2f;
            // The highway stops RoadOuter short of the south edge's ends on both sides, so it
            // meets the ring's outer asphalt edge and does not cover the ring.
            var southOuter = (float)southX0 - RoadOuter;
            var southInner = (float)southX1 + RoadOuter;

            // How far the highway reaches west and east.
            var fringeWest = (float)minX - HighwayReach;
            var fringeEast = (float)maxX + HighwayReach;
            HighwayWest = new Vector3(fringeWest, 0, centreLine);
            HighwayEast = new Vector3(fringeEast, 0, centreLine);
            // This is the halfway offset, (0.45 + 4.45) / 2 = 2.45 past each end, the same offset
            // the ring's centre line uses.
            RingWestX = (float)southX0 - (RoadInner + RoadOuter) / 2f;
            RingEastX = (float)southX1 + (RoadInner + RoadOuter) / 2f;
            var gate = default(GridPos);
            // FrontGate keeps its previous value whenever FrontGate reports false.
            if (LandOutline.FrontGate(_game.Land, out gate)) FrontGate = gate;

            // Asphalt, a kerb outside it and a sidewalk inside it, all along the outline. The
            // kerb leaves a gap where the highway meets the road.
            Strip("Asphalt", LandOutline.Offset(centre, RoadInner), LandOutline.Offset(centre, RoadOuter),
                RoadY, 0x2E3134u);
            // The gap runs from outer to inner, the highway's Z span, so the kerb opens only where
            // the highway passes through.
            Kerb(LandOutline.Offset(centre, RoadOuter), LandOutline.Offset(centre, RoadOuter + 0.14f),
                0.031999998f, 0x8C8F91u, outer, inner);
            Strip("Sidewalk", LandOutline.Offset(centre, 0.28), LandOutline.Offset(centre, 0.45),
                0.022f, 0x9E9E9Eu);

            // The centre line, between the two lanes.
            Dashes(LandOutline.Offset(centre, (RoadInner + RoadOuter) / 2f), 0.016f, 0xF2B705u);

            // The anticlockwise lane runs on the outer lane offset in the outline's own order. The
            // clockwise lane runs on the inner offset, reversed so it goes the other way.
            Anticlockwise = new LaneLoop(ToWorld(LandOutline.Offset(centre, OuterLane), 0f));
            var clockwise = ToWorld(LandOutline.Offset(centre, InnerLane), 0f);
            clockwise.Reverse();
            Clockwise = new LaneLoop(clockwise);

            // A sidewalk beside the highway's outer kerb, the highway's whole length.
            var gateZ = outer - 0.14f;
            var sidewalkW = SidewalkWidth;
            // This is the strip's midpoint: with outer -4.45, gateZ is -4.59 and SidewalkZ is
            // about -5.24.
            SidewalkZ = (gateZ + (gateZ - sidewalkW)) / 2;
            StripOpen("SouthSidewalk",
                new List<Vec2> {new Vec2(fringeWest, gateZ), new Vec2(fringeEast, gateZ)},
                new List<Vec2> {new Vec2(fringeWest, gateZ - sidewalkW), new Vec2(fringeEast, gateZ - sidewalkW)},
                0.022f, 0x9E9E9Eu);

            // The highway, west and east of the south edge, with a centre line and a kerb
            // along each side.
            foreach (var (west, east) in new[] {(fringeWest, southOuter), (southInner, fringeEast)})
            {
                StripOpen("Highway",
                    new List<Vec2> {new Vec2(west, inner), new Vec2(east, inner)},
                    new List<Vec2> {new Vec2(west, outer), new Vec2(east, outer)},
                    RoadY, 0x2E3134u);
                DashesOpen(new List<Vec2> {new Vec2(west, centreLine), new Vec2(east, centreLine)}, 0.016f, 0xF2B705u);
                // Each kerb sits outside its edge: +0.14 above inner and -0.14 below outer.
                foreach (var (edge, sign) in new[] {(inner, 0.14f), (outer, -0.14f)})
                    StripOpen("HighwayKerb",
                        new List<Vec2> {new Vec2(west, edge), new Vec2(east, edge)},
                        new List<Vec2> {new Vec2(west, edge + sign), new Vec2(east, edge + sign)},
                        0.031999998f, 0x8C8F91u);
            }
        }

        static List<Vector3> ToWorld(List<Vec2> pts, float y)
        {
            var world = new List<Vector3>(pts.Count);
            foreach (var p in pts) world.Add(new Vector3((float)p.X, y, (float)p.Y));
            return world;
        }

        // -- meshes ---------------------------------------------------------------------------
        //
        // All planar, all on the horizontal. uv is world x/z, so textures come out at one
        // metre per square whatever the band's size is.

        void Strip(string name, List<Vec2> a, List<Vec2> b, float y, uint color)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var n = a.Count;
            for (var i = 0; i < n; i++)
            {
                // Wrapping j back to 0 closes the ring; a and b must have the same count and
                // order.
                var j = (i + 1) % n;
                Quad(verts, tris, ToV(a[i], y), ToV(b[i], y), ToV(b[j], y), ToV(a[j], y));
            }
            Emit(name, verts, tris, color);
        }

        /// A closed strip whose north-south segments skip the part between bandLo and bandHi,
        /// where the highway joins the road.
        void Kerb(List<Vec2> a, List<Vec2> b, float y, uint color, float bandLo, float bandHi)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var n = a.Count;
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                // Only segments of constant X can cross the highway. Any other segment is drawn
                // whole.
                var vertical = System.Math.Abs(a[i].X - a[j].X) < 1e-6;
                var lo = System.Math.Min(a[i].Y, a[j].Y);
                var hi = System.Math.Max(a[i].Y, a[j].Y);
                if (!vertical || hi <= bandLo || lo >= bandHi)
                {
                    Quad(verts, tris, ToV(a[i], y), ToV(b[i], y), ToV(b[j], y), ToV(a[j], y));
                    continue;
                }
                // the part clear of the band, at both ends of the line
                var x = a[i].X;
                var xb = b[i].X;
                foreach (var (p, q) in new[] {(lo, System.Math.Min(hi, (double)bandLo)), (System.Math.Max(lo, (double)bandHi), hi)})
                {
                    // This drops a piece that is empty or nearly so when a segment's end lies at
                    // or inside the band's edge.
                    if (q - p < 1e-4) continue;
                    Quad(verts, tris, ToV(new Vec2(x, p), y), ToV(new Vec2(xb, p), y),
                        ToV(new Vec2(xb, q), y), ToV(new Vec2(x, q), y));
                }
            }
            Emit("Kerb", verts, tris, color);
        }

        /// The same strip between two polylines that aren't closed.
        void StripOpen(string name, List<Vec2> a, List<Vec2> b, float y, uint color)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (var i = 0; i + 1 < a.Count; i++)
                Quad(verts, tris, ToV(a[i], y), ToV(b[i], y), ToV(b[i + 1], y), ToV(a[i + 1], y));
            Emit(name, verts, tris, color);
        }

        /// A dash 0.5 long with 0.5 between, 0.08 wide, along a closed line.
        void Dashes(List<Vec2> line, float y, uint color)
        {
            // Repeating the first point adds the closing segment, so the dashes cover the whole
            // loop.
            var loop = new List<Vec2>(line) {line[0]};
            DashesOpen(loop, y, color);
        }

        void DashesOpen(List<Vec2> line, float y, uint color)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            const float dash = 0.5f, gap = 0.5f, width = 0.08f;
            for (var i = 0; i + 1 < line.Count; i++)
            {
                var a = ToV(line[i], y);
                var dir = ToV(line[i + 1], y) - a;
                var length = dir.magnitude;
                if (length < 1e-4f) continue;
                dir /= length;
                var across = new Vector3(-dir.z, 0, dir.x) * (width / 2f);
                // The first dash starts half a dash in, and a dash that would pass the segment's
                // end is dropped. Each segment restarts its own pattern.
                for (float d = dash / 2f; d + dash <= length; d += dash + gap)
                {
                    var s = a + dir * d;
                    var e = a + dir * (d + dash);
                    Quad(verts, tris, s - across, s + across, e + across, e - across);
                }
            }
            Emit("CentreLine", verts, tris, color);
        }

        static Vector3 ToV(Vec2 p, float y) => new Vector3((float)p.X, y, (float)p.Y);

        static void Quad(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            // Each quad is wound both ways, six indices per side, so it shows from above and from
            // below with no change to the material's culling.
            tris.AddRange(new[] {i, i + 1, i + 2, i, i + 2, i + 3, i, i + 2, i + 1, i, i + 3, i + 2});
        }

        void Emit(string name, List<Vector3> verts, List<int> tris, uint color)
        {
            // A band with no quads adds no GameObject at all.
            if (verts.Count == 0) return;
            // UInt32 indices allow more than 65535 vertices, which a long outline with its dashes
            // can pass.
            var mesh = new Mesh {name = name, indexFormat = IndexFormat.UInt32};
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            var normals = new Vector3[verts.Count];
            for (var i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            mesh.normals = normals;
            var uvs = new Vector2[verts.Count];
            // Because uv is world x/z, textures line up across bands and stay the same scale.
            for (var i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(verts[i].x, verts[i].z);
            mesh.uv = uvs;
            var tangents = new Vector4[verts.Count];
            for (var i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1, 0, 0, 1);
            mesh.tangents = tangents;
            mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // The ground-colour material is used first, and Solid is the fallback when there is
            // none for that colour.
            r.sharedMaterial = Surfaces.ForGroundColor(color) ?? Palette.Solid(color);
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
