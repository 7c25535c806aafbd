/*
 * Rebuild lays out a text field, an error label and the Reset, Cancel and Rename buttons. Save
 * passes the field's text to the game's RenameCompany. A failure shows its error in the label, and
 * success shows a toast and closes the window. Save reads the field and label that Rebuild
 * creates, so Rebuild must run first.
 */
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// Window for renaming the player's company.
    /// </summary>
    internal sealed class RenameWindow : Window
    {
        private TextField _name;
        private Label _error;

        public RenameWindow(UIRoot ui) : base(ui, "Company Name", false) { }

        public override void Rebuild()
        {
            Body.Clear();
            Body.Add(Ui.Text("This goes on the sign over the front entrance.", "muted"));

            // The field starts with the current name, and typing stops at 24 characters.
            _name = new TextField { value = Owner.Game.CompanyName, maxLength = 24 };
            _name.AddToClassList("rename-field");
            // Enter submits, same as the Rename button.
            _name.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Each Enter press runs Save again, just as clicking Rename does.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) Save();
            });
            Body.Add(_name);

            // The field only limits length; whether the listed characters are accepted is decided
            // by RenameCompany's result.
            Body.Add(Ui.Text($"Up to {24} letters, numbers, spaces and & . , ' - ! ? + / ( ) : # @", "muted"));

            _error = Ui.Text("", "bad");
            Body.Add(_error);

            VisualElement buttons = Ui.Row();
            buttons.style.marginTop = 6;
            // Reset only changes the field text; nothing is stored until Rename succeeds.
            buttons.Add(Ui.Btn("Reset", () => _name.value = "Electronics Empire", "btn-small"));
            buttons.Add(Ui.Spacer());
            buttons.Add(Ui.Btn("Cancel", Close, "btn-small"));
            buttons.Add(Ui.Btn("Rename", Save, "btn-primary"));
            Body.Add(buttons);

            // Select-all up front: the obvious starting point is "change my mind" rather than
            // "add to the end of what's there".
            _name.schedule.Execute(() => { _name.Focus(); _name.SelectAll(); }).StartingIn(50);
        }

        private void Save()
        {
            CommandResult r = Owner.Game.RenameCompany(_name.value);
            if (!r.Ok)
            {
                _error.text = r.Error;
                return;
            }
            // The name is read back from the game after the rename, so the toast shows the stored
            // name rather than the raw input.
            Owner.Toast("You're now " + Owner.Game.CompanyName + ".", Sim.NoticeKind.Good);
            Close();
        }
    }
}
