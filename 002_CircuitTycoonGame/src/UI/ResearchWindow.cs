/*
 * Shows research projects grouped by status, with Start and Cancel buttons that call into the game
 * state and then rebuild the window. Rebuild lays out the rows. Row creates the elements for one
 * project and registers closures in _refresh for values that change with time: the progress bar,
 * prototype counts and the Start button's enabled state. Rebuild also registers one for the
 * engineer note. Refresh runs all of these closures. Because both buttons call Rebuild, a project
 * moves to its new group as soon as it starts or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Research;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// One R&amp;D project at a time. Completing a project unlocks buildings and recipes.
/// </summary>
internal sealed class ResearchWindow : Window
{
    public ResearchWindow(UIRoot ui) : base(ui, "Research & Development") { }

    private GameState Game => Owner.Game;
    /// <summary>
    /// Cleared at the top of Rebuild and refilled by it and by Row, so it holds closures only for
    /// the elements now displayed.
    /// </summary>
    private readonly List<Action> _refresh = new();

    public override void Rebuild()
    {
        Body.Clear();
        _refresh.Clear();
        Body.Add(Ui.Text("One project at a time. You pay up front and it finishes after the listed time.", "muted"));

        var speed = Ui.Text("", "muted");
        Body.Add(speed);
        _refresh.Add(() =>
        {
            // Shows a hiring hint when there are no engineers, and otherwise the speed percentage
            // together with the engineer count.
            int engineers = Game.Staff.Count(st => st.Role == StaffRole.Engineer);
            speed.text = engineers == 0
                ? "Hire engineers (Staff, J) to research faster."
                : $"Research speed {Game.ResearchSpeedPercent}% thanks to {engineers} engineer(s).";
        });

        // Fixes the display order of the groups. A status with no projects gets no heading at all.
        var groups = new[] { ResearchStatus.Active, ResearchStatus.Available, ResearchStatus.Locked, ResearchStatus.Complete };
        foreach (var status in groups)
        {
            // Each project lands in exactly the group whose status StatusOf reports for it.
            var projects = Game.Content.ResearchProjects.Where(r => Game.Research.StatusOf(r) == status).ToList();
            if (projects.Count == 0) continue;
            Body.Add(Ui.Text(status.ToString(), "subtitle"));
            foreach (var def in projects) Body.Add(Row(def, status));
        }
    }

    private VisualElement Row(ResearchDef def, ResearchStatus status)
    {
        var row = Ui.El("list-row");

        var body = Ui.El("grow");
        body.Add(Ui.Text(def.Name, "value"));
        body.Add(Ui.Text(def.Description, "muted"));

        // Building names come first, then recipe names, in definition order.
        var unlocks = def.UnlockBuildings.Select(b => Game.Content.Building(b).Name)
                      .Concat(def.UnlockRecipes.Select(r => Game.Content.Recipe(r).Name)).ToList();
        if (unlocks.Count > 0)
            body.Add(Ui.Text("Unlocks: " + string.Join(", ", unlocks), "muted"));

        // For a locked project, lists the names of unfinished prerequisites and adds the
        // hand-craft requirement when it is short. For example, 3 crafted out of 5 adds
        // "hand-build 5 boards at the workbench (3 / 5)".
        if (status == ResearchStatus.Locked)
        {
            var needs = def.Prerequisites.Where(p => !Game.Research.IsCompleted(p))
                           .Select(p => Game.Content.Research(p).Name).ToList();
            if (Game.HandCraftedCount < def.RequiredHandCrafts)
                needs.Add($"hand-build {def.RequiredHandCrafts} boards at the workbench ({Game.HandCraftedCount} / {def.RequiredHandCrafts})");
            body.Add(Ui.Text("Needs: " + string.Join(", ", needs), "warn"));
        }

        if (status == ResearchStatus.Active)
        {
            Ui.Progress(body, out var fill);
            _refresh.Add(() => Ui.SetFill(fill, Game.Research.ActiveFraction));
            // The refund amount is formatted when the button is built and is not refreshed
            // afterwards.
            var cancel = Ui.Btn("Cancel (refund " + Money.Format(Game.ResearchCancelRefund) + ")", () =>
            {
                var r = Game.CancelResearch();
                if (!r.Ok) Owner.Toast(r.Error, NoticeKind.Bad);
                // Rebuilds whether or not the cancel succeeded, so the groups match the current
                // status either way.
                Rebuild();
            }, "btn-small", "btn-danger");
            cancel.style.alignSelf = Align.FlexStart;
            cancel.style.marginTop = 4;
            body.Add(cancel);
        }

        var proto = Game.PrototypeItem(def);
        // Adds a prototype line only when the project defines a prototype item and is not
        // complete. An active project shows the stockroom count against the required count, plus a
        // waiting note once its time is done. Any other status shows just the requirement.
        if (proto != null && status != ResearchStatus.Complete)
        {
            var protoLabel = Ui.Text("", "warn");
            body.Add(protoLabel);
            _refresh.Add(() =>
            {
                int have = Game.Stockroom.Count(proto);
                var item = Game.Content.Item(proto).Name;
                protoLabel.text = status == ResearchStatus.Active
                    ? $"Prototypes: {have} / {def.PrototypeCount} {item} in the stockroom. Build them at a workbench (by hand or with an assembler)."
                      + (Game.Research.TimeDone ? " Waiting on prototypes to finish." : "")
                    : $"Needs {def.PrototypeCount} x {item}, hand-built while it's being researched.";
            });
        }

        row.Add(body);

        // Converts ticks to days at 10800 ticks per day. For example, 16200 ticks shows "1.5
        // day(s)" and 21600 shows "2 day(s)".
        float days = def.DurationTicks / 10800f;
        row.Add(Ui.Text($"{Money.Format(def.Cost)}\n{days:0.#} day(s)", "num-col"));

        if (status == ResearchStatus.Available)
        {
            var start = Ui.Btn("Start", () =>
            {
                var r = Game.StartResearch(def.Id);
                if (!r.Ok) Owner.Toast(r.Error, NoticeKind.Bad);
                Rebuild();
            }, "btn-primary");
            // The initial state checks only that no project is active. The refresh closure below
            // also checks whether the cost can be paid.
            start.SetEnabled(Game.Research.Active == null);
            _refresh.Add(() => start.SetEnabled(Game.Research.Active == null && Game.Finance.CanAfford(def.Cost)));
            row.Add(start);
        }

        return row;
    }

    public override void Refresh()
    {
        foreach (var r in _refresh) r();
    }
}
