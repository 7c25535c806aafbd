/*
 * Plays the full game scene through player commands. The tests cover the start screen, quicksave
 * and quickload, developer mode and its notes, pause and speed, renaming the company from its
 * sign, keeping a setting across a restart, the demo's end, selling from storage, a hotkey, the
 * manual, walk mode and building a board by hand. Each test gets a fresh GameRoot from SceneTest,
 * sends commands through Do, reads what the screen command prints, and checks the game state
 * behind it.
 */
using System;
using System.IO;
using System.Linq;
using CircuitTycoon.Game;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class GameTests : SceneTest
    {
        [Fact]
        public void StartsOnTheStartScreenAndNewGameRunsTheClock()
        {
            // No game exists until New Game is clicked.
            Assert.Null(Root.Game);
            Assert.Contains("[New Game]", Screen());

            // The tutorial setting is a preference, kept from any scene test that ran before.
            Root.TutorialOnNewGame = true;
            Do("click New Game");
            Assert.NotNull(Root.Game);
            var tick = Root.Game.Tick;
            Frames(30);
            // Thirty frames at the starting speed are enough to move the clock.
            Assert.True(Root.Game.Tick > tick);
            Assert.Contains("TUTORIAL", Screen());
        }

        [Fact]
        public void F5SavesAndF9LoadsTheQuicksave()
        {
            NewGame();
            Root.Game.DebugAddStock("magnet", 7);
            Do("key f5");
            // F5 writes the quicksave file. The 5 magnets added after it are lost when F9 loads a
            // new GameState, which leaves the saved 7.
            Assert.True(File.Exists(SaveSlots.PathFor(SaveSlots.Quicksave)));
            var saved = Root.Game;

            Root.Game.DebugAddStock("magnet", 5);
            Do("key f9");
            Assert.NotSame(saved, Root.Game);
            Assert.Equal(7, Root.Game.Stockroom.Count("magnet"));
        }

        [Fact]
        public void AltDTurnsOnDeveloperModeWithItsToolsAndNotes()
        {
            // Alt+D is sent as left Alt held down around a d key press. The same chord turns
            // developer mode off at the end.
            void AltD() { Do("down leftAlt"); Do("key d"); Do("up leftAlt"); }
            AltD();
            Assert.True(Root.DeveloperMode);
            NewGame();
            long cash = Root.Game.Finance.Cash;
            // The backquote key opens the tools whose +$10,000 button grants cash.
            Do("key backquote");
            Do("click +$10,000");
            Assert.Equal(cash + Money.Dollars(10_000), Root.Game.Finance.Cash);

            var notes = Path.Combine(Application.persistentDataPath, "DevNotes", "notes.md");
            // F8 opens the note box. Saving while the box is empty writes no file; the typed text
            // then lands in notes.md under the persistent data path.
            Do("key f8");
            Do("click Save note");
            Assert.False(File.Exists(notes));
            Do("type Belts should be cheaper");
            Do("click Save note");
            Assert.Contains("Belts should be cheaper", File.ReadAllText(notes));
            AltD();
            Assert.False(Root.DeveloperMode);
        }

        [Fact]
        public void SpacePausesAndAFasterSpeedRunsMoreTicks()
        {
            NewGame();
            // Counts how many ticks the clock advances over the given number of frames.
            long Ticks(int frames) { long at = Root.Game.Tick; Frames(frames); return Root.Game.Tick - at; }
            Do("key space");
            Assert.Equal(0, Ticks(30));
            Do("key space");
            long atOne = Ticks(30);
            Assert.True(atOne > 0);
            Do("click 3x");
            // At 3x, thirty frames run more ticks than they did at normal speed.
            Assert.True(Ticks(30) > atOne);
        }

        [Fact]
        public void TheCompanySignRenamesTheCompany()
        {
            NewGame();
            Do("key escape");
            Frames(60);
            // The ground point behind the sign, seen from the camera, puts the pointer on the sign.
            var board = UnityEngine.Object.FindFirstObjectByType<SignText>().GetComponent<BoxCollider>();
            // The collider's centre is rotated and moved into world space. The line from the
            // camera through it is then extended to y = 0: for example, with the eye at y 10 and
            // the sign at y 2, the factor is 10/8 = 1.25.
            var sign = board.transform.position + board.transform.rotation * board.center;
            var eye = Camera.main.transform.position;
            var ground = eye + (sign - eye) * (eye.y / (eye.y - sign.y));
            // point takes the ground x and z, written with invariant formatting.
            Do(FormattableString.Invariant($"point {ground.x} {ground.z}"));
            Do("down left");
            Do("up left");
            Assert.Contains("Company Name", Screen());

            string name = Root.Game.CompanyName;
            // A name of just a space is refused as empty, and the old name stays.
            Do("type  ");
            Do("click Rename");
            Assert.Contains("The name can't be empty.", Screen());
            Assert.Equal(name, Root.Game.CompanyName);
            Do("type Volt & Sons");
            Do("click Rename");
            Assert.Equal("Volt & Sons", Root.Game.CompanyName);
            Frames(1);
            // The sign's hover text shows the new name after one more frame.
            Assert.Contains("Volt & Sons | Click to rename your company", Screen());
        }

        [Fact]
        public void SetupKeepsASettingAcrossARestart()
        {
            Do("click Setup");
            Do("choose Quality > Low");
            // Dispose destroys every root object, and the new GameRoot stands for a restart that
            // must read Low back. The last step sets Quality to High again.
            Dispose();
            new GameObject("GameRoot").AddComponent<GameRoot>();
            Frames(2);
            Do("click Setup");
            Assert.Contains("Quality: Low", Screen());
            Do("choose Quality > High");
        }

        [Fact]
        public void TheFirstTableRadioEndsTheDemoOnce()
        {
            NewGame();
            var g = Root.Game;
            g.DebugUnlockEverything();
            g.DebugGrantCash(Money.Dollars(10_000));
            Assert.True(g.Place("final_assembly", new GridPos(2, 3), Direction.North, out var e).Ok);
            var station = (Machine)e;
            Assert.True(g.SetMachineRecipe(station, "assemble_radio").Ok);
            // Filling the input with exactly one craft's worth of each part lets the station make
            // one radio within 1200 ticks.
            foreach (var i in station.Recipe.Inputs) station.Input[i.Item] = i.Count;
            int reached = 0;
            g.DemoEndReached += () => reached++;
            for (int t = 0; t < 1200 && reached == 0; t++) g.Step();
            Frames(1);
            Assert.Equal(1, reached);
            Assert.Contains("Thanks for playing!", Screen());
            // Reaching the demo's end pauses the game at speed 0 and shows the thanks message; OK
            // resumes the game at speed 1.
            Assert.Equal(0, Root.Speed);

            Do("click OK, keep playing");
            Assert.Equal(1, Root.Speed);
            Do("key f5");
            // After the save and load, a fresh handler is added, yet 120 frames raise no second
            // demo end and show no message.
            Do("key f9");
            Root.Game.DemoEndReached += () => reached++;
            Frames(120);
            Assert.Equal(1, reached);
            Assert.DoesNotContain("Thanks for playing!", Screen());
        }

        [Fact]
        public void SellInTheStorageWindowPaysTheMarketPriceAndLowersIt()
        {
            NewGame();
            var g = Root.Game;
            g.DebugAddStock("simple_board", 3);
            // Selling one board pays the price read just before the sale and leaves the price
            // lower.
            long price = g.Market.PriceOf("simple_board"), cash = g.Finance.Cash;
            Do("key i");
            Do("click Simple Circuit Board > Sell 1");
            Assert.Equal(cash + price, g.Finance.Cash);
            Assert.Equal(2, g.Stockroom.Count("simple_board"));
            Assert.True(g.Market.PriceOf("simple_board") < price);
        }

        [Fact]
        public void HotkeyOpensItsWindow()
        {
            NewGame();
            // Only a line that is exactly the window's title counts, so the same words elsewhere
            // on screen don't match.
            bool Shown() => Screen().Split('\n').Any(line => line.Trim() == "Parts Supplier");
            Assert.False(Shown());
            Do("key p");
            Assert.True(Shown());
        }

        [Fact]
        public void ManualRecipeCardsNameTheMachine()
        {
            NewGame();
            // A new game without the tutorial opens the Manual; F1 closes it and opens it again.
            Do("key f1");
            Do("key f1");
            Do("type radio");
            var screen = Screen();
            Assert.Contains("Make it in a Final Assembly Station", screen);
            // Every "Make it in a" line must name the machine, not give a lowercase id with
            // underscores.
            Assert.DoesNotMatch("Make it in a [a-z_]+\\n", screen);
        }

        [Fact]
        public void WalkModeStopsAtTheWallAndEscGoesBackWithNoMenu()
        {
            NewGame();
            // Walk mode starts from the point the pointer is on.
            Do("point 5 4.5");
            Do("key v");
            Assert.True(Root.Walk.Active);
            Do("down w");
            // Holding W for 240 frames, four seconds at the 1/60 s step, is long enough to reach
            // the workbench.
            Frames(240);
            Do("up w");
            // Walking north from (5, 4.5), the workbench at tile (4, 10) stops the walker in front of it.
            Assert.InRange(Root.Walk.Position.z, 9f, 10f);

            Do("key escape");
            Assert.False(Root.Walk.Active);
            // Escape leaves walk mode without opening a window, and the clock keeps running.
            Assert.Null(Root.UI.OpenWindowNow);
            var tick = Root.Game.Tick;
            Frames(30);
            Assert.True(Root.Game.Tick > tick);
        }

        [Fact]
        public void HandBuildAtTheWorkbenchByDraggingPartsAndSoldering()
        {
            NewGame();
            foreach (var part in new[] { "pcb_blank", "timer_ic", "resistor", "resistor", "diode", "diode", "capacitor", "capacitor" })
                Root.Game.DebugAddStock(part, 1);
            Do("key escape");
            // Clicking at (5, 10.5) hits the workbench and opens its build window.
            Do("point 5 10.5");
            Do("down left");
            Do("up left");
            Do("click Start building");
            // Each part is dragged by name onto its slot. The count stays 0 until the solder joint
            // is dragged, which finishes the build and stocks one board.
            foreach (var (part, slot) in new[] { ("555 Timer IC", "U1"), ("Resistor", "R1"), ("Resistor", "R2"), ("Diode", "D1"), ("Diode", "D2"), ("Capacitor", "C1"), ("Capacitor", "C2") })
                Do($"drag {part} to {slot}");
            Assert.Equal(0, Root.Game.HandCraftedCount);
            Do("drag .joint");
            Assert.Equal(1, Root.Game.HandCraftedCount);
            Assert.Equal(1, Root.Game.Stockroom.Count("simple_board"));
        }
    }
}
