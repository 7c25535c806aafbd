/*
 * Lists each relevant item that can be sold, sorted by name, with its current price and that price
 * as a percentage of its base price. Rebuild creates the rows once and queues one update closure
 * per row in _refresh. Refresh replays those closures, so the numbers follow the market without
 * recreating any elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// Current selling prices and how they compare with each item's base price.
/// </summary>
internal sealed class MarketWindow : Window
{
    public MarketWindow(UIRoot ui) : base(ui, "Market") { }

    private GameState Game => Owner.Game;
    /// <summary>
    /// Update closures for the rows now on screen. Rebuild clears the list before refilling it, so
    /// Refresh never touches labels that are no longer shown.
    /// </summary>
    private readonly List<Action> _refresh = new();

    public override void Rebuild()
    {
        Body.Clear();
        _refresh.Clear();
        Body.Add(Ui.Text("Prices drop when you sell a lot of one thing, and recover over time. " +
            "Sell from Storage (I).", "muted"));

        // The item set is read only here, so an item that becomes relevant later appears only
        // after the next Rebuild.
        foreach (var item in Game.RelevantItems().Where(i => i.Sellable)
                                                 .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var row = Ui.El("list-row");
            row.Add(Ui.ItemIcon(item));
            row.Add(Ui.Text(item.Name, "name-col"));
            var price = Ui.Text("", "num-col");
            var factor = Ui.Text("", "num-col", "grow");
            row.Add(price);
            row.Add(factor);
            _refresh.Add(() =>
            {
                double f = Game.Market.PriceFactor(item.Id);
                price.text = Money.Format(Game.Market.PriceOf(item.Id));
                factor.text = $"{f * 100:0}% of base";
                // Colours the factor by threshold. A factor of 0.45 shows "45% of base" and gets
                // "bad". A factor of 0.95 gets "good". Anything from 0.5 to 0.9 gets neither
                // class.
                factor.EnableInClassList("bad", f < 0.5);
                factor.EnableInClassList("good", f > 0.9);
            });
            Body.Add(row);
        }
    }

    public override void Refresh()
    {
        foreach (var r in _refresh) r();
    }
}
