using System.IO;
using System.Linq;
using CircuitTycoon.Game;
using CircuitTycoon.Sim;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class GameTests : SceneTest
    {
        [Fact]
        public void StartsOnTheStartScreenAndNewGameRunsTheClock()
        {
            Assert.Null(Root.Game);
            Assert.Contains("[New Game]", Screen());

            // The tutorial setting is a preference, kept from any scene test that ran before.
            Root.TutorialOnNewGame = true;
            Do("click New Game");
            Assert.NotNull(Root.Game);
            var tick = Root.Game.Tick;
            Frames(30);
            Assert.True(Root.Game.Tick > tick);
            Assert.Contains("TUTORIAL", Screen());
        }

        [Fact]
        public void F5SavesAndF9LoadsTheQuicksave()
        {
            NewGame();
            Root.Game.DebugAddStock("magnet", 7);
            Do("key f5");
            Assert.True(File.Exists(SaveSlots.PathFor(SaveSlots.Quicksave)));
            var saved = Root.Game;

            Root.Game.DebugAddStock("magnet", 5);
            Do("key f9");
            Assert.NotSame(saved, Root.Game);
            Assert.Equal(7, Root.Game.Stockroom.Count("magnet"));
        }

        [Fact]
        public void HotkeyOpensItsWindow()
        {
            NewGame();
            bool Shown() => Screen().Split('\n').Any(line => line.Trim() == "Parts Supplier");
            Assert.False(Shown());
            Do("key p");
            Assert.True(Shown());
        }
    }
}
