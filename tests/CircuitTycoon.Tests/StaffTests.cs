/*
 * xUnit tests that each start a fresh game from the default content and check what hired staff do.
 * Each test prepares the game through public actions and the Debug helpers for cash, stock,
 * research and hiring, then calls Step in a loop until a condition holds or a tick budget runs
 * out. The tests cover the wage charged on hiring, assemblers building at a workbench, handlers
 * carting goods to and from a machine, and which staff, research, order and land state survives a
 * JSON save and load.
 */
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class StaffTests
    {
        [Fact]
        public void HiringChargesTheWageAndAnAssignedAssemblerBuildsItsRecipe()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            var a = g.Applicants.First(x => x.Role == StaffRole.Assembler);
            long cash = g.Finance.Cash;
            Assert.True(g.Hire(a).Ok);
            // Hiring takes exactly one wage from cash, and the wage is worked out from the game
            // content.
            Assert.Equal(cash - a.Wage(g.Content), g.Finance.Cash);
            Assert.Contains(a, g.Staff);
            Assert.DoesNotContain(a, g.Applicants);

            var bench = g.World.At<WorkbenchEntity>(GameState.StartingWorkbenchPos);
            Assert.True(g.AssignToBench(a, bench).Ok);
            Assert.Same(a, g.AssemblerAt(bench));
            Assert.True(g.SetBenchRecipe(bench, "hand_simple_board").Ok);
            // Each input is stocked at twice its recipe count, so exactly two builds can run
            // before the stock runs out.
            foreach (var i in bench.StaffRecipe.Inputs) g.DebugAddStock(i.Item, i.Count * 2);
            int built = 0;
            g.StaffBuilt += (m, b, r) => built++;
            // The tick budget covers two builds at AssemblerBaseTicks / SpeedFactor each, cut to
            // an int, plus 4 spare ticks. With a base of 100 ticks and a speed of 1.25, for
            // example, that gives 2 × 80 + 4 = 164 steps.
            for (int t = 0; t < 2 * (int)(g.Econ.AssemblerBaseTicks / a.SpeedFactor) + 4; t++) g.Step();

            Assert.Equal(2, built);
            Assert.Equal(2, a.Jobs);
            Assert.Equal(2, g.Stockroom.Count("simple_board"));
            Assert.Equal(0, g.Stockroom.Count("pcb_blank"));
            // With no stock left for a third build, the bench must be idle.
            Assert.False(bench.StaffWorking);
        }

        [Fact]
        public void AnAssemblerBuildsPrototypesOnlyWhileTheirResearchRuns()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            g.DebugCompleteResearch("smt_assembly");
            g.DebugGrantCash(Money.Dollars(100_000));
            Assert.True(g.StartResearch("product_assembly").Ok);
            var def = g.Research.Active;
            // The loop runs 10 ticks past the research duration, so only the prototypes are left
            // to finish it.
            for (int t = 0; t < def.DurationTicks + 10; t++) g.Step();
            var bench = g.World.At<WorkbenchEntity>(GameState.StartingWorkbenchPos);
            g.DebugHire(StaffRole.Assembler, 3);
            Assert.True(g.AssignToBench(g.Staff.Single(), bench).Ok);
            Assert.True(g.SetBenchRecipe(bench, def.PrototypeRecipe).Ok);
            // There are more input sets than the prototype count needs, so leftover stock at the
            // end shows the assembler stopped building.
            foreach (var i in bench.StaffRecipe.Inputs) g.DebugAddStock(i.Item, i.Count * (def.PrototypeCount + 3));
            var part = bench.StaffRecipe.Inputs[0];

            // The research's time is done, so the assembler's prototypes complete it.
            for (int t = 0; t < 20000 && g.Research.Active != null; t++) g.Step();
            Assert.True(g.Research.IsCompleted("product_assembly"));
            for (int t = 0; t < 20000; t++) g.Step();
            // A build already under way may finish; no other one starts.
            Assert.True(g.Stockroom.Count(part.Item) >= part.Count);
            // Once the research is complete, its prototype recipe appears among the hand recipes.
            Assert.Contains(bench.StaffRecipe, g.HandRecipes);
        }

        [Fact]
        public void HandlerCartsPartsToAMachineAndItsOutputBack()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            g.DebugUnlockEverything();
            Assert.True(g.Place("simple_assembler", new GridPos(2, 3), Direction.North, out var e).Ok);
            var m = (Machine)e;
            Assert.True(g.SetMachineRecipe(m, "assemble_speaker").Ok);
            g.DebugAddStock("copper_wire", 20);
            g.DebugAddStock("magnet", 10);
            g.DebugAddStock("speaker_cone", 10);
            // This check makes sure the machine at (2, 3) is one the handler can reach before the
            // loops depend on it.
            Assert.True(g.HandlerCanReach(m));
            g.DebugHire(StaffRole.Handler, 3);
            var h = g.Staff.Single();

            // The first outbound cart should carry parts rather than collect output. The amount it
            // carries should already count as incoming to the machine.
            for (int t = 0; t < 300 && h.Cart != CartPhase.Outbound; t++) g.Step();
            Assert.False(h.CartCollect);
            Assert.True(h.CartCount > 0);
            Assert.Equal(h.CartCount, g.IncomingToMachine(m, h.CartItem));

            // The loop stops at 10 speakers or after 20000 ticks. The asserts then require 10
            // crafts, all magnets used, and at least four handler jobs.
            for (int t = 0; t < 20000 && g.Stockroom.Count("speaker") < 10; t++) g.Step();
            Assert.Equal(10, m.CompletedCrafts);
            Assert.Equal(10, g.Stockroom.Count("speaker"));
            Assert.Equal(0, g.Stockroom.Count("magnet"));
            Assert.True(h.Jobs >= 4);
        }

        [Fact]
        public void HandlerFetchesGoodsAnOrderWaitsForAtOnce()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            while (!g.OrderOffers.Any(o => o.Item == "speaker")) g.DebugSkipToNextDay();
            Assert.True(g.AcceptOrder(g.OrderOffers.First(o => o.Item == "speaker")).Ok);
            g.DebugUnlockEverything();
            Assert.True(g.Place("simple_assembler", new GridPos(2, 3), Direction.North, out var e).Ok);
            g.SetMachineRecipe((Machine)e, "assemble_speaker");
            g.DebugAddStock("copper_wire", 200);
            g.DebugAddStock("magnet", 100);
            g.DebugAddStock("speaker_cone", 100);
            g.DebugHire(StaffRole.Handler, 3);

            // With an accepted order waiting for speakers, the handler returns output early
            // instead of waiting for a full load.
            for (int t = 0; t < 20000 && g.Stockroom.Count("speaker") == 0; t++) g.Step();
            Assert.InRange(g.Stockroom.Count("speaker"), 1, 24); // before a full load of 25 waits
        }

        [Fact]
        public void SaveRoundTripKeepsStaffResearchOrdersAndLand()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            g.DebugGrantCash(Money.Dollars(10_000));
            var hired = g.Applicants.First(a => a.Role == StaffRole.Assembler);
            Assert.True(g.Hire(hired).Ok);
            Assert.True(g.DebugInstantHandCraft("hand_simple_board", 3).Ok);
            Assert.True(g.StartResearch("basic_automation").Ok);
            for (int i = 0; i < 100; i++) g.Step();
            var order = g.OrderOffers.First();
            Assert.True(g.AcceptOrder(order).Ok);
            Assert.True(g.BuyPlot(new ChunkPos(1, 0)).Ok);
            // The padded name checks that the spaces are trimmed, both in the game and after
            // loading.
            Assert.True(g.RenameCompany("  Volt Works ").Ok);

            // The game is loaded again from its own JSON, using the same content.
            var back = GameState.FromJson(g.Content, g.ToJson());

            Assert.Equal(hired.Name, back.Staff.Single().Name);
            Assert.Equal("basic_automation", back.Research.Active.Id);
            // Research progress after the 100 steps must come back exactly.
            Assert.Equal(g.Research.Progress, back.Research.Progress);
            Assert.Equal(3, back.HandCraftedCount);
            Assert.Equal(order.Id, back.ActiveOrders.Single().Id);
            Assert.True(back.Land.Owns(new ChunkPos(1, 0)));
            Assert.Equal("Volt Works", back.CompanyName);
        }
    }
}
