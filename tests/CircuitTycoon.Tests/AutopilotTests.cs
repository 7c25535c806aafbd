using System.Collections.Generic;
using CircuitTycoon.Sim;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class AutopilotTests
    {
        /// <summary>The Autopilot plays a new game over the ordinary commands until the small
        /// building has sold its first 50 speakers, with no problem on the way.</summary>
        [Fact]
        public void AutopilotSellsTheFirstFiftySpeakers()
        {
            var g = GameState.NewGame(DefaultContent.Create());
            var pilot = new Autopilot(g);
            var said = new List<string>();
            pilot.Said += said.Add;
            pilot.Start();
            while (g.TotalSold("speaker") < 50 && g.Day <= 60 && !g.IsGameOver)
            {
                pilot.Update();
                g.Step();
            }
            Assert.True(g.TotalSold("speaker") >= 50,
                $"Day {g.Day}, step '{pilot.CurrentStep}', cash {Money.Format(g.Finance.Cash)}:\n" + string.Join("\n", said.GetRange(System.Math.Max(0, said.Count - 15), System.Math.Min(15, said.Count))));
            Assert.Empty(pilot.Problems);
            // The unlock step hand-builds two boards to every speaker.
            Assert.Contains(said, s => s.StartsWith("Building a Speaker by hand"));
        }
    }
}
