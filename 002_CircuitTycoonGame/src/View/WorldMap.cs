/*
 * Converts between grid tiles and Unity world space: tile (X, Y) lies on the x-z plane at height
 * 0, one unit per tile. It also works out a building's rotated footprint and where its origin tile
 * goes when centred on the hovered tile.
 */
using UnityEngine;
using CircuitTycoon.Sim;

namespace CircuitTycoon.Game.View {
    public static class WorldMap {
        public static Vector3 TileCenter(GridPos p) => new Vector3(p.X + 0.5f, 0, p.Y + 0.5f);
        /// <summary>
        /// Flooring maps negative positions correctly; x = -0.2 gives tile -1.
        /// </summary>
        public static GridPos ToTile(Vector3 world) => new GridPos(Mathf.FloorToInt(world.x), Mathf.FloorToInt(world.z));

        public static Vector3 Dir(Direction d) { var o = d.Offset(); return new Vector3(o.X, 0, o.Y); }
        public static float Yaw(Direction d) => (int)d * 90f;

        public static Vector3 FootprintCenter(BuildingDef def, GridPos origin, Direction facing) {
            // A vertical facing keeps Width along x, and a horizontal one swaps them; Width 2 by
            // Height 3 facing sideways gives w = 3, h = 2.
            int w = facing.IsVertical() ? def.Width : def.Height, h = facing.IsVertical() ? def.Height : def.Width;
            // The origin is the footprint's low corner tile, so the centre is the origin plus half
            // the rotated size.
            return new Vector3(origin.X + w / 2f, 0, origin.Y + h / 2f);
        }

        public static Vector3 FootprintSize(BuildingDef def, Direction facing) {
            int w = facing.IsVertical() ? def.Width : def.Height, h = facing.IsVertical() ? def.Height : def.Width;
            return new Vector3(w, 1, h);
        }

        public static GridPos OriginForHover(BuildingDef def, GridPos hovered, Direction facing) {
            int w = facing.IsVertical() ? def.Width : def.Height, h = facing.IsVertical() ? def.Height : def.Width;
            // Centres the footprint on the hovered tile, rounding toward lower coordinates: w = 3
            // at X 10 gives origin 9, while w = 2 gives origin 10.
            return new GridPos(hovered.X - (w - 1) / 2, hovered.Y - (h - 1) / 2);
        }
    }
}
