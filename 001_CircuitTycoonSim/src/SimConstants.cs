/*
 * Fixed simulation scales plus a floor division helper.
 */
namespace CircuitTycoon.Sim
{
    public static class SimConstants
    {
        public const int TicksPerSecond = 60;
        public const int TicksPerDay = 10800;
        public const int ChunkSize = 12;
        public const int TileLength = 256;
        public const int ItemSpacing = 64;

        /// <summary>Integer division rounding toward negative infinity.</summary>
        public static int FloorDiv(int a, int b)
        {
            int q = a / b;
            // C# division truncates toward zero, so -7/2 gives -3; here the signs differ and a
            // remainder exists, so q drops to -4.
            if (a % b != 0 && (a < 0) != (b < 0)) q--;
            return q;
        }
    }
}
