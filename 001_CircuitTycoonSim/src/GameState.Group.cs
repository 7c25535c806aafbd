using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>Moves and turns a group as one, free, keeping settings, contents and items on belts. Every
        /// target is checked before anything moves, against the tiles the group itself leaves, so a group can
        /// shift onto its own old tiles.</summary>
        public CommandResult RelocateGroup(IReadOnlyList<Placement> moves)
        {
            var leaving = new HashSet<Entity>();
            foreach (var m in moves)
            {
                if (m.Entity == null || GetEntity(m.Entity.Id) != m.Entity) return CommandResult.Fail("That building is gone.");
                if (m.Entity is StockRoomEntity) return CommandResult.Fail("The stock room is built into the factory.");
                leaving.Add(m.Entity);
            }
            var claimed = new HashSet<GridPos>();
            foreach (var m in moves)
            {
                var site = CheckSite(m.Entity.Def, m.Origin, m.Facing, leaving);
                if (!site.Ok) return site;
                // Two of the group may not land on the same tile.
                foreach (var tile in Entity.Footprint(m.Entity.Def, m.Origin, m.Facing))
                    if (!claimed.Add(tile)) return CommandResult.Fail("The group would overlap itself there.");
            }
            // All are lifted before any is put down, so none lands on a tile another still holds.
            foreach (var m in moves) World.Vacate(m.Entity);
            foreach (var m in moves)
            {
                m.Entity.Origin = m.Origin;
                m.Entity.Facing = m.Facing;
                World.Occupy(m.Entity);
            }
            foreach (var m in moves) RaiseChanged(m.Entity);
            RebuildBelts();
            return CommandResult.Success;
        }
    }
}
