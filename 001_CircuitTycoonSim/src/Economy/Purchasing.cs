using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim.Economy
{
    /// <summary>A supplier order on its way. DockId 0 is the stock room, else a loading dock's entity id.</summary>
    public sealed class PartOrder
    {
        public string Item;
        public int Quantity;
        public long ArrivalTick;
        public int DockId;
    }

    /// <summary>Supplier orders not yet delivered.</summary>
    public sealed class Purchasing
    {
        internal readonly List<PartOrder> Orders = new List<PartOrder>();

        public IReadOnlyList<PartOrder> Pending => Orders;

        /// <summary>On its way to the stock room and every dock.</summary>
        public int PendingQuantity(string item) => Orders.Where(o => o.Item == item).Sum(o => o.Quantity);

        /// <summary>On its way to one dock; 0 is the stock room.</summary>
        public int PendingQuantity(string item, int dockId) => Orders.Where(o => o.Item == item && o.DockId == dockId).Sum(o => o.Quantity);
    }
}
