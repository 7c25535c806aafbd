/*
 * Fixed tutorial layout: building, item and recipe ids, plus each piece's grid origin and facing,
 * so checks can compare the world with expected positions. The first stage is an assembler fed
 * from a dock through one belt, with a five-tile belt running east to a sell port. The board line
 * adds a station with its own dock and belt. The buzzer stage continues the belt east through
 * (7,2), the first port's tile, and (8,2) toward a second assembler at (9,2), which ships along
 * row 1 to its own port. IsBuilt checks one piece.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>The fixed pieces the tutorial asks the player to build.</summary>
    public static class TutorialLayout
    {
        public const string BoardRecipe = "make_simple_board";
        public const string BuzzerRecipe = "assemble_door_buzzer";
        public const string ButtonItem = "push_button";
        public const string BuzzerItem = "door_buzzer";
        public const string WireItem = "copper_wire";
        public const string MagnetItem = "magnet";
        public const string ConeItem = "speaker_cone";
        public const string Recipe = "assemble_speaker";

        public readonly struct Piece
        {
            public readonly string Building;
            public readonly GridPos Origin;
            public readonly Direction Facing;

            public Piece(string building, int x, int y, Direction facing)
            {
                Building = building;
                Origin = new GridPos(x, y);
                Facing = facing;
            }
        }

        /// <summary>
        /// The feeder belt at (2,5) sits between the assembler's origin row and the dock at (2,6),
        /// and both feeders face south.
        /// </summary>
        public static readonly Piece Assembler = new Piece("simple_assembler", 2, 3, Direction.North);
        public static readonly Piece Feeder = new Piece("loading_dock", 2, 6, Direction.South);
        public static readonly Piece FeederBelt = new Piece("belt", 2, 5, Direction.South);
        public static readonly IReadOnlyList<Piece> OutBelt = MakeOutBelt();
        public static readonly Piece Port = new Piece("sell_port", 7, 2, Direction.East);

        public static readonly Piece BoardLine = new Piece("tht_station", 5, 3, Direction.North);
        public static readonly Piece BoardFeeder = new Piece("loading_dock", 5, 7, Direction.South);
        public static readonly Piece BoardFeederBelt = new Piece("belt", 5, 6, Direction.South);

        /// <summary>
        /// These two belts reuse (7,2), the tile given to the first sell port, and continue to
        /// (8,2).
        /// </summary>
        public static readonly IReadOnlyList<Piece> BeltExtension = new[]
        {
            new Piece("belt", 7, 2, Direction.East),
            new Piece("belt", 8, 2, Direction.East),
        };
        public static readonly Piece Buzzer = new Piece("simple_assembler", 9, 2, Direction.North);
        public static readonly Piece ButtonFeeder = new Piece("loading_dock", 9, 5, Direction.South);
        public static readonly Piece ButtonFeederBelt = new Piece("belt", 9, 4, Direction.South);
        public static readonly IReadOnlyList<Piece> BuzzerOut = new[]
        {
            new Piece("belt", 9, 1, Direction.East),
            new Piece("belt", 10, 1, Direction.East),
        };
        public static readonly Piece BuzzerPort = new Piece("sell_port", 11, 1, Direction.East);

        public static readonly ChunkPos EastPlot = new ChunkPos(1, 0);

        /// <summary>
        /// Five east-facing belts at x = 2 through 6 on row 2, ending just west of the sell port at
        /// (7,2).
        /// </summary>
        private static List<Piece> MakeOutBelt()
        {
            var pieces = new List<Piece>();
            for (int x = 2; x <= 6; x++) pieces.Add(new Piece("belt", x, 2, Direction.East));
            return pieces;
        }

        /// <summary>Whether the piece stands where it should; sell ports and machines may face any way.</summary>
        public static bool IsBuilt(GameState g, Piece p)
        {
            // Matching the id is not enough: the entity found must also be anchored at the piece's
            // origin, so one found at that tile but anchored elsewhere is rejected.
            var e = g.World.At(p.Origin);
            if (e == null || e.Def.Id != p.Building || e.Origin != p.Origin) return false;
            // Belts and docks fail on a wrong facing; for example, the feeder belt at (2,5) placed
            // facing east does not count.
            return e.Def.Kind == BuildingKind.SellPort || e.Def.Kind == BuildingKind.Machine || e.Facing == p.Facing;
        }
    }
}
