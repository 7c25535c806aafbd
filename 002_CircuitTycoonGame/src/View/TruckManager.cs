using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Game.View;

/// <summary>Spawns the trucks that bring parts, collect shipments and move stock between the
/// stock room and the warehouse; queued trucks leave a short gap between each other.</summary>
public sealed class TruckManager : MonoBehaviour
{
    private const float MinGapBetweenTrucks = 1.5f;
    /// <summary>
    /// Kept for tuning; the collection window comes from the sim's schedules, not from this
    /// constant.
    /// </summary>
    private const float PickupCollectSeconds = 30f;

    private readonly Queue<Job> _pending = new();
    private readonly List<Truck> _trucks = new();
    /// <summary>
    /// Keyed by port id: one truck waits per port for its next ShipmentLoaded, so a newer dispatch
    /// replaces the older entry.
    /// </summary>
    private readonly Dictionary<int, Truck> _collecting = new();
    private GameState _game = null!;
    private RoadView _road = null!;
    private float _cooldown;
    private bool _fromWest;

    public IReadOnlyList<Truck> Trucks => _trucks;
    public int ActiveTrucks => _trucks.Count;

    public static TruckManager Create(GameState game, RoadView road, Transform parent)
    {
        var go = new GameObject("Trucks");
        go.transform.SetParent(parent, false);
        var m = go.AddComponent<TruckManager>();
        m._game = game; m._road = road;
        game.PartsDelivered += m.OnDelivered;
        game.SoldFromStockroom += m.OnStockroomSale;
        game.TruckDispatched += m.OnTruckDispatched;
        game.ShipmentLoaded += m.OnShipmentLoaded;
        game.TransferDispatched += m.OnTransferDispatched;
        // Transfers already under way get their trucks too.
        foreach (var t in game.Transfers) m.OnTransferDispatched(t);
        return m;
    }

    private void OnDestroy()
    {
        if (_game == null) return;
        _game.PartsDelivered -= OnDelivered;
        _game.SoldFromStockroom -= OnStockroomSale;
        _game.TruckDispatched -= OnTruckDispatched;
        _game.ShipmentLoaded -= OnShipmentLoaded;
        _game.TransferDispatched -= OnTransferDispatched;
    }

    /// <summary>One truck per stock transfer, calling at the stock room and the warehouse
    /// in the order the transfer goes.</summary>
    private void OnTransferDispatched(StockTransfer transfer)
    {
        if (!_road.Ready || _game.StockRoom == null || CityView.WarehouseStop == null) return;
        // Key the times off the sim's current tick: the transfer may be older than now.
        float Rel(long tick) => (tick - _game.Tick) / 60f;
        var floor = _game.StockRoom.Origin + new GridPos(1, 2);
        var stockroom = DoorPoint(floor, Direction.North);
        var warehouse = CityView.WarehouseStop.Value;
        // The base route calls at the stock room; the warehouse is then put before or after it
        // depending on the direction.
        bool warehouseFirst = !transfer.ToWarehouse;

        var route = RouteFrom(stockroom, warehouseFirst, out int firstStop);
        if (route == null) return;
        int secondStop;
        if (transfer.ToWarehouse)
        {
            route.Insert(route.Count - 1, warehouse);           // warehouse is the last stop
            secondStop = route.Count - 2;
        }
        else
        {
            route.Insert(1, warehouse);                          // warehouse is the first stop
            secondStop = 1;
            // Inserting the warehouse at index 1 moves the stock room stop one place along.
            firstStop++;
        }
        var stops = transfer.ToWarehouse
            ? new[] { (firstStop, Rel(transfer.LoadArrive), Rel(transfer.LoadDepart)),
                      (secondStop, Rel(transfer.UnloadArrive), Rel(transfer.UnloadDepart)) }
            : new[] { (secondStop, Rel(transfer.LoadArrive), Rel(transfer.LoadDepart)),
                      (firstStop, Rel(transfer.UnloadArrive), Rel(transfer.UnloadDepart)) };

        var go = new GameObject("TransferTruck");
        go.transform.SetParent(transform, false);
        var truck = go.AddComponent<Truck>();
        truck.InitStops(route, stops, Rel(transfer.Exit), transfer);
        truck.AddCargo(transfer.Item, transfer.Count);
        _trucks.Add(truck);
    }

    /// <summary>Loads a port's shipment onto the truck collecting for that port.</summary>
    private void OnShipmentLoaded(SellPort port, Shipment shipment)
    {
        if (!_collecting.TryGetValue(port.Id, out var truck)) return;
        _collecting.Remove(port.Id);
        // A destroyed Unity object compares equal to null, so a truck removed after finishing gets
        // no cargo.
        if (truck == null) return;          // the truck is gone
        foreach (var item in shipment.Items) truck.AddCargo(item, 1);
        truck.Shipment = shipment;
    }

