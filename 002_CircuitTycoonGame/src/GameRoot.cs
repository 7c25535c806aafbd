using System;
using CircuitTycoon.Game.Input;
using CircuitTycoon.Game.UI;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace CircuitTycoon.Game
{
    /// <summary>
    /// Single scene entry point: builds the world view, drives the simulation clock,
    /// owns speed/save/load, and wires the UI.
    /// </summary>
    public sealed class GameRoot : MonoBehaviour
    {
        private const float TickSeconds = 1f / 60f;
        /// <summary>Cap on simulated ticks per real frame, so a hitch can't spiral.</summary>
        private const int MaxTicksPerFrame = 40;

        /// <summary>
        /// PlayerPrefs keys; renaming either one silently resets the stored setting for every
        /// player.
        /// </summary>
        private const string PrefsDeveloperMode = "CircuitTycoon.DeveloperMode";
        private const string PrefsTutorial = "CircuitTycoon.TutorialOnNewGame";

        /// <summary>
        /// Cash minted into developer-mode businesses when they're founded. Not zero by default: the
        /// whole point of the mode is to get straight to every tile and hire a large staff.
        /// </summary>
        [Tooltip("Extra cash added to new games in developer mode.")]
        public long DeveloperStartingDollars = 100000;

        /// <summary>
        /// Developer availability still requires an editor/debug build; this setting controls whether
        /// to start with it on or off.
        /// </summary>
        public bool DeveloperMode
        {
            get
            {
                // Defaults to on in the Editor and off in development Players, and is forced off
                // whenever the build doesn't allow it, whatever was stored.
                return DeveloperModeAllowed
                    && PlayerPrefs.GetInt(PrefsDeveloperMode, Application.isEditor ? 1 : 0) != 0;
            }
            // Stores the choice even when the build doesn't allow it, so it takes effect once the
            // mode is allowed again.
            set { PlayerPrefs.SetInt(PrefsDeveloperMode, value ? 1 : 0); }
        }

        /// <summary>
        /// True in the Editor and in any development Player (Unity's own concept of a "debug build").
        /// The debug menu is unreachable in shipping builds regardless of the setting.
        /// </summary>
        public static bool DeveloperModeAllowed => Application.isEditor || Debug.isDebugBuild;

        private static bool HasFlag(string flag)
        {
            // Exact match only: "-trailer" must be its own argument, with no value joined to it.
            return Array.IndexOf(System.Environment.GetCommandLineArgs(), flag) >= 0;
        }

        /// <summary>Whether this session was launched by the trailer driver, which reads a clean screen.</summary>
        public static bool TrailerMode { get; private set; }

        public void ToggleDeveloperMode()
        {
            if (!DeveloperModeAllowed) return;

            DeveloperMode = !DeveloperMode;
            UI.Toast(DeveloperMode ? "Developer mode ON (Alt+D turns it off)." : "Developer mode off.");

            // On the start screen, redraw it so the developer options show or hide at once.
            if (Game == null) UI.ShowStartScreen();
        }

        /// <summary>
        /// Drops the current business and goes back to the main menu, with the menu board behind it.
        /// </summary>
        public void ReturnToMenu()
        {
            // Nothing to leave; calling this from the menu does nothing.
            if (Game == null) return;

            // Quitting to menu is a save point, like the day ending. An autoplay game is a demo,
            // not something to keep.
            if (!Game.IsGameOver && _autopilot == null) SaveGame(SaveSlots.Autosave);

            // Clear the autopilot before clearing Game, because Update calls it on every tick.
            _autopilot = null;
            UI.Unbind();

            Game = null;
            Build = null;
            Walk = null;
            Views = null;
            Items = null;
            Trucks = null;
            Staff = null;

            // Destroying the world root takes every view built under it in SetGame along with it.
            if (_world != null) Destroy(_world.gameObject);

            _world = null;
            // Reset so the menu board never inherits a paused or autoplay speed.
            Speed = 1;
            StartShowcase();

            UI.ShowStartScreen();
        }

        /// <summary>Saves if there is a game, then leaves.</summary>
        public void QuitGame()
        {
            if (Game != null && !Game.IsGameOver && _autopilot == null) SaveGame(SaveSlots.Autosave);

            Application.Quit();
        }

        public bool TutorialOnNewGame
        {
            get { return PlayerPrefs.GetInt(PrefsTutorial, 1) != 0; }
            set { PlayerPrefs.SetInt(PrefsTutorial, value ? 1 : 0); }
        }

        private Transform _world;
        private float _accumulator;
        private Autopilot _autopilot;

        // -------------------------------------------------------------------
        // Public state

        public static GameRoot Instance { get; private set; }
        public ContentDatabase Content { get; private set; }
        public GameState Game { get; private set; }

        /// <summary>The board behind the main menu, if one is running. Null once a business opens.</summary>
        public MenuShowcase Showcase { get; private set; }

        /// <summary>The board the camera should be reading: the player's, or the menu's while idle.</summary>
        public GameState WorldGame => Game ?? Showcase?.Game;

        private void StartShowcase()
        {
            // Never runs a menu board alongside a live business, and never starts two.
            if (Showcase != null || Game != null) return;

            Showcase = MenuShowcase.Start(Rig, Content);
        }

        /// <summary>Stops the menu board just before a business opens.</summary>
        private void StopShowcase()
        {
            if (Showcase == null) return;

            Showcase.Stop();
            Showcase = null;
        }

        public BuildController Build { get; private set; }
        public CameraRig Rig { get; private set; }
        public EntityViews Views { get; private set; }
        public TruckManager Trucks { get; private set; }
        public StaffView Staff { get; private set; }
        public WalkMode Walk { get; private set; }
        public ItemRenderer Items { get; private set; }
        public UIRoot UI { get; private set; }
        public AudioManager Audio { get; private set; }

        /// <summary>Whether the autopilot is playing the current game.</summary>
        public bool Autoplaying => _autopilot != null;

        /// <summary>
        /// 0 = paused, 1 = normal, 2 = fast, 3 = very fast.
        /// </summary>
        public int Speed { get; private set; } = 1;

        // -------------------------------------------------------------------
        // Lifecycle

        private void Awake()
        {
            // Set first, because the views and UI created below may reach back through Instance.
            Instance = this;
            Application.targetFrameRate = 120;
            DisplaySettings.ApplyAll();

            Audio = AudioManager.Create();

            Content = DefaultContent.Create();

            Light sun = EnsureLight();
            EnsureEventSystem();

            Rig = CameraRig.Create(new Vector3(6f, 0f, 6f));
            View.Environment.Create(sun);
            Visuals.Create(Camera.main);

            // Needs Rig, Content and Audio from above, because SetGame later hands
            // UI.IsPointerOverUI to the build tools.
            UI = UIRoot.Create(this);

            StartShowcase();

            TrailerMode = HasFlag("-trailer");

            if (TrailerMode)
            {
                // The trailer driver records the screen, so hide the cursor and fill the display.
                UI.ShowTrailerScreen();

                Cursor.visible = false;
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            }
            else if (HasFlag("-autoplay"))
            {
                // Editor-driven verification path: build a demo game and let the autopilot run it live.
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
                // Quiet keeps the autopilot's narration out of the toasts during unattended runs.
                StartAutoplay(quiet: true);
            }
            else
            {
                // New players land on the start screen.
                UI.ShowStartScreen();
            }
        }

        public void StartAutoplay()
        {
            StartAutoplay(quiet: false);
        }

        public void StartAutoplay(bool quiet)
        {
            // SetGame clears _autopilot, so the new autopilot has to be made after it, not before.
            SetGame(GameState.NewGame(Content));

            _autopilot = new Autopilot(Game);

            if (!quiet)
            {
                _autopilot.Said += text => UI.Toast("Autoplay: " + text);
            }

            _autopilot.LookAt += tile => Rig.Focus(WorldMap.TileCenter(tile));

            _autopilot.Start();

            // Only reaches 10 because _autopilot is already set; earlier, MaxSpeed would clamp it
            // to 3.
            SetSpeed(10);
        }

        public void StopAutoplay()
        {
            if (_autopilot == null) return;

            _autopilot = null;

            // Speeds above 3 are reserved for autoplay, so drop back into the player's range.
            if (Speed > 3) Speed = 3;

            UI.Toast("Autoplay stopped. You're in control (this game isn't saved unless you press Save).");
        }

        private void UpdatePanArea()
        {
            // With no owned land there is nothing to bound, and the previous pan area stays.
            if (Game == null || Rig == null || Game.Land.Count == 0) return;

            float xMin = float.MaxValue;
            float yMin = float.MaxValue;
            float xMax = float.MinValue;
            float yMax = float.MinValue;

            foreach (ChunkPos chunk in Game.Land.Owned)
            {
                GridPos origin = chunk.MinTile;
                xMin = Mathf.Min(xMin, origin.X);
                yMin = Mathf.Min(yMin, origin.Y);
                // Each chunk spans 12 tiles from its minimum tile, so a chunk at (24,0) covers x
                // 24 to 36.
                xMax = Mathf.Max(xMax, origin.X + 12);
                yMax = Mathf.Max(yMax, origin.Y + 12);
            }

            // Add a little breathing room so you can see what's just outside.
            Rect bounds = Rect.MinMaxRect(xMin - 30f, yMin - 30f, xMax + 30f, yMax + 30f);

            // The city lies off the lot, so widen the area to take it in as well.
            if (CityView.Area(Game, out Rect city))
            {
                // Union with the city rectangle padded by 12, so the lot padding of 30 is never
                // shrunk.
                bounds = Rect.MinMaxRect(
                    Mathf.Min(bounds.xMin, city.xMin - 12f),
                    Mathf.Min(bounds.yMin, city.yMin - 12f),
                    Mathf.Max(bounds.xMax, city.xMax + 12f),
                    Mathf.Max(bounds.yMax, city.yMax + 12f));
            }

            Rig.PanArea = bounds;
        }

        public void StartNewGame()
        {
            SetGame(GameState.NewGame(Content));

            // Developer mode means never being stuck grinding toward something: the quickest route
            // is simply to start with more cash. The costs stay because they are the content.
            if (DeveloperMode) Game.DebugGrantCash(Money.Dollars(DeveloperStartingDollars));

            // The tutorial teaches the controls hands-on, so it replaces the help window
            // rather than adding to it.
            if (TutorialOnNewGame) UI.StartTutorial(0);
            else
            {
                UI.Toast("Welcome to your small building! Press F1 for help. Start by ordering parts (P).");
                // The help window opens only when the tutorial is off.
                UI.OpenWindow(new HelpWindow(UI));
            }
        }

        public void SaveGame(string slot)
        {
            if (Game == null) return;

            try
            {
                SaveSlots.Write(slot, Game.ToJson());

                // Autosaves happen at every day's end, so they stay silent; only failures are
                // reported.
                if (slot != SaveSlots.Autosave)
                    UI.Toast("Saved to " + SaveSlots.Label(slot) + ".", NoticeKind.Good);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                UI.Toast("Save failed: " + e.Message, NoticeKind.Bad);
            }
        }

        public void LoadGame(string slot)
        {
            // Checked before the try, so a missing slot reads as empty rather than as a failure.
            if (!SaveSlots.Exists(slot))
            {
                UI.Toast(SaveSlots.Label(slot) + " is empty.", NoticeKind.Info);
                return;
            }

            try
            {
                // Parse fully before SetGame, so a corrupt file leaves the current game and world
                // untouched.
                var loaded = GameState.FromJson(Content, SaveSlots.Read(slot));
                SetGame(loaded);

                UI.Toast("Loaded " + SaveSlots.Label(slot) + ".", NoticeKind.Good);

                // A negative step means no tutorial is in progress; otherwise the tutorial resumes
                // at the saved step.
                if (Game.TutorialStep >= 0)
                {
                    UI.StartTutorial(Game.TutorialStep);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                UI.Toast("Load failed: " + e.Message, NoticeKind.Bad);
            }
        }

        /// <summary>The highest speed allowed: 3 normally, 10 while the autopilot plays.</summary>
        private int MaxSpeed => Autoplaying ? 10 : 3;

        public void SetSpeed(int speed)
        {
            // Any value outside 0..MaxSpeed is clamped, so 5 while not autoplaying becomes 3.
            Speed = Mathf.Clamp(speed, 0, MaxSpeed);
        }

        /// <summary>The speeds the +/- keys step through. Steps above the current maximum are clamped.</summary>
        public static readonly int[] SpeedSteps = { 0, 1, 2, 3, 5, 10 };

        private void StepSpeed(int dir)
        {
            int at = Array.IndexOf(SpeedSteps, Speed);
            // An unlisted speed steps as if from 1, so from there + gives 2 and - gives pause.
            if (at < 0) at = 1;

            at = Mathf.Clamp(at + dir, 0, SpeedSteps.Length - 1);
            // Steps of 5 and 10 clamp back to 3 unless the autopilot is playing.
            SetSpeed(SpeedSteps[at]);
        }

        private void SetGame(GameState game)
        {
            // The menu board must be stopped before the player's world is built.
            StopShowcase();

            _autopilot = null;

            if (_world != null)
            {
                Destroy(_world.gameObject);
            }

            _world = new GameObject("World").transform;
            Game = game;
            // Drop leftover time so the old game's remainder doesn't tick the new one.
            _accumulator = 0f;
            Speed = 1;

            GroundView.Create(game, _world, true);
            WallView.Create(game, _world);

            RoadView roads = RoadView.Create(game, _world);
            Trucks = TruckManager.Create(game, roads, _world);
            Forklifts.Create(game, roads, _world);
            Staff = StaffView.Create(game, roads, _world);
            Scenery.Create(game, _world);
            CityView.Create(roads, _world);
            Pedestrians.Create(roads, _world);
            Traffic.Create(_world);
            InteriorLights.Create(game, _world);

            // Keep the camera over the owned land, and follow it as land changes.
            UpdatePanArea();
            // Subscribed on the new game object, so handlers on earlier games go with them.
            game.LandChanged += UpdatePanArea;

            EntityViews views = EntityViews.Create(game, _world);
            Views = views;

            Items = ItemRenderer.Create(game, _world);

            // Build tools skip clicks that land on UI, using the UI's own pointer test.
            Build = BuildController.Create(game, Rig, views, UI.IsPointerOverUI, _world);
            Walk = WalkMode.Create(game, Rig, Build, _world);

            // Start looking at the building.
            Rig.Focus(WorldMap.TileCenter(GameState.StartingWorkbenchPos));
            Rig.SnapNorth();

            Audio.Bind(game);

            // A day that just ended is a save point, so coming back never replays the night.
            game.DayEnded += _ =>
            {
                // Same conditions as the other autosaves: never a finished game or an autoplay
                // demo.
                if (!game.IsGameOver && _autopilot == null) SaveGame(SaveSlots.Autosave);
            };

            UI.Bind();
        }

        private void Update()
        {
            if (Game == null) return;

            HandleHotkeys();

            // Hotkeys are handled before this check so that Space can unpause a paused game.
            if (Speed == 0 || Game.IsGameOver) return;

            // Each frame's time is capped at 0.25 s, so a long stall adds at most 0.25 × Speed; at
            // speed 10 that is 2.5 s, or 150 ticks.
            _accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.25f) * Speed;

            int ticks = 0;
            while (_accumulator >= TickSeconds && ticks < MaxTicksPerFrame)
            {
                Game.Step();
                _autopilot?.Update();
                _accumulator -= TickSeconds;
                ticks++;
            }

            // When the cap of 40 ticks is reached, the backlog is dropped instead of carried over,
            // so the game slows down rather than falling further behind.
            if (ticks == MaxTicksPerFrame) _accumulator = 0f;
        }

        private void HandleHotkeys()
        {
            var keyboard = Keyboard.current;
            // Keys are ignored while a text field or similar has taken the keyboard.
            if (keyboard == null || Rig.KeyboardBlocked) return;

            bool inWalk = Walk != null && Walk.Active;

            if (keyboard.spaceKey.wasPressedThisFrame && !inWalk)
                Speed = Speed == 0 ? 1 : 0;
            if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame)
                StepSpeed(1);
            if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame)
                StepSpeed(-1);

            if (keyboard.f5Key.wasPressedThisFrame) SaveGame(SaveSlots.Quicksave);
            if (keyboard.f9Key.wasPressedThisFrame) LoadGame(SaveSlots.Quicksave);
            if (DeveloperMode && keyboard.backquoteKey.wasPressedThisFrame) UI.OpenWindow(new DevWindow(UI));

            // Escape leaves walk mode only while walking; elsewhere it keeps its other uses.
            if (keyboard.vKey.wasPressedThisFrame || (Walk != null && Walk.Active && keyboard.escapeKey.wasPressedThisFrame))
                ToggleWalk();
        }

        public void ToggleWalk()
        {
            if (Walk == null) return;

            if (Walk.Active)
            {
                Walk.Exit();
                return;
            }

            // Walking is its own way of playing, so any tool or panel still open just gets in the way.
            UI.CloseWindow(UI.OpenWindowNow);

            // Drop in where the mouse is pointing, so it feels like you're entering that spot.
            Vector3 at = Rig.Target;

            if (Mouse.current is { } mouse)
            {
                Vector2 screen = mouse.position.ReadValue();
                // Falls back to the camera target when the pointer is over UI or hits no ground.
                if (!UI.IsPointerOverUI(screen) && Rig.GroundPoint(screen, out Vector3 ground)) at = ground;
            }

            Walk.Enter(at);
        }

        private void OnApplicationQuit()
        {
            if (Game != null && !Game.IsGameOver && _autopilot == null) SaveGame(SaveSlots.Autosave);
        }

        // -------------------------------------------------------------------
        // Scene plumbing

        private static Light EnsureLight()
        {
            // Reuses any directional light already in the scene; a "Sun" is created only if none
            // exists.
            foreach (var light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional) return light;
            }

            var go = new GameObject("Sun");
            var sun = go.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.2f;
            sun.shadows = LightShadows.Soft;
            go.transform.rotation = Quaternion.Euler(55f, -35f, 0f);
            return sun;
        }

        private static void EnsureEventSystem()
        {
            if (FindAnyObjectByType<EventSystem>() != null) return;

            // Uses the Input System UI module, since the old input module doesn't read Input
            // System devices.
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        }
    }
}
