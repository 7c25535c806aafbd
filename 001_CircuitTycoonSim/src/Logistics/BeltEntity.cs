namespace CircuitTycoon.Sim.Logistics;

public sealed class BeltEntity : Entity
{
    public int Speed => Def.BeltSpeed;

    /// <summary>The segment (full belt tile, or the entrance end of an underground) this entity is, within its line.</summary>
    public BeltSegment Segment => Line.Segments[SegmentIndex];

    public UndergroundMode Underground { get; internal set; }
    public BeltEntity Partner { get; internal set; }
    public bool IsEntrance => Underground == UndergroundMode.Entrance;
    public bool IsExit => Underground == UndergroundMode.Exit;

    /// <summary>For a curve: the facing of the perpendicular belt feeding it head-on, set by the line builder.</summary>
    public Direction? CurveFrom { get; internal set; }

    /// <summary>The transport line this entity sits on (null before the first rebuild).</summary>
    public TransportLine Line { get; internal set; }

    /// <summary>Index of this entity's segment in the line.</summary>
    public int SegmentIndex { get; internal set; }

    /// <summary>This tile's position range on its line: the 256 units ending at the end of its segment.</summary>
    public void TileRange(out int min, out int maxExclusive)
    {
        var seg = Segment;
        maxExclusive = seg.Start + seg.Length;
        // The tile is always the last 256 units of its segment. For an underground entrance that
        // is the tile the entrance itself stands on.
        min = maxExclusive - 256;
    }

    public int TileCenter
    {
        get
        {
            TileRange(out int min, out _);
            // For example, a segment with Start 512 and Length 256 gives a centre of 640.
            return min + 128;
        }
    }

    /// <summary>The lane items arriving from an adjacent tile land on: 0 from the counterclockwise side, 1 from the clockwise side, -1 otherwise.</summary>
    public int NearLaneFor(GridPos adjacent)
    {
        var side = Origin.Between(adjacent);
        if (side == Facing.CounterClockwise()) return 0;
        if (side == Facing.Clockwise()) return 1;
        return -1;
    }
}

/// <summary>One belt's share of a line: [Start, Start + Length) in item-position space.</summary>
public sealed class BeltSegment
{
    public BeltEntity Belt;
    public int Start;
    public int Length;
}
