/*
 * Builds and keeps current the sidebar panel for whatever is selected: one building, a truck, an
 * item or a group of buildings. Each Show method clears Root, creates the controls once, and
 * stores in _refresh a closure that rewrites only the live text and bars. Refresh runs that
 * closure, and for building views it first checks that the game still holds the same entity under
 * its Id. The per-type Build methods run inside Show before the shared action row, each setting
 * _refresh, which Show and WatchBenchStaff may then wrap with further steps. Edits go to GameState
 * setters whose result carries Ok and Error, failures become warning toasts, and many edits call
 * Show again to rebuild from fresh state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Logistics;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Game.UI
{
    /// <summary>The sidebar panel for the selected building, truck, item or group. There is no observer system:
    /// this panel re-reads the current game state when something is selected and on every Refresh.</summary>
    internal sealed class Inspector
    {
        /// <summary>
        /// Owning UI root: the source of the game state, the Build controller used for selection,
        /// toasts and window opening.
        /// </summary>
        private readonly UIRoot _ui;
        /// <summary>
        /// The container that all panel content is added to and that is cleared on every Show call;
        /// hidden while nothing is selected.
        /// </summary>
        public readonly VisualElement Root;
        /// <summary>
        /// The building last passed to Show; null for truck, item and group views, which makes
        /// Refresh skip its identity check.
        /// </summary>
        private Entity _entity;
        /// <summary>
        /// The live-update closure for the current view, replaced by each Show method; null when
        /// the view has nothing that changes.
        /// </summary>
        private Action _refresh;

        /// <summary>
        /// Root starts hidden and stays hidden until one of the Show methods fills it.
        /// </summary>
        public Inspector(UIRoot ui)
        {
            _ui = ui;
            Root = Ui.El("panel", "inspector");
            Ui.Show(Root, false);
        }

        private GameState Game => _ui.Game;

        /// <summary>
        /// A null entity only clears and hides the panel. Otherwise the title row, description,
        /// per-type editor and action row are added in that order, and Refresh then fills the live
        /// values.
        /// </summary>
        public void Show(Entity e)
        {
            _entity = e;
            // Cleared before the builders run because the pause wrapper below chains onto whatever
            // _refresh holds; a leftover closure from the previous view would otherwise run
            // against elements that were just removed.
            _refresh = null;
            Root.Clear();
            Ui.Show(Root, e != null);
            if (e == null) return;

            var title = Ui.Row();
            title.Add(Ui.Text(e.Def.Name, "title"));
            title.Add(Ui.Spacer());
            title.Add(Ui.Btn("X", () => _ui.Build.Select(null), "btn-small"));
            Root.Add(title);
            Root.Add(Ui.Text(e.Def.Description, "muted"));

            // Docks and sell ports need a spot on an outside wall; this only adds a warning line
            // when Game.IsAtOutsideWall reports false.
            if (e is LoadingDock || e is SellPort)
                if (!Game.IsAtOutsideWall(e))
                    Root.Add(Ui.Text("Stopped: this isn't on an outside wall any more. Move it (M) to the edge of your land.", "bad"));

            // Dispatch on the runtime type: the first matching case builds the editor and sets
            // _refresh. An entity with no matching case gets only the title, description and
            // action row.
            switch (e)
            {
                case Machine m: BuildMachine(m); break;
                case LoadingDock d: BuildDock(d); break;
                case Inserter i: BuildInserter(i); break;
                case Splitter s: BuildSplitter(s); break;
                case SellPort p: BuildPort(p); break;
                case StorageCrate st: BuildStorage(st); break;
                case BeltEntity b: BuildBelt(b); break;
                case StockRoomEntity: BuildStockRoom(); break;
                case WorkbenchEntity wb:
                    // The workbench gets a button for hand building plus the assembler editor,
                    // which sets _refresh and wraps it with a roster watch.
                    Root.Add(Ui.Btn("Open workbench (build by hand)", () => _ui.OpenWindow(new WorkbenchWindow(_ui)), "btn-primary"));
                    BuildBenchStaff(wb);
                    break;
            }

            var actions = Ui.Row();
            actions.style.marginTop = 10;
            actions.style.flexWrap = Wrap.Wrap;
            // The click only asks Build to toggle the pause; the label and highlight follow on the
            // next Refresh, because the wrapper runs the editor's own closure first and then
            // UpdatePause.
            if (e.IsPausable)
            {
                var pause = Ui.Btn("", () => _ui.Build.TogglePause(e), "btn-small");
                actions.Add(pause);
                var refreshBefore = _refresh;
                void UpdatePause() { pause.text = e.Paused ? "Resume (H)" : "Pause (H)"; pause.EnableInClassList("btn-selected", e.Paused); }
                UpdatePause();
                _refresh = () => { refreshBefore?.Invoke(); UpdatePause(); };
            }
            // The stock room can't be rotated, moved or demolished, so it gets no such buttons.
            if (!(e is StockRoomEntity))
            {
                actions.Add(Ui.Btn("Rotate (R)", () => _ui.Build.RotateBuilding(e, true), "btn-small"));
                actions.Add(Ui.Btn("Move (M)", () => _ui.Build.StartMove(e), "btn-small"));
                actions.Add(Ui.Spacer());
                // The refund is Def.Cost times DemolishRefund, cut to a whole number by the cast:
                // cost 251 at 0.5 gives 125.5, shown as 125. After removal, the next Refresh finds
                // the Id no longer maps to this entity and closes the panel.
                actions.Add(Ui.Btn("Demolish (refund " + Money.Format((long)(e.Def.Cost * Game.Econ.DemolishRefund)) + ")", () => Game.Remove(e.Origin), "btn-danger", "btn-small"));
            }
            Root.Add(actions);
            // Run once now so the live fields are filled as soon as the panel appears.
            Refresh();
        }

        /// <summary>Delivery and shipping trucks: where they are heading and what they are carrying.</summary>
        public void ShowTruck(Truck truck)
        {
            // With no entity set, Refresh calls the closure directly; the closure closes the panel
            // itself once the truck is finished.
            _entity = null;
            Root.Clear();
            Ui.Show(Root, true);

            var head = Ui.Row();
            head.Add(Ui.Text(truck.Shipping ? "Shipping Truck" : "Supply Truck", "title"));
            head.Add(Ui.Spacer());
            head.Add(Ui.Btn("X", () => _ui.Build.SelectTruck(null), "btn-small"));
            Root.Add(head);
            var status = Ui.Text("", "value");
            Root.Add(status);

            var cargoTitle = Ui.Text("", "subtitle");
            Root.Add(cargoTitle);
            var cargo = Ui.El();
            Root.Add(cargo);
            var value = Ui.Text("", "muted");
            Root.Add(value);
            // Signature of the cargo last drawn, so the item rows are rebuilt only when the cargo
            // changes rather than on every refresh.
            string shown = null;
            _refresh = () =>
            {
                // A finished or missing truck clears the truck selection instead of updating text.
                if (truck == null || truck.Finished) { _ui.Build.SelectTruck(null); return; }
                status.text = truck.Status;
                var total = truck.CargoCount;
                // Singular or plural heading: 1 item gives "Cargo (1 item)", 5 give "Cargo (5
                // items)", and an empty truck shows just "Cargo".
                cargoTitle.text = total > 0 ? $"Cargo ({total} item{(total == 1 ? "" : "s")})" : "Cargo";
                // Each id is joined to its count, so a truck holding 3 of "chip" and 10 of "wire"
                // gives "chip3,wire10".
                var sig = string.Join(",", truck.Cargo.Select(kv => kv.Key + kv.Value));
                if (sig != shown)
                {
                    shown = sig;
                    cargo.Clear();
                    if (total == 0)
                        cargo.Add(Ui.Text(truck.Shipping && truck.FromPort && !truck.Departed
                            ? "Empty: it loads up to " + Game.Econ.ShipmentSize + " items at the port." : "Empty.", "muted"));
                    foreach (var kv in truck.Cargo)
                    {
                        var def = Game.Content.Item(kv.Key);
                        var row = Ui.El("list-row");
                        row.Add(Ui.ItemIcon(def, 28));
                        row.Add(Ui.Text(def.Name, "grow"));
                        row.Add(Ui.Text("x" + kv.Value, "value"));
                        cargo.Add(row);
                    }
                }
                if (truck.Shipping && total > 0)
                {
                    // Market price times count, summed, with the count widened to long before
                    // multiplying: 25 items at 40 make 1000. While the truck is still tied to its
                    // port it is an estimate; otherwise it is reported as sold.
                    var worth = truck.Cargo.Sum(kv => Game.Market.PriceOf(kv.Key) * (long)kv.Value);
                    value.text = truck.FromPort ? "Worth about " + Money.Format(worth) + " at today's prices. You're paid when it leaves the map."
                        : "Sold for about " + Money.Format(worth) + ".";
                }
                else if (!truck.Shipping && total > 0)
                {
                    // Supply trucks are valued at each item's supplier BuyPrice rather than the
                    // market price.
                    var worth = truck.Cargo.Sum(kv => Game.Content.Item(kv.Key).BuyPrice * (long)kv.Value);
                    value.text = "Parts you ordered (about " + Money.Format(worth) + "). They're already counted in your stockroom.";
                }
                else value.text = "";
            };
            // Fill the status and cargo straight away, since Refresh may not run before the panel
            // is drawn.
            _refresh();
        }

        /// <summary>
        /// Shows one item: its price situation, supplier price, stockroom count and belt count,
        /// refreshed live.
        /// </summary>
        public void ShowItem(string itemId)
        {
            _entity = null;
            Root.Clear();
            Ui.Show(Root, true);
            var def = Game.Content.Item(itemId);

            var head = Ui.Row();
            head.Add(Ui.ItemIcon(def, 40));
            head.Add(Ui.Text(def.Name, "title"));
            head.Add(Ui.Spacer());
            // Closing calls Show(null), which clears and hides the panel, since no building
            // selection is involved.
            head.Add(Ui.Btn("X", () => Show(null), "btn-small"));
            Root.Add(head);
            Root.Add(Ui.Text(def.Description, "muted"));
            var price = Ui.Text("", "value");
            Root.Add(price);
            var lines = Ui.Text("", "muted");
            Root.Add(lines);
            Root.Add(Ui.Btn("Open Stockroom (I)", () => _ui.OpenWindow(new StockroomWindow(_ui, false)), "btn-small"));

            _refresh = () =>
            {
                // Surplus is checked before CanSell, so an item that is both shows the surplus
                // wording; an item that is neither reads "Can't be sold".
                if (Game.Market.IsSurplus(itemId)) price.text = "Sells back as surplus for " + Money.Format(Game.Market.PriceOf(itemId));
                else if (Game.Market.CanSell(itemId)) price.text = "Sells for " + Money.Format(Game.Market.PriceOf(itemId)) + " right now";
                else price.text = "Can't be sold";
                var sb = new System.Text.StringBuilder();
                // The supplier line appears only for items that can be bought.
                if (def.Purchasable) sb.Append("Supplier price " + Money.Format(def.BuyPrice) + "\n");
                sb.Append($"In the stockroom: {Game.Stockroom.Count(itemId)}\n");
                // If GameRoot.Instance or its Items is null, the belt count falls back to 0.
                sb.Append($"On belts right now: {GameRoot.Instance?.Items?.CountOnBelts(itemId) ?? 0}");
                lines.text = sb.ToString();
            };
            _refresh();
        }

        /// <summary>
        /// Shows a multi-building selection; nothing here changes live, so _refresh stays null and
        /// Refresh does nothing for this view.
        /// </summary>
        public void ShowGroup(IReadOnlyList<Entity> group)
        {
            _entity = null;
            _refresh = null;
            Root.Clear();
            Ui.Show(Root, true);

            var head = Ui.Row();
            head.Add(Ui.Text($"{group.Count} buildings", "title"));
            head.Add(Ui.Spacer());
            head.Add(Ui.Btn("X", () => _ui.Build.SetSelection(null), "btn-small"));
            Root.Add(head);

            // Counts per building name, most common first: 3 belts and 1 inserter give "3 x Belt"
            // then "1 x Inserter". OrderByDescending is stable, so equal counts keep the order in
            // which their names first appear in the group.
            var lines = group.GroupBy(e => e.Def.Name).OrderByDescending(g => g.Count())
                .Select(g => $"{g.Count()} x {g.Key}");
            Root.Add(Ui.Text(string.Join("\n", lines), "muted"));
            Root.Add(Ui.Text("Moving keeps recipes, settings, contents and items on belts. It's free.", "muted"));

            var actions = Ui.Row();
            actions.style.marginTop = 8;
            actions.Add(Ui.Btn("Move (M)", () => _ui.Build.StartMoveSelection(), "btn-primary"));
            actions.Add(Ui.Btn("Rotate (R)", () => _ui.Build.RotateSelection(true)));
            actions.Add(Ui.Btn("Rotate back", () => _ui.Build.RotateSelection(false), "btn-small"));
            Root.Add(actions);

            // The pause row appears only when at least one building is pausable; the whole group
            // is passed to SetPausedGroup either way.
            if (group.Any(e => e.IsPausable))
            {
                var pauses = Ui.Row();
                pauses.Add(Ui.Btn("Pause all", () => Game.SetPausedGroup(group, true), "btn-small"));
                pauses.Add(Ui.Btn("Resume all", () => Game.SetPausedGroup(group, false), "btn-small"));
                pauses.Add(Ui.Text("(H toggles)", "muted"));
                Root.Add(pauses);
            }

            // The products are summed before a single cast, so three buildings costing 25 at a 0.5
            // refund give 37.5, shown as 37, while each one's own panel would show 12.
            var refund = (long)group.Sum(e => e.Def.Cost * Game.Econ.DemolishRefund);
            var del = Ui.Row();
            del.style.marginTop = 6;
            del.Add(Ui.Spacer());
            // Group demolition goes through the Build controller rather than removing each entity
            // here.
            del.Add(Ui.Btn("Demolish all (refund " + Money.Format(refund) + ")", () => _ui.Build.DeleteSelection(), "btn-danger", "btn-small"));
            Root.Add(del);
        }

        /// <summary>Re-read live values (levels, progress).</summary>
        public void Refresh()
        {
            // Truck and item views have no entity, so only their own closure runs; a truck closure
            // may close the panel itself.
            if (_entity == null) { _refresh?.Invoke(); return; }
            // The shown entity is no longer the one in the game: close the panel.
            if (Game.GetEntity(_entity.Id) != _entity) { Show(null); return; }
            _refresh?.Invoke();
        }

        // ---- entity type editors ----------------------------------------

        /// <summary>Pick an item from a searchable list.</summary>
        private void ItemPicker(string label, string current, Action<string> onPick,
            IEnumerable<ItemDef> items) => Root.Add(CircuitTycoon.Game.UI.ItemPicker.Field(_ui, label, current, items, onPick, null));

        /// <summary>
        /// Like ItemPicker, but hands the picker a function that gives each item a note and an ok
        /// flag.
        /// </summary>
        private void ItemPickerWith(string label, string current, Action<string> onPick,
            IEnumerable<ItemDef> items, Func<ItemDef, (string note, bool ok)> note)
            => Root.Add(CircuitTycoon.Game.UI.ItemPicker.Field(_ui, label, current, items, onPick, note));

        /// <summary>
        /// Builds the recipe chooser, the handler toggle, a progress bar and input and output
        /// tables for the current recipe.
        /// </summary>
        private void BuildMachine(Machine m)
        {
            var recipes = Game.AvailableRecipesFor(m.Def).ToList();
            var names = new List<string> { "(none)" };
            names.AddRange(recipes.Select(r => r.Name));
            // Entry 0 is "(none)" and recipe k sits at entry k+1. A current recipe missing from
            // the available list gives IndexOf −1, which lands on "(none)".
            var dd = new DropdownField("Recipe", names, m.Recipe == null ? 0 : recipes.IndexOf(m.Recipe) + 1);
            dd.RegisterValueChangedCallback(_ =>
            {
                // Index 0 clears the recipe by passing null. Show rebuilds the panel afterwards
                // because the parts tables depend on which recipe is set.
                var r = Game.SetMachineRecipe(m, dd.index <= 0 ? null : recipes[dd.index - 1].Id);
                if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
                Show(m);
            });
            Root.Add(dd);
            if (recipes.Count == 0) Root.Add(Ui.Text("No recipes researched for this machine yet.", "warn"));

            var handler = new Toggle("Material handlers supply it") { value = m.HandlerFed };
            handler.RegisterValueChangedCallback(evt => Game.SetMachineHandlerFed(m, evt.newValue));
            Root.Add(handler);
            // The hopper size in this text is written in as a fixed 100 rather than read from the
            // machine.
            Root.Add(Ui.Text(
                $"Each part has a hopper of {100}. Ticked, handlers fill the hoppers from the stock room and " +
                "cart finished items back. A belt into any side fills a hopper too, and the front puts finished items on a belt leading away.", "muted"));

            var status = Ui.Text("", "value");
            Root.Add(status);
            Ui.Progress(Root, out var fill);
            // Both tables stay null when no recipe is set, so the closure uses null-conditional
            // calls on them.
            PartsTable inputs = null;
            PartsTable outputs = null;
            if (m.Recipe != null)
            {
                // The Short column flags an input whose hopper count is below the recipe's count,
                // such as 2 in the hopper against 4 needed.
                inputs = new PartsTable(Game, m.Recipe.Inputs,
                    new PartsTable.Column { Header = "In hopper",
                        Value = i => Machine.Get(m.Input, i.Item).ToString(),
                        Short = i => Machine.Get(m.Input, i.Item) < i.Count },
                    new PartsTable.Column { Header = "Needed",
                        Value = i => i.Count.ToString() });
                Root.Add(inputs.Root);
                outputs = new PartsTable(Game, m.Recipe.Outputs,
                    new PartsTable.Column { Header = "Waiting",
                        Value = o => Machine.Get(m.Output, o.Item).ToString() });
                outputs.Root.style.marginTop = 6;
                Root.Add(outputs.Root);
            }
            var completed = Ui.Text("", "muted");
            Root.Add(completed);
            _refresh = () =>
            {
                // The progress bar is updated before the recipe check, so it is still written
                // while the machine is idle.
                Ui.SetFill(fill, m.ProgressFraction);
                if (m.Recipe == null) { status.text = "Idle: pick a recipe"; completed.text = ""; return; }
                // Ticks are shown as seconds at 60 per second with one optional decimal: 90 ticks
                // read "1.5s" and 120 read "2s".
                status.text = m.Crafting ? $"Working ({m.Recipe.CraftTicks / 60f:0.#}s per craft)" : "Waiting for parts";
                inputs?.Refresh();
                outputs?.Refresh();
                completed.text = $"Completed: {m.CompletedCrafts}";
            };
        }

        /// <summary>
        /// Builds the dock editor: a one-shot recipe loader, two lane editors, the supply toggles
        /// and a live stock summary.
        /// </summary>
        private void BuildDock(LoadingDock d)
        {
            var items = Game.RelevantItems().ToList();
            // Only recipes that fit the lane limits are offered: at most 8 inputs, matching 2
            // lanes of 4 parts each, and no count above 20, the cap of the "+" button. They are
            // sorted by name, ignoring case, in the current culture.
            var baseRecipes = Game.Content.Recipes
                .Where(r => r.Building != "workbench" && Game.IsRecipeUnlocked(r.Id) && r.Inputs.Length <= 8 && r.Inputs.All(i => i.Count <= 20))
                .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (baseRecipes.Count > 0)
            {
                var names = new List<string> { "(pick a recipe)" };
                names.AddRange(baseRecipes.Select(r => r.Name));
                var load = new DropdownField("Load a recipe's parts", names, 0);
                load.RegisterValueChangedCallback(_ =>
                {
                    // Entry 0 is the placeholder and does nothing. Show rebuilds the panel
                    // afterwards, which also resets this dropdown to the placeholder.
                    if (load.index <= 0) return;
                    var r = Game.SetDockForRecipe(d, baseRecipes[load.index - 1].Id);
                    if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
                    Show(d);
                });
                Root.Add(load);
            }
            // Lane 0 is left and lane 1 is right. The note marks a part as usable when the
            // warehouse holds some or the supplier sells it, and as not usable when neither holds.
            for (var lane = 0; lane < 2; lane++)
                BuildDockLane(d, lane, items, (ItemDef item) =>
                {
                    var have = Game.Warehouse.Count(item.Id);
                    if (have > 0) return ($"{have} in the warehouse", true);
                    return item.Purchasable ? ("from the supplier", true) : ("none in the warehouse", false);
                });
            // The "up to 4" in this text is written in as a fixed number; it matches the lane
            // limit checked in BuildDockLane.
            Root.Add(Ui.Text($"Each lane sends its parts in order, that many in a row, and repeats (up to {4} " +
                "parts a lane). If the next part has run out, the lane waits for it, so the belt always carries the parts in the lane's ratio: " +
                "set it to the recipe's and the machine never jams.", "muted"));

            var autoBuy = new Toggle("Auto-buy parts from the supplier") { value = d.AutoBuy };
            autoBuy.RegisterValueChangedCallback(evt => Game.SetDockAutoBuy(d, evt.newValue));
            Root.Add(autoBuy);
            var fromWarehouse = new Toggle("Bring stock from the warehouse") { value = d.FromWarehouse };
            fromWarehouse.RegisterValueChangedCallback(evt => Game.SetDockFromWarehouse(d, evt.newValue));
            Root.Add(fromWarehouse);
            Root.Add(Ui.Text("The feeder sends out what's delivered to it. When a part runs low " +
                $"(under {Game.Econ.AutoBuyThreshold}, counting deliveries on the way), {Game.Econ.AutoBuyBatch} more come " +
                "from the warehouse if it's ticked and has some, or else from the supplier with auto-buy.", "muted"));
            var stock = Ui.Text("", "muted");
            Root.Add(stock);
            _refresh = () =>
            {
                // Lists each item the dock sends with its count, deliveries on the way and
                // warehouse stock. Items the player makes also get where they are made; TrimEnd
                // drops the final newline.
                var sb = new System.Text.StringBuilder("At the dock:\n");
                foreach (var id in d.Items)
                {
                    var def = Game.Content.Item(id);
                    var incoming = Game.IncomingToDock(d, id);
                    sb.Append("  " + def.Name + ": " + d.Count(id) + (incoming > 0 ? $" (+{incoming} on the way)" : ""));
                    var have = Game.Warehouse.Count(id);
                    if (!def.Purchasable) sb.Append($". Made by you ({WhereMade(id)}); {have} in the warehouse");
                    else if (have > 0) sb.Append($"; {have} in the warehouse");
                    sb.Append("\n");
                }
                // A dock with no items set gets a prompt line instead.
                if (!d.HasAnyItem) sb.Append("  Pick what this dock should send out.");
                stock.text = sb.ToString().TrimEnd();
            };
        }

        /// <summary>One belt lane's parts: the order they go out on it and how many of each in a row.</summary>
        private void BuildDockLane(LoadingDock d, int lane, List<ItemDef> items,
            Func<ItemDef, (string note, bool ok)> source)
        {
            // Edits never change the lane in place: each one copies the lane, changes the copy,
            // sends the whole list to SetDockLane and rebuilds the panel.
            Root.Add(Ui.Text(lane == 0 ? "Left lane" : "Right lane", "value"));
            var parts = d.Lanes[lane];
            // An empty lane says whether the other lane's parts go out on it, based only on
            // whether the other lane has parts.
            if (parts.Count == 0) Root.Add(Ui.Text(
                d.Lanes[1 - lane].Count > 0 ? "  Empty: sends the other lane's parts." : "  Empty.", "muted"));
            for (var i = 0; i < parts.Count; i++)
            {
                // The copy is needed because a for-loop variable is shared by every iteration;
                // without it each button's closure would see the final value of i, parts.Count,
                // and point past the list.
                var index = i;
                var part = parts[i];
                void Save(List<ItemAmount> next)
                {
                    var r = Game.SetDockLane(d, lane, next);
                    if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
                    Show(d);
                }
                // Picking null from a part's picker removes that part; any other id replaces the
                // item and keeps its count.
                ItemPickerWith($"Part {i + 1}", part.Item, id =>
                {
                    var next = parts.ToList();
                    if (id == null) next.RemoveAt(index);
                    else next[index] = new ItemAmount(id, part.Count);
                    Save(next);
                }, items, source);
                var row = Ui.Row();
                row.Add(Ui.Text($"{part.Count} in a row", "grow"));
                // Minus does nothing at a count of 1, so a part can't go below one in a row.
                row.Add(Ui.Btn("−", () => { if (part.Count > 1) { var next = parts.ToList(); next[index] = new ItemAmount(part.Item, part.Count - 1); Save(next); } }, "btn-small"));
                // Plus is capped at 20: a count of 20 stays 20.
                row.Add(Ui.Btn("+", () => { var next = parts.ToList(); next[index] = new ItemAmount(part.Item, Math.Min(20, part.Count + 1)); Save(next); }, "btn-small"));
                row.Add(Ui.Btn("Remove", () => { var next = parts.ToList(); next.RemoveAt(index); Save(next); }, "btn-small"));
                Root.Add(row);
            }
            // The add picker appears only while the lane has fewer than 4 parts, and a new part
            // starts at 1 in a row.
            if (parts.Count < 4)
                ItemPickerWith(parts.Count == 0 ? "Send" : "Add a part", null, id =>
                {
                    if (id == null) return;
                    var next = parts.ToList();
                    next.Add(new ItemAmount(id, 1));
                    var r = Game.SetDockLane(d, lane, next);
                    if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
                    Show(d);
                }, items, source);
        }

        /// <summary>Where a part the player makes is built: a workbench or the machines for its recipes.</summary>
        private string WhereMade(string itemId)
        {
            // One phrase per recipe that outputs the item: workbench recipes read "by hand at a
            // workbench", others name the first machine able to run them, and recipes with no
            // machine read "on a production line". Duplicates are removed, so two recipes using
            // the same machine give a single phrase.
            var makers = Game.Content.Recipes.Where(r => r.Outputs.Any(o => o.Item == itemId))
                .Select(r => r.Building == "workbench" ? "by hand at a workbench"
                    : Game.Content.MachinesFor(r).FirstOrDefault() is BuildingDef m ? "a " + m.Name : "on a production line")
                .Distinct().ToList();
            // No producing recipe at all also gives "on a production line"; several phrases are
            // joined with ", or ".
            return makers.Count == 0 ? "on a production line" : string.Join(", or ", makers);
        }

        private void BuildInserter(Inserter ins)
        {
            // The filter picker is shown only when this inserter type supports a filter.
            if (ins.Def.InserterFilter)
                ItemPicker("Filter", ins.Filter, id => Game.SetInserterFilter(ins, id), Game.RelevantItems());
            var state = Ui.Text("", "muted");
            Root.Add(state);
            _refresh = () =>
            {
                var held = ins.Held != null ? _ui.ItemName(ins.Held) : "nothing";
                // WaitingForItem and WaitingForSpace get their own wording; every other state
                // reads as "Moving".
                var logic = ins.State == InserterState.WaitingForItem ? "Waiting for an item it can deliver"
                    : ins.State == InserterState.WaitingForSpace ? "Waiting for room to drop" : "Moving";
                state.text = $"{logic}\nHolding: {held}\nPicks up behind, drops in front (R to rotate before placing).";
            };
        }

        private void BuildSplitter(Splitter s)
        {
            // Changing the item keeps the current side, and changing the side below keeps the
            // current item, so both go through the same setter.
            ItemPicker("Filter item", s.Filter, id => Game.SetSplitterFilter(s, id, s.FilterSide), Game.RelevantItems());
            // The side index maps straight to the dropdown: 0 is Left and 1 is Right.
            var side = new DropdownField("Filter output", new List<string> { "Left", "Right" }, s.FilterSide);
            side.RegisterValueChangedCallback(_ => Game.SetSplitterFilter(s, s.Filter, side.index));
            Root.Add(side);
            // The dropdown sits one above PrioritySide: −1 (none) is entry 0, 0 is Left and 1 is
            // Right, and the callback subtracts 1 again.
            var prio = new DropdownField("Output priority", new List<string> { "None (alternate)", "Left", "Right" }, s.PrioritySide + 1);
            prio.RegisterValueChangedCallback(_ => Game.SetSplitterPriority(s, prio.index - 1));
            Root.Add(prio);
        }

        /// <summary>The assembler working at this bench and what they build.</summary>
        private void BuildBenchStaff(WorkbenchEntity bench)
        {
            // Offers only assemblers that are free or already at this bench, and after a change
            // rebuilds the panel so the recipe picker and progress match the new assignment.
            Root.Add(Ui.Text("Assembler", "subtitle"));
            var current = Game.AssemblerAt(bench);
            var candidates = Game.Staff.Where(s => s.Role == StaffRole.Assembler
                && (s.AssignedTo == 0 || s == current)).ToList();
            // With nobody to offer, the roster is still watched, so hiring an assembler rebuilds
            // the panel with the picker.
            if (candidates.Count == 0)
            {
                Root.Add(Ui.Text("No free assemblers. Hire one in the Staff window (J).", "muted"));
                Root.Add(Ui.Btn("Open Staff", () => _ui.OpenWindow(new StaffWindow(_ui)), "btn-small"));
                WatchBenchStaff(bench);
                return;
            }
            var names = new List<string> { "(nobody)" };
            names.AddRange(candidates.Select(c => c.Name + "  " + c.Stars));
            // Entry 0 is "(nobody)", which passes null to AssignToBench; candidate k sits at entry
            // k+1.
            var who = new DropdownField("Worker", names, current == null ? 0 : candidates.IndexOf(current) + 1);
            who.RegisterValueChangedCallback(_ =>
            {
                var r = Game.AssignToBench(who.index <= 0 ? null : candidates[who.index - 1], bench);
                if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
                Show(bench);
            });
            Root.Add(who);
            // With no assembler assigned there is nothing to build or track, so only the roster
            // watch is set.
            if (current == null) { WatchBenchStaff(bench); return; }
            // The hand-built recipes: what the assembler puts together from the stockroom.
            var recipes = Game.HandRecipes.ToList();
            var what = new DropdownField("Builds",
                recipes.Select(r => r.Name).ToList(),
                System.Math.Max(0, recipes.IndexOf(bench.StaffRecipe)));
            what.RegisterValueChangedCallback(_ =>
            {
                // The panel isn't rebuilt here; the next Refresh only updates progress and
                // wording.
                var r = Game.SetBenchRecipe(bench, recipes[what.index].Id);
                if (!r.Ok) _ui.Toast(r.Error, NoticeKind.Warning);
            });
            Root.Add(what);
            Ui.Progress(Root, out var fill);
            var state = Ui.Text("", "muted");
            Root.Add(state);
            _refresh = () =>
            {
                var total = (float)Game.Econ.AssemblerBaseTicks;
                // Progress is StaffProgress over AssemblerBaseTicks, and 0 while the assembler
                // isn't working.
                Ui.SetFill(fill, bench.StaffWorking ? (float)(bench.StaffProgress / total) : 0f);
                // Time per build in seconds: 600 base ticks at a SpeedFactor of 1.5 give 400
                // ticks, 6.67s, shown rounded as "7s".
                var each = (float)(total / current.SpeedFactor / 60.0);
                state.text = bench.StaffWorking
                    ? $"{current.Name} is building ({each:0}s each, parts from the stockroom)"
                    : $"{current.Name} is waiting for parts in the stockroom";
            };
            // Wraps the closure just set, so the progress updates still run after the roster
            // check.
            WatchBenchStaff(bench);
        }

        /// <summary>Rebuild the window when someone is hired, fired, or reassigned to or from this bench.</summary>
        private void WatchBenchStaff(WorkbenchEntity bench)
        {
            // Ids of the free assemblers plus the one at this bench, then "/" and the bench's
            // assembler id: free 3 and 7 with 7 at the bench gives "3,7/7", and an empty bench
            // ends with just "/".
            string Roster() => string.Join(",", Game.Staff.Where(s => s.Role == StaffRole.Assembler
                && (s.AssignedTo == 0 || s == Game.AssemblerAt(bench))).Select(s => s.Id)) + "/" + Game.AssemblerAt(bench)?.Id;
            var built = Roster();
            var before = _refresh;
            // Any change in the roster rebuilds the whole panel through Show, which sets up a new
            // watch; the earlier closure runs only when nothing changed.
            _refresh = () =>
            {
                if (Roster() != built) { Show(bench); return; }
                before?.Invoke();
            };
        }

        /// <summary>
        /// Builds the crate editor: the accepted-item filter, the stock-room toggle, fill level and
        /// contents, and a button that empties the crate into the stockroom.
        /// </summary>
        private void BuildStorage(StorageCrate crate)
        {
            ItemPicker("Only accept", crate.Filter, id =>
            {
                var result = Game.SetStorageFilter(crate, id);
                if (!result.Ok) _ui.Toast(result.Error, NoticeKind.Warning);
            }, Game.RelevantItems());
            var toggle = new Toggle("Handlers take it to the stock room") { value = crate.ToStockRoom };
            toggle.RegisterValueChangedCallback(evt => Game.SetStorageToStockRoom(crate, evt.newValue));
            Root.Add(toggle);
            Root.Add(Ui.Text("Ticked, it's an output container: end a line in it and material handlers cart what it " +
                "collects back to the stock room, so the line can be anywhere on the floor. " +
                "Unticked, handlers fill it with its filter item.", "muted"));
            var fill = Ui.Text("", "value");
            Root.Add(fill);
            Ui.Progress(Root, out var bar);
            var contents = Ui.Text("", "muted");
            Root.Add(contents);
            Root.Add(Ui.Btn("Send all to stockroom", () =>
            {
                // The toast reports the count returned by EmptyStorageToStockroom, or says the
                // crate is empty when it is 0.
                var moved = Game.EmptyStorageToStockroom(crate);
                _ui.Toast(moved > 0 ? $"Moved {moved} item(s) to the stockroom." : "The crate is empty.");
            }, "btn-small"));
            _refresh = () =>
            {
                fill.text = $"{crate.Total} / {crate.Capacity} items";
                Ui.SetFill(bar, crate.FillFraction);
                // An empty crate's hint depends, in order, on the stock-room toggle, whether a
                // filter is set, and whether any material handler is on staff.
                if (crate.Total == 0)
                    contents.text = crate.ToStockRoom ? "Empty. Run a line's output belt into it; handlers take what it collects to the stock room."
                        : crate.Filter != null
                            ? (Game.Staff.Any(m => m.Role == StaffRole.MaterialHandler) ? "Empty. Your material handlers bring " + _ui.ItemName(crate.Filter) + " from the stock room when there's some there."
                                : "Empty. Hire a material handler (Staff) to cart " + _ui.ItemName(crate.Filter) + " here from the stock room, or run a belt into it.")
                            : "Empty. Point an inserter at it, run a belt into it, or give it a filter and a material handler stocks it.";
                else
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var kv in crate.Items) sb.Append($"{_ui.ItemName(kv.Key)}: {kv.Value}\n");
                    contents.text = sb.ToString().TrimEnd();
                }
            };
        }

        /// <summary>
        /// Builds the sell-port editor: three destination buttons, the waiting count and bar, a
        /// truck status line and the list of waiting items.
        /// </summary>
        private void BuildPort(SellPort p)
        {
            var modes = Ui.Row();
            var sell = Ui.Btn("Sell", () => Game.SetPortDestination(p, false), "btn-small");
            var store = Ui.Btn("Send to warehouse", () => Game.SetPortDestination(p, true), "btn-small");
            // The stock-room button goes through its own setter, while the sell and warehouse
            // buttons both use SetPortDestination.
            var stock = Ui.Btn("Into the stock room", () => Game.SetPortToStockRoom(p, true), "btn-small");
            modes.Add(sell);
            modes.Add(store);
            modes.Add(stock);
            Root.Add(modes);

            var waiting = Ui.Text("", "value");
            Root.Add(waiting);
            Ui.Progress(Root, out var bar);
            var detail = Ui.Text("", "muted");
            Root.Add(detail);
            var how = Ui.Text("", "muted");
            Root.Add(how);

            _refresh = () =>
            {
                // Highlights are recomputed on every refresh from the port's flags; Sell is lit
                // only when neither the warehouse nor the stock room is set.
                sell.EnableInClassList("btn-selected", !p.ToWarehouse && !p.ToStockRoom);
                store.EnableInClassList("btn-selected", p.ToWarehouse);
                stock.EnableInClassList("btn-selected", p.ToStockRoom);
                how.text = p.ToStockRoom
                    ? $"Everything that comes in goes straight into the stock room ({Game.StockRoomFreeSpace} free): for hand-built prototypes, or to sell from Storage."
                    : p.ToWarehouse
                        ? $"A truck takes {Game.Econ.ShipmentSize} items at a time to your warehouse in town (room for {Game.WarehouseFreeSpace} more). Anything goes, parts too."
                        : $"A truck takes {Game.Econ.ShipmentSize} items at a time. You're paid at the market price when it drives off the map.";
                waiting.text = $"Waiting to ship: {p.WaitingCount} / {p.Capacity}";
                // A zero capacity gives an empty bar instead of a division by zero.
                Ui.SetFill(bar, p.Capacity > 0 ? (float)p.WaitingCount / p.Capacity : 0);
                string status;
                // Status order: a truck already coming, then nothing waiting, then a full load
                // ready, then a countdown to the longest allowed wait.
                if (p.TruckComing)
                {
                    // Ticks until arrival at 60 per second: arrival at tick 1300 with the game at
                    // 1000 leaves 300 ticks, "5s"; zero or less means the truck is loading.
                    var eta = p.TruckArrivalTick - Game.Tick;
                    status = eta > 0 ? $"Truck arriving in {eta / 60f:0}s" : "Truck loading now";
                }
                else if (p.WaitingCount == 0) status = "No truck needed yet";
                else if (p.WaitingCount >= Game.Econ.ShipmentSize) status = "Calling a truck";
                else
                {
                    // Time left before a truck is sent anyway: a max wait of 1800 ticks with the
                    // first item waiting for 600 leaves 1200, "20s"; Math.Max keeps an overdue
                    // wait at 0.
                    var until = Game.Econ.ShipmentMaxWaitTicks - (Game.Tick - p.FirstWaitingTick);
                    status = $"Truck comes at {Game.Econ.ShipmentSize} items or in {Math.Max(0L, until) / 60f:0}s";
                }
                var sb = new System.Text.StringBuilder(status).Append($"\nShipped so far: {p.ItemsSold}");
                // The full-warehouse note is added only when the port sends to the warehouse.
                if (p.ToWarehouse && Game.WarehouseFreeSpace <= 0) sb.Append("\nThe warehouse is full: nothing more is taken in.");
                foreach (var kv in p.Waiting) sb.Append($"\n  {_ui.ItemName(kv.Key)}: {kv.Value}");
                detail.text = sb.ToString();
            };
        }

        /// <summary>
        /// Shows stock room totals against capacity, room left counting deliveries on the way, and
        /// the town warehouse with its transfer trucks.
        /// </summary>
        private void BuildStockRoom()
        {
            var stock = Ui.Text("", "value");
            Root.Add(stock);
            Ui.Progress(Root, out var bar);
            var room = Ui.Text("", "muted");
            Root.Add(room);
            var wh = Ui.Text("", "muted");
            Root.Add(wh);
            var row = Ui.Row();
            row.Add(Ui.Btn("Stockroom (I)", () => _ui.OpenWindow(new StockroomWindow(_ui, false)), "btn-small", "btn-primary"));
            row.Add(Ui.Btn("Warehouse", () => _ui.OpenWarehouse(), "btn-small"));
            Root.Add(row);
            _refresh = () =>
            {
                stock.text = $"In stock: {Game.Stockroom.Total:N0} / {Game.Econ.StockRoomCapacity:N0}";
                // A zero capacity gives an empty bar instead of a division by zero.
                Ui.SetFill(bar, Game.Econ.StockRoomCapacity > 0 ? (float)Game.Stockroom.Total / Game.Econ.StockRoomCapacity : 0);
                room.text = $"Room for {Game.StockRoomFreeSpace:N0} more, counting deliveries on the way.";
                var transit = Game.Transfers.Count;
                // The transfer-truck line is added only when Game.Transfers holds any.
                wh.text = $"Warehouse in town: {Game.Warehouse.Total} / {Game.Warehouse.Capacity}" + (transit > 0 ? $"\n{transit} transfer truck(s) on the road" : "");
            };
        }

        /// <summary>
        /// Builds the belt view: buttons that send a tile's or a whole line's items to the
        /// stockroom, and live counts of items on this tile.
        /// </summary>
        private void BuildBelt(BeltEntity b)
        {
            var info = Ui.Text("", "muted");
            Root.Add(info);
            var clears = Ui.Row();
            clears.Add(Ui.Btn("Clear this belt", () =>
            {
                // The toast reports the count returned by the clear call, or says the belt was
                // empty when it is 0.
                var n = Game.ClearBeltTile(b);
                _ui.Toast(n > 0 ? $"Sent {n} item(s) from this belt to the stockroom." : "Nothing on this belt.");
            }, "btn-small"));
            clears.Add(Ui.Btn("Clear whole line", () =>
            {
                var n = Game.ClearBeltRun(b);
                _ui.Toast(n > 0 ? $"Sent {n} item(s) from the whole belt line to the stockroom." : "Nothing on this belt line.");
            }, "btn-small"));
            Root.Add(clears);
            _refresh = () =>
            {
                // A tile not yet part of a line shows no details.
                if (b.Line == null) { info.text = ""; return; }
                // TileRange gives this tile's position span on its line; an item counts toward
                // this tile when its position is at least min and below max.
                b.TileRange(out var minPos, out var maxPos);
                var left = 0; var right = 0;
                b.Line.Lanes[0].ForEach((_, pos) => { if (pos >= minPos && pos < maxPos) left++; });
                b.Line.Lanes[1].ForEach((_, pos) => { if (pos >= minPos && pos < maxPos) right++; });
                // Underground belts say whether they have a partner, using the lower-case enum
                // name; a plain belt adds no note.
                var note = b.Underground == UndergroundMode.None ? ""
                    : b.Partner != null ? "Underground " + b.Underground.ToString().ToLowerInvariant() + " (paired)\n"
                    : "Underground " + b.Underground.ToString().ToLowerInvariant() + " - not connected!\n";
                info.text = $"{note}Items here: left lane {left}, right lane {right}\nLine of {b.Line.Segments.Count} belt(s), ends in: {b.Line.OutputKind}";
            };
        }
    }
}
