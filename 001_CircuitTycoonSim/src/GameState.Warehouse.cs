/*
 * Moves stock between the in-factory stock room, the town warehouse and loading docks, using
 * trucks and forklifts that run on the tick clock. SendToWarehouse and BringFromWarehouse check
 * counts and free space, take the items out of their source at once, and hand them to Dispatch.
 * Dispatch splits them into truck loads whose arrival and departure ticks are fixed up front.
 * TickStock delivers each truck once its unload departure tick has passed: into the warehouse,
 * into the stock room, or onto a forklift trip toward a dock. Forklifts follow a breadth-first
 * path a tile at a time, unload and drive back. Saves keep trucks whole but restart forklifts from
 * the stock room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Save;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>Items one transfer truck carries.</summary>
        const int TransferTruckLoad = 100;
        /// <summary>A forklift's ticks per tile, and for picking up or setting down its pallet.</summary>
        const int ForkliftTileTicks = 15, ForkliftLiftTicks = 60;

        /// <summary>
        /// Trucks in transit; their items have already left the source, which is why both
        /// free-space properties subtract them.
        /// </summary>
        readonly List<StockTransfer> _transfers = new List<StockTransfer>();
        /// <summary>
        /// Forklift trips in every phase, including empty ones driving back; TickForklift removes a
        /// trip when it reaches the stock room.
        /// </summary>
        readonly List<ForkliftTrip> _forklifts = new List<ForkliftTrip>();
        /// <summary>
        /// Ids only increase; LoadStock pushes the transfer counter past every loaded id, while the
        /// forklift counter is not saved.
        /// </summary>
        int _nextTransferId = 1, _nextForkliftId = 1;

        /// <summary>Trucks on the road between the stock room (or a dock) and the warehouse.</summary>
        public IReadOnlyList<StockTransfer> Transfers => _transfers;
        /// <summary>
        /// Raised once per truck, right after the truck is added to _transfers, so a handler
        /// already finds it in Transfers.
        /// </summary>
        public event Action<StockTransfer> TransferDispatched;
        /// <summary>Forklifts carrying deliveries to loading docks.</summary>
        public IEnumerable<ForkliftTrip> Forklifts => _forklifts;

        /// <summary>Space left in the stock room, counting what is already on its way in.</summary>
        public int StockRoomFreeSpace =>
            Econ.StockRoomCapacity - Stockroom.Total - Purchasing.Orders.Where(o => o.DockId == 0).Sum(o => o.Quantity)
            - _transfers.Where(t => !t.ToWarehouse && t.DockId == 0).Sum(t => t.Count) - CartsIncomingToStockRoom();
        /// <summary>
        /// Free space can go below zero, so any non-positive value counts as full.
        /// </summary>
        public bool StockRoomFull => StockRoomFreeSpace <= 0;

        /// <summary>Space left in the warehouse, counting trucks heading there and ports filling for them.</summary>
        public int WarehouseFreeSpace =>
            Warehouse.Capacity - Warehouse.Total - _transfers.Where(t => t.ToWarehouse).Sum(t => t.Count)
            - _shipments.Where(s => s.ToWarehouse).Sum(s => s.Items.Count)
            - _entities.Values.OfType<SellPort>().Where(p => p.ToWarehouse).Sum(p => p.WaitingCount);

        /// <summary>
        /// Checks run in a fixed order (positive count, warehouse room, stock on hand) so a failed
        /// check leaves the stock room untouched; the items leave only once TryRemove succeeds.
        /// Example: 50 asked with 40 free fails with "room for 40 more", and a negative free space
        /// is reported as 0.
        /// </summary>
        public CommandResult SendToWarehouse(string item, int count)
        {
            if (count <= 0) return CommandResult.Fail("Send at least one.");
            if (count > WarehouseFreeSpace) return CommandResult.Fail($"The warehouse only has room for {Math.Max(0, WarehouseFreeSpace)} more.");
            if (!Stockroom.TryRemove(item, count)) return CommandResult.Fail($"Only {Stockroom.Count(item)} in stock.");
            Dispatch(item, count, true, 0);
            return CommandResult.Success;
        }

        /// <summary>
        /// The warehouse count is checked before the stock room's room, so a short warehouse is
        /// reported first.
        /// </summary>
        public CommandResult BringFromWarehouse(string item, int count)
        {
            if (count <= 0) return CommandResult.Fail("Bring at least one.");
            if (Warehouse.Count(item) < count) return CommandResult.Fail($"Only {Warehouse.Count(item)} in the warehouse.");
            // Read once because the property re-sums orders, trucks and carts on every access, and
            // the same value feeds both the check and the message.
            int room = StockRoomFreeSpace;
            if (count > room) return CommandResult.Fail($"The stock room only has room for {Math.Max(0, room)} more, counting deliveries on the way.");
            // Dock id 0 stands for the stock room itself.
            SendFromWarehouse(item, count, 0);
            return CommandResult.Success;
        }

        /// <summary>Trucks warehouse stock to the stock room (dock 0) or to a loading dock.</summary>
        void SendFromWarehouse(string item, int count, int dockId)
        {
            // When the warehouse holds fewer than count, TryRemove fails and no truck is sent.
            if (Warehouse.TryRemove(item, count)) Dispatch(item, count, false, dockId);
        }

        /// <summary>Trucks of up to TransferTruckLoad, one after another: each drives to where it loads, loads,
        /// drives to where it unloads, unloads and leaves.</summary>
        void Dispatch(string item, int count, bool toWarehouse, int dockId)
        {
            // k numbers the trucks. Example: 250 items make three trucks of 100, 100 and 50.
            for (int k = 0; count > 0; k++)
            {
                int n = Math.Min(count, TransferTruckLoad);
                count -= n;
                var t = new StockTransfer { Id = _nextTransferId++, ToWarehouse = toWarehouse, Item = item, Count = n, DockId = dockId };
                // Each truck reaches its loading point one ShipmentLoadTicks after the one before,
                // just as that one leaves, so trucks load one after another rather than at once.
                t.LoadArrive = Tick + Econ.TransferDriveTicks + k * Econ.ShipmentLoadTicks;
                t.LoadDepart = t.LoadArrive + Econ.ShipmentLoadTicks;
                // Every later stop follows from the loading times, so a whole convoy stays evenly
                // staggered through to unloading.
                t.UnloadArrive = t.LoadDepart + Econ.TransferDriveTicks;
                t.UnloadDepart = t.UnloadArrive + Econ.ShipmentLoadTicks;
                // Exit is stored and saved, but TickStock takes the truck off the list at
                // UnloadDepart.
                t.Exit = t.UnloadDepart + Econ.ShipmentExitTicks;
                _transfers.Add(t);
                TransferDispatched?.Invoke(t);
            }
        }

        /// <summary>Transfers unload when they leave their last stop; forklifts drive their legs.</summary>
        void TickStock()
        {
            // A snapshot is iterated because trucks are removed from _transfers inside the loop.
            // Items land when the truck leaves its last stop. A dock id that no longer names a
            // loading dock falls through to the stock room.
            foreach (var t in _transfers.Where(t => t.UnloadDepart <= Tick).ToList())
            {
                _transfers.Remove(t);
                if (t.ToWarehouse) Warehouse.Add(t.Item, t.Count);
                else if (t.DockId != 0 && GetEntity(t.DockId) is LoadingDock d) StartForklift(StockRoomFront, d, t.Item, t.Count);
                else Stockroom.Add(t.Item, t.Count);
            }
            // Snapshot again because TickForklift removes trips that have finished.
            foreach (var f in _forklifts.ToList()) TickForklift(f);
        }

        /// <summary>The tile in front of the stock room's middle, where forklifts come and go.</summary>
        GridPos StockRoomFront => StockRoom != null ? StockRoom.Origin + new GridPos(1, -1) : LandOutline.StartingGate;

        /// <summary>
        /// Every trip starts in Loading for ForkliftLiftTicks, with the path already planned to the
        /// tile beside the dock's origin.
        /// </summary>
        void StartForklift(GridPos from, LoadingDock d, string item, int count)
        {
            var trip = new ForkliftTrip { Id = _nextForkliftId++, DockId = d.Id, Phase = ForkliftPhase.Loading, LegTicks = ForkliftLiftTicks };
            trip.Path = ForkliftPath(from, d.Origin);
            trip.Load[item] = count;
            _forklifts.Add(trip);
        }

        /// <summary>Loading, then ToDock a tile at a time, Unloading into the dock, then ToStockRoom empty.</summary>
        void TickForklift(ForkliftTrip f)
        {
            // Ticks counts within the current leg; the leg finishes on the call that brings it to
            // LegTicks, e.g. the 60th call for a lift.
            if (++f.Ticks < f.LegTicks) return;
            f.Ticks = 0;
            switch (f.Phase)
            {
                case ForkliftPhase.Loading:
                    f.Phase = ForkliftPhase.ToDock;
                    f.LegTicks = ForkliftTileTicks;
                    break;
                case ForkliftPhase.ToDock:
                case ForkliftPhase.ToStockRoom:
                    // Path[0] is the current tile, so dropping it moves one tile; the trip has
                    // arrived once a single tile remains. Example: a 3-tile path takes two 15-tick
                    // legs, and a 1-tile path ends after one leg without moving.
                    if (f.Path.Count > 1) f.Path.RemoveAt(0);
                    if (f.Path.Count > 1) break;
                    // An empty forklift back at the stock room has nothing left to do and is
                    // removed.
                    if (f.Phase == ForkliftPhase.ToStockRoom)
                    {
                        _forklifts.Remove(f);
                        break;
                    }
                    f.Phase = ForkliftPhase.Unloading;
                    f.LegTicks = ForkliftLiftTicks;
                    break;
                case ForkliftPhase.Unloading:
                    // If the dock is gone or is no longer a loading dock, the load goes to the
                    // stock room instead.
                    var dock = GetEntity(f.DockId) as LoadingDock;
                    foreach (var kv in f.Load)
                        if (dock != null) dock.Add(kv.Key, kv.Value);
                        else Stockroom.Add(kv.Key, kv.Value);
                    f.Load.Clear();
                    // Only a dock's contents changed here, so only it raises EntityChanged.
                    if (dock != null) RaiseChanged(dock);
                    f.Phase = ForkliftPhase.ToStockRoom;
                    f.LegTicks = ForkliftTileTicks;
                    // The way back starts from the tile where the forklift stands beside the dock.
                    f.Path = ForkliftPath(f.Path[0], StockRoomFront);
                    break;
            }
        }

        /// <summary>Where a forklift is, in tiles, and the tile it heads for; null when it has no path.</summary>
        public (float X, float Z, GridPos Next)? ForkliftPosition(ForkliftTrip trip)
        {
            // Forklifts rebuilt from a save always have a path, so this only catches trips with
            // none.
            if (trip.Path == null || trip.Path.Count == 0) return null;
            var at = trip.Path[0];
            bool moving = trip.Phase == ForkliftPhase.ToDock || trip.Phase == ForkliftPhase.ToStockRoom;
            // When lifting, or when only one tile is left, the forklift sits on its tile; it faces
            // the next tile or else the dock's origin, or its own tile when the dock is gone.
            if (!moving || trip.Path.Count < 2)
            {
                var face = trip.Path.Count > 1 ? trip.Path[1] : GetEntity(trip.DockId)?.Origin ?? at;
                // GridPos.Y is returned as Z, the tuple's name for the second ground axis.
                return (at.X, at.Y, face);
            }
            var next = trip.Path[1];
            // u is the share of the current tile leg done. Example: 5 of 15 ticks puts it a third
            // of the way to the next tile.
            float u = (float)trip.Ticks / trip.LegTicks;
            return (at.X + (next.X - at.X) * u, at.Y + (next.Y - at.Y) * u, next);
        }

        /// <summary>The shortest way over free owned tiles, ending beside the target (which may be a building);
        /// straight there when there is none.</summary>
        List<GridPos> ForkliftPath(GridPos from, GridPos to)
        {
            // back maps each reached tile to the tile it was reached from; from maps to itself so
            // it counts as visited and ends the walk back.
            var back = new Dictionary<GridPos, GridPos> { [from] = from };
            var queue = new Queue<GridPos>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                // Breadth-first order means the first time the target comes off the queue, the
                // path to it has the fewest steps.
                if (p == to)
                {
                    var path = new List<GridPos>();
                    for (var q = p; q != from; q = back[q]) path.Add(q);
                    path.Add(from);
                    path.Reverse();
                    // When a building stands on the target, its tile is dropped so the path ends
                    // beside it; a one-tile path is kept as it is.
                    if (World.At(to) != null && path.Count > 1) path.RemoveAt(path.Count - 1);
                    return path;
                }
                for (int d = 0; d < 4; d++)
                {
                    var n = p + ((Direction)d).Offset();
                    // Skips visited, unowned and occupied tiles, except the target itself, which
                    // may be occupied because it is a building.
                    if (back.ContainsKey(n) || !Land.OwnsTile(n) || (n != to && !World.IsFree(n))) continue;
                    back[n] = p;
                    queue.Enqueue(n);
                }
            }
            // With no route, the forklift moves straight from from to to in a single tile step.
            return new List<GridPos> { from, to };
        }

        void SaveStock(SaveData d)
        {
            // Trucks are saved with all their ticks, so they resume exactly where they were.
            d.Transfers = _transfers.Select(t => new TransferSave
            {
                Id = t.Id, ToWarehouse = t.ToWarehouse, Item = t.Item, Count = t.Count, Dock = t.DockId,
                LoadArrive = t.LoadArrive, LoadDepart = t.LoadDepart, UnloadArrive = t.UnloadArrive, UnloadDepart = t.UnloadDepart, Exit = t.Exit,
            }).ToList();
            d.NextTransferId = _nextTransferId;
            // Each forklift is saved as one entry per item it carries, with only its dock; phase
            // and position are not kept, and empty trips leave nothing.
            d.Forklifts = _forklifts.SelectMany(f => f.Load.Select(kv => new ForkliftSave { Dock = f.DockId, Item = kv.Key, Count = kv.Value })).ToList();
        }

        /// <summary>Forklifts start over from the stock room.</summary>
        void LoadStock(SaveData d)
        {
            _transfers.AddRange(d.Transfers.Select(t => new StockTransfer
            {
                Id = t.Id, ToWarehouse = t.ToWarehouse, Item = t.Item, Count = t.Count, DockId = t.Dock,
                LoadArrive = t.LoadArrive, LoadDepart = t.LoadDepart, UnloadArrive = t.UnloadArrive, UnloadDepart = t.UnloadDepart, Exit = t.Exit,
            }));
            // Takes the larger of the saved counter and one past the highest loaded id, or 1 with
            // no trucks. Example: a saved 5 with ids up to 7 gives 8.
            _nextTransferId = Math.Max(d.NextTransferId, _transfers.Select(t => t.Id + 1).DefaultIfEmpty(1).Max());
            // Each saved load starts a fresh trip from the stock room front, or goes back into the
            // stock room when its dock is gone.
            foreach (var f in d.Forklifts)
                if (GetEntity(f.Dock) is LoadingDock dock) StartForklift(StockRoomFront, dock, f.Item, f.Count);
                else Stockroom.Add(f.Item, f.Count);
        }
    }
}
