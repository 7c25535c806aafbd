/*
 * Confirms buying one land chunk. Rebuild shows the stored chunk's coordinates, the next plot
 * price and the daily rent, with Cancel and Buy buttons, and Buy sends BuyPlot for that chunk.
 */
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>Confirm buying the plot of land under the cursor.</summary>
    internal sealed class PlotWindow : Window
    {
        private readonly ChunkPos _chunk;

        public PlotWindow(UIRoot ui, ChunkPos chunk) : base(ui, "Buy Land", false)
        {
            _chunk = chunk;
        }

        public override void Rebuild()
        {
            GameState game = Owner.Game;
            Body.Clear();
            // The price is read once per Rebuild, so the text and the button label show the price
            // as it was at build time.
            long price = game.Land.NextPlotPrice(game.Econ);
            Body.Add(Ui.Text($"Plot {_chunk.X},{_chunk.Y}: {12}x{12} tiles", "value"));
            Body.Add(Ui.Text($"Price {Money.Format(price)}, plus {Money.Format(game.Econ.RentPerPlotPerDay)}/day rent. Each plot costs more than the last.", "muted"));

            var actions = Ui.Row();
            actions.Add(Ui.Spacer());
            actions.Add(Ui.Btn("Cancel", Close));
            actions.Add(Ui.Btn($"Buy for {Money.Format(price)}", () =>
            {
                CommandResult result = game.BuyPlot(_chunk);
                // Only a successful purchase closes the window, and on failure the error is
                // toasted while the window stays open.
                if (result.Ok)
                {
                    Owner.Toast("New land purchased!", NoticeKind.Good);
                    Close();
                }
                else
                    Owner.Toast(result.Error, NoticeKind.Danger);
            }, "btn-primary"));
            Body.Add(actions);
        }
    }
}
