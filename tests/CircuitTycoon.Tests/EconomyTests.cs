/*
 * Checks the money side of the simulation on fresh games. The tests cover parts purchases and
 * their delivery, refusals for short cash or a full stock room, loan interest at the day's close,
 * sell-port shipments and the price drop they cause, bankruptcy, dock feeders, and save round
 * trips of orders, the loan and warehouse stock. Most tests step ticks through Run and use the
 * Debug helpers to set cash, stock and days.
 */
using System;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class EconomyTests
    {
        static GameState New() => GameState.NewGame(DefaultContent.Create());

        /// <summary>
        /// Takes a long count so that tick differences can be passed in directly.
        /// </summary>
        static void Run(GameState g, long ticks)
        {
            for (long i = 0; i < ticks; i++) g.Step();
        }

        [Fact]
        public void BoughtPartsArriveInTheStockRoomAfterTheDelivery()
        {
            var g = New();
            long cash = g.Finance.Cash;
            Assert.True(g.BuyParts("resistor", 10).Ok);
            // Cash falls by ten times the buy price as soon as the order is placed, before
            // anything arrives.
            Assert.Equal(cash - 10 * g.Content.Item("resistor").BuyPrice, g.Finance.Cash);
            var order = g.Purchasing.Pending.Single();
            Assert.True(order.ArrivalTick >= g.Tick + g.Econ.DeliveryTicks);
            // Stepping to one tick before arrival leaves the stock room empty and all 10 still
            // pending. The single Step below then delivers them.
            Run(g, order.ArrivalTick - g.Tick - 1);
            Assert.Equal(0, g.Stockroom.Count("resistor"));
            Assert.Equal(10, g.Purchasing.PendingQuantity("resistor", 0));
            g.Step();
            Assert.Equal(10, g.Stockroom.Count("resistor"));
            Assert.Empty(g.Purchasing.Pending);
        }

        [Fact]
        public void APurchaseIsRefusedOnShortCashOrNoRoom()
        {
            var g = New();
            // Starting cash can't pay for 100,000 transformers.
            Assert.False(g.BuyParts("transformer", 100000).Ok);
            g.DebugGrantCash(Money.Dollars(100000));
            // After the grant, one unit over the stock room's capacity is refused and exactly the
            // capacity is accepted. Then even one capacitor is refused, because the pending
            // resistors already fill the room.
            Assert.False(g.BuyParts("resistor", g.Econ.StockRoomCapacity + 1).Ok);
            Assert.True(g.BuyParts("resistor", g.Econ.StockRoomCapacity).Ok);
            Assert.False(g.BuyParts("capacitor", 1).Ok);
        }

        [Fact]
        public void ALoanRaisesCashAndItsInterestIsChargedAtTheDaysClose()
        {
            var g = New();
            long cash = g.Finance.Cash;
            Assert.True(g.TakeLoan(Money.Dollars(2000)).Ok);
            Assert.Equal(cash + Money.Dollars(2000), g.Finance.Cash);
            // Borrowing MaxLoan on top of the first loan is refused.
            Assert.False(g.TakeLoan(g.MaxLoan).Ok);
            g.DebugSkipToNextDay();
            var day = g.Finance.History.Single();
            // The interest is the principal times LoanInterestPerDay, rounded to a whole amount
            // and entered as negative. For example, at a rate of 0.001, a principal of 200,000
            // gives -200.
            Assert.Equal(-(long)Math.Round(Money.Dollars(2000) * g.LoanInterestPerDay), day[LedgerCategory.Interest]);
            Assert.Equal(-g.Econ.RentPerPlotPerDay, day[LedgerCategory.Rent]);
            // Cash ends at the start plus the loan plus the day's net, which includes the interest
            // and the plot's rent.
            Assert.Equal(cash + Money.Dollars(2000) + day.Net, g.Finance.Cash);
        }

        [Fact]
        public void ASellPortsLoadIsPaidWhenItsTruckLeavesAtASaturatingPrice()
        {
            var g = New();
            g.DebugUnlockEverything();
            Assert.True(g.Place("sell_port", new GridPos(5, 5), Direction.South, out var e).Ok);
            var port = (SellPort)e;
            TruckSchedule truck = default;
            long paid = -1;
            // These handlers record the dispatched truck's schedule and the amount paid; paid
            // stays -1 until payment.
            g.TruckDispatched += (_, s) => truck = s;
            g.ShipmentPaid += (_, cents) => paid = cents;
            // A full shipment's worth of speakers in the port makes it call a truck on the next
            // Step.
            for (int i = 0; i < g.Econ.ShipmentSize; i++) Assert.True(port.TryReceive("speaker", 0, 0));
            g.Step();
            Assert.True(port.TruckComing);
            // Up to one tick before truck.Pay, the load has left the port but is still unpaid; the
            // next Step pays it.
            Run(g, truck.Pay - g.Tick - 1);
            Assert.Equal(0, port.WaitingCount);
            Assert.Equal(-1, paid);
            long cash = g.Finance.Cash;
            g.Step();
            // The payment is below ShipmentSize times the full sell price, because the price
            // saturates while the load is sold. Afterwards the speaker price factor stays below 1.
            Assert.True(paid > 0 && paid < g.Econ.ShipmentSize * g.Content.Item("speaker").SellPrice);
            Assert.Equal(cash + paid, g.Finance.Cash);
            Assert.True(g.Market.PriceFactor("speaker") < 1);
            Assert.Equal(g.Econ.ShipmentSize, g.TotalSold("speaker"));
        }

        [Fact]
        public void DaysInTheRedUpToBankruptcyDaysEndTheGame()
        {
            var g = New();
            bool gameOver = false;
            g.Notice += (_, kind) => gameOver |= kind == NoticeKind.GameOver;
            // Sets cash to 1,000 dollars below zero.
            g.DebugGrantCash(-g.Finance.Cash - Money.Dollars(1000));
            // BankruptcyDays - 1 day closes in debt leave the game running; one more close ends it
            // and raises the GameOver notice.
            for (int day = 1; day < g.Econ.BankruptcyDays; day++) g.DebugSkipToNextDay();
            Assert.False(g.IsGameOver);
            Assert.Equal(g.Econ.BankruptcyDays - 1, g.Finance.DaysInDebt);
            g.DebugSkipToNextDay();
            Assert.True(g.IsGameOver && gameOver);
        }

        [Fact]
        public void AFeederSetForARecipePutsItsPartsOnABelt()
        {
            var g = New();
            g.DebugUnlockEverything();
            Assert.True(g.Place("loading_dock", new GridPos(6, 6), Direction.East, out var e).Ok);
            Assert.True(g.Place("belt", new GridPos(7, 6), Direction.East, out var belt).Ok);
            Assert.True(g.SetDockForRecipe((LoadingDock)e, "assemble_speaker").Ok);
            // 3600 ticks give the dock time to feed the belt east of it. A positive result from
            // ClearBeltTile shows that items were on that belt.
            Run(g, 3600);
            Assert.True(g.ClearBeltTile((Sim.Logistics.BeltEntity)belt) > 0);
        }

        [Fact]
        public void ASaveRoundTripKeepsPendingOrdersTheLoanAndWarehouseStock()
        {
            var g = New();
            g.DebugAddStock("speaker", 30);
            Assert.True(g.SendToWarehouse("speaker", 30).Ok);
            // Runs up to the transfer's UnloadDepart tick, by which point its 30 speakers count as
            // warehouse stock.
            Run(g, g.Transfers.Single().UnloadDepart - g.Tick);
            Assert.Equal(30, g.Warehouse.Count("speaker"));
            Assert.True(g.BuyParts("resistor", 10).Ok);
            Assert.True(g.TakeLoan(Money.Dollars(500)).Ok);
            var back = GameState.FromJson(g.Content, g.ToJson());
            Assert.Equal(30, back.Warehouse.Count("speaker"));
            Assert.Equal(Money.Dollars(500), back.Finance.LoanPrincipal);
            Assert.Equal(g.Finance.Cash, back.Finance.Cash);
            // The pending order's arrival tick comes back unchanged.
            Assert.Equal(g.Purchasing.Pending.Single().ArrivalTick, back.Purchasing.Pending.Single().ArrivalTick);
            Assert.Equal(10, back.Purchasing.PendingQuantity("resistor"));
        }
    }
}
