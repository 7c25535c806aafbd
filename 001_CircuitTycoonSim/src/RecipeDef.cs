/*
 * Describes one recipe: the building that runs it, its input and output item amounts (empty arrays
 * by default) and its craft time, 300 ticks by default.
 */
using System;

namespace CircuitTycoon.Sim
{
    public sealed class RecipeDef
    {
        public string Id = null!;
        public string Name = null!;
        /// <summary>The building that performs this recipe.</summary>
        public string Building = null!;
        public ItemAmount[] Inputs = Array.Empty<ItemAmount>();
        public ItemAmount[] Outputs = Array.Empty<ItemAmount>();
        public int CraftTicks = 300;
        public int Tier = 1;
    }
}
