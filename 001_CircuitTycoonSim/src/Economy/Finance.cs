using System;
using System.Collections.Generic;

namespace CircuitTycoon.Sim.Economy
{
    /// <summary>What a day's money movement was for. Loans move cash but are left out of Net.</summary>
    public enum LedgerCategory
    {
        Sales, CustomerOrders, GoalRewards, Parts, Deliveries, Construction, Refunds, Research, Wages, Rent, Land, Interest, Loans
    }

    /// <summary>One day's books, in signed cents: income above zero, costs below.</summary>
    public sealed class DayReport
    {
        public int Day;
        internal readonly long[] ByCategory = new long[Enum.GetValues(typeof(LedgerCategory)).Length];

        public long this[LedgerCategory c] => ByCategory[(int)c];

        /// <summary>The day's total, loans excluded.</summary>
        public long Net
        {
            get
            {
                long net = 0;
                for (int i = 0; i < ByCategory.Length; i++)
                    if (i != (int)LedgerCategory.Loans) net += ByCategory[i];
                return net;
            }
        }
    }

    /// <summary>Cash, the loan and the books.</summary>
    public sealed class Finance
    {
        public long Cash { get; internal set; }
        public long LoanPrincipal { get; internal set; }
        /// <summary>Days in a row that ended below $0.</summary>
        public int DaysInDebt { get; internal set; }
        public DayReport Today { get; internal set; } = new DayReport { Day = 1 };
        /// <summary>Closed days, oldest first.</summary>
        public List<DayReport> History { get; } = new List<DayReport>();
        /// <summary>Everything ever earned from sales and customer orders.</summary>
        public long LifetimeSales { get; internal set; }

        public bool CanAfford(long cents) => Cash >= cents;

        /// <summary>Moves cash and books it under the category: positive in, negative out.</summary>
        internal void Book(long cents, LedgerCategory category)
        {
            Cash += cents;
            Today.ByCategory[(int)category] += cents;
            if (cents > 0 && (category == LedgerCategory.Sales || category == LedgerCategory.CustomerOrders)) LifetimeSales += cents;
        }
    }
}