    public Truck? Pick(Ray ray)
    {
        Truck? best = null;
        float bestT = float.MaxValue;
        foreach (var t in _trucks)
            if (t != null && !t.Finished && t.Hit(ray, out float d) && d < bestT) { best = t; bestT = d; }
        return best;
    }

    private void OnTruckDispatched(SellPort port, TruckSchedule schedule)
    {
        float Rel(long tick) => (tick - _game.Tick) / 60f;
        if (!_road.Ready) return;
        var lotSide = OutwardSide(port.Origin);
        var stop = DoorPoint(port.Origin, lotSide);
        // A port shipping to the warehouse has its truck call there after the port, when the
        // warehouse is built; otherwise the truck only calls at the port.
        if (port.ToWarehouse && CityView.WarehouseStop != null)
        {
            var route = RouteFrom(stop, false, out int frontIndex);
            if (route == null) return;
            route.Insert(route.Count - 1, CityView.WarehouseStop.Value);
            // Loading at the warehouse ends at the pay tick and starts ShipmentLoadTicks earlier.
            long load = schedule.Pay - _game.Econ.ShipmentLoadTicks;
            var wgo = new GameObject("ShippingTruck");
            wgo.transform.SetParent(transform, false);
            var wt = wgo.AddComponent<Truck>();
            wt.InitStops(route, new[] { (frontIndex, Rel(schedule.Arrive), Rel(schedule.Depart)),
                                        (route.Count - 2, Rel(load), Rel(schedule.Pay)) },
                         Rel(schedule.Pay + _game.Econ.ShipmentExitTicks), null);
            wt.FromPort = true;
            _trucks.Add(wt);
            _collecting[port.Id] = wt;
            return;
        }
        var route2 = Route(stop, out int stopIndex);
        if (route2 == null) return;
        var go = new GameObject("ShippingTruck");
        go.transform.SetParent(transform, false);
        var truck = go.AddComponent<Truck>();
        // Arrive, load and leave on the schedule of the sale.
        truck.Init(route2, stopIndex, stop, true,
            (schedule.Arrive - _game.Tick) / 60f,
            (schedule.Depart - schedule.Arrive) / 60f,
            (schedule.Pay - schedule.Depart) / 60f);
        truck.Destination = "Shipping Port";
        truck.FromPort = true;
        _trucks.Add(truck);
        _collecting[port.Id] = truck;
    }

    private void OnDelivered(PartOrder order)
    {
        Enqueue(GatePoint(), false, order.DockId != 0 ? "a parts feeder" : "front entrance",
            order.Item, order.Quantity, 0);
    }

    private void OnStockroomSale(string item, int count)
    {
        // A stock room sale ships 1800 ticks later, 30 seconds at 60 ticks per second.
        Enqueue(GatePoint(), true, "front entrance", item, count, _game.Tick + 1800);
    }

    /// <summary>Queues a truck for a stop, or adds the cargo to a queued job or a truck still
    /// on its way to the same stop.</summary>
    private void Enqueue(Vector3 stop, bool shipping, string destination, string item, int count, long readyTick)
    {
        // Same place, same kind, and not yet moving: carry both crates that way.
        var queued = _pending.FirstOrDefault(p => p.Shipping == shipping && (p.Stop - stop).sqrMagnitude < 0.01f);
        if (queued != null)
        {
            queued.Cargo[item] = (queued.Cargo.TryGetValue(item, out int n) ? n : 0) + count;
            return;
        }
        // Port trucks and trucks that have already arrived never take extra cargo this way.
        var running = _trucks.FirstOrDefault(t => t != null && t.Shipping == shipping && !t.FromPort && !t.Arrived
            && (t.Stop - stop).sqrMagnitude < 0.01f);
        if (running != null) { running.AddCargo(item, count); return; }
        var job = new Job { Stop = stop, Shipping = shipping, Destination = destination, ReadyTick = readyTick };
        job.Cargo[item] = count;
        _pending.Enqueue(job);
    }

    private sealed class Job
    {
        public Vector3 Stop;
        public bool Shipping;
        public string Destination = null!;
        public long ReadyTick;
        /// <summary>
        /// Sorted so merged cargo lines are loaded in a stable item order.
        /// </summary>
        public readonly SortedDictionary<string, int> Cargo = new();
    }

    private Vector3 GatePoint() => DoorPoint(_road.FrontGate, Direction.South);

    /// <summary>
    /// Where a truck stops at a door: half a tile out from the tile's centre on the given side.
    /// </summary>
    private static Vector3 DoorPoint(GridPos tile, Direction outward)
        => WorldMap.TileCenter(tile) + WorldMap.Dir(outward) * 0.5f;

