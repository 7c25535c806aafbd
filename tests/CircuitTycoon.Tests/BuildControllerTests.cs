/*
 * Drives the build controls of a new game through scripted pointer and key commands, then checks
 * the game world directly: belts picked from the build bar and placed by click or drag, machines
 * turned, moved, deleted, group-selected and moved together, and the workbench window opened by a
 * click. Each test calls Start first, and the helpers place machines through the game itself so
 * that only the action under test goes through the input path.
 */
using System;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class BuildControllerTests : SceneTest
    {
        /// <summary>A new game with everything unlocked (the build bar rebuilds on it) and the manual closed.</summary>
        void Start()
        {
            NewGame();
            Root.Game.DebugUnlockEverything();
            Do("key escape");
        }

        /// <summary>Moves the mouse to the tile's centre and lets a frame register the hover.</summary>
        void Point(int x, int y) => Do(FormattableString.Invariant($"point {x + 0.5} {y + 0.5}"));

        /// <summary>
        /// The pointer moves first, so the press and the release both land on the tile's centre,
        /// the spot where the hover was registered.
        /// </summary>
        void Click(int x, int y)
        {
            Point(x, y);
            Do("down left");
            Do("up left");
        }

        Entity At(int x, int y) => Root.Game.World.At(new GridPos(x, y));

        /// <summary>
        /// Places through the game itself, facing North, so the build bar isn't involved. The test
        /// fails at once if the placement isn't Ok.
        /// </summary>
        Entity Placed(int x, int y, string id = "simple_assembler")
        {
            Assert.True(Root.Game.Place(id, new GridPos(x, y), Direction.North, out var e).Ok);
            return e;
        }

        [Fact]
        public void ABeltPickedFromTheBuildBarIsPlacedWithAClickAndCharged()
        {
            Start();
            Do("click tab-Belts");
            Do("click Conveyor Belt");
            var cash = Root.Game.Finance.Cash;
            Click(6, 4);
            Assert.Equal("belt", At(6, 4)?.Def.Id);
            // One belt costs a flat 5 dollars; the click must charge exactly that and nothing
            // more.
            Assert.Equal(cash - Money.Dollars(5), Root.Game.Finance.Cash);
        }

        [Fact]
        public void ADragLaysABeltRunTurningItsCorner()
        {
            Start();
            Do("click tab-Belts");
            Do("click Conveyor Belt");
            Point(3, 2);
            Do("down left");
            Point(6, 2);
            Point(6, 5);
            Do("up left");
            // The drag runs from (3,2) east to (6,2), then north to (6,5). Tiles x 3 to 5 face
            // East, and the four tiles of column 6, from the corner at y 2 through y 5, face
            // North: 3 + 4 = 7 belts.
            Assert.All(new[] { 3, 4, 5 }, x => Assert.Equal(Direction.East, At(x, 2)?.Facing));
            Assert.All(new[] { 2, 3, 4, 5 }, y => Assert.Equal(Direction.North, At(6, y)?.Facing));
            Assert.Equal(7, Root.Game.Entities.Count(e => e.Def.Id == "belt"));
        }

        [Fact]
        public void RTurnsAPlacedMachineInPlace()
        {
            Start();
            Root.Game.DebugGrantCash(Money.Dollars(5000));
            var m = Placed(4, 3, "pick_place");
            // The pointer rests on a tile inside the machine's footprint, not on its origin, so
            // the hover must find the whole machine.
            Point(5, 3);
            Do("key r");
            // The 4 x 2 line turns into a 2 x 4 about the same centre.
            Assert.Equal(Direction.East, m.Facing);
            // The 4 x 2 from (4,3) covers x 4 to 7 and y 3 to 4, centred at (6,4). The 2 x 4 about
            // that centre covers x 5 to 6 and y 2 to 5, so its origin is (5,2).
            Assert.Equal(new GridPos(5, 2), m.Origin);
        }

        [Fact]
        public void MAndAClickMoveAMachineKeepingItsRecipe()
        {
            Start();
            var m = (Machine)Placed(3, 3);
            var recipe = Root.Game.AvailableRecipesFor(m.Def).First();
            // The recipe is set before the move, so the move can be checked to keep it.
            // Assert.Same then confirms it is the same entity and the same recipe object.
            Assert.True(Root.Game.SetMachineRecipe(m, recipe.Id).Ok);
            Point(3, 3);
            Do("key m");
            Click(8, 5);
            Assert.Same(m, At(8, 5));
            Assert.Null(At(3, 3));
            Assert.Same(recipe, m.Recipe);
        }

        [Fact]
        public void DelRemovesAMachineWithItsRefund()
        {
            Start();
            Placed(6, 4);
            var cash = Root.Game.Finance.Cash;
            Point(6, 4);
            Do("key delete");
            Assert.Null(At(6, 4));
            // Removing the simple assembler must refund exactly 250 dollars.
            Assert.Equal(cash + Money.Dollars(250), Root.Game.Finance.Cash);
        }

        [Fact]
        public void AShiftDragSelectsAGroupThatMovesAsOne()
        {
            Start();
            var a = Placed(2, 2);
            var b = Placed(5, 3);
            // Shift is held through the whole drag. The box from (1,1) to (7,5) encloses both
            // machines, at (2,2) and (5,3).
            Do("down leftShift");
            Point(1, 1);
            Do("down left");
            Point(7, 5);
            Do("up left");
            Do("up leftShift");
            Assert.Equal(new[] { a, b }, Root.Build.Selection.OrderBy(e => e.Id));

            Point(2, 2);
            Do("key m");
            Click(6, 5);
            var moved = a.Origin - new GridPos(2, 2);
            // The offset must be nonzero, or the check on b would pass without anything moving. b
            // must shift by the same offset as a.
            Assert.NotEqual(new GridPos(0, 0), moved);
            Assert.Equal(new GridPos(5, 3) + moved, b.Origin);
        }

        [Fact]
        public void AClickOnTheWorkbenchOpensItsWindow()
        {
            Start();
            // In a new game the workbench stands at (4,10), so a plain click there opens its
            // window rather than placing anything.
            Click(4, 10);
            Assert.Equal("WorkbenchWindow", Root.UI.OpenWindowNow?.GetType().Name);
        }
    }
}
