/*
 * Keeps an always-visible panel showing the open goals with progress bars, plus a window listing
 * every goal. The constructor builds the header and subscribes to the game's GoalCompleted event;
 * Unbind removes that subscription. Each Refresh rebuilds the rows only when the set of active
 * goal IDs changes, and otherwise just updates each bar's width and count text. A completed goal
 * plays a sound and adds a flash class, which a Refresh removes once 1.2 seconds of unscaled time
 * have passed. GoalsWindow lists every goal as done, current or pending, with progress and reward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The long-term goal list, always visible. Shows the goals in flight
    /// with progress bars; finishing one refills the slot.
    /// </summary>
    internal sealed class GoalTracker
    {
        public readonly VisualElement Root;

        private readonly UIRoot _ui;
        // Each live goal keeps its own bar and count label so progress updates
        // the numbers without tearing down the rows.
        private readonly List<(GoalDef Goal, VisualElement Fill, Label Count)> _shown = new();
        private readonly Label _header;
        private readonly VisualElement _rows;
        /// <summary>
        /// Starts null, and string.Join never returns null, so the first Refresh always builds
        /// rows, even for an empty goal list.
        /// </summary>
        private string _signature;
        /// <summary>
        /// Measured in unscaled time, so the flash length does not depend on the game's time scale.
        /// </summary>
        private float _flashUntil;

        public GoalTracker(UIRoot ui)
        {
            _ui = ui;
            Root = Ui.El("panel", "goal-tracker");

            var head = Ui.Row();
            _header = Ui.Text("", "goal-header", "grow");
            head.Add(_header);
            head.Add(Ui.Btn("All", () => _ui.OpenWindow(new GoalsWindow(_ui)), "btn-small"));
            Root.Add(head);

            _rows = Ui.El();
            Root.Add(_rows);

            _ui.Game.GoalCompleted += OnCompleted;
            Refresh();
        }

        private void OnCompleted(GoalDef goal)
        {
            AudioManager.Play("research_complete", 0.8f);
            // Only marks the deadline; the class is cleared by a later Refresh, never by this
            // handler.
            _flashUntil = Time.unscaledTime + 1.2f;
            Root.AddToClassList("goal-flash");
        }

        public void Refresh()
        {
            GameState game = _ui.Game;
            if (game == null) return;
            // Removal happens on the first Refresh after the deadline, so the flash lasts at least
            // 1.2 seconds.
            if (Time.unscaledTime > _flashUntil) Root.RemoveFromClassList("goal-flash");

            _header.text = $"GOALS  {game.GoalsDoneCount} / {GameState.AllGoals.Count}";

            var active = game.ActiveGoals.ToList();
            // Order-sensitive ID list; active goals "a" and "b" give "a,b", so any replacement or
            // reordering triggers a rebuild.
            string signature = string.Join(",", active.Select(x => x.Id));
            if (signature != _signature)
            {
                _signature = signature;
                _rows.Clear();
                _shown.Clear();
                if (active.Count == 0) _rows.Add(Ui.Text("Every goal done. Electronics empire!", "good"));
                foreach (GoalDef goal in active)
                {
                    var row = Ui.El("goal-row");

                    var top = Ui.Row();
                    top.Add(Ui.Text(goal.Title, "goal-title", "grow"));
                    top.Add(Ui.Text("+" + Money.Format(goal.Reward), "goal-reward"));
                    row.Add(top);

                    var barRow = Ui.Row();
                    var bar = Ui.El("goal-bar", "grow");
                    var fill = Ui.El("goal-fill");
                    bar.Add(fill);
                    barRow.Add(bar);
                    var count = Ui.Text("", "goal-count");
                    barRow.Add(count);
                    row.Add(barRow);

                    row.AddToClassList("goal-enter");
                    // Each new row starts with goal-enter styling and loses it 30 ms later.
                    row.schedule.Execute(() => row.RemoveFromClassList("goal-enter")).StartingIn(30);
                    _rows.Add(row);
                    _shown.Add((goal, fill, count));
                }
            }

            foreach ((GoalDef goal, VisualElement fill, Label count) in _shown)
            {
                // Progress is clamped to 0..Target, e.g. 150 of 100 shows as 100 (a full bar), and
                // a negative value shows as 0.
                long now = Math.Max(0L, Math.Min(goal.Progress(game), goal.Target));
                // A zero target gives an empty bar instead of dividing by zero.
                fill.style.width = Length.Percent(goal.Target > 0 ? now * 100f / goal.Target : 0f);
                // Goals with a target of 1 or less show no count, only the bar.
                count.text = goal.Target <= 1 ? "" :
                    goal.IsMoney ? Money.Format(now) + " / " + Money.Format(goal.Target) : $"{now} / {goal.Target}";
            }
        }

        public void Unbind()
        {
            // Skipped when the game is already gone, since there is then no event to detach from.
            if (_ui.Game != null) _ui.Game.GoalCompleted -= OnCompleted;
        }
    }

    internal sealed class GoalsWindow : Window
    {
        public GoalsWindow(UIRoot ui) : base(ui, "Goals", true) { }

        public override void Rebuild()
        {
            Body.Clear();
            GameState game = Owner.Game;
            // Active IDs go into a set so each goal's membership test below is a direct lookup.
            var active = new HashSet<string>(game.ActiveGoals.Select(x => x.Id));
            Body.Add(Ui.Text($"{game.GoalsDoneCount} of {GameState.AllGoals.Count} done. Three goals are open at a time; finishing one pays its reward and opens the next.", "muted"));

            foreach (GoalDef goal in GameState.AllGoals)
            {
                bool done = game.IsGoalDone(goal.Id);
                bool current = active.Contains(goal.Id);
                var row = Ui.El("list-row");
                // Done takes precedence over current, so a finished goal shows a check even if it
                // is still listed as active.
                row.Add(Ui.Text(done ? "✔" : current ? "▶" : "•", done ? "good" : current ? "value" : "muted"));
                var title = Ui.Text(goal.Title, "grow");
                title.style.marginLeft = 8;
                if (!done && !current) title.AddToClassList("muted");
                row.Add(title);
                // Progress numbers appear only for open goals whose target is above 1.
                if (current && goal.Target > 1)
                {
                    long now = Math.Min(goal.Progress(game), goal.Target);
                    row.Add(Ui.Text(goal.IsMoney ? Money.Format(now) + " / " + Money.Format(goal.Target) : $"{now} / {goal.Target}", "num-col"));
                }
                // Finished goals show their reward muted; every other goal shows it highlighted.
                row.Add(Ui.Text("+" + Money.Format(goal.Reward), "num-col", done ? "muted" : "good"));
                Body.Add(row);
            }
        }
    }
}
