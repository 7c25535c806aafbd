/*
 * Plain data for customer orders, goals, reputation tiers and truck schedules; only CustomerOrder
 * and GoalDef compute anything themselves.
 */
using System;

namespace CircuitTycoon.Sim
{
    public sealed class CustomerOrder
    {
        public int Id;
        public string Customer = null!;
        public string Item = null!;
        public int Quantity;
        public int Delivered;
        public long UnitPrice;
        public long Bonus;
        public int Days;
        public bool Accepted;
        public bool Premium;
        public long EndTick;
        /// <summary>
        /// Remaining is Quantity minus Delivered, with no clamping.
        /// </summary>
        public int Remaining => Quantity - Delivered;
        /// <summary>
        /// The bonus is added once per order, not per unit: 10 units at 150 cents with a 300 bonus
        /// gives 1800.
        /// </summary>
        public long Total => UnitPrice * Quantity + Bonus;
    }

    public sealed class GoalDef
    {
        public string Id = null!;
        public string Title = null!;
        public long Target;
        public long Reward;
        public bool IsMoney;
        /// <summary>
        /// Progress is a function of the game state supplied with each goal, so every goal carries
        /// its own measure.
        /// </summary>
        public Func<GameState, long> Progress = null!;
    }

    public sealed class ReputationLevel
    {
        public string Name = null!;
        public int Points;
        public int ExtraOrderSlots;
        public int ExtraOffers;
        public double PriceBonus;
        public double LoanMultiplier;
        public double InterestCut;
        public double PremiumChance;
    }

    public readonly struct TruckSchedule
    {
        public readonly long Dispatched;
        public readonly long Arrive;
        public readonly long Depart;
        public readonly long Pay;

        /// <summary>
        /// The constructor stores all four values as given, with no ordering check.
        /// </summary>
        public TruckSchedule(long dispatched, long arrive, long depart, long pay)
        {
            Dispatched = dispatched;
            Arrive = arrive;
            Depart = depart;
            Pay = pay;
        }
    }
}
