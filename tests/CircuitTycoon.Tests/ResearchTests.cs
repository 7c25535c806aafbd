/*
 * Checks research, hand crafting and land buying on new games. The research test takes
 * basic_automation from refused to done, then shows a project that needs prototypes waiting past
 * its time until they are hand-built. The hand-craft test follows parts held when a craft begins,
 * returned on cancel and turned into a board on finish. The plot test buys land only next to owned
 * land.
 */
using System.Linq;
using CircuitTycoon.Sim;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class ResearchTests
    {
        /// <summary>
        /// Steps until no research is active or maxTicks have passed, whichever comes first.
        /// </summary>
        static void RunUntilDone(GameState g, int maxTicks)
        {
            for (int i = 0; i < maxTicks && g.Research.Active != null; i++) g.Step();
        }

        [Fact]
        public void ResearchIsRefusedWhileLockedOrUnaffordableAndCompletesWithItsPrototypes()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            var done = new System.Collections.Generic.List<string>();
            g.ResearchCompleted += d => done.Add(d.Id);
            Assert.False(g.StartResearch("basic_automation").Ok); // needs 3 hand builds
            Assert.True(g.DebugInstantHandCraft("hand_simple_board", 3).Ok);
            long cash = g.Finance.Cash;
            // Cash is set to zero so that the start is refused for its cost, then the cash is
            // given back.
            g.DebugGrantCash(-cash);
            Assert.False(g.StartResearch("basic_automation").Ok);
            g.DebugGrantCash(cash);
            Assert.True(g.StartResearch("basic_automation").Ok);
            Assert.Equal(cash - g.Content.Research("basic_automation").Cost, g.Finance.Cash);
            Assert.False(g.StartResearch("conveyor_belts").Ok);
            Assert.False(g.IsBuildingUnlocked("simple_assembler"));
            RunUntilDone(g, 10_000);
            Assert.True(g.Research.IsCompleted("basic_automation"));
            Assert.True(g.IsBuildingUnlocked("simple_assembler"));

            // Time alone doesn't finish a project that needs prototypes.
            g.DebugCompleteResearch("smt_assembly");
            g.DebugGrantCash(Money.Dollars(100_000));
            Assert.True(g.StartResearch("product_assembly").Ok);
            var def = g.Research.Active;
            // Running past the duration sets TimeDone, but the same project stays active.
            RunUntilDone(g, def.DurationTicks + 10);
            Assert.True(g.Research.TimeDone);
            Assert.Same(def, g.Research.Active);
            Assert.True(g.DebugInstantHandCraft(def.PrototypeRecipe, def.PrototypeCount).Ok);
            g.Step();
            Assert.True(g.Research.IsCompleted("product_assembly"));
            Assert.True(g.IsBuildingUnlocked("module_assembler"));
            // Completion takes the prototypes out of the stock room.
            Assert.Equal(0, g.Stockroom.Count(g.PrototypeItem(def)));
            // ResearchCompleted fired once for each project in completion order, including
            // smt_assembly, which the debug call finished.
            Assert.Equal(new[] { "basic_automation", "smt_assembly", "product_assembly" }, done);
        }

        [Fact]
        public void HandCraftHoldsItsPartsAndFinishStocksTheOutput()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            var recipe = g.Content.Recipe("hand_simple_board");
            // The begin must be refused only if the new game lacks parts.
            if (g.MissingParts(recipe).Count > 0) Assert.False(g.BeginHandCraft(recipe.Id).Ok);
            foreach (var i in recipe.Inputs) g.DebugAddStock(i.Item, i.Count);
            Assert.Empty(g.MissingParts(recipe));
            int total = g.Stockroom.Total, parts = recipe.Inputs.Sum(i => i.Count);
            Assert.True(g.BeginHandCraft(recipe.Id).Ok);
            // Beginning takes the recipe's parts out of the stock room total, and a second begin
            // is refused while one craft is active.
            Assert.Equal(total - parts, g.Stockroom.Total);
            Assert.False(g.BeginHandCraft(recipe.Id).Ok);
            g.CancelHandCraft();
            Assert.Null(g.ActiveHandCraft);
            // Cancelling gives the parts back, so none are missing again.
            Assert.Empty(g.MissingParts(recipe));
            Assert.True(g.BeginHandCraft(recipe.Id).Ok);
            Assert.Equal(recipe.Id, g.ActiveHandCraft);
            Assert.True(g.FinishHandCraft().Ok);
            // Finishing adds one item, the simple board, and a second finish with nothing active
            // is refused.
            Assert.Equal(total - parts + 1, g.Stockroom.Total);
            Assert.Equal(1, g.Stockroom.Count("simple_board"));
            Assert.Equal(1, g.HandCraftedCount);
            Assert.False(g.FinishHandCraft().Ok);
        }

        [Fact]
        public void BuyPlotRefusesLandNotTouchingOwnedLand()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            int changed = 0;
            g.LandChanged += () => changed++;
            // Chunk (2,0) doesn't touch the owned (0,0), but (1,0) does. Buying (1,0) costs
            // NextPlotPrice and raises LandChanged once, and buying it again is refused.
            Assert.False(g.BuyPlot(new ChunkPos(2, 0)).Ok);
            long price = g.Land.NextPlotPrice(g.Econ), cash = g.Finance.Cash;
            Assert.True(g.BuyPlot(new ChunkPos(1, 0)).Ok);
            Assert.Equal(cash - price, g.Finance.Cash);
            Assert.True(g.Land.Owns(new ChunkPos(1, 0)));
            Assert.Equal(1, changed);
            Assert.False(g.BuyPlot(new ChunkPos(1, 0)).Ok);
        }
    }
}
