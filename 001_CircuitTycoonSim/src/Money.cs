/*
 * Converts dollars to whole cents, rounded to nearest, and formats cents with thousands separators
 * and two decimals.
 */
using System;
using System.Globalization;

namespace CircuitTycoon.Sim
{
    /// <summary>Money is held in cents.</summary>
    public static class Money
    {
        public static long Dollars(double dollars) => (long)Math.Round(dollars * 100);

        public static string Format(long cents)
        {
            // The sign is split off first, so -1234 formats as -$12.34 instead of carrying a
            // negative remainder.
            bool negative = cents < 0;
            long abs = negative ? -cents : cents;
            string body = (abs / 100).ToString("N0", CultureInfo.InvariantCulture) + "." + (abs % 100).ToString("00", CultureInfo.InvariantCulture);
            return (negative ? "-$" : "$") + body;
        }
    }
}
