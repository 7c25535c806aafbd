/*
 * One research entry: prerequisite ids and unlocked building and recipe ids as arrays that default
 * to empty, plus cost, duration, required hand crafts and a prototype recipe with its count.
 */
using System;
using Newtonsoft.Json;

namespace CircuitTycoon.Sim
{
    public sealed class ResearchDef
    {
        public string Id = null!;
        public string Name = null!;
        public string Description = "";
        public string[] Prerequisites = Array.Empty<string>();
        public string[] UnlockBuildings = Array.Empty<string>();
        public string[] UnlockRecipes = Array.Empty<string>();
        public long Cost;
        public int DurationTicks;
        public int RequiredHandCrafts;
        public string PrototypeRecipe = null!;
        public int PrototypeCount;
    }
}
