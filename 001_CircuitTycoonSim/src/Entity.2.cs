using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CircuitTycoon.Sim
{
    public sealed class PortDef
    {
        /// <summary>
        /// An input port at a building-local tile, facing outward on the given side.
        /// </summary>
        public static PortDef In(int x, int y, Direction side)
        {
            return new PortDef
            {
                X = x,
                Y = y,
                Side = side
            };
        }

        /// <summary>
        /// An output port; same layout rules as In.
        /// </summary>
        public static PortDef Out(int x, int y, Direction side)
        {
            return new PortDef
            {
                Output = true,
                X = x,
                Y = y,
                Side = side
            };
        }

        public bool Output;
        public int X;
        public int Y;
        public Direction Side;
    }

    /// <summary>One port after the building's rotation has been applied: where it sits in the world and
    /// which way it faces.</summary>
    public readonly struct PlacedPort
    {
        public readonly PortDef Def;
        /// <summary>The port's ordinal in the building's port list.</summary>
        public readonly int Index;
        /// <summary>The building-local tile, rotated and translated to its world tile.</summary>
        public readonly GridPos Tile;
        public readonly Direction Side;

        public PlacedPort(PortDef def, int index, GridPos tile, Direction side)
        {
            Def = def;
            Index = index;
            Tile = tile;
            Side = side;
        }

        /// <summary>The world tile that faces the port's side -- where its belt segment sits, and the
        /// only tile it connects across.</summary>
        public GridPos Outside => Tile + Side.Offset();
        public bool IsOutput => Def.Output;
    }

    /// <summary>The port workings shared by machines and loading docks.</summary>
    public static class Ports
    {
        /// <summary>Every edge cell of a w×h footprint: inputs along the far row and down both the west
        /// and east sides, outputs along row 0.</summary>
        public static List<PortDef> Uniform(int w, int h)
        {
            // For a 1×1 footprint the same tile gets a north, west, east and south port, so one
            // tile can carry several ports.
            var ports = new List<PortDef>();
            for (var x = 0; x < w; x++)
                ports.Add(PortDef.In(x, h - 1, Direction.North));
            for (var y = 0; y < h; y++)
            {
                ports.Add(PortDef.In(0, y, Direction.West));
                ports.Add(PortDef.In(w - 1, y, Direction.East));
            }
            for (var x = 0; x < w; x++)
                ports.Add(PortDef.Out(x, 0, Direction.South));
            return ports;
        }

        /// <summary>The building's ports in world space -- purely its definition turned by its facing.</summary>
        public static IEnumerable<PlacedPort> Placed(BuildingDef def, GridPos origin, Direction facing)
        {
            if (def.Ports == null) yield break;
            for (var i = 0; i < def.Ports.Count; i++)
            {
                var port = def.Ports[i];
                int x = port.X, y = port.Y, w = def.Width, h = def.Height;
                var side = port.Side;
                // The turn count comes from the enum value of facing, so Direction's order must
                // match quarter turns clockwise.
                for (var turn = 0; turn < (int)facing; turn++)
                {
                    // One quarter turn clockwise: local (x, y) in a w×h box goes to (y, w-1-x) in
                    // an h×w box. For w=3, h=2, (0,0) becomes (0,2).
                    var turnedY = w - 1 - x;
                    x = y;
                    y = turnedY;
                    // Width and height swap each turn so the next turn rotates within the turned
                    // box.
                    var oldW = w;
                    w = h;
                    h = oldW;
                    side = side.Clockwise();
                }
                // Index stays the position in def.Ports, whatever the rotation, so slots keep
                // meaning the same port.
                yield return new PlacedPort(port, i, new GridPos(origin.X + x, origin.Y + y), side);
            }
        }

        public static IEnumerable<PlacedPort> Placed(Entity e) => Placed(e.Def, e.Origin, e.Facing);

        /// <summary>What a belt travelling into <paramref name="tile"/> feeds a port on: one that travels
        /// opposite the port's way points into it. Where several do at once the lowest slot wins.</summary>
        public static bool HasInputAt(Entity e, GridPos tile, Direction beltTravel, out int slot)
        {
            // Ports come in definition order, so the first match is the lowest index.
            foreach (var port in Placed(e))
                if (!port.IsOutput && port.Tile == tile && port.Side == beltTravel.Opposite())
                {
                    slot = port.Index;
                    return true;
                }

            // -1 means no port; callers must check the return value before using slot.
            slot = -1;
            return false;
        }

        /// <summary>Reserve the lane gap an item on <paramref name="port"/> passes through and hand it to
        /// the belt behind. True if there was room.</summary>
        internal static bool TryPushToBelt(GameState game, PlacedPort port, string item)
        {
            // The belt is looked up on the tile outside the port, not on the port's own tile.
            var belt = game.World.At<Logistics.BeltEntity>(port.Outside);
            if (belt == null || belt.IsExit || belt.Facing == port.Side.Opposite())
                return false; // no belt, or one that runs head-on into the port
            if (belt.Facing == port.Side)
                // Same way: queue up behind what's mid-belt -- lane 0 then lane 1.
                return game.Belts.TryInsertFromBehind(belt, 0, item)
                    || game.Belts.TryInsertFromBehind(belt, 1, item);
            // Across the belt: onto the lane nearest the port.
            return game.Belts.TryInsertAtCenter(belt, belt.NearLaneFor(port.Tile), item);
        }
    }
}
