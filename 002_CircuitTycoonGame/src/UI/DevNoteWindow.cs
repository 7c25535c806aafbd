/*
 * Collects a free-text developer note and saves it with a snapshot of the game's current context.
 * Rebuild creates the text field and the Cancel and Save buttons. Save reads the game state,
 * camera rig and build tool, and appends a Markdown entry to notes.md in Folder. Only after that
 * write succeeds does it close the window and capture a screenshot whose file name the entry
 * already records. Folder resolves to a DevNotes directory beside the project's Assets folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.UI
{
    // Tiny "write down what you want changed" window, bound to a function key.
    // Saves each note with a screenshot of where you were, into <project>/DevNotes.
    internal sealed class DevNoteWindow : Window
    {
        /// <summary>
        /// Replaced on every Rebuild; Save reads whichever field the last Rebuild created.
        /// </summary>
        private UnityEngine.UIElements.TextField _text;

        public DevNoteWindow(UIRoot ui) : base(ui, "Dev Note (F8)") { }

        /// <summary>Sits next to Assets/.</summary>
        public static string Folder => Path.GetFullPath(Path.Combine(Application.dataPath, "..", "DevNotes"));

        public override void Rebuild()
        {
            Body.Clear();
            Body.Add(Ui.Text("What should change next? A screenshot and where you are (day, camera, the tile under the cursor, what's selected) are saved with it.", "muted"));
            _text = new UnityEngine.UIElements.TextField { multiline = true };
            _text.AddToClassList("dev-note-text");
            Body.Add(_text);
            var row = Ui.Row();
            row.style.marginTop = 6;
            row.Add(Ui.Text("Saved to " + Folder, "muted", "grow"));
            row.Add(Ui.Btn("Cancel", Close, "btn-small"));
            row.Add(Ui.Btn("Save note", Save, "btn-primary"));
            Body.Add(row);
            // Focus is requested through the field's scheduler 50 ms later rather than
            // immediately, so it happens after the rebuild has finished.
            _text.schedule.Execute(() => _text.Focus()).StartingIn(50);
        }

        private void Save()
        {
            // A null value stays null and whitespace-only text trims to empty, so both are
            // rejected by the check below.
            string note = _text.value?.Trim();
            if (string.IsNullOrEmpty(note))
            {
                Owner.Toast("Type a note first.", NoticeKind.Warning);
                return;
            }

            try
            {
                Directory.CreateDirectory(Folder);
                // Second-resolution timestamp using dashes and an underscore instead of colons and
                // spaces, so it can be part of a file name.
                string when = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string shot = "note_" + when + ".png";

                GameState game = Owner.Game;
                CameraRig rig = GameRoot.Instance.Rig;
                GridPos centre = WorldMap.ToTile(rig.Target);
                // The build tool may be absent; hovered and selected are then null and their lines
                // are left out of the entry.
                GridPos? hovered = Owner.Build?.HoveredTile;
                List<string> selected = Owner.Build?.Selection.Select(e => $"{e.Def.Name} at ({e.Origin.X}, {e.Origin.Y})").ToList();

                var entry = new StringBuilder();
                entry.AppendLine($"## {DateTime.Now:yyyy-MM-dd HH:mm}  (game day {game.Day}, cash {Money.Format(game.Finance.Cash)})");
                entry.AppendLine();
                entry.AppendLine(note);
                entry.AppendLine();
                entry.AppendLine($"- Camera centred on tile ({centre.X}, {centre.Y}), facing {Facing(rig.Yaw)}");
                // The occupant's name is appended only when the hovered tile holds an Entity.
                if (hovered != null) entry.AppendLine($"- Cursor on tile ({hovered.Value.X}, {hovered.Value.Y}){(game.World.At(hovered.Value) is Entity at ? " - " + at.Def.Name : "")}");
                if (selected != null && selected.Count > 0) entry.AppendLine("- Selected: " + string.Join(", ", selected));
                if (game.Research.Active != null) entry.AppendLine("- Researching " + game.Research.Active.Name);
                entry.AppendLine("- Screenshot: " + shot);
                entry.AppendLine();

                // Appending keeps earlier entries; the file is created if it does not exist yet.
                File.AppendAllText(Path.Combine(Folder, "notes.md"), entry.ToString());

                // The note panel is dismissed first so it isn't in its own shot.
                Close();
                ScreenCapture.CaptureScreenshot(Path.Combine(Folder, shot));
                Owner.Toast("Dev note saved. Tell Claude to check your notes.");
            }
            catch (Exception e)
            {
                // Reached if creating the folder, reading game state or writing the file throws;
                // the window then stays open and no screenshot is taken.
                Owner.Toast("Couldn't save the note: " + e.Message, NoticeKind.Bad);
            }
        }

        /// <summary>
        /// Maps yaw to one of eight 45-degree compass points, e.g. -30 wraps to 330, 330/45 = 7.33
        /// rounds to 7, giving north-west; 350 rounds to 8, and % 8 turns that into 0, north.
        /// </summary>
        private static string Facing(float yaw)
        {
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            int i = Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) / 45f) % 8;
            return points[i];
        }
    }
}
