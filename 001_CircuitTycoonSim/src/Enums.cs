using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>Quarter turns clockwise from North. Up, Down and Left name a north-facing building's back,
    /// front and left side.</summary>
    public enum Direction
    {
        North = 0, East = 1, South = 2, West = 3,
        Up = North, Down = South, Left = West
    }

    public enum BuildingKind
    {
        Workbench, Belt, Underground, Splitter, Inserter, Machine, LoadingDock, SellPort, Storage, StockRoom, DroneTower,
        ConveyorBelt = Belt, UndergroundBelt = Underground, StorageContainer = Storage, StockCounter = StockRoom
    }

    public enum StaffRole
    {
        Assembler, Engineer, Handler, Technician, Inspector,
        Worker = Assembler, MaterialHandler = Handler, Porter = Handler
    }

    public enum ItemCategory
    {
        RawPart, Component, Product, Prototype, Board, Laptop, Module, SinkContract,
        RawMaterial = RawPart
    }

    public enum StatusLevel { Ok, Warning, Error, Paused }

    public enum ResearchStatus
    {
        Locked, Available, Active, Completed,
        Complete = Completed
    }

    /// <summary>A material handler's cart trip: load, drive out, unload, drive back.</summary>
    public enum CartPhase
    {
        Idle, Load, Outbound, Unload, Return,
        Handling = Load, Walking = Outbound, Unloading = Unload, Returning = Return
    }

    public enum ForkliftPhase { ToDock, Loading, ToStockRoom, Unloading }

    public enum NoticeKind
    {
        Info, Good, Warning, Error, GameOver,
        Warn = Warning, Bad = Error, Danger = Error, Important = Error
    }

    /// <summary>One truckload from a shipping port, paid (or stored at the warehouse) at PayTick.</summary>
    public sealed class Shipment
    {
        public int PortId;
        public long PayTick;
        public bool ToWarehouse;
        public List<string> Items = new List<string>();
    }
}
