/*
 * Holds the whole simulation and advances it one tick at a time. NewGame builds it in a fixed
 * order: the first plot, the economy, the stock room when the economy asks for one, the starting
 * workbench, then staff, research and orders. Step increments the tick, runs each unpaused entity
 * by its kind in ascending id order, then belts, economy, staff, research and orders, and closes
 * the day on each day boundary. AddEntity occupies an entity's tiles, gives sell ports and loading
 * docks a back-reference, registers belts and raises EntityAdded.
 */
using System;
using System.Collections.Generic;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Sim
{
    /// <summary>
    /// The whole simulation: the world and everything placed in it, the clock, and the commands the
    /// UI and the Autopilot give. Split into partial files by area.
    /// </summary>
    public sealed partial class GameState
    {
        /// <summary>The starting workbench, beside the stock room in the first plot.</summary>
        public static readonly GridPos StartingWorkbenchPos = new GridPos(4, 10);

        public ContentDatabase Content { get; }
        public EconomyConfig Econ => Content.Economy;
        public World World { get; } = new World();
        public Land Land { get; } = new Land();
        public BeltNetwork Belts { get; }

        /// <summary>
        /// Only Step changes it, by one each call.
        /// </summary>
        public long Tick { get; private set; }
        /// <summary>
        /// Days are 1-based: tick 0 is day 1 and tick TicksPerDay starts day 2.
        /// </summary>
        public int Day => (int)(Tick / SimConstants.TicksPerDay) + 1;
        /// <summary>
        /// Runs from 0 up to but not including 1 within each day, so Hour runs from 0 to just under
        /// 24.
        /// </summary>
        public float DayFraction => (float)(Tick % SimConstants.TicksPerDay) / SimConstants.TicksPerDay;
        public float Hour => DayFraction * 24f;

        public IEnumerable<Entity> Entities => _entities.Values;
        public StockRoomEntity StockRoom { get; private set; }
        /// <summary>The in-factory store; its capacity is Econ.StockRoomCapacity.</summary>
        public Warehouse Stockroom { get; } = new Warehouse();
        /// <summary>The company warehouse in town.</summary>
        public Warehouse Warehouse { get; } = new Warehouse();

        public event Action<Entity> EntityAdded;
        public event Action<Entity> EntityRemoved;
        public event Action<Entity> EntityChanged;
        public event Action BeltsRebuilt;
        public event Action<string, NoticeKind> Notice;

        /// <summary>
        /// Sorted by id so Step visits entities in the same order every run, whatever order they
        /// were added in.
        /// </summary>
        readonly SortedDictionary<int, Entity> _entities = new SortedDictionary<int, Entity>();
        int _nextEntityId = 1;

        /// <summary>
        /// Private so games start through NewGame; both store capacities are copied from the
        /// economy config once, here.
        /// </summary>
        GameState(ContentDatabase content)
        {
            Content = content;
            Belts = new BeltNetwork(World);
            Stockroom.Capacity = Econ.StockRoomCapacity;
            Warehouse.Capacity = Econ.WarehouseCapacity;
        }

        /// <summary>
        /// Land comes first because PlaceStockRoom reads Land.Owned; the workbench is placed only
        /// when the content defines one, and every id is taken from _nextEntityId.
        /// </summary>
        public static GameState NewGame(ContentDatabase content)
        {
            var g = new GameState(content);
            g.Land.Add(new ChunkPos(0, 0));
            g.StartEconomy();
            if (g.Econ.HasStockRoom) g.PlaceStockRoom();
            if (content.TryGetBuilding(DefaultContent.Workbench, out var bench))
                g.AddEntity(bench, StartingWorkbenchPos, Direction.North, g._nextEntityId++);
            g.StartStaff();
            g.StartResearch();
            g.StartOrders();
            return g;
        }

        /// <summary>
        /// Returns null for unknown ids, which callers handle with type patterns.
        /// </summary>
        public Entity GetEntity(int id) => _entities.TryGetValue(id, out var e) ? e : null;

        /// <summary>Advance exactly one tick.</summary>
        public void Step()
        {
            // The tick goes up first, so everything in this step sees the new value, and CloseDay
            // fires when it becomes a multiple of TicksPerDay.
            Tick++;
            // The dictionary is enumerated directly, so no entity may be added or removed during
            // this loop or the enumerator throws.
            foreach (var e in _entities.Values)
            {
                if (e.Paused) continue;
                switch (e)
                {
                    // A machine updates its own work before moving items through its ports.
                    case Machine m:
                        m.Tick();
                        m.TickPorts(this);
                        break;
                    case Inserter i:
                        i.Tick(this);
                        break;
                    case Splitter s:
                        s.Tick(Belts, World);
                        break;
                    case LoadingDock d:
                        d.Tick(this);
                        break;
                    case StorageCrate c:
                        c.TickPorts(this);
                        break;
                }
            }
            // Belts move after every entity has acted this tick.
            Belts.Tick();
            TickEconomy();
            TickStaff();
            TickResearch();
            TickOrders();
            if (Tick % SimConstants.TicksPerDay == 0) CloseDay();
        }

        /// <summary>The stock room in the owned land's north-west corner.</summary>
        void PlaceStockRoom()
        {
            // Without a stock room definition nothing is placed.
            if (!Content.TryGetBuilding("stock_room", out var def)) return;
            // Finds the northmost row of owned chunks (largest Y, as north is +Y), then the
            // westmost chunk in it. Example: owned (0,0), (1,0), (0,1), (-1,1) gives chunk (-1,1).
            int minX = int.MaxValue, maxY = int.MinValue;
            foreach (var c in Land.Owned) maxY = Math.Max(maxY, c.Y);
            foreach (var c in Land.Owned) if (c.Y == maxY) minX = Math.Min(minX, c.X);
            var corner = new ChunkPos(minX, maxY).MinTile;
            // Puts the footprint's top row on the chunk's north edge. Example: MinTile (-12,12),
            // ChunkSize 12 and height 3 give origin (-12,21).
            var origin = new GridPos(corner.X, corner.Y + SimConstants.ChunkSize - def.Height);
            // An existing stock room moves only if every tile of the new footprint is empty or
            // already its own.
            if (StockRoom != null)
            {
                if (StockRoom.Origin == origin) return;
                foreach (var tile in Entity.Footprint(def, origin, Direction.North))
                    if (World.At(tile) != null && World.At(tile) != StockRoom) return; // the corner is built on: it stays
                World.Vacate(StockRoom);
                StockRoom.Origin = origin;
                World.Occupy(StockRoom);
                RaiseChanged(StockRoom);
                return;
            }
            // AddEntity also records the new room in StockRoom.
            StockRoom = (StockRoomEntity)AddEntity(def, origin, Direction.North, _nextEntityId++);
        }

        /// <summary>Creates, occupies and registers an entity with no checks or charges.</summary>
        Entity AddEntity(BuildingDef def, GridPos origin, Direction facing, int id)
        {
            // No placement, cost or overlap checks happen here; callers must have made them.
            var e = EntityFactory.Create(def);
            e.Id = id;
            e.Def = def;
            e.Origin = origin;
            e.Facing = facing;
            World.Occupy(e);
            _entities[id] = e;
            // The back-reference is set before EntityAdded so handlers see a fully wired entity.
            if (e is SellPort port) port.Game = this;
            if (e is LoadingDock dock) dock.Game = this;
            if (e is StockRoomEntity room) StockRoom = room;
            if (e is BeltEntity belt) Belts.Register(belt);
            EntityAdded?.Invoke(e);
            return e;
        }

        void RaiseChanged(Entity e) => EntityChanged?.Invoke(e);

        void Say(string message, NoticeKind kind) => Notice?.Invoke(message, kind);

        /// <summary>Items that lose their place go to the stock room.</summary>
        void ToStockroom(IEnumerable<ItemAmount> items)
        {
            foreach (var a in items) Stockroom.Add(a.Item, a.Count);
        }

        void ToStockroom(IEnumerable<string> items)
        {
            // Each string counts as one item, so repeated names add up.
            foreach (var item in items) Stockroom.Add(item, 1);
        }

        void RebuildBelts()
        {
            // Items that Belts.Rebuild hands back go to the stock room before anyone hears of the
            // rebuild.
            ToStockroom(Belts.Rebuild());
            BeltsRebuilt?.Invoke();
        }

        // Hooks each area's partial file fills in.
        partial void StartEconomy();
        /// <summary>
        /// By the language rules, a partial void that no part implements is removed together with
        /// every call to it, so an area with no part file does nothing at that point.
        /// </summary>
        partial void StartStaff();
        partial void StartResearch();
        partial void StartOrders();
        partial void TickEconomy();
        partial void TickStaff();
        partial void TickResearch();
        partial void TickOrders();
        /// <summary>Called by CloseDay once the new day has begun.</summary>
        partial void NewDayStaff();
        partial void NewDayOrders();
        /// <summary>Called when an entity is demolished, so staff and carts let go of it.</summary>
        partial void EntityLeaving(Entity e);
    }
}
