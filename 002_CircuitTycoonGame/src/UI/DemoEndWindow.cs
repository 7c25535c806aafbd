using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI {
    /// The window at the end of the demo: keep playing, or open the Steam wishlist page.
    /// The game is paused while it is open.
    internal sealed class DemoEndWindow : Window {
        /// The Steam store page. Left as a placeholder until the app id exists.
        public const string SteamStoreUrl = "https://store.steampowered.com/app/0000000/Electronics_Empire/";
        /// <summary>
        /// The game speed from before the window opened, put back when it closes.
        /// </summary>
        readonly int _speedBefore;

        public DemoEndWindow(UIRoot ui) : base(ui, "Thanks for playing!", false) {
            _speedBefore = ui.GameRoot.Speed;
            // Pauses the game for as long as the window is open.
            ui.GameRoot.SetSpeed(0);
        }

        public override void Rebuild() {
            Body.Clear();
            Body.Add(Ui.Text("That's your first Table Radio, and the end of what the demo covers.", "value"));
            Body.Add(Ui.Text("The full game goes on from here: more products to research, bigger factories, "
                + "more staff, and the company store across the street.", "muted"));
            Body.Add(Ui.Text("If you've enjoyed it, a wishlist on Steam helps more than you'd think.", "muted"));
            var row = Ui.Row();
            row.style.marginTop = 8;
            row.Add(Ui.Btn("Wishlist on Steam", () => Application.OpenURL(SteamStoreUrl), "btn-primary", "big-btn"));
            row.Add(Ui.Spacer());
            row.Add(Ui.Btn("OK, keep playing", Close, "big-btn"));
            Body.Add(row);
            Body.Add(Ui.Text("You can keep playing this save as long as you like.", "muted"));
        }

        /// <summary>
        /// If the game was already paused when the window opened, it resumes at speed 1 rather than
        /// staying paused.
        /// </summary>
        public override void OnClosed() => Owner.GameRoot.SetSpeed(_speedBefore == 0 ? 1 : _speedBefore);
    }
}
