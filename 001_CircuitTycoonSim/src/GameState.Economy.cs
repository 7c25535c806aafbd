/*
 * Runs the game's money: the starting loan, borrowing and repaying, selling from the stock room
 * and through sell ports, the end-of-day costs with the bankruptcy count, and saving and loading
 * all of it. Each tick, TickEconomy fades market saturation once a second, lets every sell port
 * call or load a truck, and settles shipments whose pay tick has come by selling them or storing
 * them in the warehouse. Money in this file moves through Finance.Book, so cash and the day's
 * report change together. CloseDay books wages, rent and interest, files the day in History, and
 * updates the debt streak that ends the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Save;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        public Finance Finance { get; } = new Finance();
        Market _market;
        /// <summary>
        /// Made on first use, since the market reads prices and reputation back from this game.
        /// </summary>
        public Market Market => _market ??= new Market(this);
        public bool IsGameOver { get; private set; }

        /// <summary>Econ.MaxLoan, scaled by the reputation level.</summary>
        public long MaxLoan => (long)Math.Round(Econ.MaxLoan * CurrentReputationLevel.LoanMultiplier);
        /// <summary>Econ.LoanInterestPerDay, less the reputation level's cut.</summary>
        public double LoanInterestPerDay => Econ.LoanInterestPerDay * (1 - CurrentReputationLevel.InterestCut);
        public long LifetimeSales => Finance.LifetimeSales;
        /// <summary>The best closed day's net.</summary>
        public long BestDayProfit { get; private set; }

        /// <summary>
        /// Raised last in CloseDay with the day just closed, after staff and orders have started
        /// the new day.
        /// </summary>
        public event Action<DayReport> DayEnded;
        /// <summary>An item and the cents its sale paid at market (units going to orders pay through the order).</summary>
        public event Action<string, long> ItemSold;
        /// <summary>
        /// Raised only by SellFromStockroom, after the sale, with the quantity asked for.
        /// </summary>
        public event Action<string, int> SoldFromStockroom;
        public event Action<SellPort, TruckSchedule> TruckDispatched;
        public event Action<SellPort, Shipment> ShipmentLoaded;
        /// <summary>Items in the truckload, and the cents they paid at market.</summary>
        public event Action<int, long> ShipmentPaid;
        public event Action<int> ShipmentStored;

        /// <summary>
        /// Units per item over the whole game, counting those taken by orders as well as market
        /// sales; saved and loaded with the game.
        /// </summary>
        readonly Dictionary<string, int> _soldCounts = new Dictionary<string, int>();
        /// <summary>
        /// Truckloads already loaded but not yet paid or stored; each tick the due ones are
        /// settled.
        /// </summary>
        readonly List<Shipment> _shipments = new List<Shipment>();

        partial void StartEconomy()
        {
            Finance.Cash = Econ.StartingCash;
            // The starting loan is booked under Loans, so it adds to cash but not to the day's
            // Net: with 1000 starting cash and a 500 loan, cash is 1500 and principal 500.
            if (Econ.StartingLoan <= 0) return;
            Finance.Book(Econ.StartingLoan, LedgerCategory.Loans);
            Finance.LoanPrincipal = Econ.StartingLoan;
        }

        public CommandResult TakeLoan(long cents)
        {
            if (cents <= 0) return CommandResult.Fail("Borrow more than nothing.");
            // Room can be negative when a lower reputation shrinks MaxLoan below the principal:
            // with MaxLoan 10000 and principal 12000, any request fails and the message offers 0
            // more.
            long room = MaxLoan - Finance.LoanPrincipal;
            if (cents > room) return CommandResult.Fail($"The bank lends up to {Money.Format(MaxLoan)}: you can borrow {Money.Format(Math.Max(0, room))} more.");
            Finance.Book(cents, LedgerCategory.Loans);
            Finance.LoanPrincipal += cents;
            return CommandResult.Success;
        }

        /// <summary>Pays down the loan; more than the principal repays just the principal.</summary>
        public CommandResult RepayLoan(long cents)
        {
            if (Finance.LoanPrincipal <= 0) return CommandResult.Fail("You have no loan to repay.");
            // Clamped to the principal: asking to repay 500 on a 300 loan repays 300. A negative
            // amount stays negative and fails on the next check.
            cents = Math.Min(cents, Finance.LoanPrincipal);
            if (cents <= 0) return CommandResult.Fail("Repay more than nothing.");
            if (!Finance.CanAfford(cents)) return CommandResult.Fail($"Not enough cash to repay {Money.Format(cents)}.");
            Finance.Book(-cents, LedgerCategory.Loans);
            Finance.LoanPrincipal -= cents;
            return CommandResult.Success;
        }

        /// <summary>Lifetime units sold, to the market or to orders.</summary>
        public int TotalSold(string item) => _soldCounts.TryGetValue(item, out var n) ? n : 0;

        /// <summary>Sells at once at today's price; accepted orders for the item take their units first.</summary>
        public CommandResult SellFromStockroom(string item, int quantity)
        {
            if (!Market.CanSell(item)) return CommandResult.Fail("Nobody buys that.");
            if (quantity <= 0) return CommandResult.Fail("Sell at least one.");
            // Stock is taken before the sale, so a failed removal sells nothing.
            if (!Stockroom.TryRemove(item, quantity)) return CommandResult.Fail($"Only {Stockroom.Count(item)} in stock.");
            Sell(item, quantity);
            SoldFromStockroom?.Invoke(item, quantity);
            return CommandResult.Success;
        }

        /// <summary>Units go to accepted orders first, the rest to the market; returns the market cents.</summary>
        long Sell(string item, int count)
        {
            int ordered = TakeForOrders(item, count);
            // Only the units left after orders reach the market and saturate it; if orders take
            // them all, the market sells none and a zero is booked under Sales.
            long cents = Market.Sell(item, count - ordered);
            Finance.Book(cents, LedgerCategory.Sales);
            // Counts every unit, including those that went to orders.
            _soldCounts[item] = TotalSold(item) + count;
            ItemSold?.Invoke(item, cents);
            return cents;
        }

        /// <summary>Sell, or send to the warehouse; either way not into the stock room.</summary>
        public void SetPortDestination(SellPort p, bool toWarehouse)
        {
            p.ToWarehouse = toWarehouse;
            // The warehouse and stock room destinations exclude each other.
            p.ToStockRoom = false;
            RaiseChanged(p);
        }

        /// <summary>Items reaching the port go straight into the stock room; what waits goes there now.</summary>
        public void SetPortToStockRoom(SellPort p, bool on)
        {
            p.ToStockRoom = on;
            if (on)
            {
                p.ToWarehouse = false;
                // Items already waiting at the port move to the stock room now instead of waiting
                // for a truck.
                ToStockroom(p.DrainAll());
            }
            RaiseChanged(p);
        }

        partial void TickEconomy()
        {
            // Recovery runs in whole-second steps, a second's worth of ticks at a time.
            if (Tick % SimConstants.TicksPerSecond == 0) Market.Recover(SimConstants.TicksPerSecond);
            foreach (var e in _entities.Values)
            {
                if (e is SellPort p) TickPort(p);
                else if (e is LoadingDock d) Restock(d);
            }
            // The due shipments are copied to a list first, because the loop removes them from
            // _shipments.
            foreach (var s in _shipments.Where(s => s.PayTick <= Tick).ToList())
            {
                _shipments.Remove(s);
                // The port's count rises for warehouse loads too, not only for sold ones.
                if (GetEntity(s.PortId) is SellPort port) port.ItemsSold += s.Items.Count;
                if (s.ToWarehouse)
                {
                    ToWarehouse(s.Items);
                    ShipmentStored?.Invoke(s.Items.Count);
                    continue;
                }
                // Grouping puts each item's units through one Sell call, so they saturate the
                // market one after another: items a, a, b become Sell(a, 2) and Sell(b, 1).
                long cents = s.Items.GroupBy(i => i).Sum(g => Sell(g.Key, g.Count()));
                ShipmentPaid?.Invoke(s.Items.Count, cents);
            }
            TickDeliveries();
            TickStock();
        }

        /// <summary>Calls a truck when a shipment's worth waits or the oldest item has waited long enough; the
        /// truck takes its load on arrival and leaves after loading.</summary>
        void TickPort(SellPort p)
        {
            if (p.TruckComing)
            {
                // The load is taken on the exact arrival tick; once the loading time has passed,
                // TruckArrivalTick goes back to -1 and the port is free to call another truck.
                if (Tick == p.TruckArrivalTick) LoadTruck(p);
                if (Tick >= p.TruckArrivalTick + Econ.ShipmentLoadTicks) p.TruckArrivalTick = -1;
                return;
            }
            if (p.ToStockRoom || p.WaitingCount == 0) return;
            // Waits for a full shipment or for the oldest item to wait long enough: with
            // ShipmentSize 10, MaxWait 600 and 4 items waiting since tick 100, the truck is called
            // at tick 700.
            if (p.WaitingCount < Econ.ShipmentSize && Tick - p.FirstWaitingTick < Econ.ShipmentMaxWaitTicks) return;
            long arrive = Tick + Econ.ShipmentTravelTicks, depart = arrive + Econ.ShipmentLoadTicks;
            p.TruckArrivalTick = arrive;
            TruckDispatched?.Invoke(p, new TruckSchedule(Tick, arrive, depart, PayTick(depart, p.ToWarehouse)));
        }

        /// <summary>A seller's truck pays as it leaves the map; a warehouse truck is unloaded there.</summary>
        long PayTick(long depart, bool toWarehouse) =>
            toWarehouse ? depart + Econ.TransferDriveTicks + Econ.ShipmentLoadTicks : depart + Econ.ShipmentExitTicks;

        void LoadTruck(SellPort p)
        {
            var load = p.TakeLoad(Econ.ShipmentSize);
            // Whatever the truck left behind starts a fresh wait clock now; -1 means nothing is
            // waiting.
            p.FirstWaitingTick = p.WaitingCount > 0 ? Tick : -1;
            // If nothing is waiting when the truck arrives, it leaves without a shipment.
            if (load.Count == 0) return;
            var s = new Shipment { PortId = p.Id, ToWarehouse = p.ToWarehouse, Items = load, PayTick = PayTick(Tick + Econ.ShipmentLoadTicks, p.ToWarehouse) };
            _shipments.Add(s);
            RaiseChanged(p);
            ShipmentLoaded?.Invoke(p, s);
        }

        void ToWarehouse(IEnumerable<string> items)
        {
            foreach (var item in items) Warehouse.Add(item, 1);
        }

        /// <summary>Closes the day: wages, rent and interest, the books, the debt count, and the next day's report.</summary>
        void CloseDay()
        {
            // Costs are booked as negative amounts; interest is the principal times the daily
            // rate, rounded, so 100000 cents at 0.01 a day costs 1000.
            Finance.Book(-DailyWages, LedgerCategory.Wages);
            Finance.Book(-Land.Count * Econ.RentPerPlotPerDay, LedgerCategory.Rent);
            Finance.Book(-(long)Math.Round(Finance.LoanPrincipal * LoanInterestPerDay), LedgerCategory.Interest);
            var report = Finance.Today;
            // The closed report is filed before Today is replaced, so History keeps the finished
            // day.
            Finance.History.Add(report);
            Finance.Today = new DayReport { Day = Day };
            // BestDayProfit starts at 0, so a day that lost money never sets it.
            BestDayProfit = Math.Max(BestDayProfit, report.Net);
            // Any day that ends at or above zero resets the streak.
            Finance.DaysInDebt = Finance.Cash < 0 ? Finance.DaysInDebt + 1 : 0;
            // With BankruptcyDays 5, the third day in a row in the red leaves 2 and gives a Danger
            // notice; the fifth ends the game.
            int left = Econ.BankruptcyDays - Finance.DaysInDebt;
            if (left <= 0)
            {
                IsGameOver = true;
                Say($"Bankrupt: {Econ.BankruptcyDays} days in a row in the red. The bank has closed the factory.", NoticeKind.GameOver);
            }
            else if (Finance.DaysInDebt > 0)
                Say($"The day ended in the red. {left} more day(s) like it and the bank closes the factory.", left <= 2 ? NoticeKind.Danger : NoticeKind.Warning);
            // Staff, orders and the DayEnded event still run after bankruptcy.
            NewDayStaff();
            NewDayOrders();
            DayEnded?.Invoke(report);
        }

        partial void SaveEconomy(SaveData d)
        {
            d.Cash = Finance.Cash;
            d.LoanPrincipal = Finance.LoanPrincipal;
            d.DaysInDebt = Finance.DaysInDebt;
            d.Bankrupt = IsGameOver;
            d.Today = SaveReport(Finance.Today);
            d.History = Finance.History.Select(SaveReport).ToList();
            d.LifetimeSales = Finance.LifetimeSales;
            d.BestDayProfit = BestDayProfit;
            // Saturation and sold counts are copied into new dictionaries, so the save does not
            // share the live collections.
            d.MarketSaturation = new Dictionary<string, double>(Market.Saturation);
            d.SoldCounts = new Dictionary<string, int>(_soldCounts);
            d.Shipments = _shipments.Select(s => new ShipmentSave { Port = s.PortId, PayTick = s.PayTick, ToWarehouse = s.ToWarehouse, Items = s.Items.ToList() }).ToList();
            d.Orders = Purchasing.Orders.Select(o => new OrderSave { Item = o.Item, Quantity = o.Quantity, ArrivalTick = o.ArrivalTick, Dock = o.DockId }).ToList();
            SaveStock(d);
        }

        partial void LoadEconomy(SaveData d)
        {
            Finance.Cash = d.Cash;
            Finance.LoanPrincipal = d.LoanPrincipal;
            Finance.DaysInDebt = d.DaysInDebt;
            IsGameOver = d.Bankrupt;
            if (d.Today != null) Finance.Today = LoadReport(d.Today);
            Finance.History.AddRange(d.History.Select(LoadReport));
            Finance.LifetimeSales = d.LifetimeSales;
            BestDayProfit = d.BestDayProfit;
            // Loaded entries overwrite matching keys; keys missing from the save are left
            // untouched.
            foreach (var kv in d.MarketSaturation) Market.Saturation[kv.Key] = kv.Value;
            foreach (var kv in d.SoldCounts) _soldCounts[kv.Key] = kv.Value;
            _shipments.AddRange(d.Shipments.Select(s => new Shipment { PortId = s.Port, PayTick = s.PayTick, ToWarehouse = s.ToWarehouse, Items = s.Items.ToList() }));
            Purchasing.Orders.AddRange(d.Orders.Select(o => new PartOrder { Item = o.Item, Quantity = o.Quantity, ArrivalTick = o.ArrivalTick, DockId = o.Dock }));
            LoadStock(d);
        }

        /// <summary>
        /// ToArray copies the totals, so later bookings do not change the saved report.
        /// </summary>
        static DayReportSave SaveReport(DayReport r) => new DayReportSave { Day = r.Day, ByCategory = r.ByCategory.ToArray() };

        static DayReport LoadReport(DayReportSave s)
        {
            var r = new DayReport { Day = s.Day };
            // Only the shorter length is copied: a save with fewer categories leaves the rest at
            // zero, and extra saved categories are dropped.
            if (s.ByCategory != null) Array.Copy(s.ByCategory, r.ByCategory, Math.Min(s.ByCategory.Length, r.ByCategory.Length));
            return r;
        }
    }
}
