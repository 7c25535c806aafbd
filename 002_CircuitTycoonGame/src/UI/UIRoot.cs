/*
 * Builds the whole screen-space UI at runtime and connects it to the running game. Create
 * configures a UIDocument and lays out the root with three stacked layers (HUD, windows,
 * full-screen screens), plus the toasts and one shared tooltip. Bind is called for each new or
 * loaded game. It rebuilds the HUD panels and subscribes to BuildController and GameState events,
 * which feed the inspector, tooltips and toasts. Unbind tears the same panels down. Every frame,
 * Update handles hotkeys, ticks the world overlays and, every RefreshInterval seconds of unscaled
 * time, refreshes the panels and any open window. The Toasts class keeps a capped, expiring stack
 * of notices.
 */
using System;
using System.Collections.Generic;
using CircuitTycoon.Game.Input;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// Builds and owns the one screen-space UI document. Panels (TopBar, BuildBar, Inspector) live in the HUD layer
    /// and refresh on a timer; an optional modal window (shop, stockroom, workbench, research, finance) lives in the
    /// window layer and rebuilds when opened. Builds the whole tree by code so the scene only needs this one object.
    /// </summary>
    public sealed class UIRoot : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled seconds, so the panels and window refresh at most five times per
        /// second even while game time is paused or sped up.
        /// </summary>
        private const float RefreshInterval = 0.2f;

        private GameRoot _gameRoot;
        private UIDocument _doc;
        private VisualElement _root, _hud, _windowLayer, _screenLayer;
        private TopBar _top;
        private InventoryBar _inventory;
        private BuildBar _bar;
        private Inspector _inspector;
        private StatusBadges _badges;
        private RecipeIcons _recipeIcons;
        private Compass _compass;
        private GoalTracker _goals;
        private OrderTracker _orders;
        /// <summary>
        /// Sums the quantities of parts orders delivered to dock 0 since the last Update. Update
        /// turns the total into one toast and resets it, so two deliveries of 10 and 5 in one frame
        /// read as "15 part(s)".
        /// </summary>
        private int _deliveredParts;
        private VisualElement _walkHud;
        private Label _walkTarget;
        private Toasts _toasts;
        private Label _tooltip;
        private Window _window;
        private Tutorial _tutorial;
        /// <summary>
        /// Counts down in unscaled seconds. It starts at zero, so the first Update with a game
        /// running refreshes at once.
        /// </summary>
        private float _refreshTimer;
        /// <summary>
        /// Makes the game-over screen appear once per bound game; Bind clears it.
        /// </summary>
        private bool _gameOverShown;
        /// <summary>
        /// Walking state from the previous frame, used to keep hotkeys off on the frame walking
        /// ends.
        /// </summary>
        private bool _wasWalking;
        /// <summary>
        /// Key given to ShowTooltipAtCursor. HideTooltip(owner) compares it with ==, which on
        /// object is reference equality; the string literal keys used in Bind are interned, so the
        /// same literal matches.
        /// </summary>
        private object _tooltipOwner;

        public Window OpenWindowNow { get { return _window; } }
        public GameRoot GameRoot { get { return _gameRoot; } }
        public GameState Game { get { return _gameRoot.Game; } }
        public BuildController Build { get { return _gameRoot.Build; } }
        public VisualElement RootElement { get { return _root; } }

        /// <summary>Screen-local height of the stacked left panels; world markers are pushed below these.</summary>
        public float LeftPanelsBottom
        {
            get
            {
                // Uses the orders box when it exists and is displayed, otherwise the goals box.
                // When neither exists, the result is 0.
                var box = _orders != null && _orders.Root.resolvedStyle.display != DisplayStyle.None
                    ? _orders.Root : (_goals != null ? _goals.Root : null);
                // worldBound is NaN until layout has run at least once.
                if (box == null || float.IsNaN(box.worldBound.yMax)) return 0f;
                // Converts the box's world-space bottom edge into the root's local space, which is
                // the space the world markers are placed in.
                return _root.WorldToLocal(new Vector2(0f, box.worldBound.yMax)).y;
            }
        }
        public Window OpenedWindow { get { return _window; } }

        public static UIRoot Create(GameRoot gameRoot)
        {
            var go = new GameObject("UI");
            go.SetActive(false); // configure the document before its first enable
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = MakePanelSettings();
            var ui = go.AddComponent<UIRoot>();
            ui._gameRoot = gameRoot;
            ui._doc = doc;
            // BuildLayout runs only after reactivation, so the document is enabled with its panel
            // settings before its root element is read.
            go.SetActive(true);
            ui.BuildLayout();
            return ui;
        }

        private static PanelSettings MakePanelSettings()
        {
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.name = "RuntimePanelSettings";
            settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/CircuitTheme");
            if (settings.themeStyleSheet == null)
            {
                Debug.LogWarning("UI theme Resources/UI/CircuitTheme.tss not found; controls will be unstyled.");
            }
            settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and match 0.5, width and height weigh equally; a
            // 3840x2160 screen scales the UI by 2.
            settings.referenceResolution = new Vector2Int(1920, 1080);
            settings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            settings.match = 0.5f;
            return settings;
        }

        private void BuildLayout()
        {
            _root = _doc.rootVisualElement;
            var sheet = Resources.Load<StyleSheet>("UI/Game");
            if (sheet != null)
            {
                _root.styleSheets.Add(sheet);
                // Adds the sheet to the panel's visual tree as well as to _root, so elements
                // placed directly in the panel tree outside _root get the same rules. The Contains
                // check stops duplicates when the root attaches again.
                Action<IPanel> copyToToolbars = panel =>
                {
                    var tree = panel?.visualTree;
                    if (tree == null) return;
                    if (!tree.styleSheets.Contains(sheet)) tree.styleSheets.Add(sheet);
                };
                copyToToolbars(_root.panel);
                // Repeats the copy whenever the root attaches to a new panel.
                _root.RegisterCallback<AttachToPanelEvent>(e => copyToToolbars(e.destinationPanel));
            }
            else
            {
                Debug.LogWarning("Resources/UI/Game.uss not found.");
            }
            _root.AddToClassList("root");
            // The root itself is not pickable, so clicks on empty screen reach the world. The
            // trickle-down pointer handlers still record the frame of any UI press or release for
            // IsPointerOverUI.
            _root.pickingMode = PickingMode.Ignore;
            _root.RegisterCallback<PointerDownEvent>(evt => _uiPointerFrame = Time.frameCount, TrickleDown.TrickleDown);
            _root.RegisterCallback<PointerUpEvent>(evt => _uiPointerFrame = Time.frameCount, TrickleDown.TrickleDown);

            // Children draw in the order they are added, so screens cover windows and windows
            // cover the HUD.
            _hud = Ui.Ignore(Ui.El("layer"));
            _windowLayer = Ui.Ignore(Ui.El("layer"));
            _screenLayer = Ui.Ignore(Ui.El("layer"));
            _root.Add(_hud);
            _root.Add(_windowLayer);
            _root.Add(_screenLayer);

            // Toasts and the tooltip are added after the three layers, so they draw above all of
            // them.
            _toasts = new Toasts(_root);
            _tooltip = Ui.Ignore(Ui.Text("", "tooltip"));
            Ui.Show(_tooltip, false);
            _root.Add(_tooltip);
        }

        public void ShowTooltip(string text, VisualElement anchor)
        {
            _tooltip.text = text;
            Ui.Show(_tooltip, true);
            var r = anchor.worldBound;
            // Clamped 4 px from the left edge. Anchoring by bottom puts the tooltip's lower edge 6
            // px above the anchor: with root height 1080 and anchor top 1000, bottom is 86.
            _tooltip.style.left = Mathf.Max(4f, r.xMin);
            _tooltip.style.top = StyleKeyword.Auto;
            _tooltip.style.bottom = _root.layout.height - r.yMin + 6f;
        }

        /// <summary>Shows a tooltip below the anchor (above it reads better for toolbar buttons).</summary>
        public void ShowTooltipBelow(string text, VisualElement anchor)
        {
            _tooltip.text = text;
            Ui.Show(_tooltip, true);
            var r = anchor.worldBound;
            _tooltip.style.left = Mathf.Max(4f, r.xMin);
            // Anchored by top instead, 6 px below the anchor's lower edge; bottom is reset to Auto
            // so a previous above-placement does not stretch it.
            _tooltip.style.top = r.yMax + 6f;
            _tooltip.style.bottom = StyleKeyword.Auto;
        }

        /// <summary>Shows a tooltip near the cursor (for world objects like shelf displays). Owned by <paramref name="owner"/>.</summary>
        public void ShowTooltipAtCursor(string text, Vector2 screen, object owner = null)
        {
            // Needs a panel to convert screen coordinates; returns silently before the document is
            // attached.
            if (_root.panel == null) return;
            _tooltipOwner = owner;
            _tooltip.text = text;
            Ui.Show(_tooltip, true);
            // Input System screen positions have their origin at the bottom left, so y is flipped
            // to the top-left origin that ScreenToPanel expects. The tooltip then sits 14 px right
            // of and 10 px above the cursor.
            var local = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screen.x, Screen.height - screen.y));
            _tooltip.style.left = Mathf.Max(4f, local.x + 14f);
            _tooltip.style.top = StyleKeyword.Auto;
            _tooltip.style.bottom = _root.layout.height - local.y + 10f;
        }

        public void HideTooltip()
        {
            _tooltipOwner = null;
            // Null-checked because Unbind may run before BuildLayout has created the tooltip.
            if (_tooltip != null) Ui.Show(_tooltip, false);
        }

        /// <summary>Hides the tooltip only if <paramref name="owner"/> is the one showing it.</summary>
        public void HideTooltip(object owner)
        {
            // An owner that is not the current one leaves another owner's tooltip alone. For
            // example, the item hover ending does not hide the building tooltip that replaced it.
            if (_tooltipOwner == owner) HideTooltip();
        }

        /// <summary>Rebinds panels after a new Game or a load (the game object is recreated).</summary>
        public void Bind()
        {
            // Clears everything the previous game bound, as Unbind does. RecipeIcons is recreated
            // before StatusBadges because the badges take its LiftFor to offset themselves.
            CloseWindow(_window);
            _tutorial?.End(false);
            _tutorial = null;
            _screenLayer.Clear();
            _hud.Clear();
            _badges?.Clear();
            _recipeIcons?.Clear();
            _recipeIcons = new RecipeIcons(this, _hud);
            _badges = new StatusBadges(this, _hud, _recipeIcons.LiftFor);
            _gameOverShown = false;

            // The sidebar (toolbar + hotslot bar), bottom-right inspector and compass (kept out of the sidebar for space).
            var sidebar = Ui.Ignore(Ui.El("layer"));
            sidebar.style.flexDirection = FlexDirection.Column;
            _hud.Add(sidebar);
            _top = new TopBar(this);
            sidebar.Add(_top.Root);
            _inventory = new InventoryBar(this);
            sidebar.Add(_inventory.Root);
            _goals?.Unbind();
            _goals = new GoalTracker(this);    // top-left
            sidebar.Add(_goals.Root);
            _orders = new OrderTracker(this);  // just below: customer orders being fulfilled
            sidebar.Add(_orders.Root);
            sidebar.Add(Ui.Spacer());
            _bar = new BuildBar(this);
            sidebar.Add(_bar.Hint);
            sidebar.Add(_bar.Root);
            _inspector = new Inspector(this);
            _hud.Add(_inspector.Root);
            _compass = new Compass(this);
            _hud.Add(_compass.Root);
            _walkHud = Ui.Ignore(Ui.El("walk-hud"));
            _walkHud.Add(Ui.Ignore(Ui.El("crosshair")));
            _walkTarget = Ui.Ignore(Ui.Text("", "walk-target"));
            _walkHud.Add(_walkTarget);
            _walkHud.Add(Ui.Ignore(Ui.Text("WASD walk  ·  Shift run  ·  Space jump  ·  mouse look  ·  V or Esc to stop walking", "walk-hint")));
            Ui.Show(_walkHud, false);
            _hud.Add(_walkHud);

            Build.SelectionChanged += e =>
            {
                // More than one selected entity shows the group view. Otherwise the single entity
                // from the event is shown, and the build bar refreshes in both cases.
                if (Build.Selection.Count > 1) _inspector.ShowGroup(Build.Selection);
                else _inspector.Show(e);
                _bar.Refresh();
            };
            Build.ToolChanged += _bar.Refresh;
            Build.TruckSelected += truck =>
            {
                // A null truck clears the inspector only when no entity is selected, so
                // deselecting a truck does not wipe an entity's details.
                if (truck != null) _inspector.ShowTruck(truck);
                else if (Build.Selection.Count == 0) _inspector.Show(null);
            };
            Build.ItemClicked += item => _inspector.ShowItem(item);
            Build.SignClicked += () => OpenWindow(new RenameWindow(this));
            // Each hover source uses its own owner key, so ending one hover hides only its own
            // tooltip.
            Build.SignHovered += (over, screen) => { if (over) ShowTooltipAtCursor(_gameRoot.Game.CompanyName + "\nClick to rename your company", screen, "sign"); else HideTooltip("sign"); };
            Build.ItemHovered += (item, screen) => { if (item != null) ShowTooltipAtCursor(ItemName(item) + "\nClick for details", screen, "item"); else HideTooltip("item"); };
            Build.BuildingHovered += (e, screen) => { if (e != null) ShowTooltipAtCursor(BuildingTooltip(e), screen, "building"); else HideTooltip("building"); };
            Build.WorkbenchClicked += _ => OpenWindow(new WorkbenchWindow(this));
            Build.PlotClicked += chunk => OpenWindow(new PlotWindow(this, chunk));
            Build.Error += msg => Toast(msg, NoticeKind.Warning);

            _gameRoot.Game.Notice += Toast;
            _gameRoot.Game.ShipmentPaid += (count, cents) => Toast($"Truckload shipped: {count} item(s) for {Money.Format(cents)}", NoticeKind.Good);
            // Only orders for dock 0 are counted here; the toast itself is raised in Update.
            _gameRoot.Game.PartsDelivered += order => { if (order.DockId == 0) _deliveredParts += order.Quantity; };
            _gameRoot.Game.ShipmentStored += count => Toast($"Truckload stored: {count} item(s) unloaded at the warehouse", NoticeKind.Good);
            _gameRoot.Game.DemoEndReached += () => OpenWindow(new DemoEndWindow(this));
            // Research can unlock content, so the build bar and any open window are rebuilt rather
            // than just refreshed.
            _gameRoot.Game.ResearchCompleted += _ => { _bar.Rebuild(); _window?.Rebuild(); };
            // A net of exactly zero counts as profit and gets the Good style.
            _gameRoot.Game.DayEnded += report => Toast($"Day {report.Day} closed: {(report.Net >= 0 ? "profit" : "loss")} {Money.Format(report.Net)}",
                report.Net >= 0 ? NoticeKind.Good : NoticeKind.Warning);
        }

        /// <summary>Shows the full-screen logo/title intro.</summary>
        public void ShowStartScreen()
        {
            ShowScreen(new StartScreen(this).Root);
        }

        /// <summary>The trailer's fade-out: a black screen so the capture ends in a clean fade-to-dark.</summary>
        public void ShowTrailerScreen()
        {
            ShowScreen(StartScreen.FadeOnly());
        }

        /// <summary>Starts the first-game walkthrough after the intro has cleared. <paramref name="step"/> (first-run only)
        /// resumes the walkthrough from where it left off.</summary>
        public void StartTutorial(int step = 0)
        {
            // Any running walkthrough is ended before the new one starts, so only one is live.
            _tutorial?.End(false);
            var tutorial = new Tutorial(this, step);
            // Clears _tutorial only if it still points to this instance, so an older tutorial
            // ending late cannot null a newer one.
            tutorial.Ended += () => { if (_tutorial == tutorial) _tutorial = null; GameRoot.TutorialOnNewGame = false; };
            _tutorial = tutorial;
        }

        public void ShowScreen(VisualElement screen)
        {
            // Only one screen is shown at a time; passing null just clears the layer.
            _screenLayer.Clear();
            if (screen != null) _screenLayer.Add(screen);
        }

        public void Toast(string message, NoticeKind kind = NoticeKind.Info)
        {
            // Toasts are added even before a game exists, since the toast area is built in
            // BuildLayout.
            _toasts.Add(message, kind);
            // Warnings get a soft low tone; other toasts stay silent.
            if (kind == NoticeKind.Warning) AudioManager.Play("error", 0.6f, 0.3f, 0.06f);
        }

        public void OpenWarehouse() { OpenWindow(new StockroomWindow(this, true)); }

        public void OpenWindow(Window window)
        {
            // Opening a window of the same type as the open one closes it, so pressing P twice
            // toggles the shop. PlotWindow is excluded so clicking another plot replaces the
            // window. Passing null just closes the current window.
            if (_window != null && window != null && _window.GetType() == window.GetType() && !(window is PlotWindow))
            {
                CloseWindow(_window);
                return;
            }
            CloseWindow(_window);
            _window = window;
            if (window == null) return;
            _windowLayer.Add(window.Root);
            // The window is added to the layer before Rebuild and Refresh, so it is in the panel
            // when its content is built.
            window.Rebuild();
            window.Refresh();
        }

        public void CloseWindow(Window window)
        {
            // Ignores windows that are no longer the current one, so a stale close cannot remove
            // the active window. OnClosed runs before the root leaves the hierarchy.
            if (window == null || window != _window) return;
            window.OnClosed();
            window.Root.RemoveFromHierarchy();
            _window = null;
        }

        public bool IsPointerOverUI(Vector2 screenPosition)
        {
            var panel = _root?.panel;
            if (panel == null) return false;
            // A UI press or release in this frame or the previous one counts as over the UI,
            // whatever Pick returns. Otherwise Pick finds only pickable elements, since the layers
            // and root ignore picking.
            if (Time.frameCount - _uiPointerFrame <= 1) return true;
            var local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPosition.x, Screen.height - screenPosition.y));
            return panel.Pick(local) != null;
        }

        /// <summary>From the start screen: drop it and jump into the settings window over the menu world.</summary>
        public void OpenSetupFromStartScreen()
        {
            ShowScreen(null);
            OpenWindow(new SettingsWindow(this, ShowStartScreen));
        }

        public void Unbind()
        {
            CloseWindow(_window);
            _tutorial?.End(false);
            _tutorial = null;
            _badges?.Clear();
            _recipeIcons?.Clear();
            _goals?.Unbind();
            _goals = null;
            _orders = null;
            _top = null; _bar = null; _inspector = null; _compass = null;
            _hud.Clear();
            HideTooltip();
        }

        private void Update()
        {
            // Toasts tick before the game check, so they still fade on the start screen and in
            // menus.
            _toasts.Tick(Time.unscaledTime);

            // Dev mode toggle works in any phase (e.g. on the start screen).
            var kb = Keyboard.current;
            if (kb != null && !TypingInUI && kb.dKey.wasPressedThisFrame)
            {
                // Alt+D toggles developer mode; D alone does nothing here.
                if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) GameRoot.ToggleDeveloperMode();
            }

            // Start screen / menus have no game running; still refresh the open window (e.g. save slots).
            if (Game == null) { _window?.Refresh(); return; }

            _tutorial?.Tick();
            // Shows one toast for all parts delivered since the last frame.
            if (_deliveredParts > 0) { Toast($"Parts truck unloaded: {_deliveredParts} part(s) are in the stockroom", NoticeKind.Good); _deliveredParts = 0; }
            bool typing = TypingInUI;
            // Set every frame so the camera rig stops reading keys as soon as a text field gains
            // focus.
            if (GameRoot.Rig != null) GameRoot.Rig.KeyboardBlocked = typing; // keep rotation/movement keys out of fields
            var walk = GameRoot.Walk;
            bool walking = walk != null && walk.Active;
            // The frame that walking ends in still skips the hotkeys, so the Esc that left walk mode
            // does not also open the menu, whichever Update runs first.
            if (!typing && !walking && !_wasWalking) HandleHotkeys();
            _wasWalking = walking;
            Ui.Show(_walkHud, walking);
            // LookingAt may be null when nothing is targeted; it shows as empty text.
            if (walking) _walkTarget.text = walk.LookingAt ?? "";
            _compass?.Tick();
            _recipeIcons?.Tick();
            _badges?.Tick();

            // Unscaled time keeps the UI refreshing while the game is paused.
            _refreshTimer -= Time.unscaledDeltaTime;
            if (_refreshTimer > 0f) return;
            _refreshTimer = RefreshInterval;

            _top?.Refresh();
            _inventory?.Refresh();
            _goals?.Refresh();
            _orders?.Refresh();
            _inspector?.Refresh();
            _window?.Refresh();

            // On game over the open window is closed before the screen is shown, and the flag
            // stops this from repeating on later refreshes.
            if (Game.IsGameOver && !_gameOverShown)
            {
                _gameOverShown = true;
                CloseWindow(_window);
                ShowScreen(new GameOverScreen(this).Root);
            }
        }

        private bool TypingInUI
        {
            get
            {
                var focused = _root?.panel?.focusController?.focusedElement as VisualElement;
                // Also checks ancestors, because focus can rest on an element nested inside a
                // TextField rather than on the field itself.
                return focused != null && (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null);
            }
        }

        private void HandleHotkeys()
        {
            var kb = Keyboard.current;
            // No hotkeys work while a full-screen screen is shown. When several window keys are
            // pressed in one frame, each OpenWindow closes the previous one, so the last wins.
            if (kb == null || _screenLayer.childCount > 0) return;
            if (kb.pKey.wasPressedThisFrame) OpenWindow(new ShopWindow(this));
            if (kb.iKey.wasPressedThisFrame) OpenWindow(new StockroomWindow(this, false));
            if (kb.kKey.wasPressedThisFrame) OpenWindow(new MarketWindow(this));
            if (kb.tKey.wasPressedThisFrame) OpenWindow(new ResearchWindow(this));
            if (kb.fKey.wasPressedThisFrame) OpenWindow(new FinanceWindow(this));
            if (kb.jKey.wasPressedThisFrame) OpenWindow(new StaffWindow(this));
            if (kb.oKey.wasPressedThisFrame) OpenWindow(new OrdersWindow(this, false));
            if (kb.f1Key.wasPressedThisFrame) OpenWindow(new HelpWindow(this));
            if (kb.f10Key.wasPressedThisFrame) OpenWindow(new SettingsWindow(this, null));
            if (kb.f8Key.wasPressedThisFrame && GameRoot.DeveloperMode) OpenWindow(new DevNoteWindow(this));
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Esc closes an open window first. The menu opens only in Select mode with no
                // entity selected and no truck selected.
                if (_window != null) CloseWindow(_window);
                else if (Build != null && Build.Mode == ToolMode.Select && Build.Selection.Count == 0 && Build.SelectedTruck == null) OpenWindow(new MenuWindow(this));
            }
            // Shift+Tab cycles the build bar tabs backwards.
            if (kb.tabKey.wasPressedThisFrame) _bar.CycleTab(kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed ? -1 : 1);
            // Keys 1 to 9 map to build bar hotkeys 1 to 9.
            var digits = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key, kb.digit6Key, kb.digit7Key, kb.digit8Key, kb.digit9Key };
            for (int i = 0; i < digits.Length; i++)
            {
                if (digits[i].wasPressedThisFrame) _bar.Hotkey(i + 1);
            }
        }

        /// <summary>
        /// Starts well in the past, so Time.frameCount minus it is greater than 1 at startup and no
        /// UI press is assumed.
        /// </summary>
        private int _uiPointerFrame = -10;

        public string ItemName(string id)
        {
            // Returns "(none)" for a null id or an id the content does not know.
            return id != null && Game.Content.TryGetItem(id, out var d) ? d.Name : "(none)";
        }

        private string BuildingTooltip(Entity e)
        {
            var status = Game.StatusOf(e);
            // A problem message wins. Otherwise a machine with a recipe shows its first output's
            // name, or the recipe name when there are no outputs, with progress while crafting: a
            // ProgressFraction of 0.456 prints as 46%. Anything else reads "Working".
            string line = status.IsProblem ? status.Message
                : e is CircuitTycoon.Sim.Machines.Machine machine && machine.Recipe != null
                    ? (machine.Crafting ? $"Making {(machine.Recipe.Outputs.Length > 0 ? ItemName(machine.Recipe.Outputs[0].Item) : machine.Recipe.Name)}: {machine.ProgressFraction * 100f:0}%"
                                        : $"Ready to make {(machine.Recipe.Outputs.Length > 0 ? ItemName(machine.Recipe.Outputs[0].Item) : machine.Recipe.Name)}")
                    : "Working";
            return e.Def.Name + "\n" + line + "\nClick for details";
        }
    }

    /// <summary>Stacking toast area; older toasts fade out above newer ones.</summary>
    internal sealed class Toasts
    {
        /// <summary>
        /// Seconds of unscaled time each toast stays up, the last of which is a fade.
        /// </summary>
        private const float Lifetime = 5f;
        /// <summary>
        /// Most toasts kept at once; adding a seventh drops the oldest.
        /// </summary>
        private const int Max = 6;

        private readonly VisualElement _container;
        /// <summary>
        /// Label and expiry time pairs, oldest first. The container shows the newest at the top,
        /// because each label is inserted at index 0.
        /// </summary>
        private readonly List<KeyValuePair<VisualElement, float>> _live = new List<KeyValuePair<VisualElement, float>>();

        public Toasts(VisualElement root)
        {
            _container = Ui.Ignore(Ui.El("toasts"));
            root.Add(_container);
        }

        public void Add(string message, NoticeKind kind)
        {
            var label = Ui.Ignore(Ui.Text(message, "toast"));
            if (kind == NoticeKind.Good) label.AddToClassList("toast-good");
            if (kind == NoticeKind.Warning) label.AddToClassList("toast-warning");
            if (kind == NoticeKind.Error) label.AddToClassList("toast-bad");
            _container.Insert(0, label);
            _live.Add(new KeyValuePair<VisualElement, float>(label, Time.unscaledTime + Lifetime));
            // The oldest entry sits at index 0, so trimming from the front drops the oldest toasts
            // first.
            while (_live.Count > Max)
            {
                _live[0].Key.RemoveFromHierarchy();
                _live.RemoveAt(0);
            }
        }

        public void Tick(float now)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                float remaining = _live[i].Value - now;
                if (remaining <= 0f)
                {
                    _live[i].Key.RemoveFromHierarchy();
                    _live.RemoveAt(i);
                }
                else if (remaining < 1f)
                {
                    // During the last second the opacity equals the seconds left, so 0.4 s
                    // remaining gives opacity 0.4.
                    _live[i].Key.style.opacity = remaining;
                }
            }
        }
    }
}
