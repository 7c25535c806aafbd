/*
 * Drives the simulation directly, with no scene. Each test places buildings on a fresh GameState,
 * steps ticks, and checks crafting onto belts, placement refusals, removal refunds, relocation and
 * save round trips. Unlocked gives a new game with every building unlocked, Put places one
 * building and fails the test if the placement is refused, and Run calls Step a given number of
 * times.
 */
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Everything is unlocked so that no placement is refused just for being locked.
        /// </summary>
        static GameState Unlocked()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            g.DebugUnlockEverything();
            return g;
        }

        /// <summary>
        /// Asserting Ok here makes a test fail at the refused placement, rather than later on a
        /// missing entity.
        /// </summary>
        static Entity Put(GameState g, string building, int x, int y, Direction facing)
        {
            Assert.True(g.Place(building, new GridPos(x, y), facing, out var e).Ok);
            return e;
        }

        static void Run(GameState g, int ticks)
        {
            for (int i = 0; i < ticks; i++) g.Step();
        }

        [Fact]
        public void NewGameHasWorkbenchStockRoomAndLand()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            Assert.NotNull(g.World.At<WorkbenchEntity>(GameState.StartingWorkbenchPos));
            Assert.NotNull(g.StockRoom);
            Assert.Same(g.StockRoom, g.World.At(new GridPos(0, 11)));
            Assert.Equal(new[] { new ChunkPos(0, 0) }, g.Land.Owned);
            Assert.Equal(g.Econ.StartingCash, g.Finance.Cash);
            g.Step();
            Assert.Equal(1, g.Tick);
        }

        /// <summary>A feeder puts parts on a belt, an inserter lifts them into the assembler, and its
        /// speakers leave on the belt under its front.</summary>
        [Fact]
        public void MachineFedByBeltAndInserterCraftsOntoOutputBelt()
        {
            var g = Unlocked();
            var m = (Machine)Put(g, "simple_assembler", 2, 3, Direction.North);
            Assert.True(g.SetMachineRecipe(m, "assemble_speaker").Ok);
            g.SetMachineHandlerFed(m, false);
            Put(g, "inserter", 2, 5, Direction.South);
            Put(g, "belt", 2, 6, Direction.South);
            var dock = (LoadingDock)Put(g, "loading_dock", 2, 7, Direction.South);
            // Five east-facing belts run along row 2 from x 2 to 6, the row just north of the
            // north-facing machine.
            for (int x = 2; x <= 6; x++) Put(g, "belt", x, 2, Direction.East);
            Assert.True(g.SetDockForRecipe(dock, "assemble_speaker").Ok);
            // More wire than its hopper holds: the inserter must not jam holding wire it can't drop.
            Assert.True(g.BuyParts("copper_wire", 150, dock).Ok);
            Assert.True(g.BuyParts("magnet", 10, dock).Ok);
            Assert.True(g.BuyParts("speaker_cone", 10, dock).Ok);

            // Runs the parts' delivery time and then 14,400 more ticks for the crafting.
            Run(g, g.Econ.DeliveryRunTicks + 240 * 60);

            Assert.True(m.CompletedCrafts > 0);
            // CaptureItems lists the items on the belts; only the item names are kept here, to
            // look for a speaker.
            var onBelt = g.Belts.CaptureItems().Select(r => r.Item).ToList();
            Assert.Contains("speaker", onBelt);
        }

        [Fact]
        public void PlacementIsRefusedOffLandOnTakenTilesAndWithoutCash()
        {
            var g = Unlocked();
            // x 13 lies off the owned land, so the placement is refused.
            Assert.False(g.Place("belt", new GridPos(13, 2), Direction.East).Ok);
            Put(g, "belt", 3, 2, Direction.East);
            var taken = g.Place("belt", new GridPos(3, 2), Direction.North);
            Assert.False(taken.Ok);
            Assert.Contains("taken", taken.Error);
            Assert.False(g.Place("pick_place", new GridPos(4, 4), Direction.North).Ok); // $4,000 against $1,500
            Assert.False(GameState.NewGame(DefaultContent.Create()).Place("belt", new GridPos(3, 3), Direction.East).Ok); // locked
        }

        [Fact]
        public void RemoveRefundsAndRelocateKeepsContentsAndSettings()
        {
            var g = Unlocked();
            var cash = g.Finance.Cash;
            var m = (Machine)Put(g, "simple_assembler", 2, 3, Direction.North);
            // Placing charges the definition's Cost.
            Assert.Equal(cash - m.Def.Cost, g.Finance.Cash);
            g.SetMachineRecipe(m, "assemble_speaker");
            Assert.True(m.TryReceive("magnet", 0, 0));

            Assert.True(g.Relocate(m, new GridPos(6, 5), Direction.East).Ok);
            // After the move to (6,5) facing east, the machine also answers at (7,6), so it covers
            // more than its anchor tile, and its old tile is empty.
            Assert.Same(m, g.World.At(new GridPos(7, 6)));
            Assert.Null(g.World.At(new GridPos(2, 3)));
            Assert.Equal("assemble_speaker", m.Recipe.Id);
            Assert.Equal(1, Machine.Get(m.Input, "magnet"));
            // Relocating charges nothing more; cash is still just the one Cost down.
            Assert.Equal(cash - m.Def.Cost, g.Finance.Cash);

            Assert.True(g.Remove(new GridPos(7, 6)).Ok);
            Assert.Null(g.GetEntity(m.Id));
            // Removal refunds the full cost, bringing cash back to its starting value, and the
            // magnet that was inside the machine goes to the stock room.
            Assert.Equal(cash, g.Finance.Cash);
            Assert.Equal(1, g.Stockroom.Count("magnet"));
        }

        [Fact]
        public void SaveRoundTripRestoresEntitiesSettingsAndBeltItems()
        {
            var g = Unlocked();
            var m = (Machine)Put(g, "simple_assembler", 2, 3, Direction.West);
            g.SetMachineRecipe(m, "assemble_speaker");
            var s = (Splitter)Put(g, "splitter", 5, 6, Direction.North);
            g.SetSplitterPriority(s, 1);
            // These two underground belts are two tiles apart on row 4 and pair up. After loading,
            // the first names the second as its partner and the second is an exit.
            var a = (BeltEntity)Put(g, "underground_belt", 8, 4, Direction.East);
            var b = (BeltEntity)Put(g, "underground_belt", 10, 4, Direction.East);
            Put(g, "belt", 9, 8, Direction.North);
            var belt = (BeltEntity)g.World.At(new GridPos(9, 8));
            // One magnet on lane 1 at the middle of the belt at (9,8) is the only belt item the
            // round trip must keep.
            Assert.True(g.Belts.TryInsertAtCenter(belt, 1, "magnet"));

            // ToJson then FromJson with the same content builds a separate GameState, which is
            // then checked against the original's ids and settings.
            var back = GameState.FromJson(g.Content, g.ToJson());

            var m2 = (Machine)back.World.At(new GridPos(2, 3));
            Assert.Equal(m.Id, m2.Id);
            Assert.Equal(Direction.West, m2.Facing);
            Assert.Equal("assemble_speaker", m2.Recipe.Id);
            Assert.Equal(1, ((Splitter)back.GetEntity(s.Id)).PrioritySide);
            Assert.Equal(b.Id, ((BeltEntity)back.GetEntity(a.Id)).Partner.Id);
            Assert.Equal(UndergroundMode.Exit, ((BeltEntity)back.GetEntity(b.Id)).Underground);
            var items = back.Belts.CaptureItems();
            Assert.Single(items);
            Assert.Equal(("magnet", 1, belt.Id), (items[0].Item, items[0].Lane, items[0].Belt.Id));
            // Malformed text makes FromJson throw the JSON reader's exception instead of returning
            // a game.
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => GameState.FromJson(g.Content, "{ not json"));
        }
    }
}
