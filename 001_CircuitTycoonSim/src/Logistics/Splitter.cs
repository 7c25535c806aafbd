namespace CircuitTycoon.Sim.Logistics;

/// <summary>A two-tile splitter: items arriving at either half are buffered per lane and pushed onto the output belt ahead of one half, alternating sides per lane, favouring a priority side, or sorted by a filter.</summary>
public sealed class Splitter : Entity, IBeltReceiver
{
    public const int Left = 0, Right = 1;

    /// <summary>The tile of `half`: half 0 is the tile further to the counterclockwise side, half 1 the other.</summary>
    public GridPos HalfTile(int half)
    {
        var a = Origin;
        var b = Origin + (Facing.IsVertical() ? new GridPos(1, 0) : new GridPos(0, 1));
        var ccw = Facing.CounterClockwise().Offset();
        // The tile further along the counterclockwise direction is half 0.
        bool aIsHalf0 = a.X * ccw.X + a.Y * ccw.Y > b.X * ccw.X + b.Y * ccw.Y;
        return half == 0 != aIsHalf0 ? b : a;
    }

    /// <summary>Which half a tile of this splitter is.</summary>
    public int HalfAt(GridPos tile)
        => HalfTile(Left) == tile ? Left : Right;

    public bool TryReceive(string item, int lane, int slot)
    {
        // The buffer holds one item per half and lane, so a half that has received an item takes
        // no more on that lane until the item is routed out.
        if (Paused || Buffer[slot & 1, lane & 1] != null)
            return false;

        Buffer[slot & 1, lane & 1] = item;
        return true;
    }

    /// <summary>Route each buffered item out, alternating sides per lane. If the preferred side's output belt has no room, the other side is tried this tick; an item that can't be placed waits in its buffer.</summary>
    internal void Tick(BeltNetwork belts, World world)
    {
        for (int slot = 0; slot < 2; slot++)
            for (int lane = 0; lane < 2; lane++)
            {
                var item = Buffer[slot, lane];
                if (item != null && Route(belts, world, item, lane))
                    Buffer[slot, lane] = null;
            }
    }

    private bool Route(BeltNetwork belts, World world, string item, int lane)
    {
        // With a filter set, the item goes to one side only, with no fallback and no change to the
        // toggle.
        if (Filter != null)
            return Push(belts, world, item == Filter ? FilterSide : 1 - FilterSide, lane, item);

        int pref = PrioritySide >= 0 ? PrioritySide : _toggle[lane];
        if (Push(belts, world, pref, lane, item))
        {
            if (PrioritySide < 0)
                _toggle[lane] = 1 - pref;
            return true;
        }
        return Push(belts, world, 1 - pref, lane, item);
    }

    private bool Push(BeltNetwork belts, World world, int side, int lane, string item)
    {
        var outBelt = OutputBelt(world, side);
        return outBelt != null && belts.TryInsertFromBehind(outBelt, lane, item);
    }

    /// <summary>The belt ahead of `side` facing the same way, if there is one and it isn't an underground exit.</summary>
    private BeltEntity OutputBelt(World world, int side)
    {
        var b = world.At<BeltEntity>(HalfTile(side) + Facing.Offset());
        return b != null && b.Facing == Facing && !b.IsExit ? b : null;
    }

    internal readonly string[,] Buffer = new string[2, 2];
    private readonly int[] _toggle = new int[2];

    internal int ToggleState(int lane) => _toggle[lane];
    /// <summary>
    /// The &amp; 1 keeps a loaded toggle at 0 or 1, so it can always index the sides.
    /// </summary>
    internal void SetToggleState(int lane, int value) => _toggle[lane] = value & 1;

    /// <summary>Side that is always tried first; -1 to alternate.</summary>
    public int PrioritySide { get; internal set; } = -1;

    public string Filter { get; internal set; }

    /// <summary>Side that items matching Filter go to; all other items go to the other side.</summary>
    public int FilterSide { get; internal set; }
}
