/*
 * Builds the build bar from the game's unlocked buildings, grouping them by category into tabs,
 * with a fixed Tools tab first. Rebuild recomputes the tab list and its buttons, then calls
 * BuildItems, which fills the item row for the chosen tab and calls Refresh. Refresh reads the
 * build controller's mode, building and selection, highlights the matching tab and item, and
 * rewrites Hint. Hotkey and Refresh rely on the lists that Rebuild and BuildItems fill, so the bar
 * must be rebuilt whenever the unlocked set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.Input;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI {
    /// The always-visible build bar: tabs for each building category, and the buildings of
    /// the chosen tab with name, cost and a hotkey. The chosen tab decides what a number key does.
    internal sealed class BuildBar {
        /// <summary>
        /// Tools is not a building category: it is always first in the tab list, and its items are
        /// the three tool buttons rather than buildings.
        /// </summary>
        const string ToolsTab = "Tools";

        /// Display order of the tabs; any other category sorts after these.
        static readonly string[] TabOrder = { "Tools", "Production", "SMT", "Assembly", "Belts", "Arms",
                                              "Docks", "Storage" };

        /// The icon shown on each tab; a tab not listed here uses its first building's icon.
        static readonly Dictionary<string, string> TabIcons = new Dictionary<string, string> {
            { "Tools", "ui_tools" }, { "Production", "workbench" }, { "Boards", "tht_station" }, { "SMT", "pick_place" },
            { "Assembly", "simple_assembler" }, { "Belts", "belt" }, { "Arms", "inserter" }, { "Supply", "loading_dock" }, { "Docks", "loading_dock" },
            { "Storage", "storage_crate" },
        };

        /// One line under a tab's name in its tooltip, so a new player knows what is in the tab.
        static readonly Dictionary<string, string> TabBlurbs = new Dictionary<string, string> {
            { "Tools", "Select, demolish and box-select." },
            { "Production", "Workbenches: build by hand, or put an assembler on one." },
            { "Boards", "Board lines that make circuit boards." },
            { "SMT", "Surface-mount board machines." },
            { "Assembly", "Machines that put parts together into products." },
            { "Belts", "Conveyor belts, splitters and underground belts." },
            { "Arms", "Inserter arms that move items between belts and machines." },
            { "Supply", "Parts feeders and shipping ports." },
            { "Docks", "Parts feeders and shipping ports." },
            { "Storage", "Containers to hold items." },
        };

        readonly UIRoot _ui;
        public readonly VisualElement Root;
        public readonly Label Hint;
        readonly VisualElement _items;
        readonly VisualElement _tabs;
        /// <summary>
        /// _tabNames and _tabButtons are parallel lists, so index i in one matches index i in the
        /// other; Refresh depends on this.
        /// </summary>
        readonly List<string> _tabNames = new List<string>();
        readonly List<Button> _tabButtons = new List<Button>();
        /// <summary>
        /// Kept in hotkey order, so entry n-1 belongs to number key n.
        /// </summary>
        readonly List<KeyValuePair<Button, BuildingDef>> _buttons = new List<KeyValuePair<Button, BuildingDef>>();
        /// <summary>
        /// The starting tab; Rebuild replaces it if no unlocked building has this category.
        /// </summary>
        string _tab = "Production";
        /// <summary>
        /// These are set only while the Tools tab is open and are null otherwise, which is why
        /// Refresh reaches them with ?.
        /// </summary>
        Button _select, _demolish, _boxSelect;

        public BuildBar(UIRoot ui) {
            _ui = ui;
            Root = Ui.El("buildbar-wrap");
            // Hint is created here but not added to Root.
            Hint = Ui.Ignore(Ui.Text("", "hint"));
            _items = Ui.El("panel", "build-items");
            _tabs = Ui.El("panel", "build-tabs");
            Root.Add(_items);
            Root.Add(_tabs);
            Rebuild();
        }

        /// <summary>
        /// Keeps the order of UnlockedBuildings, and that order decides each building's hotkey
        /// number.
        /// </summary>
        IEnumerable<BuildingDef> InTab(string tab) => _ui.Game.UnlockedBuildings.Where(b => b.Category == tab);

        public void Rebuild() {
            _tabNames.Clear();
            _tabNames.Add(ToolsTab);
            var cats = _ui.Game.UnlockedBuildings.Select(b => b.Category).Distinct().ToList();
            // Known categories come in TabOrder order; for example, unlocked {Belts, Custom,
            // Production} gives Tools, Production, Belts, Custom.
            _tabNames.AddRange(TabOrder.Where(cats.Contains));
            // Unknown categories follow in the order they first appear among the unlocked
            // buildings.
            _tabNames.AddRange(cats.Where(c => !TabOrder.Contains(c)));
            // If the open tab vanished, this falls back to the first real category, or to Tools
            // when nothing is unlocked.
            if (!_tabNames.Contains(_tab)) _tab = _tabNames.Count > 1 ? _tabNames[1] : ToolsTab;
            _tabs.Clear();
            _tabButtons.Clear();
            foreach (var name in _tabNames) {
                var tab = name;
                var list = tab == ToolsTab ? null : InTab(tab).ToList();
                // The Tools tab counts its three tools.
                int n = list == null ? 3 : list.Count;
                var btn = Ui.Btn("", () => OpenTab(tab), "build-tab", "build-tab-icon");
                btn.name = "tab-" + tab;
                var img = Ui.Ignore(Ui.El("build-tab-img"));
                // A tab missing from TabIcons uses its first building's id; Tools always has an
                // entry, so a null list is never read here.
                string iconId = TabIcons.TryGetValue(tab, out var named) ? named : list?.FirstOrDefault()?.Id;
                var iconTex = iconId == null ? null : Resources.Load<Texture2D>("Icons/" + iconId);
                if (iconTex != null) img.style.backgroundImage = new StyleBackground(iconTex);
                else btn.text = tab;
                btn.Add(img);
                btn.Add(Ui.Ignore(Ui.Text(n.ToString(), "build-tab-count")));
                string contents = list == null
                    ? "Select, Demolish, Box Select"
                    : string.Join(", ", list.Select(d => d.Name));
                string blurb = TabBlurbs.TryGetValue(tab, out var b) ? b + "\n" : "";
                Tooltip(btn, tab + "  (" + n + ")\n" + blurb + contents);
                _tabs.Add(btn);
                _tabButtons.Add(btn);
            }
            // This label is added after the loop and not to _tabButtons, so the two parallel lists
            // stay aligned.
            _tabs.Add(Ui.Ignore(Ui.Text("Tab: next category · 1-9: pick", "build-keys")));
            BuildItems();
        }

        public void OpenTab(string tab) {
            // Unknown names are ignored, so _tab always stays one of the current tabs.
            if (!_tabNames.Contains(tab)) return;
            _tab = tab;
            BuildItems();
        }

        public void CycleTab(int direction) {
            int i = _tabNames.IndexOf(_tab);
            // Adding Count before the modulo keeps the index from going negative; at index 0 of 5
            // tabs, direction -1 gives (0-1+5)%5 = 4, the last tab.
            OpenTab(_tabNames[(i + direction + _tabNames.Count) % _tabNames.Count]);
        }

        /// The number keys: in the Tools tab they pick the tool, anywhere else they pick
        /// that building.
        public void Hotkey(int n) {
            // In Tools, keys 1 to 3 map to the tools in their button order, and any other key does
            // nothing.
            if (_tab == ToolsTab) {
                if (n == 1) _ui.Build.SetMode(ToolMode.Select);
                if (n == 2) _ui.Build.SetMode(ToolMode.Demolish);
                if (n == 3) _ui.Build.SetMode(ToolMode.BoxSelect);
                return;
            }
            // An out-of-range key is ignored; with 4 buildings in the tab, key 5 selects nothing.
            if (n >= 1 && n <= _buttons.Count) _ui.Build.SelectBuilding(_buttons[n - 1].Value);
        }

        void BuildItems() {
            _items.Clear();
            _buttons.Clear();
            // These are cleared so Refresh does not style buttons that Clear just removed.
            _select = _demolish = _boxSelect = null;
            // Any open tooltip may belong to a button that was just removed.
            _ui.HideTooltip();
            if (_tab == ToolsTab) {
                _select = ToolButton("Select", "select", 1,
                    "Inspect buildings. R rotates and M moves the one under the cursor; Del removes it.",
                    () => _ui.Build.SetMode(ToolMode.Select));
                _demolish = ToolButton("Demolish", "demolish", 2,
                    "Click or drag over buildings to remove them. Full refund. (X toggles it anywhere.)",
                    () => _ui.Build.SetMode(ToolMode.Demolish));
                _boxSelect = ToolButton("Box Select", "box_select", 3,
                    "Drag a box to select every building in it, then M to move them together, R to turn them, Del to remove them. "
                    + "(Shift+drag does this in Select mode too.)",
                    () => _ui.Build.SetMode(ToolMode.BoxSelect));
            } else {
                // Numbers start at 1 and rise in step with _buttons, so the shown key matches what
                // Hotkey selects.
                int key = 1;
                foreach (var def in InTab(_tab)) {
                    var d = def;
                    var b = BuildButton(def.Name, def.Id, key, () => _ui.Build.SelectBuilding(d));
                    b.Add(Ui.Ignore(Ui.Text(Money.Format(def.Cost), "build-cost")));
                    // This shows the building's unrotated Width by Height.
                    string size = def.Width == 1 && def.Height == 1 ? "1 tile" : def.Width + " x " + def.Height + " tiles";
                    string tip = def.Name + "  ·  " + Money.Format(def.Cost) + "  ·  " + size + "  ·  key " + key + "\n" + def.Description;
                    Tooltip(b, tip);
                    _buttons.Add(new KeyValuePair<Button, BuildingDef>(b, def));
                    key++;
                }
                // The empty-tab message is added only after the loop finds no building in this
                // tab.
                if (_buttons.Count == 0) _items.Add(Ui.Text("Nothing here yet. Research unlocks more.", "muted"));
            }
            // Refreshing here makes the new buttons show the current mode and building at once.
            Refresh();
        }

        /// A tool button with its tooltip.
        Button ToolButton(string name, string icon, int key, string tip, Action onClick) {
            var b = BuildButton(name, icon, key, onClick);
            Tooltip(b, name + "  ·  key " + key + "\n" + tip);
            return b;
        }

        /// <summary>
        /// Adds the button to _items itself; callers use the returned button only to attach a
        /// tooltip or extra children.
        /// </summary>
        Button BuildButton(string name, string iconId, int key, Action onClick) {
            var b = Ui.Btn("", onClick, "build-btn");
            var icon = Ui.Ignore(Ui.El("build-icon"));
            var tex = Resources.Load<Texture2D>("Icons/" + iconId);
            if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
            else icon.AddToClassList("build-icon-missing");
            b.Add(icon);
            b.Add(Ui.Ignore(Ui.Text(name, "build-name")));
            b.Add(Ui.Ignore(Ui.Text(key.ToString(), "build-key")));
            _items.Add(b);
            return b;
        }

        /// Shows a tooltip while the pointer is over the element.
        void Tooltip(VisualElement target, string text) {
            // The text is fixed when the callback is registered; Rebuild and BuildItems make new
            // buttons, so new text needs a rebuild.
            target.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltip(text, target));
            target.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
        }

        public void Refresh() {
            var c = _ui.Build;
            // Uses the parallel index of _tabNames and _tabButtons.
            for (int i = 0; i < _tabButtons.Count; i++) _tabButtons[i].EnableInClassList("btn-selected", _tabNames[i] == _tab);
            _select?.EnableInClassList("btn-selected", c.Mode == ToolMode.Select);
            _demolish?.EnableInClassList("btn-selected", c.Mode == ToolMode.Demolish);
            _boxSelect?.EnableInClassList("btn-selected", c.Mode == ToolMode.BoxSelect);
            foreach (var p in _buttons)
                p.Key.EnableInClassList("btn-selected", c.Mode == ToolMode.Build && ReferenceEquals(c.Building, p.Value));
            switch (c.Mode) {
                case ToolMode.Build: {
                    // Build mode reads c.Building without a null check, so that mode expects a
                    // building to be chosen.
                    string extra = c.Building.Kind == BuildingKind.Belt ? " · drag to lay a line (it turns corners)"
                                 : c.Building.Kind == BuildingKind.Inserter ? " · must back onto the outside wall"
                                 : c.Building.Kind == BuildingKind.LoadingDock ? " · must touch the outside wall" : "";
                    Hint.text = "Placing " + c.Building.Name + " facing " + c.Facing + " · R rotate · Shift+R rotate back" + extra + " · Esc / right-click cancel";
                    break;
                }
                case ToolMode.Move: {
                    // With nothing being moved, Hint keeps whatever text it had before.
                    if (c.Moving == null) break;
                    // Three buildings give "3 buildings"; a single one gives its name and facing.
                    string what = c.MovingCount > 1 ? c.MovingCount + " buildings" : c.Moving.Def.Name + " facing " + c.Facing;
                    Hint.text = "Moving " + what + " · R rotate · click to put it down (free, keeps settings and contents) · Esc / right-click cancel";
                    break;
                }
                case ToolMode.BoxSelect:
                    Hint.text = "Box select: drag over buildings to select them · then M move, R rotate, Del remove · Esc cancel";
                    break;
                case ToolMode.Demolish:
                    Hint.text = "Demolish: click or drag over buildings to remove them (full refund) · Esc / right-click cancel";
                    break;
                // This covers Select and every mode not listed above; the multi-selection hint
                // appears only when more than one building is selected.
                default:
                    Hint.text = c.Selection.Count > 1
                        ? c.Selection.Count + " selected · M move · R rotate · H pause/resume · Del remove · Shift+click add/remove · Esc clear"
                        : "Click a building to inspect it · Shift+drag box-select · R rotate · M move · H pause · Del remove · right-drag rotates the view";
                    break;
            }
        }
    }
}
