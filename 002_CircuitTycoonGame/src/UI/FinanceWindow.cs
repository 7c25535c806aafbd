/*
 * Shows the player's cash, loan and daily bills, with buttons to borrow and repay and a ledger
 * table of recent days. Rebuild creates the layout with an empty summary label and an empty ledger
 * container, and Refresh fills them from Game.Finance and Game.Econ, so Rebuild must run before
 * the first Refresh. Loan buttons send commands to the game state. Only failures produce feedback,
 * as a danger toast, and the new figures appear on the next Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>Take a loan, repay it, and check the ledger — the player's main window to their money.</summary>
    internal sealed class FinanceWindow : Window
    {
        private Label _summary;
        private VisualElement _ledger;

        public FinanceWindow(UIRoot ui) : base(ui, "Finance", false) { }

        GameState Game => Owner.Game;

        public override void Rebuild()
        {
            Body.Clear();
            _summary = Ui.Text("", "muted");
            Body.Add(_summary);

            Body.Add(Ui.Text("Bank loan", "subtitle"));
            var actions = Ui.Row();
            foreach (long amount in new[] { 500L, 2000L })
            {
                // Button amounts are whole dollars turned into cents, and each button captures its
                // own iteration's value.
                long cents = Money.Dollars(amount);
                actions.Add(Ui.Btn($"Borrow ${amount}", () => Report(Game.TakeLoan(cents))));
            }
            actions.Add(Ui.Btn("Repay $500", () => Report(Game.RepayLoan(Money.Dollars(500)))));
            // Reads the principal when the button is clicked, not when it is built, so it targets
            // whatever is owed at that moment.
            actions.Add(Ui.Btn("Repay all", () => Report(Game.RepayLoan(Game.Finance.LoanPrincipal))));
            Body.Add(actions);

            Body.Add(Ui.Text("Ledger", "subtitle"));
            _ledger = Ui.El();
            Body.Add(_ledger);
        }

        private void Report(CommandResult result)
        {
            // A successful command is silent here, and its effect shows in the summary and ledger
            // on the next Refresh.
            if (!result.Ok)
                Owner.Toast(result.Error, NoticeKind.Danger);
        }

        public override void Refresh()
        {
            var finance = Game.Finance;
            var econ = Game.Econ;
            // Interest is principal times the daily rate, rounded to whole cents: for example, a
            // principal of 200000 at a rate of 0.01 gives 2000.
            long interest = (long)Math.Round(finance.LoanPrincipal * Game.LoanInterestPerDay);
            long rent = Game.Land.Count * econ.RentPerPlotPerDay;
            _summary.text =
                $"Cash {Money.Format(finance.Cash)}   Loan {Money.Format(finance.LoanPrincipal)} of {Money.Format(Game.MaxLoan)} max\n" +
                $"Daily bills: rent {Money.Format(rent)} ({Game.Land.Count} plot(s)) + interest {Money.Format(interest)} ({Game.LoanInterestPerDay * 100:0.##}%/day)\n" +
                $"Next land plot: {Money.Format(Game.Land.NextPlotPrice(econ))} (click land next to yours to buy it)\n" +
                (finance.DaysInDebt > 0
                    ? $"In debt for {finance.DaysInDebt} day(s). Bankruptcy after {econ.BankruptcyDays}."
                    : "Bankruptcy happens after 7 days in a row ending below $0.");

            // Ledger: today plus the last 4 days as columns, one row per category.
            _ledger.Clear();
            var header = Ui.El("list-row");
            header.Add(Ui.Text("Category", "name-col"));
            var days = new List<DayReport> { finance.Today };
            // Today comes first, then up to four entries taken from the end of History in reverse
            // order, so a short History gives fewer columns.
            days.AddRange(finance.History.AsEnumerable().Reverse().Take(4));
            foreach (var day in days)
                header.Add(Ui.Text(day == finance.Today ? "Today" : $"Day {day.Day}", "num-col"));
            _ledger.Add(header);

            foreach (LedgerCategory cat in Enum.GetValues(typeof(LedgerCategory)))
            {
                // Categories that are zero in every shown column are skipped.
                if (days.All(d => d[cat] == 0))
                    continue;
                var row = Ui.El("list-row");
                row.Add(Ui.Text(cat.ToString(), "name-col"));
                foreach (var day in days)
                {
                    var cell = Ui.Text(Money.Format(day[cat]), "num-col");
                    // A zero cell gets neither class, while in the net row below a zero counts as
                    // good.
                    cell.EnableInClassList("bad", day[cat] < 0);
                    cell.EnableInClassList("good", day[cat] > 0);
                    row.Add(cell);
                }
                _ledger.Add(row);
            }
            var net = Ui.El("list-row");
            net.Add(Ui.Text("Net (excl. loans)", "name-col", "value"));
            foreach (var day in days)
                net.Add(Ui.Text(Money.Format(day.Net), "num-col", day.Net < 0 ? "bad" : "good"));
            _ledger.Add(net);
        }
    }
}
