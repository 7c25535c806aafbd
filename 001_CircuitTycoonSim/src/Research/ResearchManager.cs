/*
 * Holds the single active research and the set of finished ones. Progress is advanced from
 * outside, TimeDone reports when it reaches the duration, and CompleteActive then moves the
 * research into the completed set. StatusOf works out each research's state from this data rather
 * than storing it.
 */
using System;
using System.Collections.Generic;

namespace CircuitTycoon.Sim.Research
{
    /// <summary>One research at a time; every completed research is remembered. No queue yet.</summary>
    public sealed class ResearchManager
    {
        public ResearchDef Active { get; internal set; }
        public int Progress { get; internal set; }
        public IReadOnlyList<string> Completed => _completedOrder;
        public float ActiveFraction
            => Active != null && Active.DurationTicks > 0
                ? (float)Progress / Active.DurationTicks : 0f;
        public bool TimeDone => Active != null && Progress >= Active.DurationTicks;
        public bool IsCompleted(string id) => _completed.Contains(id);

        public ResearchStatus StatusOf(ResearchDef def)
        {
            if (_completed.Contains(def.Id)) return ResearchStatus.Completed;
            // Checked after the completed set, so a finished research never reads as Active. The
            // match is by reference, not by id.
            if (ReferenceEquals(Active, def)) return ResearchStatus.Active;
            foreach (var p in def.Prerequisites)
                if (!_completed.Contains(p)) return ResearchStatus.Locked;
            if (HandCrafted() < def.RequiredHandCrafts) return ResearchStatus.Locked;
            return ResearchStatus.Available;
        }

        /// <summary>Set once the hand-craft count is known; counts as zero until then.</summary>
        internal Func<int> HandCrafted = () => 0;

        /// <summary>
        /// Restarts Progress at 0 without checking StatusOf, so callers decide whether def may
        /// begin.
        /// </summary>
        internal void Begin(ResearchDef def)
        {
            Active = def;
            Progress = 0;
        }

        internal ResearchDef CompleteActive()
        {
            if (Active == null) return null;
            var def = Active;
            MarkCompleted(def.Id);
            Active = null;
            Progress = 0;
            return def;
        }

        internal void Cancel()
        {
            Active = null;
            Progress = 0;
        }

        internal void MarkCompleted(string id)
        {
            // The set gives fast lookups and drops duplicates, while the list keeps completion
            // order for Completed.
            if (_completed.Add(id)) _completedOrder.Add(id);
        }

        readonly HashSet<string> _completed = new();
        readonly List<string> _completedOrder = new();
    }
}
