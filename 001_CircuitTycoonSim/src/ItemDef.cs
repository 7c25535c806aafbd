namespace CircuitTycoon.Sim
{
    /// <summary>
    /// Definition of one item type, looked up by Id.
    /// </summary>
    public sealed class ItemDef
    {
        public string Id = null!;
        public string Name = null!;
        public string Description = "";
        public ItemCategory Category;
        /// <summary>Purchase price (what it costs to buy in from a supplier); zero means not purchasable.</summary>
        public long BuyPrice;
        /// <summary>Sale price (what a sell port pays out); zero means not sellable.</summary>
        public long SellPrice;
        /// <summary>
        /// Buying and selling are switched off by a zero price rather than by a separate flag, so a
        /// price edit also changes these.
        /// </summary>
        public bool Purchasable => BuyPrice > 0;
        public bool Sellable => SellPrice > 0;
        public double SaturationScale = 60;
        public uint Color = 0xCCCCCC;
    }
}
