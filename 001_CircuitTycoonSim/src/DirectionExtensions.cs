/*
 * Grid direction helpers that treat the Direction values as integers taken modulo four, so turning
 * is arithmetic rather than lookup; Offset and Between convert between directions and unit steps,
 * with North as +Y.
 */
namespace CircuitTycoon.Sim
{
    public static class DirectionExtensions
    {
        public static GridPos Offset(this Direction d)
        {
            switch (d)
            {
                case Direction.North: return new GridPos(0, 1);
                case Direction.East: return new GridPos(1, 0);
                case Direction.South: return new GridPos(0, -1);
                default: return new GridPos(-1, 0);
            }
        }

        /// <summary>
        /// Adding one and keeping the low two bits wraps the last value back to the first: 3
        /// becomes 0.
        /// </summary>
        public static Direction Clockwise(this Direction d) => (Direction)(((int)d + 1) & 3);

        public static Direction CounterClockwise(this Direction d) => (Direction)(((int)d + 3) & 3);

        public static Direction Opposite(this Direction d) => (Direction)(((int)d + 2) & 3);

        /// <summary>
        /// Two directions are perpendicular when their values differ in parity: 0 and 1 sum to 1,
        /// which is odd, while 0 and 2 sum to 2, which is even.
        /// </summary>
        public static bool IsPerpendicularTo(this Direction a, Direction b) => (((int)a + (int)b) & 1) == 1;

        public static bool IsVertical(this Direction d) => d == Direction.North || d == Direction.South;

        /// <summary>The direction from one tile to an edge neighbour, or null when they are not neighbours.</summary>
        public static Direction? Between(this GridPos from, GridPos to)
        {
            // Only an exact unit difference along one axis matches, so diagonal or distant tiles
            // fall through to null.
            var d = to - from;
            if (d.X == 0 && d.Y == 1) return Direction.North;
            if (d.X == 1 && d.Y == 0) return Direction.East;
            if (d.X == 0 && d.Y == -1) return Direction.South;
            if (d.X == -1 && d.Y == 0) return Direction.West;
            return null;
        }
    }
}
