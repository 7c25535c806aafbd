using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim.Economy
{
    /// <summary>Sell prices. Each sale saturates the item's market, which recovers with Econ.MarketHalfLifeDays;
    /// items with no market price sell back as surplus for a share of their parts cost.</summary>
    public sealed class Market
    {
        readonly GameState _game;
        /// <summary>Units sold recently, by item, fading by half every half-life.</summary>
        internal readonly Dictionary<string, double> Saturation = new Dictionary<string, double>();

        internal Market(GameState game) => _game = game;

        /// <summary>Today's price in cents: the saturated market price, or the surplus price.</summary>
        public long PriceOf(string item)
        {
            if (!_game.Content.TryGetItem(item, out var def)) return 0;
            if (!def.Sellable) return (long)Math.Round(PartsCost(def, 0) * _game.Econ.SurplusBuyback);
            return (long)Math.Round(def.SellPrice * PriceFactor(item) * (1 + _game.CurrentReputationLevel.PriceBonus));
        }

        /// <summary>The market price over the base price: 1 when unsold, never below Econ.MarketPriceFloor.</summary>
        public double PriceFactor(string item)
        {
            if (!_game.Content.TryGetItem(item, out var def) || !Saturation.TryGetValue(item, out var sold)) return 1;
            return Math.Max(_game.Econ.MarketPriceFloor, 1 / (1 + sold / def.SaturationScale));
        }

        public bool IsSurplus(string item) => _game.Content.TryGetItem(item, out var def) && !def.Sellable && PartsCost(def, 0) > 0;

        public bool CanSell(string item) => _game.Content.TryGetItem(item, out var def) && (def.Sellable || PartsCost(def, 0) > 0);

        /// <summary>Sells units one at a time, each at the price the last one left; returns the cents.</summary>
        internal long Sell(string item, int count)
        {
            long cents = 0;
            bool market = _game.Content.TryGetItem(item, out var def) && def.Sellable;
            for (int i = 0; i < count; i++)
            {
                cents += PriceOf(item);
                if (market) Saturation[item] = (Saturation.TryGetValue(item, out var s) ? s : 0) + 1;
            }
            return cents;
        }

        /// <summary>Fades every market by the given number of ticks' recovery.</summary>
        internal void Recover(int ticks)
        {
            double keep = Math.Pow(0.5, ticks / (_game.Econ.MarketHalfLifeDays * SimConstants.TicksPerDay));
            foreach (var item in Saturation.Keys.ToList())
            {
                var s = Saturation[item] * keep;
                if (s < 0.01) Saturation.Remove(item);
                else Saturation[item] = s;
            }
        }

        /// <summary>What the supplier charges for the item, or for the parts of the first recipe that makes it.</summary>
        long PartsCost(ItemDef def, int depth)
        {
            if (def.Purchasable) return def.BuyPrice;
            var recipe = _game.Content.Recipes.FirstOrDefault(r => r.Outputs.Any(o => o.Item == def.Id));
            if (recipe == null || depth > 8) return 0;
            long cost = recipe.Inputs.Sum(i => PartsCost(_game.Content.Item(i.Item), depth + 1) * i.Count);
            return cost / Math.Max(1, recipe.Outputs.First(o => o.Item == def.Id).Count);
        }
    }
}
