/*
 * Turns the whole game into indented JSON and back. ToJson fills a SaveData with the tick, land,
 * stock room, warehouse, entities and belt items, then hands it to the economy, staff, research
 * and orders savers for their own fields. FromJson rebuilds in a fixed order: every entity is
 * placed first, and only then does each get its saved state, so links between entities (a belt's
 * partner) can find their target. Belts are rebuilt before their items are restored, and the area
 * loaders run last. SaveEntity and LoadEntity must stay mirror images, field for field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Save;
using Newtonsoft.Json;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        public string ToJson()
        {
            // Chunks are stored as two-element [X, Y] arrays, which FromJson reads back as c[0]
            // and c[1]; belt items name their belt by entity id.
            var d = new SaveData
            {
                SavedAtUtc = DateTime.UtcNow.ToString("o"),
                Tick = Tick,
                NextEntityId = _nextEntityId,
                OwnedChunks = Land.Owned.Select(c => new[] { c.X, c.Y }).ToList(),
                Stockroom = Stockroom.Items.ToDictionary(kv => kv.Key, kv => kv.Value),
                Warehouse = Warehouse.Items.ToDictionary(kv => kv.Key, kv => kv.Value),
                Entities = _entities.Values.Select(SaveEntity).ToList(),
                BeltItems = Belts.CaptureItems().Select(r => new BeltItemSave { Belt = r.Belt.Id, Lane = r.Lane, Offset = r.Offset, Item = r.Item }).ToList(),
            };
            // The area savers only add fields to the same SaveData; a partial method with no
            // implementation is dropped by the compiler, so its call does nothing.
            SaveEconomy(d);
            SaveStaff(d);
            SaveResearch(d);
            SaveOrders(d);
            return JsonConvert.SerializeObject(d, Formatting.Indented);
        }

        /// <summary>Rebuilds a whole game from a save; throws on a file it can't read.</summary>
        public static GameState FromJson(ContentDatabase content, string json)
        {
            // A null result from Newtonsoft becomes a FormatException here; malformed JSON throws
            // from the deserializer itself.
            var d = JsonConvert.DeserializeObject<SaveData>(json) ?? throw new FormatException("The save file is empty.");
            var g = new GameState(content);
            g.Tick = d.Tick;
            foreach (var c in d.OwnedChunks) g.Land.Add(new ChunkPos(c[0], c[1]));
            foreach (var kv in d.Stockroom) g.Stockroom.Add(kv.Key, kv.Value);
            foreach (var kv in d.Warehouse) g.Warehouse.Add(kv.Key, kv.Value);
            // The first pass only places entities with their saved ids, so the second pass can
            // look any of them up in _entities.
            foreach (var s in d.Entities) g.AddEntity(content.Building(s.Def), new GridPos(s.X, s.Y), (Direction)s.Facing, s.Id);
            foreach (var s in d.Entities) g.LoadEntity(g._entities[s.Id], s);
            // The next id is at least one past the highest loaded id, whatever the save recorded:
            // entities 3 and 9 with a saved 5 give 10; no entities and a saved 0 give 1.
            g._nextEntityId = Math.Max(d.NextEntityId, g._entities.Keys.DefaultIfEmpty(0).Max() + 1);
            // The network must exist before RestoreItems puts items back on belts; whatever it
            // returns goes to the stock room.
            g.Belts.Rebuild();
            g.ToStockroom(g.Belts.RestoreItems(d.BeltItems
                .Select(b => new BeltNetwork.BeltItemRecord((BeltEntity)g._entities[b.Belt], b.Lane, b.Offset, b.Item)).ToList()));
            // LoadStaff reads each workbench's loaded StaffProgress and LoadResearch re-hooks the
            // hand-craft counter, so these must follow the entity passes.
            g.LoadEconomy(d);
            g.LoadStaff(d);
            g.LoadResearch(d);
            g.LoadOrders(d);
            return g;
        }

        /// <summary>
        /// Fields every entity has are written first; the switch then adds the ones for the first
        /// case whose type matches.
        /// </summary>
        static EntitySave SaveEntity(Entity e)
        {
            var s = new EntitySave { Id = e.Id, Def = e.Def.Id, X = e.Origin.X, Y = e.Origin.Y, Facing = (int)e.Facing, Paused = e.Paused };
            switch (e)
            {
                case BeltEntity b:
                    s.Underground = (int)b.Underground;
                    // A partner is stored by id with 0 for none, which LoadEntity turns back into
                    // null.
                    s.Partner = b.Partner?.Id ?? 0;
                    break;
                case Machine m:
                    s.Recipe = m.Recipe?.Id;
                    // New dictionaries, so the save holds this moment's contents and not the
                    // machine's live collections.
                    s.Input = new Dictionary<string, int>(m.Input);
                    s.Output = new Dictionary<string, int>(m.Output);
                    s.Progress = m.Progress;
                    s.Crafting = m.Crafting;
                    s.Completed = m.CompletedCrafts;
                    s.HandlerFed = m.HandlerFed;
                    break;
                case Inserter i:
                    s.Held = i.Held;
                    s.State = (int)i.State;
                    s.Progress = i.Progress;
                    s.Filter = i.Filter;
                    break;
                case Splitter sp:
                    s.Filter = sp.Filter;
                    s.FilterSide = sp.FilterSide;
                    s.PrioritySide = sp.PrioritySide;
                    // The splitter's 2×2 buffer is flattened row by row; LoadEntity reverses it
                    // with k / 2 and k % 2, so k = 2 goes back to [1, 0].
                    s.Buffer = new[] { sp.Buffer[0, 0], sp.Buffer[0, 1], sp.Buffer[1, 0], sp.Buffer[1, 1] };
                    s.Toggle = new[] { sp.ToggleState(0), sp.ToggleState(1) };
                    break;
                case LoadingDock d:
                    s.Lanes = d.Lanes.Select(l => l.Select(p => new LanePartSave { Item = p.Item, Count = p.Count }).ToList()).ToArray();
                    s.LaneCursor = d.Cursor.ToArray();
                    s.AutoBuy = d.AutoBuy;
                    s.FromWarehouse = d.FromWarehouse;
                    s.Stored = new Dictionary<string, int>(d.Stock);
                    break;
                case SellPort p:
                    s.Sold = p.ItemsSold;
                    s.ToWarehouse = p.ToWarehouse;
                    s.ToStockRoom = p.ToStockRoom;
                    s.WaitingSince = p.FirstWaitingTick;
                    s.TruckAt = p.TruckArrivalTick;
                    s.Stored = new Dictionary<string, int>(p.Waiting);
                    break;
                case StorageCrate c:
                    s.Filter = c.Filter;
                    s.ToStockRoom = c.ToStockRoom;
                    s.Stored = new Dictionary<string, int>(c.Items);
                    break;
                case WorkbenchEntity w:
                    s.Recipe = w.StaffRecipe?.Id;
                    s.StaffProgress = w.StaffProgress;
                    break;
            }
            return s;
        }

        /// <summary>
        /// Expects the entity already placed with its saved id. Stored goods go through each
        /// entity's own Add or Load method rather than by replacing its collections.
        /// </summary>
        void LoadEntity(Entity e, EntitySave s)
        {
            e.Paused = s.Paused;
            switch (e)
            {
                case BeltEntity b:
                    b.Underground = (UndergroundMode)s.Underground;
                    b.Partner = s.Partner != 0 ? GetEntity(s.Partner) as BeltEntity : null;
                    break;
                case Machine m:
                    m.Recipe = s.Recipe != null ? Content.Recipe(s.Recipe) : null;
                    // A save without these fields loads with nothing in the machine; saved entries
                    // are written over any that already exist.
                    foreach (var kv in s.Input ?? new Dictionary<string, int>()) m.Input[kv.Key] = kv.Value;
                    foreach (var kv in s.Output ?? new Dictionary<string, int>()) m.Output[kv.Key] = kv.Value;
                    m.Progress = s.Progress;
                    m.Crafting = s.Crafting;
                    m.CompletedCrafts = s.Completed;
                    m.HandlerFed = s.HandlerFed;
                    break;
                case Inserter i:
                    i.Held = s.Held;
                    i.State = (InserterState)s.State;
                    i.Progress = s.Progress;
                    i.Filter = s.Filter;
                    break;
                case Splitter sp:
                    sp.Filter = s.Filter;
                    sp.FilterSide = s.FilterSide;
                    sp.PrioritySide = s.PrioritySide;
                    // Both null checks let a save that lacks these arrays load with the splitter's
                    // own defaults.
                    if (s.Buffer != null)
                        for (int k = 0; k < 4; k++) sp.Buffer[k / 2, k % 2] = s.Buffer[k];
                    if (s.Toggle != null)
                        for (int lane = 0; lane < 2; lane++) sp.SetToggleState(lane, s.Toggle[lane]);
                    break;
                case LoadingDock d:
                    // Only two lanes are read, and none when Lanes is null; saved parts are
                    // appended to whatever the lanes already hold.
                    for (int l = 0; l < 2 && s.Lanes != null; l++)
                        d.Lanes[l].AddRange(s.Lanes[l].Select(p => new ItemAmount(p.Item, p.Count)));
                    if (s.LaneCursor != null) { d.Cursor[0] = s.LaneCursor[0]; d.Cursor[1] = s.LaneCursor[1]; }
                    d.AutoBuy = s.AutoBuy;
                    d.FromWarehouse = s.FromWarehouse;
                    foreach (var kv in s.Stored ?? new Dictionary<string, int>()) d.Add(kv.Key, kv.Value);
                    break;
                case SellPort p:
                    p.ItemsSold = s.Sold;
                    p.ToWarehouse = s.ToWarehouse;
                    p.ToStockRoom = s.ToStockRoom;
                    // Waiting goods are added before the timing fields are set, so the saved ticks
                    // are the ones left at the end.
                    foreach (var kv in s.Stored ?? new Dictionary<string, int>()) p.Add(kv.Key, kv.Value);
                    p.FirstWaitingTick = s.WaitingSince;
                    p.TruckArrivalTick = s.TruckAt;
                    break;
                case StorageCrate c:
                    c.Filter = s.Filter;
                    c.ToStockRoom = s.ToStockRoom;
                    foreach (var kv in s.Stored ?? new Dictionary<string, int>()) c.Load(kv.Key, kv.Value);
                    break;
                case WorkbenchEntity w:
                    w.StaffRecipe = s.Recipe != null ? Content.Recipe(s.Recipe) : null;
                    w.StaffProgress = s.StaffProgress;
                    break;
            }
        }

        // Each area keeps its own part of the save.
        partial void SaveEconomy(SaveData d);
        partial void LoadEconomy(SaveData d);
        partial void SaveStaff(SaveData d);
        partial void LoadStaff(SaveData d);
        /// <summary>
        /// The research part also carries the company name, tutorial step and demo flag;
        /// LoadResearch puts in the default company name when the saved one is blank.
        /// </summary>
        partial void SaveResearch(SaveData d);
        partial void LoadResearch(SaveData d);
        partial void SaveOrders(SaveData d);
        partial void LoadOrders(SaveData d);
    }
}
