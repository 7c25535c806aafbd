/*
 * Field builds a labelled row whose button shows the current item; a click creates a fresh
 * ItemPicker popup anchored to that button. The popup lists a none row, then items split into
 * purchasable and factory-made sections, sorted first by whether the note marks them kept and then
 * by name. Typing filters rows by name or id and hides headers left empty; Enter picks the first
 * visible item, while Escape or a click on the bare backdrop closes. Picking stores the id,
 * removes the popup, then calls the pick callback, which in Field refills the button and forwards
 * the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// A searchable list of items with icons, so an item can be picked from a list
    /// rather than typed in as an id.
    /// </summary>
    internal sealed class ItemPicker
    {
        private UIRoot _ui;
        private readonly string _title;
        private readonly List<ItemDef> _items;
        private readonly Action<string> _onPick;
        /// <summary>
        /// Gives each item a subtitle line and a kept flag; kept items sort first and unkept ones
        /// get the picker-note-none class.
        /// </summary>
        private readonly Func<ItemDef, (string line, bool kept)> _note;

        private GameState Game => _ui.Game;

        /// <summary>
        /// Selected id, or null for none; used to highlight the matching row.
        /// </summary>
        private string _current;

        /// <summary>What the field shows: an icon and a name, or "(none)" for an empty choice.</summary>
        public static VisualElement Field(UIRoot ui, string label, string current,
            IEnumerable<ItemDef> items, Action<string> onPick,
            Func<ItemDef, (string line, bool kept)> note = null)
        {
            // Copied to a list once, so every popup opened later from this field enumerates the
            // same snapshot.
            var list = items.ToList();
            var row = Ui.Row("picker-field-row");
            row.Add(Ui.Text(label, "picker-label"));

            var button = Ui.Btn("", null, "picker-field");
            Fill(button, ui, current);
            button.clicked += () =>
            {
                // current is a captured local that the callback updates, so a later popup
                // highlights the last pick rather than the initial value.
                var picker = new ItemPicker(ui, label, current, list, id =>
                {
                    current = id;
                    Fill(button, ui, id);
                    onPick(id);
                }, note);
                picker.Open(button);
            };
            row.Add(button);
            return row;
        }

        private static void Fill(Button button, UIRoot ui, string id)
        {
            button.Clear();
            button.text = "";
            // A null id and an id not found in content both render as "(none)".
            if (id != null && ui.Game.Content.TryGetItem(id, out ItemDef item))
            {
                button.Add(Ui.Ignore(Ui.ItemIcon(item, 22)));
                button.Add(Ui.Ignore(Ui.Text(item.Name, "picker-field-name")));
            }
            else
            {
                button.Add(Ui.Ignore(Ui.Text("(none)", "picker-field-name", "muted")));
            }
            button.Add(Ui.Ignore(Ui.Text("▾", "picker-caret")));
        }

        private ItemPicker(UIRoot ui, string title, string current, IEnumerable<ItemDef> items, Action<string> onPick,
            Func<ItemDef, (string line, bool kept)> note)
        {
            _ui = ui;
            _title = title;
            _current = current;
            _items = items.ToList();
            _onPick = onPick;
            // Without a note function, subtitles come from stockroom counts via StockNote.
            _note = note ?? StockNote;
        }

        /// <summary>Default subtitle: what the player has banked of this part already.</summary>
        private (string line, bool kept) StockNote(ItemDef item)
        {
            int have = Game.Stockroom.Count(item.Id);
            // Holding 3 gives ("3 in stock", true); holding 0 gives ("none in stock", false).
            return (have > 0 ? $"{have} in stock" : "none in stock", have > 0);
        }

        // --- the popup ----------------------------------------------------

        private VisualElement _backdrop;
        private VisualElement _list;
        private TextField _search;
        /// <summary>
        /// Every item row in list order, used by the filter and by Enter; the none row is not
        /// included, so it is never filtered out.
        /// </summary>
        private readonly List<(VisualElement row, ItemDef def)> _rows = new List<(VisualElement, ItemDef)>();
        private readonly List<(Label header, List<VisualElement> rows)> _sections = new List<(Label, List<VisualElement>)>();

        private void Open(VisualElement anchor)
        {
            VisualElement host = _ui.RootElement;

            _backdrop = Ui.El("picker-backdrop");
            _backdrop.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Clicks inside the panel have a different target, so only a click on the bare
                // backdrop closes the popup.
                if (evt.target == _backdrop)
                {
                    Close();
                }
            });

            var panel = Ui.El("picker");
            _backdrop.Add(panel);

            var head = Ui.Row();
            head.Add(Ui.Text(_title, "picker-title"));
            head.Add(Ui.Spacer());
            head.Add(Ui.Btn("X", Close, "btn-small"));
            panel.Add(head);

            _search = new TextField { value = "" };
            _search.AddToClassList("picker-search");
            _search.textEdition.placeholder = "Search...";
            _search.RegisterValueChangedCallback(_ => ApplyFilter());
            // Registered for the trickle-down phase so Escape and Enter are handled before the
            // text field itself sees the key.
            _search.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
            panel.Add(_search);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("picker-list");
            _list = scroll.contentContainer;
            panel.Add(scroll);

            // Rows are built before the backdrop is attached to the host.
            Build();

            host.Add(_backdrop);

            Rect a = anchor.worldBound;
            // Tries to place the 340-wide panel with a 10 gap left of the anchor; if that lands
            // under 8, the panel aligns with the anchor's left edge instead, so an anchor at x 200
            // gives -150 and then 200.
            float left = a.xMin - 340 - 10;
            if (left < 8)
            {
                left = Mathf.Max(8, a.xMin);
            }
            panel.style.left = left;
            // Top starts 40 above the anchor, capped at host height minus 560 and floored at 8; a
            // 900-high host with the anchor at 700 gives min(660, 340) = 340.
            panel.style.top = Mathf.Max(8, Mathf.Min(a.yMin - 40, host.layout.height - 560));

            // So someone arriving by keyboard can filter straight away.
            _search.schedule.Execute(() => _search.Focus()).StartingIn(10);
        }

        private void Build()
        {
            // Clearing all three collections lets Build run again without duplicate rows or
            // sections.
            _list.Clear();
            _rows.Clear();
            _sections.Clear();

            // "None" reads as its own choice rather than an empty name.
            var none = Ui.Btn("", () => Pick(null), "picker-row");
            none.Add(Ui.Ignore(Ui.Text("(none)  clear the choice", "picker-name", "muted")));
            // The none row is highlighted when nothing is selected.
            none.EnableInClassList("picker-current", _current == null);
            _list.Add(none);

            // _note runs for each item here and again in Section, so the sort key and the subtitle
            // come from separate calls.
            List<ItemDef> ordered = _items
                .OrderBy(i => _note(i).kept ? 0 : 1)
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Parts you can buy come first, then what the factory makes: the two answers
            // to "what goes in here" deserve to read as different things.
            Section("Parts you buy", ordered.Where(i => i.Purchasable).ToList());
            // Section returns early on an empty list, so a group with no items gets no header.
            Section("Made in the factory", ordered.Where(i => !i.Purchasable).ToList());
        }

        private void Section(string title, List<ItemDef> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            var header = Ui.Text(title, "picker-section");
            _list.Add(header);
            var rows = new List<VisualElement>();
            foreach (ItemDef def in items)
            {
                ItemDef item = def;
                Button row = Ui.Btn("", () => Pick(item.Id), "picker-row");
                row.Add(Ui.Ignore(Ui.ItemIcon(item, 26)));

                row.Add(Ui.Ignore(Ui.Text(item.Name, "picker-name")));
                (string line, bool kept) note = _note(item);
                var sub = Ui.Ignore(Ui.Text(note.line, "picker-note"));
                sub.EnableInClassList("picker-note-none", !note.kept);
                row.Add(sub);

                // Highlights the row whose id matches the current choice.
                row.EnableInClassList("picker-current", item.Id == _current);

                _list.Add(row);
                rows.Add(row);
                _rows.Add((row, item));
            }
            // Each header is stored with its rows so ApplyFilter can hide it when all of them are
            // hidden.
            _sections.Add((header, rows));
        }

        private void ApplyFilter()
        {
            // The query is trimmed, and an empty query shows every row.
            string query = (_search.value ?? "").Trim();
            foreach ((VisualElement row, ItemDef def) in _rows)
            {
                // The id is matched with a space as well as an underscore so "tape a10" finds it.
                bool match = query.Length == 0
                             || def.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                             || def.Id.IndexOf(query.Replace(' ', '_'), StringComparison.OrdinalIgnoreCase) >= 0;
                // The name is matched against the raw query and the id against the query with
                // spaces turned into underscores, both ignoring case.
                row.style.display = match ? DisplayStyle.Flex : DisplayStyle.None;
            }
            foreach ((Label header, List<VisualElement> rows) in _sections)
            {
                // A section heading with nothing under it left looks like a bug.
                header.style.display = rows.Any(r =>
                    r.style.display != DisplayStyle.None) ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void OnKey(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Close();
                // Stops the key from reaching other handlers once the popup has closed.
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                (VisualElement row, ItemDef def) first = _rows.FirstOrDefault(r =>
                    r.row.style.display != DisplayStyle.None);
                // FirstOrDefault on a value tuple yields a null def when no row is visible, so
                // Enter then picks nothing but is still consumed.
                if (first.def != null)
                {
                    Pick(first.def.Id);
                }
                evt.StopPropagation();
            }
        }

        private void Pick(string id)
        {
            // Close runs before the callback, so the popup is already gone when the callback runs.
            _current = id;
            Close();
            _onPick(id);
        }

        private void Close()
        {
            // The null-conditional makes a repeated Close, such as after Pick, do nothing.
            _backdrop?.RemoveFromHierarchy();
            _backdrop = null;
        }
    }
}
