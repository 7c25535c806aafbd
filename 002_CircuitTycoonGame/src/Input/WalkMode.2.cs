using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.Input
{
    /// <summary>What the walker stands on and bumps into.</summary>
    public sealed partial class WalkMode
    {
        /// <summary>
        /// The floor under <paramref name="p"/>: the highest top within a step of the feet among the
        /// tiles the walker's circle touches. Anything higher is a wall to walk into, not a floor.
        /// </summary>
        float Support(Vector3 p)
        {
            float floor = 0f;
            var at = WorldMap.ToTile(p);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var tile = new GridPos(at.X + dx, at.Y + dz);
                    if (!Hits(p, tile.X, tile.Y, tile.X + 1, tile.Y + 1)) continue;
                    float top = TileTop(tile);
                    if (top <= _feet + StepHeight) floor = Mathf.Max(floor, top);
                }
            return floor;
        }

        /// <summary>
        /// Whether the walker can't stand at <paramref name="p"/> with its feet at <paramref name="feet"/>:
        /// a building taller than a step, the land's wall (open at the front entrance) or a shut
        /// standalone door.
        /// </summary>
        bool Blocked(Vector3 p, float feet)
        {
            var at = WorldMap.ToTile(p);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var tile = new GridPos(at.X + dx, at.Y + dz);
                    if (TileTop(tile) > feet + StepHeight && Hits(p, tile.X, tile.Y, tile.X + 1, tile.Y + 1)) return true;
                    if (!_game.Land.OwnsTile(tile)) continue;
                    for (int d = 0; d < 4; d++)
                    {
                        var dir = (Direction)d;
                        if (_game.Land.OwnsTile(tile + dir.Offset())) continue;
                        if (dir == Direction.South && _game.IsFrontEntrance(tile)) continue;
                        // The wall stands just outside the tile's edge, where WallView puts it: its
                        // middle 0.65 out from the tile's centre, WallThickness through.
                        var c = WorldMap.TileCenter(tile) + WorldMap.Dir(dir) * 0.65f;
                        bool alongX = dir == Direction.North || dir == Direction.South;
                        float hx = alongX ? 0.5f : WallThickness / 2f, hz = alongX ? WallThickness / 2f : 0.5f;
                        if (Hits(p, c.x - hx, c.z - hz, c.x + hx, c.z + hz)) return true;
                    }
                }
            foreach (var door in FrontDoor.All)
                if (door.Blocks(p, Radius)) return true;
            return false;
        }
    }
}
