using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>Everything the simulation needs to know about one building type. Footprints are defined facing north.</summary>
    public sealed class BuildingDef
    {
        public string Id = null!;
        public string Name = null!;
        public string Description = "";
        /// <summary>
        /// Kind decides which entity class EntityFactory creates for placed copies of this
        /// building.
        /// </summary>
        public BuildingKind Kind;
        /// <summary>
        /// Width and Height are for a north-facing building; Entity swaps them when it faces east
        /// or west.
        /// </summary>
        public int Width = 1;
        public int Height = 1;
        public long Cost;
        public uint Color = 0x888888;
        public int Tier = 1;
        public int BeltSpeed;
        public int UndergroundRange;
        public int InserterHalfSwingTicks;
        /// <summary>Items a storage building holds.</summary>
        public int StorageCapacity;
        /// <summary>Inputs a machine accepts.</summary>
        public int MaxRecipeInputs;
        /// <summary>Crafting speed multiplier.</summary>
        public double Speed = 1.0;
        public string? MachineClass;
        public List<PortDef> Ports;
        public bool InserterFilter;
        /// <summary>
        /// Both belts and undergrounds count as belts, and both are created as BeltEntity.
        /// </summary>
        public bool IsBeltLike => Kind == BuildingKind.Belt || Kind == BuildingKind.Underground;
        public string Category = "Production";
    }
}
