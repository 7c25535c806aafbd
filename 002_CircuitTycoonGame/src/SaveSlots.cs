using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CircuitTycoon.Game
{
    /// <summary>
    /// Where saves live: one JSON file per slot in a "saves" folder under the platform's
    /// persistentDataPath.
    /// </summary>
    public static class SaveSlots
    {
        /// <summary>Written when a day ends, on quitting and on returning to the menu.</summary>
        public const string Autosave = "autosave";

        /// <summary>The F5 / F9 slot.</summary>
        public const string Quicksave = "quicksave";

        /// <summary>Made by hand from the Save menu.</summary>
        public static readonly string[] Manual = { "slot1", "slot2", "slot3" };

        /// <summary>
        /// Slot ids are file names, so they must stay valid file names and each one distinct.
        /// </summary>
        public static readonly string[] All = { Autosave, Quicksave, Manual[0], Manual[1], Manual[2] };

        public static string Label(string slot)
        {
            if (slot == Autosave) return "Autosave";
            if (slot == Quicksave) return "Quicksave";

            int n = Array.IndexOf(Manual, slot);
            // Unknown ids are shown exactly as they are.
            return n >= 0 ? "Slot " + (n + 1) : slot;
        }

        public static string Directory => Path.Combine(Application.persistentDataPath, "saves");

        public static string PathFor(string slot) => Path.Combine(Directory, slot + ".json");

        public static bool Exists(string slot) => File.Exists(PathFor(slot));

        /// <summary>Writes to a .tmp and swaps it in, so a crash mid-write can't eat the only copy.</summary>
        public static void Write(string slot, string json)
        {
            // Creates the folder the first time a save is written; does nothing if it already
            // exists.
            System.IO.Directory.CreateDirectory(Directory);

            string path = PathFor(slot);
            string tmp = path + ".tmp";

            File.WriteAllText(tmp, json);

            // File.Move won't overwrite, so the old file is deleted first. Between the delete and
            // the move, only the .tmp copy exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static string Read(string slot) => File.ReadAllText(PathFor(slot));

        /// <summary>"Jun 14 09:41", or null for an empty slot, in a form the list can show.</summary>
        public static string Describe(string slot)
        {
            if (!Exists(slot)) return null;

            // This is local time in an invariant format, so month names stay in English whatever
            // the system locale.
            return File.GetLastWriteTime(PathFor(slot)).ToString("MMM d HH:mm", CultureInfo.InvariantCulture);
        }

        public static void Delete(string slot)
        {
            try
            {
                // Failures are logged and swallowed, so callers never see an exception.
                if (Exists(slot)) File.Delete(PathFor(slot));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Couldn't delete save " + slot + ": " + e.Message);
            }
        }
    }
}
