/*
 * Decides what the player may build, then places, moves, demolishes, pauses and diagnoses
 * buildings. Buildings and recipes unlock from the starting lists or from completed research.
 * Every placement and move first passes CheckSite over the building's footprint. Place charges the
 * build cost and Remove refunds a share of it and empties contents into the stock room; Relocate
 * is free. Each layout change ends with RebuildBelts. StatusOf reports the first problem it finds
 * for a building, and Problems gathers these across all entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Research;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>
        /// Its Completed list drives every unlock check below.
        /// </summary>
        public ResearchManager Research { get; } = new ResearchManager();

        public IEnumerable<BuildingDef> UnlockedBuildings => Content.Buildings.Where(b => IsBuildingUnlocked(b.Id));

        /// <summary>
        /// Checked afresh on each call by scanning completed research, so nothing needs updating
        /// when research finishes.
        /// </summary>
        public bool IsBuildingUnlocked(string buildingId) =>
            Content.StartingBuildings.Contains(buildingId)
            || Research.Completed.Any(r => Content.Research(r).UnlockBuildings.Contains(buildingId));

        public bool IsRecipeUnlocked(string recipeId) =>
            Content.StartingRecipes.Contains(recipeId)
            || Research.Completed.Any(r => Content.Research(r).UnlockRecipes.Contains(recipeId));

        public IEnumerable<RecipeDef> AvailableRecipesFor(BuildingDef b) => Content.RecipesFor(b).Where(r => IsRecipeUnlocked(r.Id));

        /// <summary>Items worth offering in pickers and the market: those in unlocked recipes, or held.</summary>
        public IEnumerable<ItemDef> RelevantItems()
        {
            // A set, so an item used by several recipes is listed once.
            var ids = new HashSet<string>();
            foreach (var r in Content.Recipes)
                if (IsRecipeUnlocked(r.Id))
                    foreach (var a in r.Inputs.Concat(r.Outputs)) ids.Add(a.Item);
            // Held items count even if no unlocked recipe uses them, so stock can still be picked
            // or sold.
            foreach (var kv in Stockroom.Items) ids.Add(kv.Key);
            // Results follow the order of Content.Items, not the order the ids were collected.
            return Content.Items.Where(i => ids.Contains(i.Id));
        }

        /// <summary>Parts the supplier sells that an unlocked recipe uses.</summary>
        public IEnumerable<ItemDef> UsefulParts()
        {
            // Only recipe inputs are gathered; the purchasable filter then drops items the
            // supplier doesn't sell.
            var ids = new HashSet<string>();
            foreach (var r in Content.Recipes)
                if (IsRecipeUnlocked(r.Id))
                    foreach (var a in r.Inputs) ids.Add(a.Item);
            return Content.Items.Where(i => i.Purchasable && ids.Contains(i.Id));
        }

        /// <summary>
        /// For callers that don't need the new entity.
        /// </summary>
        public CommandResult Place(string buildingId, GridPos origin, Direction facing) => Place(buildingId, origin, facing, out _);

        /// <summary>
        /// All checks run before any money moves, so a failed placement costs nothing and leaves
        /// entity null.
        /// </summary>
        public CommandResult Place(string buildingId, GridPos origin, Direction facing, out Entity entity)
        {
            entity = null;
            if (!Content.TryGetBuilding(buildingId, out var def)) return CommandResult.Fail("There's no such building.");
            if (!IsBuildingUnlocked(buildingId)) return CommandResult.Fail($"{def.Name} isn't unlocked yet.");
            // With no leaving set, every footprint tile must be empty.
            var site = CheckSite(def, origin, facing, null);
            if (!site.Ok) return site;
            if (!Finance.CanAfford(def.Cost)) return CommandResult.Fail($"Not enough cash: {def.Name} costs {Money.Format(def.Cost)}.");
            Finance.Book(-def.Cost, LedgerCategory.Construction);
            // The id counter advances only when a placement actually happens.
            entity = AddEntity(def, origin, facing, _nextEntityId++);
            // Pairing runs after the entity is in the world, so it can look back from its tile for
            // an entrance.
            if (entity is BeltEntity belt && def.Kind == BuildingKind.Underground) PairUnderground(belt);
            // A machine with only one recipe picks it itself.
            if (entity is Machine m && AvailableRecipesFor(def).Count() == 1) SetMachineRecipe(m, AvailableRecipesFor(def).First().Id);
            // Belt links are rebuilt after every layout change so they match the new tiles.
            RebuildBelts();
            return CommandResult.Success;
        }

        /// <summary>Whether def fits at origin: on owned land and on tiles that are free or held by one of
        /// <paramref name="leaving"/>.</summary>
        public CommandResult CheckSite(BuildingDef def, GridPos origin, Direction facing, ICollection<Entity> leaving)
        {
            // The footprint depends on facing, so the same building can fit one way and not
            // another.
            foreach (var tile in Entity.Footprint(def, origin, facing))
            {
                if (!Land.OwnsTile(tile)) return CommandResult.Fail("You don't own that land.");
                var there = World.At(tile);
                // Tiles held by a building in leaving count as free, which lets Relocate overlap
                // the building's own old spot.
                if (there != null && (leaving == null || !leaving.Contains(there)))
                    return CommandResult.Fail($"That spot is taken by the {there.Def.Name}.");
            }
            return CommandResult.Success;
        }

        /// <summary>A new underground piece becomes the exit of the nearest open entrance behind it within
        /// range, facing the same way; otherwise it is an entrance.</summary>
        void PairUnderground(BeltEntity belt)
        {
            // The search steps backward, opposite to the piece's facing. For example, a piece
            // facing east with range 4 checks the 4 tiles to its west, nearest first.
            var back = belt.Facing.Opposite().Offset();
            var tile = belt.Origin;
            for (int i = 0; i < belt.Def.UndergroundRange; i++)
            {
                tile = tile + back;
                // Only an unpaired entrance facing the same way qualifies; the first match found
                // is the nearest.
                if (World.At(tile) is BeltEntity b && b.IsEntrance && b.Partner == null && b.Facing == belt.Facing)
                {
                    belt.Underground = UndergroundMode.Exit;
                    belt.Partner = b;
                    b.Partner = belt;
                    // Both pieces change role or partner, so both are reported.
                    RaiseChanged(b);
                    RaiseChanged(belt);
                    return;
                }
            }
            // With no open entrance in range, the piece becomes an entrance and waits for an exit
            // to be placed ahead of it.
            belt.Underground = UndergroundMode.Entrance;
        }

        /// <summary>Demolish whatever stands on the tile; its build cost comes back as
        /// Econ.DemolishRefund, its contents go to the stock room.</summary>
        public CommandResult Remove(GridPos at)
        {
            var e = World.At(at);
            if (e == null) return CommandResult.Fail("There's nothing there to remove.");
            // The stock room can never be demolished.
            if (e is StockRoomEntity) return CommandResult.Fail("The stock room is built into the factory.");
            // Each kind hands back what it holds. An inserter returns its item only when holding
            // one; a splitter returns each non-empty buffer slot.
            switch (e)
            {
                case Machine m: ToStockroom(m.DrainAll()); break;
                case LoadingDock d: ToStockroom(d.DrainAll()); break;
                case SellPort p: ToStockroom(p.DrainAll()); break;
                case StorageCrate c: ToStockroom(c.DrainAll()); break;
                case Inserter i when i.Held != null: Stockroom.Add(i.Held, 1); break;
                case Splitter s:
                    foreach (var item in s.Buffer) if (item != null) Stockroom.Add(item, 1);
                    break;
                case BeltEntity b:
                    ToStockroom(Belts.TakeAllOnTile(b));
                    // Unlinking the partner makes it an open piece again, so a later underground
                    // piece can pair with it.
                    if (b.Partner != null) { b.Partner.Partner = null; RaiseChanged(b.Partner); }
                    Belts.Unregister(b);
                    break;
            }
            // The entity leaves the grid and the entity table before the refund and events, so
            // listeners see it already gone.
            World.Vacate(e);
            _entities.Remove(e.Id);
            EntityLeaving(e);
            // The refund is the cost times Econ.DemolishRefund, rounded. For example, a 200 cost
            // at 0.5 returns 100.
            Finance.Book((long)Math.Round(e.Def.Cost * Econ.DemolishRefund), LedgerCategory.Refunds);
            EntityRemoved?.Invoke(e);
            RebuildBelts();
            return CommandResult.Success;
        }

        /// <summary>A free move that keeps settings, contents and items on belts.</summary>
        public CommandResult Relocate(Entity e, GridPos origin, Direction facing)
        {
            // Rejects stale references: the id must still map to this very object.
            if (e == null || GetEntity(e.Id) != e) return CommandResult.Fail("That building is gone.");
            if (e is StockRoomEntity) return CommandResult.Fail("The stock room is built into the factory.");
            // Passing the entity itself as leaving lets the new spot overlap its current tiles.
            var site = CheckSite(e.Def, origin, facing, new[] { e });
            if (!site.Ok) return site;
            // The old tiles are cleared before the origin changes, so Vacate works from the old
            // position and Occupy from the new.
            World.Vacate(e);
            e.Origin = origin;
            e.Facing = facing;
            World.Occupy(e);
            RaiseChanged(e);
            RebuildBelts();
            return CommandResult.Success;
        }

        public CommandResult SetPaused(Entity e, bool paused)
        {
            // No change is made when the entity can't pause; the failure is returned.
            if (!e.IsPausable) return CommandResult.Fail($"A {e.Def.Name} can't be paused.");
            e.Paused = paused;
            RaiseChanged(e);
            return CommandResult.Success;
        }

        /// <summary>
        /// Unpausable members are skipped silently, so a mixed selection pauses what it can.
        /// </summary>
        public void SetPausedGroup(IEnumerable<Entity> group, bool paused)
        {
            foreach (var e in group)
                if (e.IsPausable) SetPaused(e, paused);
        }

        /// <summary>Whether a dock or port touches the edge of the owned land; anywhere will do unless
        /// Econ.DocksNeedOutsideWall.</summary>
        public bool IsAtOutsideWall(Entity e)
        {
            // Any footprint tile with an unowned neighbour in one of the four directions counts as
            // being on the outside wall.
            if (!Econ.DocksNeedOutsideWall) return true;
            foreach (var tile in e.Tiles())
                for (int d = 0; d < 4; d++)
                    if (!Land.OwnsTile(tile + ((Direction)d).Offset())) return true;
            return false;
        }

        /// <summary>The south-edge tiles of the front entrance's opening, either side of the gate line.</summary>
        public bool IsFrontEntrance(GridPos tile) =>
            LandOutline.FrontGate(Land, out var gate) && tile.Y == gate.Y && (tile.X == gate.X || tile.X == gate.X - 1);

        /// <summary>Plain-words health of one building.</summary>
        public EntityStatus StatusOf(Entity e)
        {
            // Paused is reported before any other problem.
            if (e.Paused) return new EntityStatus(StatusLevel.Paused, "Paused.");
            switch (e)
            {
                // Checks run in order and the first match is returned. A machine mid-craft passes
                // the output and input checks.
                case Machine m:
                    if (m.Recipe == null) return new EntityStatus(StatusLevel.Warning, "No recipe set.");
                    if (!m.Crafting && m.OutputFull()) return new EntityStatus(StatusLevel.Warning, "Output full: nothing is taking its output away.");
                    if (!m.Crafting && !m.HasInputs()) return new EntityStatus(StatusLevel.Warning, "Hungry: waiting for parts.");
                    break;
                // Wall placement is checked before setup, then the belt ahead, then stock.
                case LoadingDock d:
                    if (!IsAtOutsideWall(d)) return new EntityStatus(StatusLevel.Error, "Not on an outside wall.");
                    if (!d.HasAnyItem) return new EntityStatus(StatusLevel.Warning, "No parts chosen.");
                    // The tile checked is the one the dock faces.
                    if (World.At<BeltEntity>(d.Origin + d.Facing.Offset()) == null) return new EntityStatus(StatusLevel.Error, "No belt in front of it.");
                    if (d.Total == 0) return new EntityStatus(StatusLevel.Warning, "Out of parts.");
                    break;
                case SellPort p:
                    if (!IsAtOutsideWall(p)) return new EntityStatus(StatusLevel.Error, "Not on an outside wall.");
                    // A port sending to the stock room is never reported full.
                    if (!p.ToStockRoom && p.WaitingCount >= p.Capacity) return new EntityStatus(StatusLevel.Warning, "Full: waiting for a truck.");
                    break;
                case StorageCrate c:
                    if (c.FreeSpace == 0 && !c.ToStockRoom) return new EntityStatus(StatusLevel.Warning, "Full.");
                    break;
            }
            return EntityStatus.Ok;
        }

        /// <summary>
        /// Lazy: statuses are recomputed on each enumeration, and only those flagged IsProblem are
        /// returned.
        /// </summary>
        public IEnumerable<KeyValuePair<Entity, EntityStatus>> Problems()
        {
            foreach (var e in _entities.Values)
            {
                var s = StatusOf(e);
                if (s.IsProblem) yield return new KeyValuePair<Entity, EntityStatus>(e, s);
            }
        }
    }
}
