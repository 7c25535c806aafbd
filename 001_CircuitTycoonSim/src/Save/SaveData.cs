/*
 * Flat records that mirror the simulation's state for saving as JSON. SaveData is the root: it
 * holds scalar game fields and lists of per-kind records. Each nested class carries only strings,
 * numbers, arrays and collections, so links between things are stored as int or string fields
 * rather than as object references. Version is stamped on every new SaveData so loading code can
 * tell layouts apart.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim.Save
{
    /// <summary>The whole game as JSON. Plain data, no references back into the simulation.</summary>
    public sealed class SaveData
    {
        /// <summary>
        /// Initialised from CurrentVersion, so a fresh save is stamped 5; a loaded file's own value
        /// replaces it.
        /// </summary>
        public int Version = CurrentVersion;
        public const int CurrentVersion = 5;
        public string SavedAtUtc;
        public long Tick;
        public int NextEntityId;
        public int HandCraftedCount;
        public bool DemoReached;
        public string ActiveHandCraft;

        public long Cash;
        public long LoanPrincipal;
        public int DaysInDebt;
        public bool Bankrupt;
        public DayReportSave Today;
        public List<DayReportSave> History = new();

        public string ActiveResearch;
        public int ResearchProgress;

        /// <summary>
        /// Each chunk position is stored as an int array rather than as a ChunkPos.
        /// </summary>
        public List<int[]> OwnedChunks = new();

        public Dictionary<string, int> Stockroom = new();

        public List<OrderSave> Orders = new();
        public Dictionary<string, double> MarketSaturation = new();
        public List<string> CompletedResearch = new();
        public List<EntitySave> Entities = new();
        public List<BeltItemSave> BeltItems = new();
        public List<ShipmentSave> Shipments = new();
        public Dictionary<string, int> Warehouse = new();
        public List<TransferSave> Transfers = new();
        public List<ForkliftSave> Forklifts = new();
        public int NextTransferId = 1;
        public List<StaffSave> Staff = new();
        public List<StaffSave> Applicants = new();
        public int NextStaffId = 1;
        public int ApplicantsDay = 1;
        public int TutorialStep = -1;
        public string CompanyName;
        public List<CustomerOrderSave> CustomerOrders = new();
        public List<string> GoalsDone = new();
        public Dictionary<string, int> SoldCounts = new();
        public int OrdersCompleted;
        public int NextCustomerOrderId = 1;
        public long BestDayProfit;
        public long LifetimeSales;
        public int Reputation;
    }

    public sealed class CustomerOrderSave
    {
        public int Id;
        public string Customer, Item;
        public int Quantity, Delivered;
        public long UnitPrice;
        public long Bonus;
        public int Days;
        public bool Accepted;
        public long EndTick;
        public bool Premium;
    }

    public sealed class StaffSave
    {
        public int Id;
        public string Name;
        public int Role;
        public int Skill, Jobs, AssignedTo;
        public string CartItem;
        public int CartCount;
    }

    public sealed class TransferSave
    {
        public int Id;
        public bool ToWarehouse;
        public string Item;
        public int Count, Dock;
        public long LoadArrive, LoadDepart, UnloadArrive, UnloadDepart, Exit;
    }

    public sealed class ShipmentSave
    {
        public int Port;
        public long PayTick;
        public bool ToWarehouse;
        /// <summary>
        /// One entry per item rather than per-item counts, the same shape SellPort.TakeLoad
        /// produces.
        /// </summary>
        public List<string> Items = new();
    }

    public sealed class DayReportSave
    {
        public int Day;
        public long[] ByCategory;
    }

    public sealed class OrderSave
    {
        public string Item;
        public int Quantity;
        public long ArrivalTick;
        public int Dock;
    }

    /// <summary>
    /// One record type serves every entity kind; fields that belong to other kinds just keep their
    /// defaults.
    /// </summary>
    public sealed class EntitySave
    {
        public int Id;
        public string Def;
        /// <summary>
        /// Facing holds the Direction as its int value, the same cast the port rotation uses.
        /// </summary>
        public int X, Y, Facing;
        public bool Paused;
        /// <summary>Underground belt fields.</summary>
        public int Underground;
        public int Partner;
        /// <summary>Machine fields.</summary>
        public string Recipe;
        public Dictionary<string, int> Input;
        public Dictionary<string, int> Output;
        public int Progress;
        public bool Crafting;
        public int Completed;
        /// <summary>Inserter fields.</summary>
        public string Held;
        public int State;
        public string Filter;
        /// <summary>LoadingDock fields.</summary>
        public List<LanePartSave>[] Lanes;
        public int[] LaneCursor;
        public bool AutoBuy;
        public bool FromWarehouse;
        public int FilterSide;
        public int PrioritySide = -1;
        public string[] Buffer;
        public int[] Toggle;
        /// <summary>Sell port fields.</summary>
        public int Sold;
        public bool ToWarehouse;
        public double StaffProgress;
        /// <summary>
        /// These -1 defaults follow the simulation's "none" convention for tick fields, as
        /// SellPort's waiting and truck ticks do. A record that never set them reads as nothing
        /// waiting and no truck coming.
        /// </summary>
        public long WaitingSince = -1;
        public Dictionary<string, int> Stored;
        public bool ToStockRoom;
        public long TruckAt = -1;
        /// <summary>
        /// Defaults to true, matching Machine.HandlerFed, so a record with no value for this field
        /// loads with it on.
        /// </summary>
        public bool HandlerFed = true;
    }

    /// <summary>A forklift carrying a load toward the stock room.</summary>
    public sealed class ForkliftSave
    {
        public int Dock;
        public string Item;
        public int Count;
    }

    public sealed class LanePartSave
    {
        public string Item;
        public int Count;
    }

    public sealed class BeltItemSave
    {
        /// <summary>
        /// The item's place is given as plain ints for the belt, the lane and the offset along it.
        /// </summary>
        public int Belt, Lane, Offset;
        public string Item;
    }
}
