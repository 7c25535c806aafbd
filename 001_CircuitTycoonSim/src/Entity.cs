/*
 * Base type for placed buildings. It holds the definition, origin tile, facing and paused flag,
 * and derives the rotated footprint from the definition's north-facing width and height.
 * EntityFactory picks the concrete subclass from the definition's kind, so belts and undergrounds
 * share one type and any unlisted kind becomes a workbench. EntityStatus and Placement are small
 * value carriers: a status level with a message, and an entity paired with an origin and facing.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    public abstract class Entity
    {
        public int Id { get; internal set; }
        public BuildingDef Def { get; internal set; } = null!;
        public GridPos Origin { get; internal set; }
        public Direction Facing { get; internal set; }
        public bool Paused { get; internal set; }

        /// <summary>
        /// Only inserters, machines, loading docks, sell ports and storage can be paused; every
        /// other kind reports false.
        /// </summary>
        public bool IsPausable
        {
            get
            {
                switch (Def.Kind)
                {
                    case BuildingKind.Inserter:
                    case BuildingKind.Machine:
                    case BuildingKind.LoadingDock:
                    case BuildingKind.SellPort:
                    case BuildingKind.Storage:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>Footprint size with the facing applied.</summary>
        public int Width => Facing.IsVertical() ? Def.Width : Def.Height;
        /// <summary>
        /// When the entity faces east or west, the definition's width and height swap, so a 2x3
        /// definition facing east covers 3 tiles across and 2 up.
        /// </summary>
        public int Height => Facing.IsVertical() ? Def.Height : Def.Width;

        public IEnumerable<GridPos> Tiles() => Footprint(Def, Origin, Facing);

        /// <summary>
        /// The test is a half-open rectangle that grows in +X and +Y from the origin, so a tile at
        /// Origin.X + Width falls outside.
        /// </summary>
        public bool Contains(GridPos p) =>
            p.X >= Origin.X && p.X < Origin.X + Width && p.Y >= Origin.Y && p.Y < Origin.Y + Height;

        /// <summary>
        /// Tiles are yielded row by row from the origin upward, left to right within each row, with
        /// the same width and height swap; it needs no entity, so a footprint can be checked before
        /// placing.
        /// </summary>
        public static IEnumerable<GridPos> Footprint(BuildingDef def, GridPos origin, Direction facing)
        {
            int w = facing.IsVertical() ? def.Width : def.Height;
            int h = facing.IsVertical() ? def.Height : def.Width;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    yield return new GridPos(origin.X + x, origin.Y + y);
        }

        public override string ToString() => $"{Def.Id}#{Id}@{Origin}";
    }

    public sealed class WorkbenchEntity : Entity
    {
        public RecipeDef StaffRecipe { get; internal set; } = null!;
        public bool StaffWorking { get; internal set; }
        public double StaffProgress { get; internal set; }
    }

    public sealed class StockRoomEntity : Entity
    {
    }

    public static class EntityFactory
    {
        public static Entity Create(BuildingDef def)
        {
            // Any kind without its own case falls through to WorkbenchEntity.
            switch (def.Kind)
            {
                case BuildingKind.Belt:
                case BuildingKind.Underground:
                    return new Logistics.BeltEntity();
                case BuildingKind.Splitter:
                    return new Logistics.Splitter();
                case BuildingKind.Inserter:
                    return new Logistics.Inserter();
                case BuildingKind.Machine:
                    return new Machines.Machine();
                case BuildingKind.LoadingDock:
                    return new Machines.LoadingDock();
                case BuildingKind.SellPort:
                    return new Machines.SellPort();
                case BuildingKind.Storage:
                    return new Machines.StorageCrate();
                case BuildingKind.StockRoom:
                    return new StockRoomEntity();
                default:
                    return new WorkbenchEntity();
            }
        }
    }

    public readonly struct EntityStatus
    {
        public static readonly EntityStatus Ok = new EntityStatus(StatusLevel.Ok, null);

        public readonly StatusLevel Level;
        public readonly string Message;

        public EntityStatus(StatusLevel level, string message) { Level = level; Message = message; }

        /// <summary>
        /// Any level other than Ok counts as a problem.
        /// </summary>
        public bool IsProblem => Level != StatusLevel.Ok;

        public override string ToString() => IsProblem ? $"{Level}: {Message}" : "Ok";
    }

    public readonly struct Placement
    {
        public readonly Entity Entity;
        public readonly GridPos Origin;
        public readonly Direction Facing;

        public Placement(Entity entity, GridPos origin, Direction facing)
        {
            Entity = entity;
            Origin = origin;
            Facing = facing;
        }
    }
}
