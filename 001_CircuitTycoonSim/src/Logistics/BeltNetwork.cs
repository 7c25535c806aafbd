namespace CircuitTycoon.Sim.Logistics;

using System.Collections.Generic;
using CircuitTycoon.Sim.Machines;

/// <summary>The transport network: placed belts grouped into transport lines, each ticked once per tick. Rebuild regroups the belts into lines and carries their items over.</summary>
public sealed class BeltNetwork
{
    private readonly World _world;
    private readonly SortedDictionary<int, BeltEntity> _belts = new SortedDictionary<int, BeltEntity>();
    private readonly List<TransportLine> _lines = new List<TransportLine>();
    private int _nextLineId = 1;

    public BeltNetwork(World world)
    {
        _world = world;
    }

    /// <summary>Lines in tick order.</summary>
    public IReadOnlyList<TransportLine> Lines => _lines;

    /// <summary>All registered belts, in id order.</summary>
    public IEnumerable<BeltEntity> Belts => _belts.Values;

    public int BeltCount => _belts.Count;

    internal void Register(BeltEntity belt) => _belts[belt.Id] = belt;
    internal void Unregister(BeltEntity belt) => _belts.Remove(belt.Id);

    internal void Tick()
    {
        for (int i = 0; i < _lines.Count; i++)
            _lines[i].Tick();
    }

    public readonly struct BeltItemRecord
    {
        public readonly BeltEntity Belt;
        public readonly int Lane;
        public readonly int Offset;
        public readonly string Item;

        public BeltItemRecord(BeltEntity belt, int lane, int offset, string item)
        {
            Belt = belt; Lane = lane; Offset = offset; Item = item;
        }
    }

    /// <summary>All items on the current lines, as (segment belt, lane, offset-from-segment-start, item). Pass to RestoreItems after the lines are rebuilt.</summary>
    public List<BeltItemRecord> CaptureItems()
    {
        var result = new List<BeltItemRecord>();
        foreach (var line in _lines)
            for (int lane = 0; lane < 2; lane++)
            {
                int l = lane;
                line.Lanes[lane].ForEach((item, pos) =>
                {
                    var seg = line.SegmentAt(pos);
                    result.Add(new BeltItemRecord(seg.Belt, l, pos - seg.Start, item));
                });
            }
        return result;
    }

    /// <summary>Rebuild lines from the placed belts, carrying their items over; returns the items that could not be put back.</summary>
    internal List<string> Rebuild()
    {
        // The items are captured before BuildLines runs, because BuildLines clears Line on every
        // belt and throws away the old lanes.
        var carry = CaptureItems();
        BuildLines();
        return RestoreItems(carry);
    }

    internal List<string> RestoreItems(List<BeltItemRecord> items)
    {
        var dropped = new List<string>();
        var byLane = new Dictionary<Lane, List<KeyValuePair<int, string>>>();
        foreach (var rec in items)
        {
            // Items whose belt was unregistered, or that ended up on no line, come back as dropped
            // rather than being lost without notice.
            if (rec.Belt.Line == null || !_belts.ContainsKey(rec.Belt.Id))
            {
                dropped.Add(rec.Item);
                continue;
            }
            var seg = rec.Belt.Segment;
            var l = rec.Belt.Line.Lanes[rec.Lane & 1];
            if (!byLane.TryGetValue(l, out var list)) byLane[l] = list = new List<KeyValuePair<int, string>>();
            // The offset is clamped into the belt's new segment. For example, an offset of 700 on
            // a belt that is now a 256-long segment is placed at Start + 256.
            int off = rec.Offset < 0 ? 0 : (rec.Offset > seg.Length ? seg.Length : rec.Offset);
            list.Add(new KeyValuePair<int, string>(seg.Start + off, rec.Item));
        }
        foreach (var kv in byLane)
            dropped.AddRange(kv.Key.Load(kv.Value));
        return dropped;
    }

    /// <summary>Put item in `lane` at the entry end of `belt`, if it has room.</summary>
    public bool TryInsertFromBehind(BeltEntity belt, int lane, string item)
    {
        if (belt?.Line == null) return false;
        var seg = belt.Segment;
        // Start + Length is the upstream edge of this belt's segment, because position 0 is the
        // lane's exit end.
        return belt.Line.Lanes[lane & 1].TryInsert(seg.Start + seg.Length, item);
    }

    /// <summary>Put an item in the middle of this belt tile, if there's room.</summary>
    public bool TryInsertAtCenter(BeltEntity belt, int lane, string item)
    {
        if (belt?.Line == null) return false;
        return belt.Line.Lanes[lane & 1].TryInsert(belt.TileCenter, item);
    }

    /// <summary>Pick any item on the tile that the filter accepts, preferring the lane the caller named first.</summary>
    public bool TryTakeFromTile(BeltEntity belt, System.Func<string, bool> accept, out string item, int preferLane = 0)
    {
        item = null;
        if (belt?.Line == null) return false;
        belt.TileRange(out int min, out int max);
        for (int i = 0; i < 2; i++)
        {
            // With preferLane 1 the order is lane 1 then lane 0. The & 1 keeps any other value
            // within the two lanes.
            var lane = belt.Line.Lanes[(preferLane + i) & 1];
            int idx = lane.FindInRange(min, max, accept);
            if (idx >= 0) { item = lane.RemoveAt(idx); return true; }
        }
        return false;
    }

