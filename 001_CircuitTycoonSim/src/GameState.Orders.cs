/*
 * Runs the customer side of the game: daily order offers, accepted orders and their deadlines,
 * reputation and its levels, and the goal list. Offers are generated at the start and on each new
 * day, seeded by the day and the next order id, and sized and priced from the current reputation
 * level. Sale units go through TakeForOrders to accepted orders. A finished order pays its Total
 * and raises reputation; a missed deadline pays only what was delivered and costs reputation.
 * TickOrders drops expired orders and checks goals every 60 ticks. The order list, id counter,
 * completion count, reputation and finished goals all go through SaveOrders and LoadOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Save;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>Reputation lost for a missed deadline, and won for each finished goal.</summary>
        const int MissedOrderReputation = 15, GoalReputation = 3;
        /// <summary>Premium clients pay this much more per unit.</summary>
        const double PremiumMarkup = 1.5;

        /// <summary>
        /// NewOffers picks a name by random index, so changing the order or number of entries
        /// changes which customer a given seed produces.
        /// </summary>
        static readonly string[] Customers =
        {
            "Corner Hardware", "Bright Spark Electrics", "Maple Street School", "Hilltop Hobby Shop", "Riverside Appliances",
            "Northwind Retail", "City Electronics", "Budget Mart", "Harbor Marine Supply", "Greenfield Offices",
        };

        /// <summary>
        /// Must stay sorted by ascending Points with the first entry at 0, because LevelAt walks
        /// forward while the points reach the next entry. For example, 100 points pass Local
        /// Supplier (25) and Regional Supplier (75) but not Trusted Manufacturer (150), so the
        /// level is index 2.
        /// </summary>
        public static IReadOnlyList<ReputationLevel> ReputationLevels { get; } = new[]
        {
            new ReputationLevel { Name = "Small Building Startup", Points = 0, LoanMultiplier = 1 },
            new ReputationLevel { Name = "Local Supplier", Points = 25, ExtraOffers = 1, LoanMultiplier = 1.5, PriceBonus = 0.02 },
            new ReputationLevel { Name = "Regional Supplier", Points = 75, ExtraOrderSlots = 1, ExtraOffers = 1, PriceBonus = 0.04,
                LoanMultiplier = 2, InterestCut = 0.1, PremiumChance = 0.1 },
            new ReputationLevel { Name = "Trusted Manufacturer", Points = 150, ExtraOrderSlots = 1, ExtraOffers = 2, PriceBonus = 0.06,
                LoanMultiplier = 3, InterestCut = 0.2, PremiumChance = 0.15 },
            new ReputationLevel { Name = "National Brand", Points = 300, ExtraOrderSlots = 2, ExtraOffers = 2, PriceBonus = 0.08,
                LoanMultiplier = 4, InterestCut = 0.3, PremiumChance = 0.2 },
            new ReputationLevel { Name = "Industry Leader", Points = 500, ExtraOrderSlots = 2, ExtraOffers = 3, PriceBonus = 0.1,
                LoanMultiplier = 6, InterestCut = 0.4, PremiumChance = 0.25 },
            new ReputationLevel { Name = "Electronics Empire", Points = 800, ExtraOrderSlots = 3, ExtraOffers = 4, PriceBonus = 0.15,
                LoanMultiplier = 10, InterestCut = 0.5, PremiumChance = 0.3 },
        };

        /// <summary>In the order they open, three at a time.</summary>
        public static IReadOnlyList<GoalDef> AllGoals { get; } = new[]
        {
            Goal("hand_3", "Hand-build 3 circuit boards", 3, 100, g => g.HandCraftedCount),
            Goal("first_sale", "Sell a circuit board", 1, 50, g => g.TotalSold("simple_board")),
            Goal("first_order", "Deliver a customer order", 1, 150, g => g.OrdersCompleted),
            Goal("first_hire", "Hire your first employee", 1, 100, g => g.Staff.Count()),
            Goal("first_research", "Complete a research project", 1, 200, g => g.Research.Completed.Count),
            Goal("speakers_50", "Sell 50 speakers", 50, 250, g => g.TotalSold("speaker")),
            Goal("lifetime_5k", "Make $5,000 in sales", Money.Dollars(5000), 500, g => g.LifetimeSales, true),
            Goal("buzzers_100", "Sell 100 door buzzers", 100, 600, g => g.TotalSold("door_buzzer")),
            Goal("plots_2", "Own 2 plots of land", 2, 400, g => g.Land.Count),
            Goal("orders_5", "Deliver 5 customer orders", 5, 750, g => g.OrdersCompleted),
            Goal("staff_5", "Employ 5 people", 5, 750, g => g.Staff.Count()),
            Goal("chargers_100", "Sell 100 wall chargers", 100, 1000, g => g.TotalSold("wall_charger")),
            Goal("lifetime_25k", "Make $25,000 in sales", Money.Dollars(25000), 1500, g => g.LifetimeSales, true),
            Goal("best_day_1k", "Make $1,000 profit in one day", Money.Dollars(1000), 1000, g => g.BestDayProfit, true),
            Goal("lamps_100", "Sell 100 LED lamps", 100, 2000, g => g.TotalSold("led_lamp")),
            Goal("plots_5", "Own 5 plots of land", 5, 2000, g => g.Land.Count),
            Goal("research_10", "Complete 10 research projects", 10, 2500, g => g.Research.Completed.Count),
            Goal("calculators_100", "Sell 100 pocket calculators", 100, 3000, g => g.TotalSold("calculator")),
            Goal("orders_25", "Deliver 25 customer orders", 25, 3000, g => g.OrdersCompleted),
            Goal("lifetime_100k", "Make $100,000 in sales", Money.Dollars(100000), 5000, g => g.LifetimeSales, true),
            Goal("radios_100", "Sell 100 table radios", 100, 5000, g => g.TotalSold("radio")),
            Goal("best_day_5k", "Make $5,000 profit in one day", Money.Dollars(5000), 5000, g => g.BestDayProfit, true),
            Goal("lifetime_250k", "Become an electronics empire: $250,000 in sales", Money.Dollars(250000), 10000, g => g.LifetimeSales, true),
        };

        /// <summary>
        /// Target is taken as given, so money goals pass it already converted with Money.Dollars
        /// and set IsMoney. The reward is always given in dollars and converted here. CheckGoals
        /// completes a goal once Progress reaches Target.
        /// </summary>
        static GoalDef Goal(string id, string title, long target, double rewardDollars, Func<GameState, long> progress, bool money = false) =>
            new GoalDef { Id = id, Title = title, Target = target, Reward = Money.Dollars(rewardDollars), Progress = progress, IsMoney = money };

        /// <summary>
        /// Holds open offers and accepted orders in one list, told apart by Accepted; both are
        /// removed from it when they complete, expire or are declined.
        /// </summary>
        readonly List<CustomerOrder> _customerOrders = new List<CustomerOrder>();
        /// <summary>
        /// Ids of finished goals; ActiveGoals skips these, and a goal enters here only once its
        /// reward has been booked.
        /// </summary>
        readonly HashSet<string> _goalsDone = new HashSet<string>();
        /// <summary>
        /// Besides numbering orders, this value is part of the offer seed in NewOffers, which is
        /// why it is saved and restored.
        /// </summary>
        int _nextCustomerOrderId = 1;

        /// <summary>Offers and accepted orders together.</summary>
        public IEnumerable<CustomerOrder> CustomerOrders => _customerOrders;
        /// <summary>
        /// Re-filtered on every enumeration, so it reflects the list as it is at that moment.
        /// </summary>
        public IEnumerable<CustomerOrder> OrderOffers => _customerOrders.Where(o => !o.Accepted);
        public IEnumerable<CustomerOrder> ActiveOrders => _customerOrders.Where(o => o.Accepted);
        /// <summary>
        /// The base slot count from Econ plus the current level's extra slots; a drop in reputation
        /// level can leave more active orders than this.
        /// </summary>
        public int MaxActiveOrders => Econ.MaxActiveOrders + CurrentReputationLevel.ExtraOrderSlots;
        public int OrdersCompleted { get; private set; }

        /// <summary>
        /// Never below zero, because AddReputation clamps the sum at 0.
        /// </summary>
        public int Reputation { get; private set; }
        /// <summary>
        /// Recomputed from Reputation on every read, so it follows any change without separate
        /// bookkeeping.
        /// </summary>
        public int ReputationLevelIndex => LevelAt(Reputation);
        public ReputationLevel CurrentReputationLevel => ReputationLevels[ReputationLevelIndex];
        /// <summary>Null at the top level.</summary>
        public ReputationLevel NextReputationLevel =>
            ReputationLevelIndex + 1 < ReputationLevels.Count ? ReputationLevels[ReputationLevelIndex + 1] : null;

        /// <summary>The change, and the new level when it was a level-up (else null).</summary>
        public event Action<int, ReputationLevel> ReputationChanged;
        /// <summary>
        /// Raised after the reward has been booked and the goal's reputation added.
        /// </summary>
        public event Action<GoalDef> GoalCompleted;

        /// <summary>
        /// The first three unfinished goals in AllGoals order, so finishing one opens the next in
        /// the list.
        /// </summary>
        public IEnumerable<GoalDef> ActiveGoals => AllGoals.Where(x => !_goalsDone.Contains(x.Id)).Take(3);
        public int GoalsDoneCount => _goalsDone.Count;
        public bool IsGoalDone(string id) => _goalsDone.Contains(id);

        /// <summary>Bigger orders earn more: 2 points, plus one for every $150 the order is worth.</summary>
        public static int OrderReputation(CustomerOrder o) => 2 + (int)(o.Total / Money.Dollars(150));

        /// <summary>
        /// Returns the index of the highest level whose Points the value reaches. Index 0 is
        /// returned for anything below the second level, negative values included.
        /// </summary>
        static int LevelAt(int points)
        {
            int i = 0;
            while (i + 1 < ReputationLevels.Count && points >= ReputationLevels[i + 1].Points) i++;
            return i;
        }

        /// <summary>
        /// Describes a given level, not the current one. Slot, offer and loan figures are always
        /// listed; the rest appear only when nonzero.
        /// </summary>
        public string DescribePerks(ReputationLevel l)
        {
            // Loan limit is Econ.MaxLoan scaled by the level's multiplier and truncated to whole
            // money units, so the Electronics Empire level shows ten times the base.
            var perks = new List<string>
            {
                $"{Econ.MaxActiveOrders + l.ExtraOrderSlots} orders at a time",
                $"{Econ.OrderOffers + l.ExtraOffers} offers a day",
                $"loan limit {Money.Format((long)(Econ.MaxLoan * l.LoanMultiplier))}",
            };
            // The "0%" format multiplies by 100, so 0.02 prints as 2%.
            if (l.PriceBonus > 0) perks.Add($"prices +{l.PriceBonus:0%}");
            if (l.InterestCut > 0) perks.Add($"{l.InterestCut:0%} less interest");
            if (l.PremiumChance > 0) perks.Add($"{l.PremiumChance:0%} premium clients");
            return string.Join(", ", perks) + ".";
        }

        /// <summary>
        /// Accepting moves an offer from its end-of-day expiry to a deadline Days days from now.
        /// </summary>
        public CommandResult AcceptOrder(CustomerOrder o)
        {
            // An offer missing from the list has already expired or been declined, so a stale
            // reference held by a caller is rejected.
            if (o == null || o.Accepted || !_customerOrders.Contains(o)) return CommandResult.Fail("That offer has ended.");
            // Counts accepted orders only; offers do not use slots.
            if (ActiveOrders.Count() >= MaxActiveOrders)
                return CommandResult.Fail($"You can take {MaxActiveOrders} orders at a time. Finish one first.");
            o.Accepted = true;
            // Casting Days to long before multiplying keeps the product in long arithmetic.
            o.EndTick = Tick + (long)o.Days * SimConstants.TicksPerDay;
            return CommandResult.Success;
        }

        /// <summary>
        /// Only offers can be declined; an accepted order can only be finished or missed.
        /// </summary>
        public CommandResult DeclineOrder(CustomerOrder o)
        {
            if (o == null || o.Accepted || !_customerOrders.Remove(o)) return CommandResult.Fail("That offer has ended.");
            return CommandResult.Success;
        }

        public void DebugAddReputation(int points) => AddReputation(points);

        /// <summary>Units of a sale that go to accepted orders first, soonest deadline first; returns how many
        /// were taken. A finished order pays its Total.</summary>
        internal int TakeForOrders(string item, int count)
        {
            // Units of this sale given to orders so far; the caller keeps the rest.
            int taken = 0;
            // The snapshot is needed because CompleteOrder removes orders from the list being
            // queried. Earliest deadline first means the order closest to expiry is filled first.
            foreach (var o in ActiveOrders.Where(o => o.Item == item).OrderBy(o => o.EndTick).ToList())
            {
                // For example, 10 units against orders needing 4 and 8: the first gets 4, the
                // second 6 and stays open with 2 remaining.
                int n = Math.Min(count - taken, o.Remaining);
                // Once all units are given out, n is 0 for every later order, so they are skipped.
                if (n <= 0) continue;
                o.Delivered += n;
                taken += n;
                if (o.Remaining <= 0) CompleteOrder(o);
            }
            return taken;
        }

        /// <summary>
        /// Unlike a missed deadline, completion books the order's Total and grants OrderReputation.
        /// </summary>
        void CompleteOrder(CustomerOrder o)
        {
            _customerOrders.Remove(o);
            OrdersCompleted++;
            Finance.Book(o.Total, LedgerCategory.CustomerOrders);
            Say($"Order for {o.Customer} delivered on time: {Money.Format(o.Total)} paid.", NoticeKind.Good);
            AddReputation(OrderReputation(o));
        }

        /// <summary>
        /// Level-ups are detected by comparing the level index before and after. Losses never
        /// report a level, so a drop reaches listeners as a negative delta with a null level.
        /// </summary>
        void AddReputation(int delta)
        {
            // For example, 70 points plus a 6-point order gives 76, moving from index 1 to 2, so
            // Regional Supplier is announced.
            int before = ReputationLevelIndex;
            // Clamped so that penalties cannot push reputation below zero.
            Reputation = Math.Max(0, Reputation + delta);
            var levelUp = ReputationLevelIndex > before ? CurrentReputationLevel : null;
            if (levelUp != null) Say($"Reputation level up: {levelUp.Name}. {DescribePerks(levelUp)}", NoticeKind.Good);
            ReputationChanged?.Invoke(delta, levelUp);
        }

        /// <summary>
        /// Offers exist from the first moment of play rather than only after the first day ends.
        /// </summary>
        partial void StartOrders() => NewOffers();

        partial void NewDayOrders() => NewOffers();

        /// <summary>
        /// Every tick, expires offers and orders whose EndTick has come, then checks goals on ticks
        /// divisible by 60.
        /// </summary>
        partial void TickOrders()
        {
            // Both unaccepted offers at their end-of-day tick and accepted orders at their
            // deadline match here. The snapshot lets the loop remove entries while iterating.
            foreach (var o in _customerOrders.Where(o => Tick >= o.EndTick).ToList())
            {
                _customerOrders.Remove(o);
                // Expired offers simply vanish, with no payment or penalty.
                if (!o.Accepted) continue;
                // A missed deadline drops the order: the units delivered are paid at the fixed price, with no bonus.
                Finance.Book(o.UnitPrice * o.Delivered, LedgerCategory.CustomerOrders);
                Say($"Missed {o.Customer}'s deadline ({o.Delivered} / {o.Quantity} {Content.Item(o.Item).Name}): reputation -{MissedOrderReputation}. " +
                    "What was delivered is paid, without the bonus.", NoticeKind.Warning);
                AddReputation(-MissedOrderReputation);
            }
            // A goal can therefore complete up to 59 ticks after its progress reaches the target.
            if (Tick % 60 == 0) CheckGoals();
        }

        void CheckGoals()
        {
            // The snapshot fixes the three goals for this pass. A goal opened by finishing one
            // here is only checked on the next pass.
            foreach (var goal in ActiveGoals.ToList())
            {
                // For money goals both sides are in Money units, because Target was built with
                // Money.Dollars.
                if (goal.Progress(this) < goal.Target) continue;
                _goalsDone.Add(goal.Id);
                Finance.Book(goal.Reward, LedgerCategory.GoalRewards);
                Say($"Goal complete: {goal.Title}. +{Money.Format(goal.Reward)}", NoticeKind.Good);
                AddReputation(GoalReputation);
                GoalCompleted?.Invoke(goal);
            }
        }

        /// <summary>The day's offers, for items the player can make; they end with the day. Seeded by the day,
        /// so a game and its reload see the same offers.</summary>
        void NewOffers()
        {
            // Replaces yesterday's unaccepted offers; accepted orders are kept.
            _customerOrders.RemoveAll(o => !o.Accepted);
            // Candidates are the sellable outputs of unlocked recipes, each listed once however
            // many recipes make it.
            var items = Content.Recipes.Where(r => IsRecipeUnlocked(r.Id)).SelectMany(r => r.Outputs)
                .Select(a => Content.Item(a.Item)).Where(i => i.Sellable).Distinct().ToList();
            // With nothing to offer, the old offers are still cleared and no new ones are made.
            if (items.Count == 0) return;
            // The seed depends on the day and the id counter, which advances with every offer. A
            // reload with the saved counter on the same day therefore repeats the same rolls.
            var rng = new Random(Day * 7919 + _nextCustomerOrderId);
            var level = CurrentReputationLevel;
            // Offers per day grow with the reputation level's ExtraOffers.
            for (int k = 0; k < Econ.OrderOffers + level.ExtraOffers; k++)
            {
                var item = items[rng.Next(items.Count)];
                // At levels with a PremiumChance of 0, no offer is premium.
                bool premium = rng.NextDouble() < level.PremiumChance;
                // The target value grows by a fixed amount per day past day 1 and is then scaled
                // by a random factor from 0.75 to 1.25. For example, a base of 100 and 20 per day
                // on day 3 gives 140 before scaling.
                double value = (Econ.OrderBaseValue + Econ.OrderValuePerDay * (Day - 1)) * (0.75 + rng.NextDouble() * 0.5);
                // The dollar value becomes a unit count at the item's normal price, rounded and at
                // least 1. For example, $140 of an item selling for $12 rounds 11.67 up to 12
                // units.
                int quantity = Math.Max(1, (int)Math.Round(Money.Dollars(value) / (double)item.SellPrice));
                // Per-unit price stacks the base order markup, the level's price bonus and, for
                // premium clients, the 1.5 premium markup, rounded to whole money units.
                long unit = (long)Math.Round(item.SellPrice * Econ.OrderPriceMarkup * (1 + level.PriceBonus) * (premium ? PremiumMarkup : 1));
                // EndTick set here is the end-of-day expiry of the offer; AcceptOrder replaces it
                // with the real deadline.
                _customerOrders.Add(new CustomerOrder
                {
                    Id = _nextCustomerOrderId++,
                    Customer = Customers[rng.Next(Customers.Length)],
                    Item = item.Id,
                    Quantity = quantity,
                    UnitPrice = unit,
                    Bonus = (long)Math.Round(unit * quantity * Econ.OrderBonus),
                    Days = Econ.OrderOfferDays + rng.Next(2),
                    Premium = premium,
                    EndTick = (long)Day * SimConstants.TicksPerDay,
                });
            }
        }

        /// <summary>
        /// Copies every order field by field, offers included, so a reload restores both offers and
        /// accepted orders exactly.
        /// </summary>
        partial void SaveOrders(SaveData d)
        {
            d.CustomerOrders = _customerOrders.Select(o => new CustomerOrderSave
            {
                Id = o.Id, Customer = o.Customer, Item = o.Item, Quantity = o.Quantity, Delivered = o.Delivered, UnitPrice = o.UnitPrice,
                Bonus = o.Bonus, Days = o.Days, Accepted = o.Accepted, EndTick = o.EndTick, Premium = o.Premium,
            }).ToList();
            // Saving the counter keeps order ids unique after a reload and keeps NewOffers' seeds
            // the same.
            d.NextCustomerOrderId = _nextCustomerOrderId;
            d.OrdersCompleted = OrdersCompleted;
            d.Reputation = Reputation;
            d.GoalsDone = _goalsDone.ToList();
        }

        /// <summary>
        /// Clears current state before filling it, so loading into a running game replaces its
        /// orders and goals rather than merging with them.
        /// </summary>
        partial void LoadOrders(SaveData d)
        {
            _customerOrders.Clear();
            _customerOrders.AddRange(d.CustomerOrders.Select(s => new CustomerOrder
            {
                Id = s.Id, Customer = s.Customer, Item = s.Item, Quantity = s.Quantity, Delivered = s.Delivered, UnitPrice = s.UnitPrice,
                Bonus = s.Bonus, Days = s.Days, Accepted = s.Accepted, EndTick = s.EndTick, Premium = s.Premium,
            }));
            _nextCustomerOrderId = d.NextCustomerOrderId;
            OrdersCompleted = d.OrdersCompleted;
            Reputation = d.Reputation;
            _goalsDone.Clear();
            // UnionWith drops any duplicate ids in the save.
            _goalsDone.UnionWith(d.GoalsDone);
        }
    }
}
