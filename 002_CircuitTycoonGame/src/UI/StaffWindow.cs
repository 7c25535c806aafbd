/*
 * Lists the company's employees and applicants from GameState, with Fire and Hire buttons that
 * call into the game and report through toasts. Rebuild saves a signature string of the roster,
 * skills, assignments, cart phases, applicant names and active research. Refresh builds a new
 * signature and rebuilds the whole body when it differs; otherwise it only rewrites the summary
 * line. A hire or firing therefore shows up in the list on the next Refresh, not from the button's
 * own handler.
 */
using System;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine.UIElements;
using static CircuitTycoon.Game.UI.Ui;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// Your employees and the pool of people who could join: their roles, skill stars, what they earn and what they're doing.
    /// Workbench staff are given their bench by clicking the bench in the world (there's a note here); lab staff join research
    /// automatically. Rebuilds whenever the roster changes (see <see cref="Signature"/>).
    /// </summary>
    internal sealed class StaffWindow : Window
    {
        private Label _summary;
        /// <summary>
        /// The signature taken at the last Rebuild, compared against on each Refresh.
        /// </summary>
        private string _signature;

        public StaffWindow(UIRoot ui) : base(ui, "Staff", true) { }

        private GameState Game => Owner.Game;

        // Who is here, at what skill, on what, with who waiting: rebuild when any of that changes, not every second.
        private string Signature() =>
            string.Join(",", Game.Staff.Select(s => $"{s.Id}:{s.Skill}:{s.AssignedTo}:{s.Cart}")) + "|" +
            string.Join(",", Game.Applicants.Select(a => a.Name)) + "|" + Game.Research.Active?.Id;

        public override void Rebuild()
        {
            Body.Clear();
            // Taken before the rows are built, so the Refresh at the end of this method finds a
            // match and does not rebuild again.
            _signature = Signature();
            _summary = Ui.Text("", "muted");
            Body.Add(_summary);

            Body.Add(Ui.Text("Your staff", "subtitle"));
            if (Game.Staff.Count == 0)
                Body.Add(Ui.Text("Nobody yet. Hire an assembler to build boards at the workbench while you run the business.", "muted"));
            foreach (var member in Game.Staff)
            {
                var m = member;
                var row = Ui.El("list-row");
                row.Add(Ui.Text(m.Name, "name-col"));
                row.Add(Ui.Text(Game.Content.Role(m.Role).Name, "num-col"));
                row.Add(Ui.Text(m.Stars, "num-col"));
                row.Add(Ui.Text($"{Money.Format(m.Wage(Game.Content))}/day", "num-col"));
                row.Add(Ui.Text(Assignment(m), "grow", "muted")); // takes the remaining width, so a long sentence doesn't squeeze the columns
                row.Add(Ui.Btn("Fire", () =>
                {
                    // Fires the employee and then shows the toast; the row disappears when the
                    // next Refresh sees the changed signature.
                    Game.Fire(m);
                    Owner.Toast($"{m.Name} has left the company.", NoticeKind.Info);
                }, "btn-small", "btn-danger"));
                Body.Add(row);
            }

            Body.Add(Ui.Text("Applicants", "subtitle"));
            Body.Add(Ui.Text("Hiring pays their first day's wage up front. Skill (stars) sets speed and wage; staff earn stars as they work.", "muted"));
            foreach (var member in Game.Applicants)
            {
                var a = member;
                var descriptor = Game.Content.Role(a.Role);
                var row = Ui.El("list-row");
                var who = Ui.El("name-col");
                who.Add(Ui.Text(a.Name));
                who.Add(Ui.Text(descriptor.Description, "muted"));
                row.Add(who);
                row.Add(Ui.Text(descriptor.Name, "num-col"));
                row.Add(Ui.Text(a.Stars, "num-col"));
                row.Add(Ui.Text($"{Money.Format(a.Wage(Game.Content))}/day", "num-col", "grow"));
                row.Add(Ui.Btn("Hire", () =>
                {
                    // Hire returns a result; only a failure is reported, and a success shows up
                    // through the signature change.
                    var r = Game.Hire(a);
                    if (!r.Ok) Owner.Toast(r.Error, NoticeKind.Warning);
                }, "btn-primary"));
                Body.Add(row);
            }
            // Checked after the loop, so the empty-pool note appears below the Applicants heading
            // and its explanation.
            if (Game.Applicants.Count == 0)
                Body.Add(Ui.Text("No applicants right now.", "muted"));

            // Sets the summary line; the signature matches, so this does not call Rebuild again.
            Refresh();
        }

        // A plain-language account of where this person is and what they're doing or waiting on.
        private string Assignment(StaffMember m)
        {
            // Assemblers and engineers are described here; porters fall through to the cart checks
            // below, and any other role gets an empty string.
            switch (m.Role)
            {
                case StaffRole.Assembler:
                    return m.AssignedTo != 0 ? "At a workbench" : "Unassigned: click a workbench to give them a bench";
                case StaffRole.Engineer:
                    return Game.Research.Active != null ? $"Researching {Game.Research.Active.Name}" : "Waiting for a research project";
                case StaffRole.Porter:
                    break;
                default:
                    return "";
            }
            // CartCollect reverses the trip: when collecting, the porter loads at the target and
            // unloads into the stock room; when delivering, they load in the stock room and unload
            // at the target.
            if (m.Cart == CartPhase.Load)
                return m.CartCollect ? $"Loading up at a {TargetName(m)}" : $"Loading {m.CartCount} {Owner.ItemName(m.CartItem)} in the stock room";
            if (m.Cart == CartPhase.Outbound)
                return m.CartCollect ? $"Going to collect from a {TargetName(m)}" : $"Carting {m.CartCount} {Owner.ItemName(m.CartItem)} to a {TargetName(m)}";
            if (m.Cart == CartPhase.Unload)
                return m.CartCollect ? $"Unloading {m.CartCount} {Owner.ItemName(m.CartItem)} into the stock room" : $"Unloading at a {TargetName(m)}";
            // A returning collector with a count above zero is described as carrying goods; every
            // other return is an empty trip back.
            if (m.Cart == CartPhase.Return)
                return m.CartCollect && m.CartCount > 0 ? $"Bringing {m.CartCount} {Owner.ItemName(m.CartItem)} back to the stock room" : "Heading back to the stock room";
            // Reached for any cart phase other than the four checked above.
            return "Waiting by the stock room for a machine or container that needs them";
        }

        /// <summary>
        /// Storage crates are named as storage containers; any other entity, including one that is
        /// not found, is called a machine.
        /// </summary>
        private string TargetName(StaffMember m) => Game.GetEntity(m.CartTarget) is Sim.Machines.StorageCrate ? "storage container" : "machine";

        public override void Refresh()
        {
            if (Signature() != _signature)
            {
                Rebuild();
                return;
            }
            // The engineer count appears in the summary next to the research speed.
            var engineers = Game.Staff.Count(s => s.Role == StaffRole.Engineer);
            _summary.text = $"{Game.Staff.Count} employee(s), wages {Money.Format(Game.DailyWages)}/day. " +
                            $"Research speed {Game.ResearchSpeedPercent}% ({engineers} engineer(s)). " +
                            $"New applicants on day {Game.NextApplicantsDay}.";
        }
    }
}