    public List<string> TakeAllOnTile(BeltEntity belt)
    {
        var taken = new List<string>();
        if (belt?.Line == null) return taken;
        belt.TileRange(out int min, out int max);
        for (int i = 0; i < 2; i++)
        {
            var lane = belt.Line.Lanes[i];
            int idx;
            // Each removal shifts the gaps behind it, so the search restarts from the front after
            // every take.
            while ((idx = lane.FindInRange(min, max, _ => true)) >= 0)
                taken.Add(lane.RemoveAt(idx));
        }
        return taken;
    }

    /// <summary>Take every item on the belt's line and on every line connected to it head-on or by side-load, both downstream and upstream.</summary>
    public List<string> TakeAllOnRun(BeltEntity belt)
    {
        var taken = new List<string>();
        if (belt?.Line == null) return taken;

        // Only output links record the direction of flow, so a reverse map of feeding lines is
        // built first in order to walk upstream.
        var inbound = new Dictionary<TransportLine, List<TransportLine>>();
        foreach (var l in _lines)
            if (l.OutputLine != null && (l.OutputKind == LineOutputKind.LineStart || l.OutputKind == LineOutputKind.SideLoad))
            {
                if (!inbound.TryGetValue(l.OutputLine, out var list)) inbound[l.OutputLine] = list = new List<TransportLine>();
                list.Add(l);
            }

        var visited = new System.Collections.Generic.HashSet<TransportLine>();
        var stack = new System.Collections.Generic.Stack<TransportLine>();
        stack.Push(belt.Line);
        while (stack.Count > 0)
        {
            var l = stack.Pop();
            // The visited set stops the walk from looping forever on cyclic belt loops.
            if (!visited.Add(l)) continue;

            for (int i = 0; i < 2; i++)
            {
                l.Lanes[i].ForEach((item, _) => taken.Add(item));
                l.Lanes[i].Clear();
            }

            if (l.OutputLine != null && (l.OutputKind == LineOutputKind.LineStart || l.OutputKind == LineOutputKind.SideLoad))
                stack.Push(l.OutputLine);

            if (inbound.TryGetValue(l, out var feeders))
                foreach (var f in feeders) stack.Push(f);
        }
        return taken;
    }

    // --- Rebuilding the line graph ----------------------------------------------------------

    private void BuildLines()
    {
        _lines.Clear();
        // Line ids restart at 1 on every rebuild, so an id is only meaningful until the next
        // rebuild.
        _nextLineId = 1;

        foreach (var belt in _belts.Values)
        {
            belt.Line = null;
            belt.SegmentIndex = 0;
            belt.CurveFrom = null;
        }

        var links = new Dictionary<BeltEntity, Link>();
        var predecessor = new Dictionary<BeltEntity, BeltEntity>();
        foreach (var b in _belts.Values)
        {
            var link = ComputeLink(b);
            links[b] = link;
            // Only a same-speed head-on link records a predecessor. Belts of different speeds, and
            // side-loads, always start separate lines.
            if (link.Kind == LinkKind.HeadOn && link.Target.Speed == b.Speed) predecessor[link.Target] = b;
            // A head-on link from a perpendicular belt makes the target a curve.
            if (link.Kind == LinkKind.HeadOn && link.Target.Facing.IsPerpendicularTo(b.Facing)) link.Target.CurveFrom = b.Facing;
        }

        var built = new HashSet<BeltEntity>();
        foreach (var b in _belts.Values)
            if (!predecessor.ContainsKey(b))
                BuildChain(b, links, predecessor, built);

        // Anything left (pure cycles, no entrance) chains from an arbitrary starting belt.
        foreach (var b in _belts.Values)
            if (!built.Contains(b))
                BuildChain(b, links, predecessor, built);

        foreach (var line in _lines)
        {
            var exit = line.ExitBelt;
            var link = links[exit];
            switch (link.Kind)
            {
                case LinkKind.HeadOn:
                    line.OutputKind = LineOutputKind.LineStart;
                    line.OutputLine = link.Target.Line;
                    break;
                case LinkKind.SideLoad:
                    line.OutputKind = LineOutputKind.SideLoad;
                    line.OutputLine = link.Target.Line;
                    line.OutputLane = link.Lane;
                    line.OutputPosition = link.Target.TileCenter;
                    break;
                case LinkKind.Receiver:
                    line.OutputKind = LineOutputKind.Receiver;
                    line.OutputReceiver = link.Receiver;
                    line.OutputSlot = link.Slot;
                    break;
                default:
                    line.OutputKind = LineOutputKind.None;
                    break;
            }
        }
    }

