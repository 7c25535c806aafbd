using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>Whether an item pushed onto this belt can get somewhere that takes it: false for no
        /// belt, or a run that ends in a receiver refusing it, or in a machine whose hopper has no room
        /// for it counting those already on the way (so they never block the run).</summary>
        internal bool BeltWants(BeltEntity belt, string item)
        {
            var line = belt?.Line;
            var seen = new HashSet<TransportLine>();
            int onTheWay = 0;
            while (line != null && seen.Add(line))
            {
                for (int lane = 0; lane < 2; lane++) line.Lanes[lane].ForEach((i, _) => { if (i == item) onTheWay++; });
                switch (line.OutputKind)
                {
                    case LineOutputKind.LineStart:
                    case LineOutputKind.SideLoad:
                        line = line.OutputLine;
                        continue;
                    case LineOutputKind.Receiver when line.OutputReceiver is Machine m:
                        return m.Recipe != null && m.Recipe.Inputs.Any(i => i.Item == item && Machine.Get(m.Input, item) + onTheWay < Machine.InputLimit(i));
                    case LineOutputKind.Receiver:
                        return Takes(line.OutputReceiver as Entity, item);
                    default:
                        return true;
                }
            }
            return belt?.Line != null;
        }

        /// <summary>Whether a building would take the item, ignoring how full it is right now.</summary>
        bool Takes(Entity e, string item)
        {
            switch (e)
            {
                case Machine m: return m.UsesInput(item);
                case StorageCrate c: return c.Filter == null || c.Filter == item;
                case SellPort p: return p.ToStockRoom || p.ToWarehouse || Content.TryGetItem(item, out var def) && def.Sellable;
                case Splitter _:
                case BeltEntity _:
                    return true;
                default:
                    return false;
            }
        }

        internal bool TryInserterPickup(Inserter ins, out string item)
        {
            item = null;
            var drop = World.At(ins.DropTile);
            // A machine's hopper counts now: a held part it has no room for would keep the others out.
            Func<string, bool> accept = i => (ins.Filter == null || i == ins.Filter) && (drop is Machine m ? m.Accepts(i) : Takes(drop, i));
            switch (World.At(ins.PickupTile))
            {
                case BeltEntity b: return Belts.TryTakeFromTile(b, accept, out item);
                case Machine m: return m.TryTakeOutput(accept, out item);
                case StorageCrate c: return c.TryTake(accept, out item);
                case LoadingDock d:
                    item = d.Stock.Keys.FirstOrDefault(accept);
                    return item != null && d.TryRemove(item);
                default: return false;
            }
        }

        internal bool TryInserterDrop(Inserter ins, string item)
        {
            switch (World.At(ins.DropTile))
            {
                case BeltEntity b:
                    int lane = b.NearLaneFor(ins.Origin);
                    return lane >= 0 ? Belts.TryInsertAtCenter(b, lane, item)
                        : Belts.TryInsertAtCenter(b, 0, item) || Belts.TryInsertAtCenter(b, 1, item);
                case Splitter s: return s.TryReceive(item, 0, s.HalfAt(ins.DropTile));
                case IBeltReceiver r: return r.TryReceive(item, 0, 0);
                default: return false;
            }
        }

        public void SetInserterFilter(Inserter i, string item)
        {
            i.Filter = item;
            RaiseChanged(i);
        }

        public void SetSplitterFilter(Splitter s, string item, int side)
        {
            s.Filter = item;
            s.FilterSide = side & 1;
            RaiseChanged(s);
        }

        /// <summary>-1 alternates, 0 favours the left side, 1 the right.</summary>
        public void SetSplitterPriority(Splitter s, int side)
        {
            s.PrioritySide = side < 0 ? -1 : side & 1;
            RaiseChanged(s);
        }

        /// <summary>Sends the items on this belt tile to the stock room; returns how many.</summary>
        public int ClearBeltTile(BeltEntity b)
        {
            var items = Belts.TakeAllOnTile(b);
            ToStockroom(items);
            return items.Count;
        }

        /// <summary>Sends the items on this belt's whole run to the stock room; returns how many.</summary>
        public int ClearBeltRun(BeltEntity b)
        {
            var items = Belts.TakeAllOnRun(b);
            ToStockroom(items);
            return items.Count;
        }

        /// <summary>Sets (or, with null, clears) the machine's recipe; what it held goes to the stock room.</summary>
        public CommandResult SetMachineRecipe(Machine m, string recipeId)
        {
            RecipeDef recipe = null;
            if (recipeId != null)
            {
                if (!Content.TryGetRecipe(recipeId, out recipe)) return CommandResult.Fail("There's no such recipe.");
                if (!ContentDatabase.CanRun(m.Def, recipe)) return CommandResult.Fail($"A {m.Def.Name} can't make {recipe.Name}.");
                if (!IsRecipeUnlocked(recipeId)) return CommandResult.Fail($"{recipe.Name} isn't researched yet.");
            }
            if (m.Recipe == recipe) return CommandResult.Success;
            ToStockroom(m.DrainAll());
            m.Recipe = recipe;
            // Crafts count for the recipe they made (the demo's end and the rates read them so).
            m.CompletedCrafts = 0;
            RaiseChanged(m);
            return CommandResult.Success;
        }

        public void SetMachineHandlerFed(Machine m, bool fed)
        {
            m.HandlerFed = fed;
            RaiseChanged(m);
        }

        /// <summary>A belt line ends in one of the machine's input ports, or an inserter drops into it.</summary>
        public bool IsBeltFed(Machine m) =>
            Belts.Lines.Any(l => l.OutputKind == LineOutputKind.Receiver && l.OutputReceiver == m)
            || _entities.Values.OfType<Inserter>().Any(i => m.Contains(i.DropTile));

        /// <summary>A belt sits outside one of the machine's output ports, or an inserter takes from it.</summary>
        public bool HasOutputBelt(Machine m) =>
            Ports.Placed(m).Any(p => p.IsOutput && World.At<BeltEntity>(p.Outside) != null)
            || _entities.Values.OfType<Inserter>().Any(i => m.Contains(i.PickupTile));

        public CommandResult SetStorageFilter(StorageCrate c, string item)
        {
            if (item != null && !Content.TryGetItem(item, out _)) return CommandResult.Fail("There's no such item.");
            c.Filter = item;
            RaiseChanged(c);
            return CommandResult.Success;
        }

        public void SetStorageToStockRoom(StorageCrate c, bool on)
        {
            c.ToStockRoom = on;
            RaiseChanged(c);
        }

        /// <summary>Moves the crate's contents to the stock room; returns how many.</summary>
        public int EmptyStorageToStockroom(StorageCrate c)
        {
            var all = c.DrainAll().ToList();
            ToStockroom(all);
            return all.Sum(a => a.Count);
        }
    }
}
