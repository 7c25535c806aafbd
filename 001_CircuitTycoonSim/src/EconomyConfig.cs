namespace CircuitTycoon.Sim
{
    /// <summary>All tunable economy numbers.</summary>
    public sealed class EconomyConfig
    {
        public long StartingLoan;
        public bool DocksNeedOutsideWall;
        public long DockDeliveryFee;
        public long StartingCash = Money.Dollars(1500);
        public long MaxLoan = Money.Dollars(5000);
        /// <summary>
        /// A fraction of the loan per day, so 0.005 is half a percent.
        /// </summary>
        public double LoanInterestPerDay = 0.005;
        /// <summary>Daily rent per owned plot - the running cost of ownership.</summary>
        public long RentPerPlotPerDay = Money.Dollars(8);
        public long PlotBasePrice = Money.Dollars(800);
        /// <summary>
        /// Plot price growth factor; at 1.25 the price rises by a quarter at each step.
        /// </summary>
        public double PlotPriceGrowth = 1.25;
        /// <summary>In the red this many consecutive days ends the run.</summary>
        public int BankruptcyDays = 7;
        public int DeliveryTicks = 600;
        public int DeliveryRunTicks = 1800;
        /// <summary>Quantities at or above this get a share off.</summary>
        public int BulkDiscountQuantity = 50;
        /// <summary>
        /// A fraction of the price, so 0.1 takes ten percent off.
        /// </summary>
        public double BulkDiscount = 0.1;
        /// <summary>
        /// Market settings: the half-life is in days and the floor is a fraction of the base price.
        /// </summary>
        public double MarketHalfLifeDays = 0.5;
        public double MarketPriceFloor = 0.3;
        public double SurplusBuyback = 0.5;
        public int OrderOffers = 3;
        public int MaxActiveOrders = 2;
        public int OrderOfferDays = 2;
        public double OrderPriceMarkup = 1.1;
        public double OrderBonus = 0.25;
        public double OrderBaseValue = 150;
        public double OrderValuePerDay = 40;
        public double ResearchCancelRefund = 0.5;
        public int AutoBuyThreshold = 20;
        public int AutoBuyBatch = 50;
        public int CartLoad = 50;
        /// <summary>
        /// 1.0 refunds the full build cost on demolition.
        /// </summary>
        public double DemolishRefund = 1.0;
        public int ApplicantCount = 4;
        public int ApplicantRefreshDays = 3;
        public int AssemblerBaseTicks = 1200;
        public double EngineerBonus = 0.25;
        public int JobsPerSkillUp = 20;
        public int ShipmentSize = 40;
        /// <summary>
        /// All *Ticks values are simulation ticks, 60 per second and 10800 per day.
        /// </summary>
        public int ShipmentMaxWaitTicks = 4500;
        public int ShipmentTravelTicks = 600;
        public int ShipmentLoadTicks = 150;
        public int ShipmentExitTicks = 600;
        public int TransferDriveTicks = 720;
        /// <summary>New games open with the stock room already bought and fitted.</summary>
        public bool HasStockRoom = true;
        public int WarehouseCapacity = 10000;
        public int StockRoomCapacity = 2500;
        public int DocksPerPlotSide = 1;
    }
}