    /// <summary>Follow same-speed head-on links from start while this belt is the target's predecessor, and build one line from that chain, adding segments from the last belt back to the first.</summary>
    private void BuildChain(BeltEntity start, Dictionary<BeltEntity, Link> next, Dictionary<BeltEntity, BeltEntity> pred, HashSet<BeltEntity> visited)
    {
        var order = new List<BeltEntity>();
        var belt = start;
        while (true)
        {
            order.Add(belt);
            visited.Add(belt);
            var link = next[belt];
            // The chain stops at a belt that was already built, so a cycle is never walked twice.
            if (link.Kind != LinkKind.HeadOn || link.Target.Speed != belt.Speed || !pred.TryGetValue(link.Target, out var back) || back != belt || visited.Contains(link.Target))
                break;

            belt = link.Target;
        }

        var line = new TransportLine(_nextLineId++) { Speed = start.Speed };
        // Segments are added from last to first because positions grow from the exit end. The exit
        // belt gets Start 0.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var b = order[i];
            // Full-tile length for a plain belt; an underground entrance spans the tiles up to its exit.
            int length = 256;
            if (b.IsEntrance && b.Partner != null)
                length = 256 * Distance(b.Origin, b.Partner.Origin);
            line.AddSegmentAtEntry(b, length);
        }
        _lines.Add(line);
    }

    private static int Distance(GridPos a, GridPos b)
    {
        int dx = a.X - b.X, dy = a.Y - b.Y;
        return (dx < 0 ? -dx : dx) + (dy < 0 ? -dy : dy);
    }

    private struct Link
    {
        public LinkKind Kind;
        public BeltEntity Target;
        public int Lane;
        public IBeltReceiver Receiver;
        public int Slot;
    }

    private enum LinkKind { None, HeadOn, SideLoad, Receiver }

    /// <summary>Where items leaving this belt go: head-on into the next belt, side-loaded onto a lane of a crossing belt, or into a receiver (splitter, sell port, crate, machine). An underground entrance links head-on to its exit partner.</summary>
    private Link ComputeLink(BeltEntity b)
    {
        if (b.IsEntrance)
            return b.Partner != null ? new Link { Kind = LinkKind.HeadOn, Target = b.Partner } : default;

        var dir = b.Facing;
        var next = b.Origin + dir.Offset();

        switch (_world.At(next))
        {
            case BeltEntity head:
                // An underground exit takes items only from its own entrance, never from a belt on
                // the surface.
                if (head.IsExit) break;
                if (head.Facing == dir)
                    return new Link { Kind = LinkKind.HeadOn, Target = head };

                // A belt facing straight back into this one links to nothing.
                if (head.Facing == dir.Opposite()) break;
                // A lone perpendicular feeder with no straight feeder behind the target turns it into a curve.
                if (!head.IsEntrance && !HasStraightFeeder(head) && CountSideFeeders(head) == 1)
                    return new Link { Kind = LinkKind.HeadOn, Target = head };

                // A feeder moving the same way as the target's clockwise side puts its items on
                // lane 0, and any other side-load goes on lane 1.
                return new Link { Kind = LinkKind.SideLoad, Target = head, Lane = dir == head.Facing.Clockwise() ? 0 : 1 };

            case Splitter s when s.Facing == dir:
                return new Link { Kind = LinkKind.Receiver, Receiver = s, Slot = s.HalfAt(next) };

            case SellPort sell:
                return new Link { Kind = LinkKind.Receiver, Receiver = sell };

            // A crate with no port definition takes items from any side. Otherwise items enter
            // only at a defined input port.
            case StorageCrate crate when crate.Def.Ports == null:
                return new Link { Kind = LinkKind.Receiver, Receiver = crate };

            case StorageCrate crate when Ports.HasInputAt(crate, next, dir, out int slot):
                return new Link { Kind = LinkKind.Receiver, Receiver = crate, Slot = slot };

            case Machine m when Ports.HasInputAt(m, next, dir, out int mslot):
                return new Link { Kind = LinkKind.Receiver, Receiver = m, Slot = mslot };
        }
        return default;
    }

    /// <summary>Straight feeder: the belt tile directly behind x that flows into it head-on or hands off at its end.</summary>
    private bool HasStraightFeeder(BeltEntity x)
    {
        var backTile = x.Origin - x.Facing.Offset();
        switch (_world.At(backTile))
        {
            // An underground entrance directly behind does not count as a straight feeder, because
            // its items travel underground.
            case BeltEntity bk when bk.Facing == x.Facing: return !bk.IsEntrance;
            case Splitter bs when bs.Facing == x.Facing: return true;
            case LoadingDock d when d.Facing == x.Facing: return true;
        }
        return false;
    }

    /// <summary>How many neighbouring tiles hand off a perpendicular belt into x.</summary>
    private int CountSideFeeders(BeltEntity x)
    {
        int n = 0;
        foreach (var side in new[] { x.Facing.Clockwise(), x.Facing.CounterClockwise() })
            if (_world.At<BeltEntity>(x.Origin + side.Offset()) is BeltEntity bs && !bs.IsEntrance && bs.Origin + bs.Facing.Offset() == x.Origin)
                n++;
        return n;
    }
}
