/*
 * Builds the in-game manual: a searchable list of topics grouped into chapters, shown as a
 * navigation column beside a scrolling content pane. Each Rebuild throws away and regenerates
 * every topic. The hand-written guide topics are always added, and reference topics for items,
 * recipes, buildings and research come from the loaded game's content only when a game exists.
 * Each topic keeps plain text, used for both searching and display, plus an optional callback that
 * draws richer content such as recipe cards and pictures. ShowCurrent redraws the pane from that
 * shared topic list, so Rebuild must have created the controls first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using CircuitTycoon.Sim;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The in-game manual: how to play and what everything does.
    /// </summary>
    internal sealed class HelpWindow : Window
    {
        /// <summary>
        /// Sets the order of the navigation buttons. A topic's chapter string must match one of
        /// these exactly to get a button. A topic with any other chapter can still turn up in
        /// search results.
        /// </summary>
        static readonly string[] Chapters =
        {
            "Quick start", "Controls", "Your factory", "Stock & selling", "Building by hand",
            "Belts & logistics", "Machines & ports", "How to make things", "Buildings",
            "Research", "Staff", "Orders, goals & reputation", "Money & time",
            "Tips & troubleshooting",
        };

        /// <summary>
        /// Static, so the chosen chapter is shared by every manual window and survives closing and
        /// reopening. Rebuild resets it when that chapter has no topics.
        /// </summary>
        static string _chapter = "Quick start";

        VisualElement _content;            // the scroll content container
        ScrollView _scroll;
        VisualElement _nav;
        TextField _search;
        /// <summary>
        /// Refilled from scratch on every Rebuild. It is the only source ShowCurrent draws from and
        /// searches.
        /// </summary>
        readonly List<Topic> _topics = new List<Topic>();

        /// <summary>
        /// One manual entry. Text is always searched, but it is drawn as a paragraph only when
        /// Extra is null; otherwise Extra draws the whole body.
        /// </summary>
        sealed class Topic
        {
            /// <summary>
            /// Chapter must match an entry in Chapters to be reachable from the navigation. Title
            /// is shown as the heading and is searched along with Text.
            /// </summary>
            public string Chapter, Title, Text;
            /// <summary>
            /// Receives the section element and adds its own children to it. When set, ShowCurrent
            /// does not draw Text itself.
            /// </summary>
            public System.Action<VisualElement> Extra;
        }

        /// <summary>
        /// Adds a manual-specific style class to the window root on top of the base window setup.
        /// </summary>
        public HelpWindow(UIRoot ui) : base(ui, "Manual", true) { Root.AddToClassList("window-manual"); }

        /// <summary>
        /// Can be null when no game is loaded. Rebuild skips the reference topics in that case, and
        /// the guide text falls back to fixed numbers.
        /// </summary>
        GameState Game => Owner.Game;

        /// <summary>
        /// Regenerates the topics and the whole layout, then shows the current chapter or search.
        /// Without a game, the chapters filled only by the reference (How to make things,
        /// Buildings, Research) get no button, because the loop skips chapters with no topics.
        /// </summary>
        public override void Rebuild()
        {
            // Both the body and the topic list are cleared so a second Rebuild does not add every
            // topic twice.
            Body.Clear();
            _topics.Clear();
            // The guide goes first, so within a chapter the hand-written topics come before the
            // generated ones.
            WriteGuide();
            if (Game != null) WriteReference();

            var layout = Ui.Row("manual");

            var side = Ui.El("manual-side");
            // The starting value is set in the initializer, before the change callback is
            // registered, so building the field does not trigger a redraw.
            _search = new TextField { value = "" };
            _search.AddToClassList("picker-search");
            _search.textEdition.placeholder = "Search the manual...";
            // Every keystroke redraws the pane. ShowCurrent then switches between chapter view and
            // search view depending on whether the trimmed text is empty.
            _search.RegisterValueChangedCallback(_ => ShowCurrent());
            side.Add(_search);
            _nav = Ui.El("manual-nav");
            side.Add(_nav);
            foreach (var chapter in Chapters)
            {
                // A chapter with no topics in this rebuild gets no button at all.
                if (_topics.All(t => t.Chapter != chapter)) continue;
                string c = chapter;
                // The loop variable is copied into c so each button's lambda keeps its own chapter
                // name. Clicking a button clears the search so the chapter view shows, then
                // redraws.
                _nav.Add(Ui.Btn(chapter, () => { _chapter = c; _search.value = ""; ShowCurrent(); }, "manual-chapter"));
            }
            layout.Add(side);
            // A chapter kept from a game that has no topics now goes back to the first one.
            if (_topics.All(t => t.Chapter != _chapter)) _chapter = Chapters[0];

            // _scroll and _content must both be assigned before ShowCurrent runs, because
            // ShowCurrent clears one and resets the other.
            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.AddToClassList("manual-content");
            _content = _scroll.contentContainer;
            layout.Add(_scroll);

            Body.Add(layout);
            // The first draw uses the chapter kept from earlier, or the first chapter if that one
            // no longer has topics.
            ShowCurrent();
        }

        /// <summary>
        /// Redraws the content pane from _topics. With an empty query it lists the selected
        /// chapter's topics in the order they were added; otherwise it lists every topic whose
        /// title or text contains the query, across all chapters.
        /// </summary>
        void ShowCurrent()
        {
            _content.Clear();
            // Scrolls back to the top so a new chapter or search result does not open partway
            // down.
            _scroll.scrollOffset = Vector2.zero;
            // The null checks let this run even if the search field is missing. Surrounding spaces
            // are trimmed, so a query of only spaces counts as no search.
            string query = _search?.value?.Trim() ?? "";
            // During a search no chapter button is highlighted. Otherwise only the button whose
            // label equals _chapter is highlighted, which works because the button text is the
            // chapter name itself.
            foreach (var b in _nav.Children().OfType<Button>())
                b.EnableInClassList("btn-selected", query.Length == 0 && b.text == _chapter);

            IEnumerable<Topic> shown;
            if (query.Length > 0)
            {
                // Matching is a case-insensitive substring test on Title or Text, so "SPEAK" finds
                // a topic that mentions "speakers". ToList fixes the result so the Any check and
                // the loop below read the same list.
                shown = _topics.Where(t => t.Title.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
                    || t.Text.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                _content.Add(Ui.Text("Search: \"" + query + "\"", "manual-h1"));
                // An empty result still shows the search heading, followed by a hint line.
                if (!shown.Any())
                {
                    _content.Add(Ui.Text("Nothing found. Try a shorter word.", "muted"));
                }
            }
            else
            {
                // Left unmaterialized; it is read once by the loop below.
                shown = _topics.Where(t => t.Chapter == _chapter);
                _content.Add(Ui.Text(_chapter, "manual-h1"));
            }
            foreach (var t in shown)
            {
                var section = Ui.El("manual-section");
                // Search results add the topic's chapter after the title in grey using a rich-text
                // colour tag, because they can come from any chapter.
                section.Add(Ui.Text(query.Length > 0 ? t.Title + "  <color=#8A96A0>(" + t.Chapter + ")</color>"
                                                     : t.Title, "manual-h2"));
                // Topics with an Extra callback are skipped here. Reference topics stuff extra
                // names into Text for searching, and that text should not be shown as a paragraph.
                if (!string.IsNullOrEmpty(t.Text) && t.Extra == null)
                    section.Add(Ui.Text(t.Text, "manual-p"));
                // Extra builds the rest of the section, such as icons, recipe cards and unlock
                // chips.
                t.Extra?.Invoke(section);
                _content.Add(section);
            }
        }

        /// <summary>
        /// Registers a topic. Text serves both as the searchable text and, when extra is null, as
        /// the displayed paragraph.
        /// </summary>
        void Add(string chapter, string title, string text, System.Action<VisualElement> extra = null)
        {
            _topics.Add(new Topic { Chapter = chapter, Title = title, Text = text, Extra = extra });
        }

        /// <summary>A topic that shows its text first, then whatever else.</summary>
        void AddWith(string chapter, string title, string text, System.Action<VisualElement> extra)
        {
            // ShowCurrent does not draw Text for topics that have an Extra, so this wrapper draws
            // the text itself before the caller's content. The text is also stored on the topic so
            // it stays searchable.
            Add(chapter, title, text, s =>
            {
                if (!string.IsNullOrEmpty(text)) s.Add(Ui.Text(text, "manual-p"));
                extra(s);
            });
        }

        /// <summary>A drawn picture for a building, kept in Assets/Resources/Manual/&lt;id&gt;.png, falling back to its icon.</summary>
        static Texture2D Picture(string buildingId)
        {
            // Tries the dedicated manual picture first, then the building's icon. It returns null
            // if neither resource exists, and callers check for that before adding an image.
            return Resources.Load<Texture2D>("Manual/" + buildingId)
                ?? Resources.Load<Texture2D>("Icons/" + buildingId);
        }

        /// <summary>
        /// Maps a port side to words as seen from the building: Down is the front, Up the back,
        /// Left the left side, and any other value the right side.
        /// </summary>
        internal static string Dir(Direction d) =>
            d == Direction.Left ? "left side" : d == Direction.Down ? "front" : d == Direction.Up ? "back" : "right side";

        /// <summary>
        /// The picture scales to fit the given box without distortion. It ignores the pointer, so
        /// clicks pass through to the elements under it.
        /// </summary>
        static VisualElement Image(Texture2D tex, float width, float height) =>
            new UnityEngine.UIElements.Image { image = tex, scaleMode = ScaleMode.ScaleToFit,
                style = { width = width, height = height }, pickingMode = PickingMode.Ignore };

        /// <summary>
        /// Both lookups fall back to the raw id when the content has no entry, so an unknown id
        /// still shows as text.
        /// </summary>
        string ItemName(string id) => Game.Content.TryGetItem(id, out var d) ? d.Name : id;
        string BuildingName(string id) => Game.Content.TryGetBuilding(id, out var d) ? d.Name : id;
        // A machine recipe names a machine class, so the card names the first building that runs it.
        string MachineName(RecipeDef r) => Game.Content.MachinesFor(r).FirstOrDefault()?.Name ?? r.Building;

        /// <summary>A recipe: the parts that go IN, an arrow,
        /// the thing that makes it (with its own picture), an arrow, and what comes OUT.</summary>
        VisualElement RecipeCard(RecipeDef r)
        {
            // A recipe counts as hand-built only when its building is exactly the string
            // "workbench". Every other recipe is labelled as a machine recipe.
            bool byHand = r.Building == "workbench";
            var card = Ui.El("manual-recipe");
            card.Add(Ui.Text(byHand ? "Build it by hand at the Workbench"
                                    : "Make it in a " + MachineName(r), "manual-recipe-title"));
            var line = Ui.Row("manual-recipe-line");

            var ins = Ui.El("manual-box", "manual-box-parts");
            ins.Add(Ui.Text("PARTS", "manual-box-label"));
            var parts = Ui.Row("manual-box-items");
            // Lists each input in recipe order, with its count shown by Chip.
            foreach (var i in r.Inputs) parts.Add(Chip(i.Item, i.Count));
            ins.Add(parts);
            line.Add(ins);

            line.Add(Ui.Text("→", "manual-op"));

            var mach = Ui.El("manual-box", "manual-box-machine");
            mach.Add(Ui.Text(byHand ? "BY HAND" : "MACHINE", "manual-box-label"));
            // The icon is loaded from the recipe's building string, not from the machine name
            // shown in the label. If no icon exists under that id, the box shows text only.
            var machPic = Resources.Load<Texture2D>("Icons/" + r.Building);
            if (machPic != null) mach.Add(Image(machPic, 44f, 44f));
            // CraftTicks is divided by 60 to show seconds with at most one decimal: 90 ticks shows
            // "1.5 s each", 120 shows "2 s each".
            mach.Add(Ui.Text(byHand ? "Workbench"
                                    : MachineName(r) + "\n" + (r.CraftTicks / 60f).ToString("0.#") + " s each", "manual-chip-label"));
            line.Add(mach);

            line.Add(Ui.Text("→", "manual-op"));

            var outs = Ui.El("manual-box", "manual-box-result");
            outs.Add(Ui.Text("MAKES", "manual-box-label"));
            foreach (var o in r.Outputs) outs.Add(Chip(o.Item, o.Count));
            line.Add(outs);
            card.Add(line);
            return card;
        }

        /// <summary>
        /// A small item badge: the icon when the item is known, plus a label such as "3 x Speaker",
        /// or just the name when the count is 1 or less.
        /// </summary>
        VisualElement Chip(string itemId, int count)
        {
            var chip = Ui.El("manual-chip");
            // An unknown item id gets no icon, and its label falls back to the raw id through
            // ItemName.
            if (Game.Content.TryGetItem(itemId, out var item))
                chip.Add(Ui.ItemIcon(item, 36));
            // The count prefix appears only for counts above 1, so single items read as a plain
            // name.
            chip.Add(Ui.Text((count > 1 ? count + " x " : "") + ItemName(itemId), "manual-chip-label"));
            return chip;
        }

        // ---------- the guide ----------

        void WriteGuide()
        {
            // The guide text is written even without a game. Each number read from Game?.Econ has
            // a fallback after ??, which is what the text shows when Game is null.
            Add("Quick start", "Your first hour",
                "You start with a small building, a workbench and a little cash. The plan: build boards by hand, sell them, " +
                "research automation, and grow into a factory that builds whole products on its own.\n\n" +
                "<b>1.</b> Click the <b>Workbench</b> and press <b>Order parts for 5</b>. Parts arrive in your stockroom after a short delivery.\n" +
                "<b>2.</b> Click the Workbench again and <b>Start building</b>: drag each part onto its outline, then solder every joint (click the pads, or hold the mouse and sweep across them).\n" +
                "<b>3.</b> Open <b>Storage (I)</b> and <b>Sell</b> your boards. Prices drop if you flood the market, and recover over time.\n" +
                "<b>4.</b> After three hand-built boards (your first goal), open <b>Research (T)</b> and research <b>Basic Automation</b>: the <b>Simple Assembler</b> and your first machine recipe, speakers.\n" +
                "<b>5.</b> Build your first line: place the assembler anywhere on the floor (leave a tile free round it), order its parts from the supplier, and hire a <b>Material Handler</b>. They cart parts from the stock room into the machine's hoppers and the speakers back out. That's a line. Belts, docks and shipping ports come later, for parts you use by the dozen.\n" +
                "<b>6.</b> Keep going: board lines (through-hole, then surface-mount), modules, then whole products (LED lamps, calculators, radios) on bigger assembly stations. The <b>Goals</b> panel always points at the next step.\n\n" +
                "Tip: the step-by-step tutorial can be switched on from the start screen when you begin a new game.");

            Add("Quick start", "Where things are",
                "Top bar: your day and time and cash, then the speed buttons and the menus: Parts Supplier (P), Storage (I), Market (K), Research (T), Finance (F), Staff (J), Customer Orders (O), Reputation (the medal: hover for your level and perks), Walk (V), Save/Load, this Manual (F1) and Setup (F10).\n" +
                "Under it, the stockroom strip shows what's in stock. Left: your goals. Bottom: the build bar, by category (Tab cycles categories, 1-9 picks). Click any building to open its panel on the right.");

            Add("Controls", "Camera",
                "<b>WASD</b> or the arrow keys pan (hold <b>Shift</b> to go faster). <b>Middle-drag</b>, or left-drag on empty floor, also pans.\n" +
                "<b>Right-drag</b> rotates and tilts. The <b>mouse wheel</b> zooms. The compass (bottom left) shows north.\n" +
                "Zoomed in, the walls nearest the camera drop so you can see inside.");

            Add("Controls", "Building",
                "Pick a building in the build bar, then click to place it. <b>R</b> rotates before placing (<b>Shift+R</b> the other way). Drag to lay a run of belts or inserters. Right-click or <b>Esc</b> stops building.\n" +
                "On placed buildings: <b>R</b> rotates and <b>M</b> moves the one under the cursor (free: it keeps its settings and contents), <b>H</b> pauses or resumes it, <b>Del</b> removes it (full refund). <b>X</b> toggles demolish mode.\n" +
                "<b>Shift+drag</b> selects a group (Shift+click adds or removes); then M moves, R rotates and Del removes them all.");

            Add("Controls", "Time and windows",
                "<b>Space</b> pauses, <b>+</b> / <b>-</b> change speed (1x, 2x, 3x).\n" +
                "P Parts Supplier, I Storage, K Market, T Research, F Finance, J Staff, O Orders, F1 Manual, F10 Setup, F5 quicksave, F9 quickload, Esc closes a window. While you type in a text box, these keys are off.");

            Add("Controls", "Walking around",
                "<b>V</b> (or the boot button) walks around in first person from where the pointer is: WASD to walk, the mouse to look, Space to jump, V again to go back to the overhead view.");

            Add("Your factory", "Land and walls",
                "Your factory is the land you own, walled in. Plots for sale next to it are outlined with a dashed blue line; click one to buy it (each plot costs more than the last). Land can't grow south: the highway is there.\n" +
                "Buying land moves the walls out. Loading docks and shipping ports left inside stop working until you move them (M) to the new edge. Rent is charged daily for every plot.\n" +
                $"Each side of a plot (12 tiles of outside wall) has room for <b>{Game?.Econ.DocksPerPlotSide ?? 1} loading dock</b>, " +
                "so wall space is precious: give the dock to a line's busiest parts, and feed the rest from storage containers that material handlers fill. Shipping ports aren't limited.");

            Add("Your factory", "The stock room",
                "Every factory has a 3 x 3 <b>stock room</b> in its north-west corner, where your stock is kept. It can't be moved or demolished; when you buy land that moves the north-west corner, it moves there on its own. " +
                "Trucks load at its roller door to take stock to your warehouse in town, and bring it back.\n" +
                $"It holds <b>{Game?.Econ.StockRoomCapacity ?? 2500:N0} items</b>, counting deliveries on the way. When it's full, " +
                "supplier orders and warehouse returns are refused and handlers stop bringing goods back from output containers, so lines back up. Keep it moving: sell finished goods, send spare parts to the warehouse, ship a line's output straight out through a shipping port, and have a line's heaviest parts delivered to a loading dock instead.");

            Add("Your factory", "Roads and trucks",
                "A two-lane road runs round your walls and joins the highway. Supply trucks drop parts at your loading docks (or the front entrance), shipping trucks collect from your shipping ports, and transfer trucks run between the warehouse and the stock room or a loading dock. Click a truck to see what it carries and where it's going.");

            Add("Your factory", "The town and your warehouse",
                "The town across the street has shops, offices, houses and your <b>warehouse</b> at the west end of the main street. Hover over the warehouse and its roof lifts so you can see the racks; they fill up as you store stock. Click it to open its tab in Storage.");

            Add("Stock & selling", "The stockroom",
                "Parts you order from the Parts Supplier (P), boards you build by hand, and anything brought back from the warehouse go into the <b>stockroom</b>. " +
                "The workbench builds from it and prototypes wait there. Loading docks <b>don't</b> take from it: to get stock-room parts onto the floor, give a storage container an item filter and hire a <b>material handler</b>, who carts them over. The strip under the top bar shows what's in stock; <b>Storage (I)</b> lists it all.");

            // When Game is null the whole division is null and the fallback of 10 is used.
            // Likewise the discount fallback 0.1 times 100 formats as "10", so the text reads "10%
            // off".
            Add("Stock & selling", "Buying parts",
                "The <b>Parts Supplier (P)</b> sells raw parts only. Orders arrive on the next delivery run (at least " +
                (Game?.Econ.DeliveryTicks / 60 ?? 10) + " s). Orders of " + (Game?.Econ.BulkDiscountQuantity ?? 50) + "+ " +
                "get " + ((Game?.Econ.BulkDiscount ?? 0.1) * 100).ToString("0") + "% off. Anything the factory can make (a speaker, any board, " +
                "a module, a product) can't be bought: you make it.\n" +
                "A loading dock with <b>Auto-buy</b> on orders its own parts when they run low, and the supply truck brings them straight to that dock (not the stockroom). That's handy but dearer: dock deliveries get no bulk discount and cost " +
                Money.Format(Game?.Econ.DockDeliveryFee ?? Money.Dollars(4)) +
                " extra each. Bulk orders to the stockroom, carted out by handlers, are the cheap way to feed a line.");

            // The surplus fraction is multiplied by 100 and formatted with no decimals, so the 0.5
            // fallback reads "50%".
            Add("Stock & selling", "Selling",
                $"Sell from <b>Storage (I)</b> (Sell 1, 10 or all), or put finished goods on a belt into a <b>Shipping Port</b>: a truck " +
                $"comes for every {Game?.Econ.ShipmentSize ?? 40} items (or after a while) and you're paid when it drives off. " +
                "Prices fall as you sell a lot of one thing and recover over the next day: spread your sales across products. The <b>Market (K)</b> shows today's prices. Raw parts and half-built boards only sell back as surplus, at " +
                ((Game?.Econ.SurplusBuyback ?? 0.5) * 100).ToString("0") + "% of their parts cost.");

            Add("Stock & selling", "The warehouse",
                $"Your warehouse in town holds {Game?.Econ.WarehouseCapacity ?? 10000:N0} items. On the <b>Storage (I)</b> Stockroom tab, " +
                "<b>To warehouse</b> trucks an item there (up to 100 a truck); the <b>Warehouse</b> tab brings it back. A shipping port can also be set to <b>Send to warehouse</b> instead of selling: it then takes anything, parts too. A loading dock with <b>Bring stock from the warehouse</b> ticked has its items trucked over from there.");

            Add("Building by hand", "The workbench",
                "Click a workbench, choose what to build and press <b>Start building</b> (the parts come out of stock). Drag each part from the tray onto its outline, then solder every joint: click the copper pads, or hold the mouse down and sweep across them. Closing the window early gives the parts back.\n" +
                "<b>Order parts for 5</b> orders what five builds need. Research needs a few hand-built boards first, and new products need hand-built <b>prototypes</b>.");

            Add("Building by hand", "Assemblers at the workbench",
                "Hire an <b>assembler</b> (Staff, J), then click a workbench and pick them and what to build: they work nonstop from stockroom parts, and a progress bar floats over the bench. More workbenches, more assemblers.");

            Add("Belts & logistics", "Belts",
                "Belts carry items in two lanes. Drag to lay a run; it turns corners as you drag. A belt that runs into the side of another loads onto that belt's near lane. Items wait at the end of a belt until something takes them.\n" +
                "Click a belt for <b>Clear this belt</b> or <b>Clear whole line</b>: everything on it goes back to the stockroom.\n" +
                "Feed a belt with one item per lane (a dock's left and right lanes) and it can back up without jamming; a belt with mixed items on one lane can stall when the item a machine needs is stuck behind others.");

            Add("Belts & logistics", "Underground belts",
                "An underground entrance and its exit carry a belt under other buildings for a few tiles. Place the entrance, then the exit further along facing the same way; they pair up on their own.");

            Add("Belts & logistics", "Splitters",
                "Two belts in, two belts out. Items alternate between the outputs (lanes are kept). A <b>filter</b> sends one item to a chosen side and everything else to the other; a <b>priority</b> fills one output first.");

            Add("Belts & logistics", "Inserters",
                "An arm that takes from the tile behind it and drops on the tile in front: from a belt into a machine, a machine onto a belt, into or out of a container. The <b>filter inserter</b> only moves the item you pick. Machines with belt ports often don't need inserters at all.");

            Add("Belts & logistics", "Loading docks",
                "Put a dock against the outside wall, facing in, and pick an item for each lane (the item picker has a search box). Each side of a plot takes only one dock. A dock only sends out what trucks deliver to it: tick <b>Auto-buy parts from the supplier</b> for raw parts, and <b>Bring stock from the warehouse</b> for things you make (or parts you've stored there). When an item runs low, " +
                (Game?.Econ.AutoBuyBatch ?? 50) + " more come, from the warehouse first. Docks never take from the stockroom, and " +
                "nothing goes back in through a dock: a belt that runs into one just stops.");

            Add("Belts & logistics", "Shipping ports",
                "A shipping port touches the outside wall. Run finished goods into it by belt or inserter; trucks collect them. Set it to <b>Sell</b> (paid at market price) or <b>Send to warehouse</b> (stored in town).");

            Add("Belts & logistics", "Storage containers",
                "A container holds 100 items. Belts run in at its back and sides, and it unloads onto a belt leading away from its doors, so it works as a buffer in the middle of a line. Inserters can load and unload it too, and it can be set to only accept one item. The gauge on its doors shows how full it is.\n" +
                $"Give a container an item filter and your <b>material handlers</b> keep it topped up from the stockroom, {Game?.Econ.CartLoad ?? 50} at a time: the way to get stock-room parts (like solder you ordered) into a line.\n" +
                "Tick <b>Handlers take it to the stock room</b> and it's an <b>output container</b>: end a line's belt in it, and handlers cart what it collects back to the stockroom, where finished goods can be sold and parts wait for the next line. With containers in and a container out, a line can sit anywhere on the floor.");

            Add("Machines & ports", "Two kinds of machine",
                "<b>Board lines</b> make circuit boards from a bare PCB, parts and solder in one step: the <b>THT Board Line</b> does through-hole boards (it inserts the parts and wave-solders them), and the <b>SMT Board Line</b> does surface-mount boards too (paste, pick-and-place and reflow), half as fast again. <b>Assembly stations</b> put parts, boards and modules together: the <b>Simple Assembler</b> takes up to three kinds of part, the <b>Assembly Bench</b> five, and the <b>Final Assembly Station</b> any number, each faster than the last. A bigger machine runs everything a smaller one does.");

            // The hopper size and the output limit in this text are a fixed 100 written into the
            // string, not values read from the game's economy settings.
            Add("Machines & ports", "Recipes and hoppers",
                $"Each machine runs one recipe at a time: pick it in the machine's panel (a machine with only one recipe picks it " +
                "itself). Every part the recipe uses has a <b>hopper</b> that holds " + 100 + "; the machine starts when it " +
                "has every part, and stops once " + 100 + " finished items are waiting, so something always has to take " +
                "its output away. The light over it: green working, amber waiting for parts, red no recipe, blue paused.");

            Add("Machines & ports", "Feeding a machine",
                "The simplest way: tick <b>Material handlers supply it</b> (it's on by default) and your handlers fill the hoppers from the stock room and cart finished items back. The fast way, for parts used by the dozen: a belt. Every machine follows one rule: a belt into <b>any tile of its back or sides</b> fills a hopper, and <b>every tile along its front</b> puts finished items on a belt leading away (its ghost shows green IN and orange OUT arrows, and they turn with it). A belt into the front just stops. Inserters work on any side too.");

            Add("Staff", "Hiring",
                "<b>Staff (J)</b> lists applicants (a new batch every few days). Hiring pays the first day's wage up front; wages are paid daily. <b>Assemblers</b> build at workbenches, <b>engineers</b> speed up research, and <b>material handlers</b> push a cart between the stockroom, the machines and storage containers. Staff earn stars as they work: faster work, higher wages.");

            // The cart load uses the same Econ value, with the same fallback of 50, as the storage
            // container topic.
            Add("Staff", "Material handlers",
                $"A handler waits by the stockroom. When a machine's hopper is half down (or a storage container with an item " +
                $"filter is low) and the stockroom has that part, they load up to {Game?.Econ.CartLoad ?? 50} on their cart, push " +
                "it over (stepping over belts, going round machines), unload, and walk back. They also cart finished items away from machines and empty output containers into the stockroom. Whichever job is most urgent goes first (a hopper that's run dry, the fullest output), and goods a customer order is waiting for are fetched straight away. A machine or container they can't reach (boxed in) is skipped: its panel says so. More handlers, more trips. The Staff window shows what each one is doing.\n" +
                "Machines can go anywhere on the floor with handlers feeding them; keep an aisle round each one so the carts can reach it. Belts and docks are for the few parts a line eats by the dozen.");

            Add("Orders, goals & reputation", "Customer orders",
                "<b>Orders (O)</b> offers fixed-price jobs: a number of items by a deadline, paid above market price, with a bonus for finishing. Accept one and anything of that item you sell goes to the order first. Miss the deadline and you lose reputation.\n\n" +
                "Accepted orders show in the <b>Orders</b> panel under your goals: how many are delivered, who wants them and the time left (red when under half a day).");

            Add("Orders, goals & reputation", "Goals",
                "The Goals panel shows three goals at a time, from your first hand-built board to an electronics empire. Each pays a cash reward and some reputation, and points at the next thing worth doing.");

            Add("Orders, goals & reputation", "Reputation",
                "Delivering orders on time and finishing goals raises your reputation; missed orders lower it. Each level (Small Building Startup, Local Supplier, Regional Supplier, Trusted Manufacturer, National Brand, Industry Leader, Electronics Empire) brings more and better orders, premium clients who pay more, a bigger loan limit and lower interest.");

            Add("Money & time", "Days, rent and the loan",
                "A day passes every few minutes. Each day you pay rent on your plots, staff wages and interest on any loan you take. <b>Finance (F)</b> shows today's numbers, past days, and lets you borrow or repay.");

            Add("Money & time", "Bankruptcy",
                $"If you end {Game?.Econ.BankruptcyDays ?? 7} days in a row below $0, the company goes bankrupt. Keep an eye on the " +
                "daily report, and borrow before you run dry.");

            Add("Money & time", "Saving",
                "The game saves itself every day (autosave). F5 quicksaves and F9 quickloads; the start screen can continue from either.");

            Add("Tips & troubleshooting", "A machine isn't working",
                "Amber light: it's missing an input. Click it to see which, then check the belt reaches one of its green IN ports (or that an inserter feeds it). Red light: pick a recipe. Not starting although everything's there: its output is full; make sure its OUT port (or an inserter) leads away.");

            Add("Tips & troubleshooting", "A belt is jammed",
                "Items wait at the end of a belt until something takes them. Keep one item per lane, end a mixed belt in a storage container to catch the leftovers, or click the belt and <b>Clear whole line</b>.");

            Add("Tips & troubleshooting", "A dock or port stopped",
                "It isn't on an outside wall any more (you bought land past it): move it (M) to the new edge. A dock sharing a plot side with another (from an older save) stops too: move it to a free side. Or a dock has run out: turn on auto-buy, or have it brought from the warehouse (and check the warehouse has some).");

            Add("Tips & troubleshooting", "Running out of money",
                "Sell what's in stock, spread sales across products (prices fall when you sell a lot of one thing), take an order, or borrow in Finance (F). Pause machines you don't need (H).");
        }

        void WriteReference()
        {
            var db = Game.Content;

            // Called only when Game is not null, so db is taken from the loaded game without a
            // null check.
            Add("How to make things", "Reading the recipes",
                "Each recipe reads left to right: the PARTS it uses (with how many), the MACHINE that makes it (and how long one takes), and what it MAKES. " +
                "Some things can be made more than one way, for example by hand at the workbench, or by machine once you've researched it.");

            // Every item id that appears as the output of any recipe, without duplicates. Items in
            // these categories that nothing makes are left out of the recipe chapter.
            var made = db.Recipes.SelectMany(r => r.Outputs.Select(o => o.Item)).Distinct().ToList();
            // The category order sets the topic order inside the chapter: all products, then
            // modules, then boards, each sorted by name.
            foreach (var cat in new[] { ItemCategory.Product, ItemCategory.Module, ItemCategory.Board })
            {
                foreach (var item in db.Items.Where(i => i.Category == cat && made.Contains(i.Id)).OrderBy(i => i.Name))
                {
                    // makes covers every recipe that outputs this item, such as a workbench recipe
                    // and a machine recipe. uses covers every recipe that takes it as an input.
                    var makes = db.Recipes.Where(r => r.Outputs.Any(o => o.Item == item.Id)).ToList();
                    var uses = db.Recipes.Where(r => r.Inputs.Any(i => i.Item == item.Id)).ToList();
                    // This text is only a search index: the description, then each making recipe's
                    // machine name and input names. It lets a search for a part name find every
                    // item that needs it.
                    string text = item.Description + " " + string.Join(" ", makes.Select(r =>
                        MachineName(r) + " " + string.Join(" ", r.Inputs.Select(i => ItemName(i.Item)))));
                    // The lambda captures item, makes and uses, so the card is built each time the
                    // topic is shown, not when the topic is registered.
                    Add("How to make things", item.Name, text, s =>
                    {
                        var top = Ui.Row("manual-item-head");
                        top.Add(Ui.ItemIcon(item, 56));
                        var blurb = Ui.El("grow");
                        blurb.Add(Ui.Text(item.Description, "manual-p"));
                        // A price line is shown only for sellable items.
                        if (item.Sellable) blurb.Add(Ui.Text("Sells for about " + Money.Format(item.SellPrice) + ".", "good"));
                        top.Add(blurb);
                        s.Add(top);

                        // The count line appears only when there are at least two recipes; a
                        // single recipe gets its card without a heading.
                        if (makes.Count > 1)
                            s.Add(Ui.Text($"There are {makes.Count} ways to make it:", "manual-fact"));
                        foreach (var r in makes)
                            s.Add(RecipeCard(r));

                        // Lists the distinct outputs of every recipe that consumes this item, so
                        // an item used by two recipes that make the same product names that
                        // product once.
                        if (uses.Count > 0)
                            s.Add(Ui.Text("Used in: " + string.Join(", ",
                                uses.SelectMany(u => u.Outputs).Select(o => ItemName(o.Item)).Distinct()), "manual-p"));
                    });
                }
            }

            // things you buy and don't make
            var raw = db.Items.Where(i => i.Purchasable).OrderBy(i => i.Name).ToList();
            // Names every purchasable item in one topic. Its Text is the list of names, so
            // searching for a part finds this topic.
            Add("How to make things", "Parts you buy", string.Join(" ", raw.Select(i => i.Name)), s =>
            {
                s.Add(Ui.Text("Raw parts come from the Parts Supplier (P).", "manual-p"));
                foreach (var item in raw)
                {
                    var row = Ui.Row("manual-row");
                    row.Add(Ui.ItemIcon(item, 30));
                    row.Add(Ui.Text(item.Name, "manual-row-name"));
                    row.Add(Ui.Text(Money.Format(item.BuyPrice), "manual-row-note"));
                    // For each part, the distinct names of everything made from it. A part no
                    // recipe uses gets an empty note.
                    var uses = db.Recipes.Where(r => r.Inputs.Any(i => i.Item == item.Id))
                        .SelectMany(r => r.Outputs).Select(o => ItemName(o.Item)).Distinct().ToList();
                    row.Add(Ui.Text(uses.Count > 0 ? "for " + string.Join(", ", uses) : "", "manual-row-uses"));
                    s.Add(row);
                }
            });

            // the buildings
            foreach (var def in db.Buildings)
            {
                // Takes the first research project that unlocks this building. Only that one is
                // named, even if several projects unlock it.
                var unlocker = db.ResearchProjects.FirstOrDefault(r => r.UnlockBuildings.Contains(def.Id));
                // The checks are taken in order, so a stock counter always reads as built in, even
                // if it is also in the starting list or unlocked by research. A building matching
                // none of the three gets an empty string, and the card then shows no unlock line.
                string unlockText = def.Kind == BuildingKind.StockCounter ? "Built into every factory."
                    : db.StartingBuildings.Contains(def.Id) ? "Available from the start."
                    : unlocker != null ? "Unlocked by research: " + unlocker.Name + "." : "";
                string portsText = PortsText(def);
                // Recipes run by this building, from RecipesFor. An empty list means the card has
                // no Makes section.
                var alsoMakes = db.RecipesFor(def.Id).ToList();
                // Used for searching only. The card draws the description, unlock text and port
                // text as separate lines.
                string text = def.Description + " " + unlockText + " " + portsText;

                // Every building in the content gets a topic, in the order the content lists them.
                Add("Buildings", def.Name, text, s =>
                {
                    var top = Ui.Row("manual-building");
                    var picture = Picture(def.Id);
                    // The large picture is skipped when neither the manual picture nor the icon
                    // exists. The facts column then fills the row alone.
                    if (picture != null) top.Add(Image(picture, 300, 196));
                    var facts = Ui.El("grow");
                    facts.Add(Ui.Text(def.Description, "manual-p"));
                    // The cost is added only when it is above zero, so free buildings show just
                    // their size, for example "Size 3 x 2 tiles".
                    facts.Add(Ui.Text($"Size {def.Width} x {def.Height} tiles" +
                                      (def.Cost > 0 ? "   ·   Costs " + Money.Format(def.Cost) : ""), "manual-fact"));
                    if (unlockText.Length > 0) facts.Add(Ui.Text(unlockText, "manual-fact"));
                    if (portsText.Length > 0) facts.Add(Ui.Text(portsText, "manual-fact"));
                    top.Add(facts);
                    s.Add(top);

                    if (alsoMakes.Count > 0)
                    {
                        s.Add(Ui.Text("Makes:", "manual-fact"));
                        foreach (var r in alsoMakes)
                            s.Add(RecipeCard(r));
                    }
                });
            }

            // research
            Add("Research", "How research works",
                "Open Research (T) and start a project: you pay up front and it finishes after the listed time (engineers make it faster). Only one project runs at a time. Some need hand-built boards first; new products need hand-built prototypes before they finish. Cancelling refunds half the cost.");

            // One topic per research project, in content order, after the general explanation
            // topic.
            foreach (var r in db.ResearchProjects)
            {
                // Duration is shown in days at 10800 ticks per day: 21600 ticks shows "2", and
                // 16200 shows "1.5".
                float days = r.DurationTicks / 10800f;
                // Prerequisite ids are shown by project name, falling back to the id when no
                // project has that id.
                var needs = r.Prerequisites.Select(p =>
                    db.ResearchProjects.FirstOrDefault(x => x.Id == p)?.Name ?? p).ToList();

                // Search text only: the names of the unlocked buildings and recipes. An unknown
                // recipe id falls back to the id.
                string unlocks = string.Join(" ", r.UnlockBuildings.Select(BuildingName))
                               + " " + string.Join(" ", r.UnlockRecipes.Select(id =>
                                   db.TryGetRecipe(id, out var rd) ? rd.Name : id));
                Add("Research", r.Name, r.Description + " " + unlocks, s =>
                {
                    s.Add(Ui.Text(r.Description, "manual-p"));
                    s.Add(Ui.Text("Costs " + Money.Format(r.Cost) + "   ·   takes " + days.ToString("0.#") + " day(s)" +
                                  (needs.Count > 0 ? "   ·   needs " + string.Join(", ", needs) : ""), "manual-fact"));
                    if (r.RequiredHandCrafts > 0)
                        s.Add(Ui.Text("Build " + r.RequiredHandCrafts + " boards by hand first.", "manual-fact"));
                    // The prototype line appears only when the prototype recipe id resolves. It
                    // names that recipe's first output.
                    if (r.PrototypeRecipe != null && db.TryGetRecipe(r.PrototypeRecipe, out var proto))
                        s.Add(Ui.Text("Needs " + r.PrototypeCount + " hand-built " + ItemName(proto.Outputs[0].Item) + " to finish.", "manual-fact"));
                    var unlocked = Ui.Row("manual-unlocks");
                    // One chip per unlocked building, with its icon when one exists and its name
                    // falling back to the id.
                    foreach (var b in r.UnlockBuildings)
                    {
                        var box = Ui.El("manual-chip");
                        var pic = Resources.Load<Texture2D>("Icons/" + b);
                        if (pic != null) box.Add(Image(pic, 48, 48));
                        box.Add(Ui.Text(BuildingName(b), "manual-chip-label"));
                        unlocked.Add(box);
                    }
                    // Unlocked recipes appear as chips of what they make, each with count 1 so no
                    // count prefix is shown. Recipe ids that do not resolve are skipped.
                    foreach (var id in r.UnlockRecipes)
                    {
                        if (!db.TryGetRecipe(id, out var rd)) continue;
                        foreach (var o in rd.Outputs)
                            unlocked.Add(Chip(o.Item, 1));
                    }
                    // The heading and row are added only when at least one building or recipe chip
                    // was made.
                    if (unlocked.childCount > 0)
                    {
                        s.Add(Ui.Text("Unlocks:", "manual-fact"));
                        s.Add(unlocked);
                    }
                });
            }
        }

        /// <summary>
        /// Summarises a building's belt ports as counts plus the distinct sides they are on. For
        /// example, inputs on the left, left and back with one output at the front give "Belt
        /// ports: 3 in (left side, back), 1 out (front)."
        /// </summary>
        static string PortsText(BuildingDef def)
        {
            // Buildings with no port list, or an empty one, get an empty string, and callers treat
            // that as "no port line".
            if (def.Ports == null || def.Ports.Count == 0) return "";
            // Distinct keeps each side in the order it first appears, so the sides are listed in
            // port order, not in a fixed order.
            var inSides = def.Ports.Where(p => !p.Output).Select(p => Dir(p.Side)).Distinct();
            var outSides = def.Ports.Where(p => p.Output).Select(p => Dir(p.Side)).Distinct();
            // The counts include every port, while the side lists drop repeats. Three ports on two
            // sides therefore read as "3 in" with two sides listed.
            int ins = def.Ports.Count(p => !p.Output), outs = def.Ports.Count(p => p.Output);
            return $"Belt ports: {ins} in ({string.Join(", ", inSides)}), {outs} out ({string.Join(", ", outSides)}).";
        }
    }
}
