using System;
using System.Collections.Generic;
using CircuitTycoon.Sim.Economy;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        public Finance Finance { get; } = new Finance();
        public bool IsGameOver { get; private set; }

        public event Action<DayReport> DayEnded;

        partial void StartEconomy()
        {
            Finance.Cash = Econ.StartingCash;
        }

        /// <summary>Space left in the stock room, counting what is already on its way in.</summary>
        public int StockRoomFreeSpace => Econ.StockRoomCapacity - Stockroom.Total;
        public bool StockRoomFull => StockRoomFreeSpace <= 0;
        public int WarehouseFreeSpace => Warehouse.Capacity - Warehouse.Total;

        /// <summary>Closes the day: the day's costs, the books, and the next day's report.</summary>
        void CloseDay()
        {
            var report = Finance.Today;
            Finance.History.Add(report);
            Finance.Today = new DayReport { Day = Day };
            NewDayStaff();
            NewDayOrders();
            DayEnded?.Invoke(report);
        }
    }
}
