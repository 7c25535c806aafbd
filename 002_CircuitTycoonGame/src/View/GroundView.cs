using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>The floor: one tile per owned chunk (12×12 world units) with a grid texture,
    /// plus dashed outlines along the border of land that is up for sale. Machines placed on
    /// unowned land stand out because the floor under them stops.</summary>
    public sealed class GroundView : MonoBehaviour
    {
        /// <summary>
        /// Just below zero so the floor does not z-fight with objects standing at y = 0.
        /// </summary>
        const float FloorY = -0.01f;
        const float DashLength = 1f;
        const float DashGap = 0.6f;
        const float DashWidth = 0.14f;
        readonly List<GameObject> _tiles = new List<GameObject>();
        GameState _game;
        Material _ownedMaterial;
        Mesh _outline;
        bool _forSale = true;

        public static GroundView Create(GameState game, Transform parent, bool forSaleOutlines = true)
        {
            var go = new GameObject("Ground");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<GroundView>();
            view._game = game;
            view._forSale = forSaleOutlines;
            // Asset-backed floors when textures are installed, else a plain tinted grid.
            view._ownedMaterial = Surfaces.HasTextures
                ? Surfaces.FactoryFloor(MakeGridTexture(), 12)
                : Palette.Textured(MakeGridTexture(), new Vector2(12f, 12f));
            // Every land change rebuilds the whole floor; OnDestroy unsubscribes to match.
            game.LandChanged += view.Rebuild;
            view.Rebuild();
            return view;
        }

        void OnDestroy()
        {
            if (_game != null) _game.LandChanged -= Rebuild;
        }

        public void Rebuild()
        {
            // Destroys the outline object too, because it is kept in the same list, and its mesh.
            foreach (var t in _tiles) Destroy(t);
            if (_outline != null) Destroy(_outline);
            _tiles.Clear();
            foreach (var chunk in _game.Land.Owned)
                AddChunk(chunk, _ownedMaterial, FloorY, "Owned");
            if (_forSale) AddForSaleOutlines();
        }

        /// <summary>Dashed lines, merged into one mesh, along every edge of a frontier chunk that
        /// does not border owned land.</summary>
        void AddForSaleOutlines()
        {
            // A set, so the neighbour checks are constant time.
            var owned = new HashSet<ChunkPos>(_game.Land.Owned);
            // Each entry: a boundary segment in chunk coords, starting at (x, y) and running one
            // chunk along X when alongX is set, else along Y.
            var borderSegments = new HashSet<(int x, int y, bool alongX)>();
            foreach (var c in _game.Land.Frontier())
            {
                var south = new ChunkPos(c.X, c.Y - 1);
                var north = new ChunkPos(c.X, c.Y + 1);
                var west = new ChunkPos(c.X - 1, c.Y);
                var east = new ChunkPos(c.X + 1, c.Y);
                // The north edge of chunk (x, y) is the south edge of (x, y + 1), so both map to
                // one key.
                if (!owned.Contains(south)) borderSegments.Add((c.X, c.Y, true));
                if (!owned.Contains(north)) borderSegments.Add((c.X, c.Y + 1, true));
                if (!owned.Contains(west)) borderSegments.Add((c.X, c.Y, false));
                if (!owned.Contains(east)) borderSegments.Add((c.X + 1, c.Y, false));
            }
            // No frontier, or a frontier bordered entirely by owned land, leaves no outline at
            // all.
            if (borderSegments.Count == 0) return;

            const float chunk = 12f;
            const float pitch = DashLength + DashGap;
            float half = DashWidth / 2f;
            var verts = new List<Vector3>();
            var indices = new List<int>();
            foreach (var (x, y, alongX) in borderSegments)
            {
                // Raised 0.012 above the floor to avoid z-fighting with the tiles.
                var o = new Vector3(x * chunk, FloorY + 0.012f, y * chunk);
                // Dash along the boundary line's direction of travel; the width is across it.
                Vector3 along = alongX ? Vector3.right : Vector3.forward;
                Vector3 across = alongX ? Vector3.forward : Vector3.right;
                // Starts half a gap in so dashes from adjoining segments do not touch at corners.
                // With a pitch of 1.6, dashes start at 0.3, 1.9 … 9.9, giving 7 dashes per 12-unit
                // edge.
                for (float a = DashGap / 2f; a + DashLength <= chunk; a += pitch)
                {
                    Vector3 s = o + along * a;
                    Vector3 e = s + along * DashLength;
                    int v = verts.Count;
                    verts.Add(s - across * half);
                    verts.Add(s + across * half);
                    verts.Add(e + across * half);
                    verts.Add(e - across * half);
                    // Front and back faces, so the thin slabs read from every angle.
                    indices.AddRange(new[] {
                        v, v + 1, v + 2, v, v + 2, v + 3,
                        v, v + 2, v + 1, v, v + 3, v + 2 });
                }
            }
            // 32-bit indices, because a large frontier can go past 65,535 vertices in one mesh.
            var mesh = _outline = new Mesh { name = "ForSaleOutline", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("ForSale outlines");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Palette.Solid(0x4F_C3_F7);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _tiles.Add(go);
        }

        void AddChunk(ChunkPos chunk, Material material, float y, string label)
        {
            const float tile = 12f;
            GridPos origin = chunk.MinTile;
            var go = new GameObject($"{label} {chunk}");
            go.transform.SetParent(transform, false);
            // A quad's origin is its centre, so it is shifted half a chunk from MinTile; this
            // assumes a chunk is 12 tiles.
            go.transform.localPosition = new Vector3(origin.X + tile / 2f, y, origin.Y + tile / 2f);
            // Turned 90° about X so the XY quad lies flat in XZ.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = new Vector3(tile, tile, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Palette.Quad;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            _tiles.Add(go);
        }

        static Texture2D MakeGridTexture()
        {
            const int px = 64;
            const int line = 2;
            var tex = new Texture2D(px, px, TextureFormat.RGBA32, mipChain: true) { name = "FloorGrid" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            // Trilinear filtering with anisotropy stops the thin lines shimmering at a distance.
            tex.anisoLevel = 8;   // keep the grid crisp at the shallow third-person angle
            // Under asset-backed floors the grid is mid-grey so it tints the floor pattern
            // rather than washing it out.
            bool assets = Surfaces.HasTextures;
            var fill = assets ? new Color(0.5f, 0.5f, 0.5f) : new Color(0.27f, 0.28f, 0.30f);
            var lineCol = assets ? new Color(0.64f, 0.64f, 0.64f) : new Color(0.36f, 0.37f, 0.39f);
            var pixels = new Color[px * px];
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                    pixels[y * px + x] = (x < line || y < line) ? lineCol : fill;
            tex.SetPixels(pixels);
            // The mipmaps are regenerated from the new pixels so distant tiles match.
            tex.Apply(updateMipmaps: true);
            return tex;
        }
    }
}
