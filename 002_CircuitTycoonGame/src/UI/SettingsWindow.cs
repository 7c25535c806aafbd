/*
 * Builds the settings panel, whose audio, display and graphics controls read their starting values
 * from AudioManager and DisplaySettings and write each change straight back through value-changed
 * callbacks. Rebuild clears the body, recreates every control and ends with Refresh, which only
 * rewrites the now-playing line. The music dropdown's labels and _trackIds are filled in the same
 * order, so a selected index maps back to a track id. Choosing a track also switches music on and
 * syncs the toggle without re-running its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using static CircuitTycoon.Game.UI.Ui;

namespace CircuitTycoon.Game.UI
{
    /// <summary>Settings: background music, volumes and mute toggle (see <see cref="AudioManager"/>), display and graphics.</summary>
    internal sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Run from OnClosed; it may be null when the window is opened without a close action.
        /// </summary>
        private readonly Action _onClosed;
        private Label _nowPlaying;
        private Toggle _musicOn;
        /// <summary>
        /// Parallel to the music dropdown's labels: entry i is the id behind label i, and the last
        /// entry is always "shuffle".
        /// </summary>
        private readonly List<string> _trackIds = new();

        public SettingsWindow(UIRoot ui, Action onClosed = null) : base(ui, "Setup", true) => _onClosed = onClosed;

        public override void OnClosed() => _onClosed?.Invoke();

        public override void Rebuild()
        {
            // Clearing first lets Rebuild run again without stacking a second copy of every
            // control.
            Body.Clear();

            Body.Add(Ui.Text("Audio", "subtitle"));
            _musicOn = new Toggle("Play music") { value = AudioManager.MusicOn };
            _musicOn.RegisterValueChangedCallback(evt => AudioManager.MusicOn = evt.newValue);
            Body.Add(_musicOn);

            // Starts empty; Refresh fills it in from the current music state.
            _nowPlaying = Ui.Text("", "muted");
            Body.Add(_nowPlaying);

            // The dropdown offers every track that plays (AudioManager.HasTrack), then shuffle, so there are no silent options.
            _trackIds.Clear();
            var labels = new List<string>();
            foreach (var track in AudioManager.Tracks)
                if (AudioManager.HasTrack(track.Id))
                {
                    _trackIds.Add(track.Id);
                    labels.Add($"{track.Title}  ·  {track.Style}");
                }

            _trackIds.Add("shuffle");
            labels.Add("Shuffle all  ·  a different track each time one ends");
            // IndexOf gives -1 when the selected id is not in the list, for example a track that
            // cannot play; Math.Max turns that into 0, so the first entry shows.
            var current = Math.Max(0, _trackIds.IndexOf(AudioManager.SelectedTrack));
            var music = new DropdownField("Background music", labels, current);
            music.RegisterValueChangedCallback(_ =>
            {
                // The index goes back through _trackIds; with two playable tracks, index 2 is
                // "shuffle".
                AudioManager.SelectedTrack = _trackIds[music.index];
                if (!AudioManager.MusicOn)
                {
                    AudioManager.MusicOn = true;
                    // SetValueWithoutNotify updates the checkbox without firing its callback,
                    // which would set MusicOn a second time.
                    _musicOn.SetValueWithoutNotify(true);
                }

                // Updates the now-playing line to match the new selection.
                Refresh();
            });
            Body.Add(music);

            Body.Add(Ui.Text("Volume", "subtitle"));
            Body.Add(VolumeSlider("Master", AudioManager.Volume, v => AudioManager.Volume = v));
            Body.Add(VolumeSlider("Music", AudioManager.MusicVolume, v => AudioManager.MusicVolume = v));
            Body.Add(VolumeSlider("Sound effects", AudioManager.SfxVolume, v =>
            {
                AudioManager.SfxVolume = v;
                // Plays a click at the new volume on each slider change.
                AudioManager.Play("ui_click", 0.8f, 0.15f, 0.06f); // gives feedback while you drag
            }));

            // Window mode, resolution and vsync. In the editor the Game view keeps its own size, so say so instead of silently doing nothing.
            Body.Add(Ui.Text("Display", "subtitle"));
            if (Application.isEditor)
                Body.Add(Ui.Text("In the Unity editor the Game view keeps its own size: fullscreen and resolution are saved here but only take effect in a built game.", "muted"));

            // The dropdown position is written directly as WindowMode, so the order of
            // WindowModeNames is the value each mode is stored as.
            var mode = new DropdownField("Window", DisplaySettings.WindowModeNames.ToList(), DisplaySettings.WindowMode);
            mode.RegisterValueChangedCallback(_ => DisplaySettings.WindowMode = mode.index);
            Body.Add(mode);
            Body.Add(Ui.Text("Fullscreen takes the whole screen. Borderless window looks the same but switches to other programs instantly. Windowed is a normal window you can move and resize.", "muted"));

            var sizes = DisplaySettings.Resolutions();
            var chosen = DisplaySettings.Resolution;
            // A saved resolution that is missing from the list gives -1, which falls back to the
            // first size.
            var current2 = Math.Max(0, sizes.FindIndex(r => r == chosen));
            var resolution = new DropdownField("Resolution", sizes.Select(r => $"{r.x} x {r.y}").ToList(), current2);
            // The lambda captures this sizes list, so the chosen index always refers to the list
            // built alongside the labels.
            resolution.RegisterValueChangedCallback(_ => DisplaySettings.Resolution = sizes[resolution.index]);
            Body.Add(resolution);

            var sync = new Toggle("Vertical sync (no tearing; caps the frame rate to the screen's)") { value = DisplaySettings.VSync };
            sync.RegisterValueChangedCallback(evt => DisplaySettings.VSync = evt.newValue);
            Body.Add(sync);

            Body.Add(Ui.Text("Graphics", "subtitle"));
            var quality = new DropdownField("Quality", DisplaySettings.QualityNames.ToList(), DisplaySettings.Quality);
            // As with the window mode, the dropdown index is stored as the quality level.
            quality.RegisterValueChangedCallback(_ => DisplaySettings.Quality = quality.index);
            Body.Add(quality);
            Body.Add(Ui.Text("High: 4x anti-aliasing and long, sharp shadows. Medium: 2x and shorter shadows. Low: no anti-aliasing, short shadows, for older graphics cards. Settings are kept on this computer.", "muted"));

            // Fills the now-playing label created above.
            Refresh();
        }

        // A slider with a percentage readout (updated on its own value events).
        private static VisualElement VolumeSlider(string label, float value, Action<float> onChange)
        {
            var row = Ui.Row();
            // The slider spans 0 to 1, matching the fractions the audio volumes use.
            var slider = new Slider(label, 0, 1) { value = value };
            slider.style.flexGrow = 1;
            // The "0" format rounds to a whole percent: 0.756 shows as "76%".
            var percent = Ui.Text($"{value * 100:0}%", "num-col");
            slider.RegisterValueChangedCallback(evt =>
            {
                // The setting is applied first, then the readout is updated, on every value change
                // while dragging.
                onChange(evt.newValue);
                percent.text = $"{evt.newValue * 100:0}%";
            });
            row.Add(slider);
            row.Add(percent);
            return row;
        }

        public override void Refresh()
        {
            var track = AudioManager.NowPlaying;
            // Music off gives "Music is off."; music on with a current track gives "Now playing: "
            // plus the track; music on with nothing playing leaves the line empty.
            _nowPlaying.text = !AudioManager.MusicOn ? "Music is off."
                : track != null ? "Now playing: " + track
                : string.Empty;
        }
    }
}
