using System.Linq;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// Esc. Pauses the simulation while it's open, and closing it by any route (X, Esc or Resume)
/// hands the speed back to where the player had it, or to normal speed if it was already paused.
/// Loading a slot, going to the main menu or quitting leaves the speed to whatever comes next.
/// </summary>
internal sealed class MenuWindow : Window
{
    /// <summary>
    /// Captured before the constructor pauses, so it holds the speed the player had chosen; zero
    /// means the game was already paused.
    /// </summary>
    private readonly int _speedBefore;
    /// <summary>
    /// Cleared by Load, Main menu and Quit so OnClosed leaves the speed to whatever those start; X,
    /// Esc and Resume keep it set.
    /// </summary>
    private bool _restoreSpeed = true;

    public MenuWindow(UIRoot ui) : base(ui, "Menu")
    {
        _speedBefore = ui.GameRoot.Speed;
        // Pausing here rather than in Rebuild means the Save button's Rebuild never pauses again
        // or overwrites the captured speed.
        ui.GameRoot.SetSpeed(0);
    }

    public override void Rebuild()
    {
        Body.Clear();
        Body.Add(Ui.Text("Paused. Esc or Resume carries on.", "muted"));
        Body.Add(Ui.Btn("Resume", Close, "btn-primary", "big-btn"));

        Body.Add(Ui.Text("Saves", "subtitle"));
        Body.Add(Ui.Text("Quicksave is F5 and F9; the end of every day goes to Autosave.", "muted"));
        foreach (string slot in SaveSlots.All)
        {
            // Copied into a loop-local so each row's lambdas hold their own slot name.
            string name = slot;
            VisualElement row = Ui.El("list-row");
            VisualElement label = Ui.El("name-col");
            label.Add(Ui.Text(SaveSlots.Label(name), "value"));
            label.Add(Ui.Text(SaveSlots.Describe(name) ?? "empty", "muted"));
            row.Add(label);
            row.Add(Ui.Spacer());
            // The autosave slot is written only by the game itself, so it gets Load but no Save.
            if (name != "autosave")
                row.Add(Ui.Btn("Save", () => { Owner.GameRoot.SaveGame(name); Rebuild(); }, "btn-small"));
            Button load = Ui.Btn("Load", () => { _restoreSpeed = false; Owner.GameRoot.LoadGame(name); }, "btn-small");
            // Load stays disabled until the slot has a file; Save is always offered.
            load.SetEnabled(SaveSlots.Exists(name));
            row.Add(load);
            Body.Add(row);
        }

        Body.Add(Ui.Btn("Setup  (F10)", () => Owner.OpenWindow(new SettingsWindow(Owner)), "big-btn"));
        Body.Add(Ui.Btn("Main menu", () => { _restoreSpeed = false; Owner.GameRoot.ReturnToMenu(); }, "big-btn"));
        Body.Add(Ui.Btn("Quit game", () => { _restoreSpeed = false; Owner.GameRoot.QuitGame(); }, "big-btn"));
        Body.Add(Ui.Text("The game autosaves at the end of every day, on Main menu and on Quit.", "muted"));
    }

    public override void OnClosed()
    {
        // A game that was paused before opening resumes at speed 1, so closing the menu always
        // leaves the simulation running.
        if (_restoreSpeed)
            Owner.GameRoot.SetSpeed(_speedBefore == 0 ? 1 : _speedBefore);
    }
}
