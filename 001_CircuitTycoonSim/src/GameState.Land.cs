using System;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        public const string DefaultCompanyName = "Electronics Empire";
        /// <summary>The first one made ends the demo.</summary>
        const string DemoEndItem = "radio";

        public string CompanyName { get; private set; } = DefaultCompanyName;
        /// <summary>The tutorial's current step, saved so it resumes; -1 when no tutorial runs.</summary>
        public int TutorialStep { get; set; } = -1;

        public event Action LandChanged;
        public event Action<string> CompanyRenamed;
        /// <summary>Raised once, when the first Table Radio is made.</summary>
        public event Action DemoEndReached;

        bool _demoReached;

        /// <summary>A plot next to owned land, at Land.NextPlotPrice.</summary>
        public CommandResult BuyPlot(ChunkPos c)
        {
            if (Land.Owns(c)) return CommandResult.Fail("You already own that plot.");
            if (Land.IsSouthOfLimit(c)) return CommandResult.Fail("That land isn't for sale.");
            if (!Land.IsBuyable(c)) return CommandResult.Fail("You can only buy a plot next to land you own.");
            long price = Land.NextPlotPrice(Econ);
            if (!Finance.CanAfford(price)) return CommandResult.Fail($"Not enough cash: the plot costs {Money.Format(price)}.");
            Finance.Book(-price, LedgerCategory.Land);
            AddPlot(c);
            return CommandResult.Success;
        }

        public void DebugGrantLand(ChunkPos c)
        {
            if (!Land.Owns(c)) AddPlot(c);
        }

        void AddPlot(ChunkPos c)
        {
            Land.Add(c);
            if (Econ.HasStockRoom) PlaceStockRoom();
            LandChanged?.Invoke();
        }

        /// <summary>Trimmed; letters, numbers, spaces and the sign's few marks, up to 24 characters.</summary>
        public CommandResult RenameCompany(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return CommandResult.Fail("The name can't be empty.");
            if (name.Length > 24) return CommandResult.Fail("That's too long: 24 characters at most.");
            if (!name.All(ch => char.IsLetterOrDigit(ch) || ch == ' ' || "&.,'-!?+/():#@".IndexOf(ch) >= 0))
                return CommandResult.Fail("Only letters, numbers, spaces and & . , ' - ! ? + / ( ) : # @ fit on the sign.");
            CompanyName = name;
            CompanyRenamed?.Invoke(name);
            return CommandResult.Success;
        }

        /// <summary>Polled once a second: a machine has finished a craft of the demo's last product.</summary>
        void CheckDemoEnd()
        {
            if (_demoReached || Tick % SimConstants.TicksPerSecond != 0) return;
            if (!_entities.Values.OfType<Machine>().Any(m => m.CompletedCrafts > 0 && m.Recipe != null
                    && m.Recipe.Outputs.Any(o => o.Item == DemoEndItem))) return;
            _demoReached = true;
            DemoEndReached?.Invoke();
        }

        /// <summary>Cash with no conditions, left out of the books.</summary>
        public void DebugGrantCash(long cents) => Finance.Cash += cents;

        public void DebugAddStock(string item, int count) => Stockroom.Add(item, count);

        /// <summary>Runs the clock to the next day boundary, which closes the day.</summary>
        public void DebugSkipToNextDay()
        {
            long next = (Tick / SimConstants.TicksPerDay + 1) * SimConstants.TicksPerDay;
            while (Tick < next && !IsGameOver) Step();
        }
    }
}
