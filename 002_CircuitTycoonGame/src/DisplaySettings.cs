using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CircuitTycoon.Game
{
    /// <summary>
    /// Display mode, resolution, frame pacing and graphics quality — applied at
    /// launch and from the Settings screen.
    ///
    /// Screen.SetResolution is skipped in the Editor, but QualitySettings is
    /// applied there too.
    /// </summary>
    public static class DisplaySettings
    {
        public static readonly string[] QualityNames = { "Low", "Medium", "High" };
        public static readonly string[] WindowModeNames = { "Fullscreen", "Borderless window", "Windowed" };

        /// <summary>
        /// Resolutions the screen offers — its own list (deduplicated, largest
        /// first, never below 1024&#215;600) plus the native display size, which is
        /// added when missing.
        /// </summary>
        public static List<Vector2Int> Resolutions()
        {
            // Distinct after projecting to width and height drops entries that differ only in
            // refresh rate.
            var list = Screen.resolutions
                .Select(r => new Vector2Int(r.width, r.height))
                .Distinct()
                .Where(r => r.x >= 1024 && r.y >= 600)
                .OrderByDescending(r => r.x * r.y)
                .ToList();
            var native = new Vector2Int(Display.main.systemWidth, Display.main.systemHeight);
            // The native size goes to the top even if it would fail the 1024×600 filter or sort
            // lower.
            if (!list.Contains(native)) list.Insert(0, native);
            return list;
        }

        private const string PrefsFullscreen = "CircuitTycoon.Fullscreen";
        private const string PrefsWidth = "CircuitTycoon.ScreenWidth";
        private const string PrefsHeight = "CircuitTycoon.ScreenHeight";
        private const string PrefsVSync = "CircuitTycoon.VSync";
        private const string PrefsQuality = "CircuitTycoon.Quality";

        /// <summary>0 = fullscreen (mode switch), 1 = borderless maximized, 2 = windowed.</summary>
        public static int WindowMode
        {
            // Clamped, so a saved value outside 0–2 reads as the nearest valid mode.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefsFullscreen, 0), 0, WindowModeNames.Length - 1); }
            set { PlayerPrefs.SetInt(PrefsFullscreen, Mathf.Clamp(value, 0, WindowModeNames.Length - 1)); ApplyScreen(); }
        }

        /// <summary>(0, 0) as saved means "not yet chosen" — first launch falls
        /// back to the native display size rather than guessing a general default.</summary>
        public static Vector2Int Resolution
        {
            // Each axis stored as 0 falls back to the display's own size for that axis when
            // applied.
            get { return new Vector2Int(PlayerPrefs.GetInt(PrefsWidth, 0), PlayerPrefs.GetInt(PrefsHeight, 0)); }
            set { PlayerPrefs.SetInt(PrefsWidth, value.x); PlayerPrefs.SetInt(PrefsHeight, value.y); ApplyScreen(); }
        }

        public static bool VSync
        {
            get { return PlayerPrefs.GetInt(PrefsVSync, 1) != 0; }
            // A vSyncCount of 1 waits for every vertical blank, and 0 leaves frame pacing uncapped
            // by it.
            set { PlayerPrefs.SetInt(PrefsVSync, value ? 1 : 0); QualitySettings.vSyncCount = value ? 1 : 0; }
        }

        public static int Quality
        {
            get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefsQuality, 2), 0, QualityNames.Length - 1); }
            set { PlayerPrefs.SetInt(PrefsQuality, Mathf.Clamp(value, 0, QualityNames.Length - 1)); ApplyQuality(); }
        }

        public static void ApplyAll()
        {
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            ApplyQuality();
            if (!Application.isEditor) ApplyScreen();
        }

        private static void ApplyScreen()
        {
            if (Application.isEditor) return; // the editor window is fixed
            var res = Resolution;
            int w = res.x > 0 ? res.x : Display.main.systemWidth;
            int h = res.y > 0 ? res.y : Display.main.systemHeight;
            switch (WindowMode)
            {
                case 1: Screen.SetResolution(w, h, FullScreenMode.FullScreenWindow); break; // borderless
                // The window is kept smaller than the display. For example, a 1920×1080 choice on
                // a 1920×1080 display opens at 1880×1000.
                case 2: Screen.SetResolution(Mathf.Min(w, Display.main.systemWidth - 40),
                                             Mathf.Min(h, Display.main.systemHeight - 80),
                                             FullScreenMode.Windowed); break;
                default: Screen.SetResolution(w, h, FullScreenMode.ExclusiveFullScreen); break;
            }
        }

        private static UniversalRenderPipelineAsset _pipeline; // runtime copy — never edit the project asset

        // Shadow distance, shadowmap resolution and cascade count follow the
        // quality preset.
        private static void ApplyQuality()
        {
            var urp = QualitySettings.renderPipeline as UniversalRenderPipelineAsset
                   ?? GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return;
            if (_pipeline == null)
            {
                // The pipeline asset is copied once and the copy is installed, so every quality
                // change edits only that runtime copy.
                _pipeline = Object.Instantiate(urp);
                _pipeline.name = urp.name + " (runtime)";
                QualitySettings.renderPipeline = _pipeline;
            }
            // MSAA is off on every preset.
            _pipeline.msaaSampleCount = 1;
            switch (Quality)
            {
                case 0: _pipeline.shadowDistance = 120f; _pipeline.mainLightShadowmapResolution = 2048; _pipeline.shadowCascadeCount = 2; break;
                case 1: _pipeline.shadowDistance = 220f; _pipeline.mainLightShadowmapResolution = 2048; _pipeline.shadowCascadeCount = 4; break;
                // This branch covers High as well as any other value reaching it.
                default: _pipeline.shadowDistance = 320f; _pipeline.mainLightShadowmapResolution = 4096; _pipeline.shadowCascadeCount = 4; break;
            }
        }
    }
}
