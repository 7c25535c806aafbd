/*
 * Checks customer orders on a new game. The first offered order is accepted and then either filled
 * by selling its quantity from the stock room, which pays its total and adds its reputation, or
 * left to pass its EndTick, which drops the order and costs reputation.
 */
using System.Linq;
using CircuitTycoon.Sim;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class OrdersTests
    {
        [Fact]
        public void AcceptedOrderCompletesAndPaysWhenItsUnitsAreSold()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            var o = g.OrderOffers.First();
            Assert.True(g.AcceptOrder(o).Ok);
            g.DebugAddStock(o.Item, o.Quantity);
            long cash = g.Finance.Cash;

            Assert.True(g.SellFromStockroom(o.Item, o.Quantity).Ok);
            Assert.Equal(1, g.OrdersCompleted);
            Assert.Empty(g.ActiveOrders);
            Assert.Equal(cash + o.Total, g.Finance.Cash);
            Assert.Equal(GameState.OrderReputation(o), g.Reputation);
        }

        [Fact]
        public void MissedDeadlineCostsReputation()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            g.DebugAddReputation(50);
            var o = g.OrderOffers.First();
            Assert.True(g.AcceptOrder(o).Ok);

            while (g.Tick < o.EndTick) g.Step();
            Assert.Empty(g.ActiveOrders);
            Assert.Equal(0, g.OrdersCompleted);
            // Starting from 50, the missed deadline leaves 35, a loss of 15.
            Assert.Equal(35, g.Reputation);
        }
    }
}
