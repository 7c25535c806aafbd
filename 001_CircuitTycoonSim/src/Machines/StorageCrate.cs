namespace CircuitTycoon.Sim.Machines;

using CircuitTycoon.Sim.Logistics;

/// <summary>A storage crate: holds items up to its capacity, optionally restricted to one filter item, and pushes them out through its output ports.</summary>
public sealed class StorageCrate : Entity, IBeltReceiver
{
    /// <summary>
    /// Ticks the crate waits after pushing one item before it tries to push the next, so each
    /// output port moves at most one item every 9 ticks.
    /// </summary>
    public const int UnloadIntervalTicks = 8;

    public int Capacity => Def.StorageCapacity;

    /// <summary>
    /// Clamped at zero because Load can push Total past Capacity.
    /// </summary>
    public int FreeSpace => System.Math.Max(0, Capacity - Total);

    /// <summary>0..1 — how full the crate is.</summary>
    public float FillFraction => Capacity <= 0 ? 0f : (float)Total / Capacity;

    public int Total { get; private set; }

    /// <summary>Ticks until the next item is pushed out through an output port — metered so a port behaves like one timed unloader, not an overflow pipe.</summary>
    private int _unloadCooldown;

    internal void TickPorts(GameState game)
    {
        if (Def.Ports == null || Total == 0) return;
        // The cooldown counts down only while the crate holds items, because the return above
        // comes first.
        if (_unloadCooldown > 0) { _unloadCooldown--; return; }

        // Items leave through the output ports onto the belts there.
        foreach (var p in Ports.Placed(this))
        {
            if (!p.IsOutput) continue;
            // Only the first item in key order is tried. If that belt is full, the loop breaks and
            // the next port is tried, so an output port never falls back to a later item.
            foreach (var kv in Items)
            {
                if (!Ports.TryPushToBelt(game, p, kv.Key)) break; // Belt at this port is full.
                // The item is removed only after the belt took it. A push that fails leaves the
                // crate and the cooldown as they were.
                TryTake(i => i == kv.Key, out _);
                _unloadCooldown = UnloadIntervalTicks;
                return;
            }
        }
    }

    public bool ToStockRoom { get; internal set; }

    public string Filter { get; internal set; }

    public int Count(string item)
        => Items.TryGetValue(item, out int n) ? n : 0;

    /// <summary>
    /// When Filter is null the crate takes any item. When Total has reached Capacity it takes
    /// nothing, whatever the filter says.
    /// </summary>
    public bool Accepts(string item)
        => Total < Capacity && (Filter == null || Filter == item);

    internal bool TryAdd(string item)
    {
        if (!Accepts(item)) return false;
        Items[item] = Count(item) + 1;
        Total++;
        return true;
    }

    /// <summary>Place count of item directly, bypassing capacity (save restore only).</summary>
    internal void Load(string item, int count)
    {
        if (count <= 0) return;
        Items[item] = Count(item) + count;
        Total += count;
    }

    /// <summary>
    /// Takes one item from the first key in sorted order that the predicate accepts. A null
    /// predicate accepts any item. Returns false, with item null, when the crate is empty or
    /// nothing matches.
    /// </summary>
    public bool TryTake(System.Func<string, bool> accept, out string item)
    {
        foreach (var kv in Items)
            if (accept == null || accept(kv.Key))
            {
                item = kv.Key;
                // A key whose count would drop to zero is removed, so Items never holds zero
                // counts and MostCommon never picks one.
                if (kv.Value == 1) Items.Remove(item);
                else Items[item] = kv.Value - 1;
                Total--;
                return true;
            }

        item = null;
        return false;
    }

    public bool TryReceive(string item, int lane, int slot) => TryAdd(item);

    public string MostCommon
    {
        get
        {
            // Ties go to the key that comes first in sorted order, because only a strictly larger
            // count replaces best. An empty crate gives null.
            string best = null;
            int bestN = 0;
            foreach (var kv in Items)
                if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }

            return best;
        }
    }

    internal System.Collections.Generic.IEnumerable<ItemAmount> DrainAll()
    {
        var list = new System.Collections.Generic.List<ItemAmount>();
        foreach (var kv in Items)
            list.Add(new ItemAmount(kv.Key, kv.Value));

        Items.Clear();
        Total = 0;
        return list;
    }

    /// <summary>
    /// Sorted so that unloading, taking and draining always follow the same item order, whatever
    /// order the items were added in.
    /// </summary>
    public readonly System.Collections.Generic.SortedDictionary<string, int> Items = new System.Collections.Generic.SortedDictionary<string, int>();
}
