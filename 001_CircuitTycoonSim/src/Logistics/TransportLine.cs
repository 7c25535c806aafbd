namespace CircuitTycoon.Sim.Logistics;

using System.Collections.Generic;

public interface IBeltReceiver
{
    /// <summary>Take one item arriving on a lane at a port slot (or splitter half); false to refuse it.</summary>
    bool TryReceive(string item, int lane, int slot);
}

public enum LineOutputKind { None, LineStart, SideLoad, Receiver }

public enum UndergroundMode { None, Entrance, Exit }

/// <summary>An inserter waits for an item in Idle and for room to drop in Dropping.</summary>
public enum InserterState
{
    Idle, SwingToDrop, Dropping, SwingToPickup,
    WaitingForItem = Idle, WaitingForSpace = Dropping
}

/// <summary>A chain of same-speed belts with two lanes; position 0 is the exit end of the exit belt.</summary>
public sealed class TransportLine
{
    public TransportLine(int id)
    {
        Id = id;
    }

    public int Id { get; }
    public int Speed { get; internal set; }

    /// <summary>Segments from the exit end upstream, in ascending Start.</summary>
    public readonly List<BeltSegment> Segments = new List<BeltSegment>();
    public readonly Lane[] Lanes = { new Lane(), new Lane() };

    public BeltEntity ExitBelt => Segments[0].Belt;

    public LineOutputKind OutputKind { get; internal set; }
    public TransportLine OutputLine { get; internal set; }
    public int OutputLane { get; internal set; }
    public int OutputPosition { get; internal set; }
    public IBeltReceiver OutputReceiver { get; internal set; }
    public int OutputSlot { get; internal set; }

    public BeltSegment SegmentAt(int pos)
    {
        foreach (var seg in Segments)
            if (pos < seg.Start + seg.Length) return seg;
        return Segments[Segments.Count - 1];
    }

    internal void AddSegmentAtEntry(BeltEntity belt, int length)
    {
        var start = Lanes[0].Length;
        belt.Line = this;
        belt.SegmentIndex = Segments.Count;
        Segments.Add(new BeltSegment { Belt = belt, Start = start, Length = length });
        Lanes[0].Length = start + length;
        Lanes[1].Length = start + length;
    }

    internal void Tick()
    {
        for (int lane = 0; lane < 2; lane++)
        {
            var l = Lanes[lane];
            l.Move(Speed);
            if (!l.FrontReady) continue;
            bool moved;
            switch (OutputKind)
            {
                case LineOutputKind.LineStart:
                    moved = OutputLine.Lanes[lane].TryInsertAtEntry(l.FrontItem);
                    break;
                case LineOutputKind.SideLoad:
                    moved = OutputLine.Lanes[OutputLane].TryInsert(OutputPosition, l.FrontItem);
                    break;
                case LineOutputKind.Receiver:
                    moved = OutputReceiver.TryReceive(l.FrontItem, lane, OutputSlot);
                    break;
                default:
                    moved = false;
                    break;
            }
            if (moved) l.RemoveAt(0);
        }
    }
}
