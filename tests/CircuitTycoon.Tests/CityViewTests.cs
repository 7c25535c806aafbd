/*
 * Checks the town drawn beside the player's lot in a new game: its area, lanes, paths and
 * warehouse stop, the cars and pedestrians moving through it, a warehouse transfer's truck
 * reaching that stop, and a click on the warehouse opening its tab. Each test starts a game
 * through SceneTest and runs a few frames so the view is built before it is read.
 */
using System;
using System.Linq;
using CircuitTycoon.Game.View;
using UnityEngine;
using Xunit;

namespace CircuitTycoon.Tests
{
    public class CityViewTests : SceneTest
    {
        [Fact]
        public void NewGameLaysTheTownOutSouthOfTheLot()
        {
            NewGame();
            Frames(5);
            Assert.True(CityView.Area(Root.Game, out Rect town));
            Assert.True(town.width > 0f && town.height > 0f);
            // The town's top edge must sit at or below the lowest tile row of the owned chunks,
            // whichever chunk holds that row.
            Assert.True(town.yMax <= Root.Game.Land.Owned.Min(c => c.MinTile.Y));
            Assert.NotNull(CityView.Lanes);
            Assert.NotNull(CityView.Paths);
            Assert.NotNull(CityView.WarehouseStop);
            Assert.InRange(CityView.WarehouseStop.Value.x, town.xMin, town.xMax);
        }

        [Fact]
        public void CarsAndPedestriansRunThroughTheTown()
        {
            NewGame();
            Frames(5);
            // The movers are the children of the Traffic and Pedestrians objects found. Their
            // positions are recorded before 60 frames run, which is one second at the 1/60 s step.
            var movers = new Component[] { UnityEngine.Object.FindAnyObjectByType<Traffic>(), UnityEngine.Object.FindAnyObjectByType<Pedestrians>() }
                .SelectMany(c => Enumerable.Range(0, c.transform.childCount).Select(i => c.transform.GetChild(i))).ToList();
            var before = movers.Select(t => t.position).ToList();
            Frames(60);
            Assert.Contains(movers, t => t.parent.GetComponent<Traffic>() != null);
            Assert.Contains(movers, t => t.parent.GetComponent<Pedestrians>() != null);
            // Zip pairs each mover with its earlier position, so every mover must have moved.
            Assert.All(movers.Zip(before), m => Assert.NotEqual(m.Second, m.First.position));
        }

        [Fact]
        public void TransferToTheWarehouseDrivesATruckToItsStop()
        {
            NewGame();
            Frames(5);
            Root.Game.DebugAddStock("magnet", 20);
            Assert.True(Root.Game.SendToWarehouse("magnet", 20).Ok);
            // Speed 3 shortens the wait. The loop below still checks after every frame and gives
            // up after 1200 frames.
            Root.SetSpeed(3);
            var stop = CityView.WarehouseStop.Value;
            // A truck counts only if it carries a transfer, reports AtStop, and is within half a
            // unit of the warehouse stop.
            bool There() => Root.Trucks.Trucks.Any(t => t != null && t.Transfer != null
                && Vector3.Distance(t.transform.position, stop) < 0.5f && t.AtStop);
            for (var i = 0; i < 1200 && !There(); i++) Frames(1);
            Assert.True(There());
        }

        [Fact]
        public void ClickOnTheWarehouseOpensItsTab()
        {
            NewGame();
            Do("key escape");
            Frames(5);
            Assert.True(CityView.Area(Root.Game, out Rect town));
            Assert.DoesNotContain("Your warehouse on the main street", Screen());

            // The middle of the warehouse's floor, behind its roller door at the town's north edge.
            var x = CityView.WarehouseStop.Value.x;
            // The pointer goes 9 units inside the town's top edge at the stop's x.
            // FormattableString.Invariant keeps a period as the decimal point in any culture.
            Do(FormattableString.Invariant($"point {x} {town.yMax - 9f}"));
            Do("down left");
            Do("up left");
            Assert.Contains("Your warehouse on the main street", Screen());
        }
    }
}
