/*
 * Shows a strip of chips for each item the player has in stock or on order, sorted boards,
 * components, laptops, then everything else, plus a line for the next parts truck. Refresh
 * recomputes the shown id list and rebuilds the chips only when its comma-joined signature
 * changes; otherwise it just rewrites the counts on the chips held in _byItem. Each chip shows a
 * tooltip on hover and opens the stockroom window on a left click. Counts change only when Refresh
 * runs, and the constructor calls it once.
 */
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The stockroom parts strip.
    /// </summary>
    internal sealed class InventoryBar
    {
        private UIRoot _ui;

        public readonly VisualElement Root;
        private readonly VisualElement _chips;
        private readonly Label _empty;
        private readonly Label _truck;

        /// <summary>
        /// Comma-joined ids from the last rebuild; it starts null, so even an empty first list
        /// (signature "") triggers a rebuild.
        /// </summary>
        private string _signature;

        public InventoryBar(UIRoot ui)
        {
            _ui = ui;
            Root = Ui.El("panel", "inventory-bar");

            var label = Ui.Ignore(Ui.Text("STOCKROOM", "stat-label"));
            Root.Add(label);

            _chips = Ui.El("inventory-chips");
            Root.Add(_chips);

            _empty = Ui.Ignore(Ui.Text("Empty. Buy parts (P) and they'll show up here.", "muted"));
            Root.Add(_empty);

            _truck = Ui.Ignore(Ui.Text("", "inventory-truck"));
            _truck.name = "parts-truck";
            Root.Add(_truck);
            Refresh();
        }

        private GameState Game => _ui.Game;

        private IEnumerable<string> Shown()
        {
            // Items with a positive stock count plus every item with a pending order, deduplicated
            // by the set, so an item with zero stock but an order still gets a chip.
            var owned = new HashSet<string>(
                Game.Stockroom.Items.Where(kv => kv.Value > 0).Select(kv => kv.Key));
            foreach (PartOrder o in Game.Purchasing.Pending)
            {
                owned.Add(o.Item);
            }
            // The order comes from Game.Content.Items, not the stockroom, so ids missing from
            // content never show; OrderBy is stable, so content order holds within each category.
            return Game.Content.Items
                .Where(i => owned.Contains(i.Id))
                .OrderBy(i => i.Category == ItemCategory.Board ? 0 :
                              i.Category == ItemCategory.Component ? 1 :
                              i.Category == ItemCategory.Laptop ? 2 : 3)
                .Select(i => i.Id);
        }

        public void Refresh()
        {
            List<string> ids = Shown().ToList();
            string signature = string.Join(",", ids);
            // Rebuilding only when the set or order of ids changes keeps the existing chip
            // elements alive between refreshes.
            if (signature != _signature)
            {
                _signature = signature;
                Rebuild(ids);
            }

            // _byItem holds exactly the chips from the last rebuild, so every visible chip is
            // updated on each call.
            foreach (KeyValuePair<string, Chip> kv in _byItem)
            {
                int count = Game.Stockroom.Count(kv.Key);
                int pending = Game.Purchasing.PendingQuantity(kv.Key);
                kv.Value.Count.text = Short(count);
                kv.Value.Pending.text = pending > 0 ? "+" + Short(pending) : "";
                // Marks chips shown only because parts are on order.
                kv.Value.Root.EnableInClassList("inventory-chip-zero", count == 0);
            }
            Ui.Show(_empty, ids.Count == 0);
            RefreshTruck();
        }

        private void RefreshTruck()
        {
            // long.MaxValue is the sentinel for no qualifying order.
            long arrival = long.MaxValue;
            int quantity = 0;
            foreach (PartOrder order in Game.Purchasing.Pending)
            {
                // Only orders with DockId 0 count toward the truck line.
                if (order.DockId != 0)
                {
                    continue;
                }
                // An earlier tick resets the sum, and every order on the current earliest tick
                // adds its quantity; orders (tick 500, qty 3), (300, 2), (300, 4) give arrival 300
                // and quantity 6.
                if (order.ArrivalTick < arrival)
                {
                    arrival = order.ArrivalTick;
                    quantity = 0;
                }
                if (order.ArrivalTick == arrival)
                {
                    quantity += order.Quantity;
                }
            }

            Ui.Show(_truck, arrival != long.MaxValue);
            if (arrival == long.MaxValue)
            {
                return;
            }
            // Remaining ticks are clamped at zero and divided by 60 to get seconds; 7,500 ticks
            // left gives 125 seconds, shown as 2:05.
            long seconds = System.Math.Max(0L, arrival - Game.Tick) / 60L;
            _truck.text = $"Parts truck ({quantity} parts) arrives in {seconds / 60}:{seconds % 60:00}";
        }

        // --- chips ---

        private sealed class Chip
        {
            public VisualElement Root;
            public Label Count;
            public Label Pending;
        }

        /// <summary>
        /// One chip per shown item id, replaced wholesale by Rebuild.
        /// </summary>
        private readonly Dictionary<string, Chip> _byItem = new Dictionary<string, Chip>();

        private void Rebuild(List<string> items)
        {
            _chips.Clear();
            _byItem.Clear();
            foreach (string id in items)
            {
                ItemDef def = Game.Content.Item(id);
                var chip = new Chip { Root = Ui.El("inventory-chip") };

                var icon = Ui.Ignore(Ui.El("inventory-icon"));
                // Looks for a texture in Resources at Icons/item_ plus the id; without one the
                // icon falls back to a flat color from the item definition.
                var art = Resources.Load<Texture2D>("Icons/item_" + id);
                if (art != null)
                {
                    icon.style.backgroundImage = new StyleBackground(art);
                }
                else
                {
                    icon.style.backgroundColor = Palette.ToColor(def.Color);
                }
                chip.Root.Add(icon);

                chip.Count = Ui.Ignore(Ui.Text("", "inventory-count"));
                chip.Root.Add(chip.Count);
                chip.Pending = Ui.Ignore(Ui.Text("", "inventory-pending"));
                chip.Root.Add(chip.Pending);

                // Per-iteration copies captured by the callbacks below.
                ItemDef item = def;
                VisualElement element = chip.Root;
                // The tooltip text is built on each pointer enter, so its counts are current at
                // hover time.
                element.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltipBelow(Tooltip(item), element));
                element.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
                element.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Only the primary button (0) opens the stockroom window.
                    if (evt.button != 0)
                    {
                        return;
                    }
                    _ui.HideTooltip();
                    _ui.OpenWindow(new StockroomWindow(_ui, false));
                });

                _chips.Add(chip.Root);
                _byItem[id] = chip;
            }
        }

        private string Tooltip(ItemDef item)
        {
            int count = Game.Stockroom.Count(item.Id);
            int pending = Game.Purchasing.PendingQuantity(item.Id);
            string text = $"{item.Name}: {count} in stock";
            if (pending > 0)
            {
                text += $", {pending} on the way";
            }
            // The surplus check comes first, so a surplus item never also gets the plain "Sells
            // for" line.
            if (Game.Market.IsSurplus(item.Id))
            {
                text += "\nSells back as surplus for " + Money.Format(Game.Market.PriceOf(item.Id)) + " each";
            }
            else if (Game.Market.CanSell(item.Id))
            {
                text += "\nSells for " + Money.Format(Game.Market.PriceOf(item.Id)) + " each right now";
            }
            if (item.Purchasable)
            {
                text += "\nSupplier price " + Money.Format(item.BuyPrice);
            }
            return text + "\nClick to open the Stockroom";
        }

        private static string Short(int n)
        {
            // Below 10000 the exact number shows; above, thousands are truncated, so 12,345
            // becomes "12k".
            return n < 10000 ? n.ToString() : (n / 1000) + "k";
        }
    }
}
