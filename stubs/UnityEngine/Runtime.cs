// Stand-in for the Unity engine: time, application, preferences, logging and screen services, and the
// frame driver the headless player calls in place of Unity's own loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// The headless player's frame loop: the player calls RunFrame once per frame.
    public static class PlayerLoop
    {
        /// Runs after every LateUpdate and before the end-of-frame destroys (the UI scheduler hooks in here).
        public static event Action AfterLateUpdate;

        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            var live = MonoBehaviour.Live.ToArray();
            foreach (var b in live)
                if (b.Running && !b.Started)
                {
                    b.Started = true;
                    b.Send("Start");
                }
            foreach (var b in live)
                if (b.Running && b.Started) b.Send("Update");
            foreach (var b in live)
                if (b.Running && b.Started) b.Send("LateUpdate");
            AfterLateUpdate?.Invoke();
            Object.FlushDestroys();
            Keyboard.current?.EndFrame();
            Mouse.current?.EndFrame();
        }

        /// Sends OnApplicationQuit to every live behaviour, then runs pending destroys.
        public static void Quit()
        {
            foreach (var b in MonoBehaviour.Live.ToArray())
                if (!b.Destroyed) b.Send("OnApplicationQuit");
            Object.FlushDestroys();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public static class Application
    {
        /// The folder for saves and preferences: $CIRCUIT_TYCOON_DATA, else ~/.local/share/CircuitTycoon.
        public static string persistentDataPath
        {
            get
            {
                var env = System.Environment.GetEnvironmentVariable("CIRCUIT_TYCOON_DATA");
                var dir = !string.IsNullOrEmpty(env)
                    ? env
                    : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share", "CircuitTycoon");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// A "Data" folder inside the data folder, so files written beside it stay there.
        public static string dataPath => Path.Combine(persistentDataPath, "Data");
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        /// Set by Quit; the player ends its loop when it sees it.
        public static bool QuitRequested { get; private set; }

        public static void Quit() => QuitRequested = true;

        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    /// Preferences kept in PlayerPrefs.json in the data folder, written on every change.
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        private static Store _store;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                if (_store != null) return _store;
                try
                {
                    _store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null;
                }
                catch (JsonException e)
                {
                    Debug.LogWarning("PlayerPrefs unreadable, starting empty: " + e.Message);
                }
                return _store ??= new Store();
            }
        }

        private static void Save() =>
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));

        public static int GetInt(string k, int d) => Data.Ints.TryGetValue(k, out var v) ? v : d;
        public static float GetFloat(string k, float d) => Data.Floats.TryGetValue(k, out var v) ? v : d;
        public static string GetString(string k, string d) => Data.Strings.TryGetValue(k, out var v) ? v : d;
        public static void SetInt(string k, int v) { Data.Ints[k] = v; Save(); }
        public static void SetFloat(string k, float v) { Data.Floats[k] = v; Save(); }
        public static void SetString(string k, string v) { Data.Strings[k] = v; Save(); }
    }

    /// No art ships: the game's Resources folder, copied beside the program, holds only blank placeholders
    /// for the models a job needs. A placeholder model loads as an empty game object, kept out of the scene as
    /// an asset is; every other load misses.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(GameObject) || !File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", path + ".prefab")))
                return null;
            var asset = new GameObject(Path.GetFileName(path));
            GameObject.Live.Remove(asset);
            return (T)(Object)asset;
        }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    public static class Debug
    {
        // A Debug build of the player (as `dotnet run` makes) stands in for Unity's development build.
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif

        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Screen
    {
        public static int width { get; private set; } = Display.main.systemWidth;
        public static int height { get; private set; } = Display.main.systemHeight;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        public static Resolution[] resolutions => new[] { new Resolution(Display.main.systemWidth, Display.main.systemHeight) };

        public static void SetResolution(int w, int h, FullScreenMode m)
        {
            width = w;
            height = h;
            fullScreenMode = m;
        }
    }

    public struct Resolution
    {
        public Resolution(int width, int height) { this.width = width; this.height = height; }

        public int width { get; }
        public int height { get; }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    /// Nothing is drawn headless, so there is no screen to capture.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string f) => Debug.Log("[CaptureScreenshot] nothing rendered; skipped " + f);
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string t) { tooltip = t; }

        public readonly string tooltip;
    }

    public enum FindObjectsSortMode { None }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed = 3 }
    public enum CursorLockMode { None, Locked }
    public enum KeyCode { Return = 13, Escape = 27, KeypadEnter = 271 }
}
