/*
 * Runs one crafting building. Belts or other feeders push single items into the Input hopper
 * through TryReceive, and Accepts limits them to recipe ingredients below InputLimit. Tick takes a
 * full set of ingredients when a craft starts, advances Progress by the building's speed, and adds
 * the recipe outputs to Output when the craft completes. Output leaves in one of two ways:
 * TickPorts pushes one item every PortOutputIntervalTicks onto the belt outside an output port,
 * and TryTakeOutput serves callers that pull items. DrainAll empties both stores, handing back the
 * spent inputs of a craft in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim.Machines
{
    /// <summary>Both assembly machines and furnaces -- identical state, only the data differs.</summary>
    public sealed class Machine : Entity, Logistics.IBeltReceiver
    {
        /// <summary>Port-bound machines emit one stored item every this many ticks, rotating among their
        /// output ports.</summary>
        public const int PortOutputIntervalTicks = 8;
        public const int HopperSize = 100;
        /// <summary>
        /// Crafting won't start once Output holds this many items in total. A craft that finishes
        /// can still take the total past it: 98 held plus a 5-item output gives 103.
        /// </summary>
        public const int OutputHold = 100;
        public const int InputBatchLimit = 2;

        /// <summary>
        /// Both stores are keyed by item id in sorted order, so TickPorts and TryTakeOutput try
        /// items alphabetically.
        /// </summary>
        public readonly SortedDictionary<string, int> Input = new();
        public readonly SortedDictionary<string, int> Output = new();
        public RecipeDef Recipe { get; internal set; }
        public int Progress { get; internal set; }
        public bool Crafting { get; internal set; }
        public int CompletedCrafts { get; internal set; }

        public int SpeedPercent { get; internal set; } = 100;

        internal void AddInput(string item) => Input[item] = Get(Input, item) + 1;

        /// <summary>
        /// The lane and slot are ignored, and each accepted item goes into the hopper one at a
        /// time.
        /// </summary>
        public bool TryReceive(string item, int lane, int slot)
        {
            if (Paused || !Accepts(item)) return false;
            AddInput(item);
            return true;
        }

        /// <summary>
        /// The cooldown is set only after a successful push. A tick on which no port takes anything
        /// leaves it at zero, so the push is retried on the next tick.
        /// </summary>
        internal void TickPorts(GameState game)
        {
            if (Def.Ports == null || Output.Count == 0) return;
            if (_portCooldown > 0)
            {
                _portCooldown--;
                return;
            }

            var outputs = new List<PlacedPort>();
            foreach (var p in Ports.Placed(this)) if (p.IsOutput) outputs.Add(p);
            // The search starts at the port after the last one used. With three outputs and
            // _nextOutputPort 1, the order is 1, 2, 0, and a success at offset 1 sets the next
            // start to (1+1+1)%3 = 0.
            for (var offset = 0; offset < outputs.Count; offset++)
            {
                var port = outputs[(_nextOutputPort + offset) % outputs.Count];
                foreach (var kv in Output)
                {
                    if (kv.Value <= 0) continue;
                    var item = kv.Key;
                    // An item this belt doesn't want is skipped so another kind can go. A failed
                    // push of a wanted item gives up on this port and moves on to the next.
                    if (!game.BeltWants(game.World.At<Logistics.BeltEntity>(port.Outside), item)) continue;
                    if (!Ports.TryPushToBelt(game, port, item)) break;
                    if (kv.Value == 1) Output.Remove(item);
                    else Output[item] = kv.Value - 1;
                    _nextOutputPort = (_nextOutputPort + offset + 1) % outputs.Count;
                    _portCooldown = PortOutputIntervalTicks;
                    return;
                }
            }
        }
        int _portCooldown;
        int _nextOutputPort;

        public float ProgressFraction => Crafting && Recipe != null && Recipe.CraftTicks > 0
            ? (float)Progress / Recipe.CraftTicks : 0f;

        public static int Get(SortedDictionary<string, int> d, string item)
            => d.TryGetValue(item, out var n) ? n : 0;

        /// <summary>
        /// An item outside the recipe is refused, and so is any item when no recipe is set. For an
        /// ingredient the hopper stops at InputLimit: an input of 60 per craft caps at 120, and one
        /// of 30 caps at 100.
        /// </summary>
        public bool Accepts(string item)
        {
            if (Recipe == null) return false;
            foreach (var input in Recipe.Inputs)
                if (input.Item == item) return Get(Input, item) < InputLimit(input);
            return false;
        }

        /// <summary>Two crafts' worth of one input, but never below a 100-item batch.</summary>
        public static int InputLimit(ItemAmount input) => Math.Max(100, input.Count * 2);

        public int OutputTotal
        {
            get
            {
                var t = 0;
                foreach (var kv in Output) t += kv.Value;
                return t;
            }
        }

        public bool UsesInput(string item)
        {
            if (Recipe == null) return false;
            foreach (var input in Recipe.Inputs)
                if (input.Item == item) return true;
            return false;
        }

        /// <summary>Pop one waiting output item that <paramref name="accept" /> takes (any, when it is
        /// null).</summary>
        public bool TryTakeOutput(Func<string, bool> accept, out string item)
        {
            // Returns the first item in sorted order that accept takes, removing its key when the
            // last unit goes.
            foreach (var kv in Output)
                if (kv.Value > 0 && (accept == null || accept(kv.Key)))
                {
                    item = kv.Key;
                    if (kv.Value == 1) Output.Remove(item);
                    else Output[item] = kv.Value - 1;
                    return true;
                }

            item = null;
            return false;
        }
        /// <summary>
        /// Ingredients are deducted when a craft starts, not when it ends, which is why DrainAll
        /// must hand them back if the craft is cut short.
        /// </summary>
        internal void Tick()
        {
            if (Recipe == null) return;
            if (!Crafting)
            {
                if (!HasInputs() || OutputFull()) return;
                foreach (var input in Recipe.Inputs)
                    Input[input.Item] = Get(Input, input.Item) - input.Count;
                Crafting = true;
                Progress = 0;
            }
            // Speed is counted in hundredths of a tick. With SpeedPercent 100 and Def.Speed 0.75
            // each tick adds 75, so Progress gains 0 (rem 75), 1 (150, rem 50), 1 (125, rem 25),
            // then 1 (100, rem 0): three steps every four ticks. The remainder is not cleared when
            // a craft ends, so it carries into the next one.
            var speed = (int)Math.Round(SpeedPercent * Def.Speed) + _progressRemainder;
            Progress += speed / 100;
            _progressRemainder = speed % 100;
            if (Progress < Recipe.CraftTicks) return;
            // Fractional speed keeps its remainder here, otherwise slow buildings
            // would silently run at the next whole-tick speed they reach.
            foreach (var output in Recipe.Outputs)
                Output[output.Item] = Get(Output, output.Item) + output.Count;
            // Any overshoot past CraftTicks is dropped, since Progress restarts at 0.
            Crafting = false;
            Progress = 0;
            CompletedCrafts++;
        }
        int _progressRemainder;

        /// <summary>
        /// Assumes Recipe is set; Tick checks it before calling.
        /// </summary>
        public bool HasInputs()
        {
            foreach (var input in Recipe.Inputs)
                if (Get(Input, input.Item) < input.Count) return false;
            return true;
        }

        public bool OutputFull() => OutputTotal >= OutputHold;

        /// <summary>Empty the hopper and the output, cancelling any craft in progress, and return all it
        /// held.</summary>
        internal System.Collections.Generic.IEnumerable<ItemAmount> DrainAll()
        {
            // Recipe and CompletedCrafts are kept, so the machine can refill and carry on.
            var stuff = new List<ItemAmount>();
            foreach (var kv in Input)
                if (kv.Value > 0) stuff.Add(new ItemAmount(kv.Key, kv.Value));
            foreach (var kv in Output)
                if (kv.Value > 0) stuff.Add(new ItemAmount(kv.Key, kv.Value));
            if (Crafting && Recipe != null) stuff.AddRange(Recipe.Inputs); // mid-craft: the spent inputs come back too
            Input.Clear();
            Output.Clear();
            Crafting = false;
            Progress = 0;
            return stuff;
        }

        public bool HandlerFed { get; internal set; } = true;
    }
}
