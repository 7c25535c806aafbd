using System.Collections.Generic;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// Moving parts on the machines. Any child transform named <c>Anim_&lt;Kind&gt;</c> or
    /// <c>Anim_&lt;Kind&gt;_&lt;suffix&gt;</c> is animated; slides (press, shuttle, feed) travel
    /// towards a sibling named <c>Target_</c> plus the same spec, and are skipped without one.
    ///
    /// The show runs only while the machine does something: idle ones stand still, which both
    /// reads as truthful and is cheaper than animating everything at once.
    /// </summary>
    public sealed class MachineMotion
    {
        /// <summary>
        /// Every timed kind is keyed to this phase, so all parts on one machine stay in step.
        /// </summary>
        const float Cycle = 2.4f;     // seconds per working cycle
        const float SpinSpeed = 35f;  // degrees per second, readable as "turning"
        const float RollSpeed = 60f;  // degrees per second

        enum Kind { Index, Spin, Roll, Press, Shuttle, Feed }

        sealed class Part
        {
            public Transform T;
            public Kind Kind;
            public Vector3 From, To;       // local positions, for the linear slides
            public Quaternion Rest;        // local rotation at rest
            public Vector3 Axis;           // local-space rotation axis
        }

        readonly List<Part> _parts = new List<Part>();
        float _time;
        int _indexSteps;

        /// <summary>The machine's animated parts, or null for still ones.</summary>
        public static MachineMotion Find(GameObject model)
        {
            if (model == null) return null;
            var m = new MachineMotion();
            var all = model.GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
            {
                if (!t.name.StartsWith("Anim_")) continue;
                string spec = t.name.Substring("Anim_".Length);
                int sep = spec.IndexOf('_');
                string kind = sep >= 0 ? spec.Substring(0, sep) : spec;
                // Names whose kind is not a member of the enum are skipped; TryParse here is
                // case-sensitive.
                if (!System.Enum.TryParse(kind, out Kind k)) continue;

                var part = new Part { T = t, Kind = k, From = t.localPosition, To = t.localPosition,
                    Rest = t.localRotation, Axis = t.parent != null ? t.parent.InverseTransformDirection(Vector3.up) : Vector3.up };
                // Slides reach their sibling Target_<spec>; a target under another parent is in a
                // different frame, so the part is left out.
                if (k == Kind.Press || k == Kind.Shuttle || k == Kind.Feed)
                {
                    var target = FindByName(all, "Target_" + spec);
                    if (target != null && target.parent != t.parent) target = null;
                    if (target == null) continue;
                    part.To = target.localPosition;
                }
                m._parts.Add(part);
            }
            // Machines with no valid parts return null, so callers can skip ticking them.
            return m._parts.Count > 0 ? m : null;
        }

        static Transform FindByName(Transform[] all, string name)
        {
            foreach (var t in all) if (t.name == name) return t;
            return null;
        }

        public void Tick(bool working, float dt)
        {
            // While idle, time does not advance, so parts freeze in place and resume from the same
            // phase.
            if (!working) return;
            float prev = _time;
            _time += dt;
            // Counts each cycle boundary crossed, so the index advances one quarter per cycle. A
            // dt longer than a cycle still adds only one step.
            if (Mathf.Floor(_time / Cycle) > Mathf.Floor(prev / Cycle)) _indexSteps++;
            float phase = (_time % Cycle) / Cycle;

            foreach (var p in _parts)
            {
                switch (p.Kind)
                {
                    case Kind.Index:
                        // Dwell at each station, then turn a quarter on to the next.
                        float dwell = Ease(Mathf.InverseLerp(0.72f, 0.97f, phase));
                        p.T.localRotation = Quaternion.AngleAxis((_indexSteps + dwell) * 90f, p.Axis) * p.Rest;
                        break;

                    case Kind.Spin:
                        p.T.localRotation = Quaternion.AngleAxis(_time * SpinSpeed, p.Axis) * p.Rest;
                        break;

                    case Kind.Roll:
                        // The rotation is applied after Rest, so Roll turns about the part's own X
                        // axis.
                        p.T.localRotation = p.Rest * Quaternion.AngleAxis(_time * RollSpeed, Vector3.right);
                        break;

                    case Kind.Press:
                        // Strokes down between 0.18 and 0.30, holds, and returns between 0.42 and
                        // 0.58.
                        float strike = Ease(Mathf.InverseLerp(0.18f, 0.30f, phase))
                                     * (1f - Ease(Mathf.InverseLerp(0.42f, 0.58f, phase)));
                        p.T.localPosition = Vector3.Lerp(p.From, p.To, strike);
                        break;

                    case Kind.Feed:
                        // Extends over the whole cycle.
                        p.T.localPosition = Vector3.Lerp(p.From, p.To, phase);
                        break;

                    case Kind.Shuttle:
                        // One round trip per cycle, dwelling at the ends.
                        float travel = Ease(Mathf.InverseLerp(0.05f, 0.30f, phase))
                                  * (1f - Ease(Mathf.InverseLerp(0.42f, 0.68f, phase)));
                        p.T.localPosition = Vector3.Lerp(p.From, p.To, travel);
                        break;
                }
            }
        }

        /// <summary>
        /// Smoothstep; it expects t in [0, 1], which InverseLerp already clamps to.
        /// </summary>
        static float Ease(float t) => t * t * (3f - 2f * t);
    }
}
