/*
 * Rebuild lays out the current level's title, a progress bar and a row for each reputation level,
 * then calls Refresh. Refresh only updates the points label, the bar fill and the remaining-points
 * text. The title and row markers stay as they were when Rebuild ran, so they change only when
 * Rebuild runs again.
 */
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The level ladder and the way to climb it.
    /// </summary>
    internal sealed class ReputationWindow : Window
    {
        /// <summary>
        /// These are set in Rebuild and dereferenced by Refresh.
        /// </summary>
        private Label _points;
        private VisualElement _fill;
        private Label _toNext;

        public ReputationWindow(UIRoot ui) : base(ui, "Reputation", false) { }

        public override void Rebuild()
        {
            Body.Clear();
            GameState g = Owner.Game;
            ReputationLevel level = g.CurrentReputationLevel;

            Body.Add(Ui.Text(level.Name, "title"));
            _points = Ui.Text("", "value");
            Body.Add(_points);

            // Progress toward the next level, or a full bar at the top.
            Ui.Progress(Body, out _fill);
            _toNext = Ui.Text("", "muted");
            Body.Add(_toNext);

            Body.Add(Ui.Text("Earning it", "subtitle"));
            // The +3 and 15 figures are fixed in the text, not read from game state.
            Body.Add(Ui.Text(
                $"Deliver customer orders on time (bigger orders earn more) and complete goals (+{3} each). " +
                $"Missing an order's deadline costs {15}.", "muted"));

            Body.Add(Ui.Text("Levels", "subtitle"));
            int current = g.ReputationLevelIndex;
            for (int i = 0; i < GameState.ReputationLevels.Count; i++)
            {
                ReputationLevel l = GameState.ReputationLevels[i];
                VisualElement row = Ui.El("list-row");
                VisualElement names = Ui.El("name-col");
                // Rows before the current index get a tick and the "good" class, and the current
                // row gets an arrow and "value". With current at 2, rows 0 and 1 are ticked and
                // row 2 has the arrow.
                Label name = Ui.Text((i < current ? "✓  " : i == current ? "▶  " : "") + l.Name);
                if (i == current) name.AddToClassList("value"); else if (i < current) name.AddToClassList("good");
                names.Add(name);
                names.Add(Ui.Text(g.DescribePerks(l), "muted"));
                row.Add(names);
                row.Add(Ui.Spacer());
                row.Add(Ui.Text($"{l.Points} pts", "num-col"));
                Body.Add(row);
            }
            Refresh();
        }

        public override void Refresh()
        {
            GameState g = Owner.Game;
            ReputationLevel level = g.CurrentReputationLevel;
            ReputationLevel next = g.NextReputationLevel;

            _points.text = $"{g.Reputation} reputation points";
            // No next level means the top level has been reached, so the bar shows full.
            if (next == null)
            {
                Ui.SetFill(_fill, 1f);
                _toNext.text = "The top level. You're an electronics empire.";
                return;
            }
            // The fill is progress within the current band. With the level at 100, the next at 250
            // and 160 points, the fill is 60 / 150 = 0.4, and the float cast keeps the division
            // fractional.
            Ui.SetFill(_fill, (g.Reputation - level.Points) / (float)(next.Points - level.Points));
            // In the same case this reads 90 more.
            _toNext.text = $"{next.Points - g.Reputation} more to {next.Name}.";
        }
    }
}
