namespace CircuitTycoon.Sim.Logistics;

using System;
using System.Collections.Generic;

/// <summary>One item on a lane: what it is and its distance to the item ahead of it (to the lane end for the front item).</summary>
public struct LaneItem
{
    public string Item;
    public int Gap;
    public LaneItem(string item, int gap) { Item = item; Gap = gap; }
}

/// <summary>One lane of a transport line: items stored front to back as gaps, position 0 being the lane's end. Items keep at least Spacing apart and advance toward the end.</summary>
public sealed class Lane
{
    /// <summary>
    /// The minimum distance between two items. The front item alone may close its gap to 0.
    /// </summary>
    public const int Spacing = 64;

    /// <summary>Length of the lane in position units; items can be inserted at positions 0..Length.</summary>
    public int Length { get; internal set; }

    private readonly List<LaneItem> _items = new List<LaneItem>();

    public int Count => _items.Count;
    public LaneItem this[int index] => _items[index];

    public int TailPosition => _tail;

    /// <summary>Whether the front item has reached the lane end.</summary>
    public bool FrontReady => _items.Count > 0 && _items[0].Gap == 0;

    public string FrontItem => _items[0].Item;

    public void Clear()
    {
        _items.Clear();
        _tail = 0;
        _moving = 0;
    }

    internal void Move(int speed)
    {
        int n = _items.Count;
        int i = _moving;
        for (; i < n; i++)
        {
            var li = _items[i];
            // The front item moves up to the lane end. Every other item stops Spacing behind the
            // item ahead of it.
            int minGap = i == 0 ? 0 : Spacing;
            int excess = li.Gap - minGap;
            if (excess > 0)
            {
                // Only one item moves per call. The speed spent on it is not passed on to the
                // items behind.
                int step = excess < speed ? excess : speed;
                li.Gap -= step;
                _items[i] = li;
                _tail -= step;
                if (li.Gap != minGap)
                    break;

                // Packed against the item ahead: start from the one behind it next time.
                i++;
                break;
            }
        }
        _moving = i;
    }

    /// <summary>Whether an item could be inserted at pos, keeping Spacing to its neighbours.</summary>
    public bool CanInsert(int pos)
        => FindInsertIndex(pos, out _, out _);

    public bool TryInsert(int pos, string item)
    {
        if (!FindInsertIndex(pos, out int index, out int prevPos))
            return false;

        // The gap is measured from the item ahead. The gap of the item behind shrinks by the same
        // amount, so its absolute position stays where it was.
        int gap = pos - prevPos;
        if (index < _items.Count)
        {
            var back = _items[index];
            back.Gap -= gap;
            _items[index] = back;
        }
        else
            _tail = pos;

        _items.Insert(index, new LaneItem(item, gap));
        if (index < _moving) _moving = index;
        return true;
    }

    /// <summary>Place item at the lane's entry end (position Length).</summary>
    public bool TryInsertAtEntry(string item)
        => TryInsert(Length, item);

    /// <summary>Remove the item at index; the item behind it takes over its gap so the other positions stay put.</summary>
    public string RemoveAt(int index)
    {
        var li = _items[index];
        if (index + 1 < _items.Count)
        {
            var next = _items[index + 1];
            next.Gap += li.Gap;
            _items[index + 1] = next;
        }
        else
            _tail -= li.Gap;

        _items.RemoveAt(index);
        // The tail is reset to 0 explicitly once the lane is empty.
        if (_items.Count == 0) _tail = 0;
        if (index < _moving) _moving = index;
        return li.Item;
    }

    /// <summary>First item (walking front to back) whose position is in [min, maxExclusive) and that the filter accepts; -1 if none.</summary>
    public int FindInRange(int min, int maxExclusive, Func<string, bool> accept)
    {
        int pos = 0;
        for (int i = 0; i < _items.Count; i++)
        {
            pos += _items[i].Gap;
            // Positions only grow from front to back, so once one reaches maxExclusive no later
            // item can fall inside the range.
            if (pos >= maxExclusive) break;
            if (pos >= min && (accept == null || accept(_items[i].Item)))
                return i;
        }
        return -1;
    }

    /// <summary>Visit items front to back with their positions.</summary>
    public void ForEach(Action<string, int> visit)
    {
        int pos = 0;
        for (int i = 0; i < _items.Count; i++)
        {
            pos += _items[i].Gap;
            visit(_items[i].Item, pos);
        }
    }

    /// <summary>Rebuild the lane from (position, item) pairs sorted by position, keeping Spacing between items; items that would land past Length are returned.</summary>
    internal List<string> Load(List<KeyValuePair<int, string>> items)
    {
        Clear();
        var dropped = new List<string>();
        // This sorts the caller's list in place.
        items.Sort((a, b) => a.Key.CompareTo(b.Key));
        int prevPos = int.MinValue;
        foreach (var kv in items)
        {
            // The minimum packed gap: a second item at the same position lands 64 behind the first, not beyond it.
            int pos = Math.Max(0, kv.Key);
            // For example, with items at 100 and 120 the second is moved to 164. Moving an item
            // back this way can push it past Length, and then it is dropped.
            if (prevPos != int.MinValue && pos - prevPos < Spacing) pos = prevPos + Spacing;
            if (pos > Length)
            {
                dropped.Add(kv.Value);
                continue;
            }
            _items.Add(new LaneItem(kv.Value, prevPos == int.MinValue ? pos : pos - prevPos));
            prevPos = pos;
            _tail = pos;
        }
        return dropped;
    }

    /// <summary>Find where an item at pos goes in the front-to-back list while keeping Spacing. index is where the insert lands; prevPos is the position of the item ahead (0 if none), for computing the item's gap.</summary>
    private bool FindInsertIndex(int pos, out int index, out int prevPos)
    {
        index = -1;
        prevPos = 0;
        if (pos < 0 || pos > Length) return false;

        bool any = false;
        int p = 0;
        for (int i = 0; i < _items.Count; i++)
        {
            p += _items[i].Gap;
            if (p >= pos)
            {
                // This rejects a new item that would sit within Spacing of the item behind it, or
                // at the same position as that item.
                if (p - pos < Spacing) return false;
                if (any && pos - prevPos < Spacing) return false;
                index = i;
                return true;
            }
            prevPos = p;
            any = true;
        }

        if (any && pos - prevPos < Spacing) return false;
        // With no items on the lane, the gap of the new item is its whole distance from the lane
        // end.
        if (!any) prevPos = 0;
        index = _items.Count;
        return true;
    }

    private int _tail;
    private int _moving;
}