    private void Update()
    {
        float time = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1;
        // Unlike Traffic, speed is not clamped, so a paused game gives dt = 0 and stops
        // dispatching.
        float dt = Time.unscaledDeltaTime * time;
        // Goes backwards so RemoveAt leaves the indices still to be visited unchanged.
        for (int i = _trucks.Count - 1; i >= 0; i--)
            if (_trucks[i] == null || _trucks[i].Finished)
            {
                if (_trucks[i] != null) Destroy(_trucks[i].gameObject);
                _trucks.RemoveAt(i);
            }

        if (dt <= 0f || !_road.Ready) return;
        _cooldown -= dt;
        // The queue is first-in first-out: a job not yet ready holds back all jobs behind it.
        if (_cooldown <= 0f && _pending.Count > 0 && _pending.Peek().ReadyTick <= _game.Tick)
        {
            var job = _pending.Dequeue();
            Spawn(job.Stop, job.Shipping, job.Destination, job.Cargo);
            _cooldown = MinGapBetweenTrucks;
        }
    }

    /// <summary>
    /// The first side of a tile whose neighbour is not owned land; south if there is none.
    /// </summary>
    private Direction OutwardSide(GridPos tile)
    {
        for (int d = 0; d < 4; d++)
            if (!_game.Land.OwnsTile(tile + ((Direction)d).Offset())) return (Direction)d;
        return Direction.South;
    }

    private void Spawn(Vector3 stop, bool shipping, string destination, SortedDictionary<string, int> cargo)
    {
        var route = Route(stop, out int stopIndex);
        if (route == null) return;          // no road network built yet
        var go = new GameObject(shipping ? "ShippingTruck" : "SupplyTruck");
        go.transform.SetParent(transform, false);
        var truck = go.AddComponent<Truck>();
        // -1 is passed for arrival and leave timing, not schedule times; the stop lasts 2.5
        // seconds.
        truck.Init(route, stopIndex, stop, shipping, -1f, 2.5f, -1f);
        truck.Destination = destination;
        foreach (var line in cargo) truck.AddCargo(line.Key, line.Value);
        _trucks.Add(truck);
    }

    /// <summary>Trucks alternate between entering from the west and from the east end of
    /// the highway.</summary>
    private List<Vector3>? Route(Vector3 stop, out int stopIndex)
    {
        // The side is flipped before each route, so successive trucks alternate ends.
        _fromWest = !_fromWest;
        return RouteFrom(stop, _fromWest, out stopIndex);
    }

    /// <summary>
    /// From one end of the highway onto the ring, round whichever direction reaches the stop
    /// and then the far junction soonest, and out at the other end of the highway. The two
    /// directions keep a metre to either side of the highway line.
    /// </summary>
    private List<Vector3>? RouteFrom(Vector3 stop, bool fromWest, out int stopIndex)
    {
        stopIndex = 0;
        // North is -z in world space; inbound and outbound lanes sit a metre to each side of the
        // highway line.
        var north = new Vector3(0, 0, -1);
        var south = new Vector3(0, 0, 1);
        float y = _road.HighwayWest.z;
        // Where the route joins and leaves the ring.
        var a = new Vector3(fromWest ? _road.RingWestX : _road.RingEastX, 0, y);
        var b = new Vector3(fromWest ? _road.RingEastX : _road.RingWestX, 0, y);

        // Try both directions round the ring and keep the shorter trip.
        LaneLoop? best = null;
        float bestLength = float.MaxValue, bestFrom = 0, bestTo = 0, bestStop = 0;
        foreach (var loop in new[] { _road.Anticlockwise, _road.Clockwise })
        {
            float ps = loop.Project(a), pd = loop.Project(stop), pa = loop.Project(b);
            // Length counts only the ring from entry through the stop to exit, with each loop in
            // its own forward direction.
            float length = loop.Forward(ps, pd) + loop.Forward(pd, pa);
            if (length >= bestLength) continue;
            bestLength = length; best = loop; bestFrom = ps; bestTo = pd; bestStop = pa;
        }
        if (best == null) return null;      // no usable loop
        var from = fromWest ? _road.HighwayWest + north : _road.HighwayEast + south;
        var to = fromWest ? _road.HighwayEast + north : _road.HighwayWest + south;
        var route = new List<Vector3> { from };
        best.AppendForward(route, bestFrom, bestTo);
        stopIndex = route.Count - 1;
        var back = new List<Vector3>();
        best.AppendForward(back, bestTo, bestStop);
        // The first point of the second half repeats the stop, so it is skipped to avoid a
        // zero-length segment.
        route.AddRange(back.Skip(1));
        route.Add(to);
        return route;
    }
}
