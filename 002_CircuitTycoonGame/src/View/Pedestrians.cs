namespace CircuitTycoon.Game.View;

using System.Collections.Generic;

using CircuitTycoon.Sim;

using UnityEngine;
using Rand = System.Random;

/// Sidewalk foot traffic: walkers step along the sidewalk graph — nodes at
/// crossings, links along the pavements — each with its own plausible pace.
/// View-only: the tycoon model knows nothing about walkers; this just dresses
/// the diorama with passers-by drawn from a small cast.
public sealed class Pedestrians : MonoBehaviour
{
    /// <summary>
    /// Up to 24 walkers, reusing a cast of 10 models, so ped_00..ped_09 each appear two or three
    /// times.
    /// </summary>
    private const int Count = 24;
    private const int CastSize = 10;
    /// Fallback when a walk clip can't report its stride: a leisurely pace
    /// in m/s.
    private const float DefaultWalkSpeed = 0.9f;
    /// Body scale, before a small per-walker jitter.
    private const float Scale = 0.93f;
    /// How close behind a slower walker one starts to brake.
    private const float PersonalSpace = 1.2f;
    /// <summary>
    /// Turn and Steer are exponential smoothing rates per second; see Update.
    /// </summary>
    private const float Turn = 6f;
    private const float Steer = 8f;

    private RoadView _road;
    private SidewalkGraph _paths;
    private Rand _rng;
    private readonly List<Walker> _walkers = new();

    /// One body on foot: `From`→`To` is the run it's currently walking;
    /// `Along` is how far in and `Lane` how far off the centerline it keeps.
    public sealed class Walker
    {
        public Transform Body;
        /// Null when the body's import has no animation component — it just
        /// glides then.
        public PersonAnim Anim;
        public float Speed,
            Pace,
            Lane;
        public int From,
            To;
        public float Along;
    }

    public IReadOnlyList<Walker> Walkers => _walkers;

    /// The live instance, so other views can look at the people on the
    /// sidewalk.
    public static Pedestrians Current { get; private set; }

    private void OnDestroy()
    {
        if (Current == this)
            Current = null;
    }

    public static Pedestrians Create(RoadView road, Transform parent)
    {
        var o = new GameObject("Pedestrians");
        o.transform.SetParent(parent, false);
        var p = o.AddComponent<Pedestrians>();
        p._road = road;
        Current = p;
        return p;
    }

    /// The city's sidewalk graph, else the highway strip's own — the
    /// standalone fallback until the city load lands.
    private SidewalkGraph Paths()
    {
        if (CityView.Paths != null)
            return CityView.Paths;
        var graph = new SidewalkGraph();
        graph.Run(
            _road.HighwayWest.x + 4,
            _road.SidewalkZ,
            _road.HighwayEast.x - 4,
            _road.SidewalkZ
        );
        return graph;
    }

    private void Spawn()
    {
        _paths = Paths();
        // Fixed seed, so the same graph gives the same crowd layout on every run.
        _rng = new Rand(2718);
        for (int i = 0; i < Count; i++)
        {
            var body = new GameObject("Pedestrian").transform;
            body.SetParent(transform, false);
            var id = "ped_" + (i % CastSize).ToString("00");
            var human = ModelLibrary.InstantiatePerson(id, body);
            if (human == null)
            {
                Destroy(body.gameObject);
                // Walkers already spawned are kept; Update turns this component off only when none
                // exist.
                return; // model load failed; stop spawning
            }
            float scale = Scale * (0.97f + (float)_rng.NextDouble() * 0.06f);
            body.localScale = Vector3.one * scale;
            float pace = DefaultWalkSpeed + (float)_rng.NextDouble() * 0.25f;
            var walk = PersonAnim.Of(human);
            // Stride is in m/s at clip rate 1. Speed = stride × body scale × pace, so a 1.3 m/s
            // stride at scale 0.93 and pace 1.0 walks about 1.21 m/s.
            float stride = walk != null ? walk.WalkStride(id) : ModelLibrary.PersonWalkSpeed(id);
            var walker = new Walker
            {
                Body = body,
                Anim = walk,
                Pace = pace,
                Speed = (stride > 0 ? stride : DefaultWalkSpeed) * scale * pace,
                Lane = 0.18f + (float)_rng.NextDouble() * 0.14f,
            };
            // Assumes the graph has at least one node; Next(0) returns 0, which then indexes an
            // empty list.
            walker.From = _rng.Next(_paths.Nodes.Count);
            var outgoing = _paths.Links[walker.From];
            walker.To =
                outgoing.Count > 0 ? outgoing[_rng.Next(outgoing.Count)] : walker.From;
            walker.Along =
                (float)_rng.NextDouble()
                * Vector3.Distance(_paths.Nodes[walker.From], _paths.Nodes[walker.To]);
            body.position = Spot(walker);
            body.rotation = Quaternion.LookRotation(Heading(walker));
            if (walker.Anim != null)
            {
                walker.Anim.Play("Walk", 0f);
                walker.Anim.Randomize("Walk");
            }
            _walkers.Add(walker);
        }
    }

    private Vector3 Heading(Walker w)
    {
        var d = _paths.Nodes[w.To] - _paths.Nodes[w.From];
        d.y = 0;
        // From == To leaves a zero vector; it falls back to +Z because LookRotation needs a
        // direction.
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
    }

    private Vector3 Spot(Walker w)
    {
        var h = Heading(w);
        // The heading turned 90° clockwise on the ground; a positive Lane keeps walkers to the
        // right of the line, so opposite flows pass each other.
        var right = new Vector3(h.z, 0, -h.x);
        return _paths.Nodes[w.From] + h * w.Along + right * w.Lane;
    }

    /// Picks the next link at a node: no immediate U-turns, so a walk eastward
    /// stays an eastward walk — except at a dead end, which has to be a turn.
    private void NextRun(Walker w)
    {
        var links = _paths.Links[w.To];
        int came = w.From;
        w.From = w.To;
        if (links.Count == 0)
        {
            w.To = w.From;
            return;
        }
        int pick;
        do
        {
            pick = links[_rng.Next(links.Count)];
        } while (pick == came && links.Count > 1);
        w.To = pick;
    }

    private void Update()
    {
        if (_road == null || !_road.Ready)
            return;
        if (_walkers.Count == 0)
        {
            Spawn();
            if (_walkers.Count == 0)
            {
                enabled = false; // model load failed; nothing to animate
                return;
            }
        }
        else if (CityView.Paths != null && !ReferenceEquals(_paths, CityView.Paths))
        {
            // The city graph just arrived: re-home the walkers onto it rather
            // than keep the standalone fallback's.
            foreach (var dead in _walkers)
                Destroy(dead.Body.gameObject);
            _walkers.Clear();
            return; // Spawn runs on the next frame
        }

        int speed = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1;
        float dt = Time.deltaTime * speed;
        foreach (var w in _walkers)
        {
            // Game speed scales dt, so at 3× the walkers cover three times the ground per frame.
            float step = w.Speed * dt;
            // Brake for whoever's just ahead of us, same leg, walking slower.
            foreach (var other in _walkers)
            {
                if (other == w || other.From != w.From || other.To != w.To)
                    continue;
                float gap = other.Along - w.Along;
                if (gap > 0 && gap < PersonalSpace && other.Speed < w.Speed)
                    step = Mathf.Min(step, other.Speed * dt * Mathf.Clamp01(gap / PersonalSpace));
            }
            w.Along += step;
            float len = Vector3.Distance(_paths.Nodes[w.From], _paths.Nodes[w.To]);
            // The loop can pass several short links in one frame, carrying leftover distance onto
            // each one.
            while (w.Along >= len && dt > 0) // dt==0 (paused): leave them be
            {
                w.Along -= len;
                NextRun(w);
                len = Vector3.Distance(_paths.Nodes[w.From], _paths.Nodes[w.To]);
                // A dead-end self-link has no length to walk; the walker stands until the next
                // frame picks a new run.
                if (len < 0.01f)
                {
                    w.Along = 0f;
                    break;
                }
            }
            var target = Spot(w);
            // Frame-rate independent easing: k is about 1-e^(-8·dt), so around 12.5% per frame at
            // 60 fps and 1×.
            float k = 1 - Mathf.Exp(-Steer * dt);
            var prev = w.Body.position;
            w.Body.position = Vector3.Lerp(prev, target, k);
            var step_ground = w.Body.position - prev;
            step_ground.y = 0;
            if (step_ground.sqrMagnitude > 1e-8f)
                w.Body.rotation = Quaternion.Slerp(
                    w.Body.rotation,
                    Quaternion.LookRotation(step_ground),
                    1 - Mathf.Exp(-Turn * dt)
                );
            if (w.Anim != null)
            {
                // Steps only stay planted if the clip plays at the pace
                // actually walked: the rate tracks ground covered against the
                // walker's full speed (slower when held back behind someone),
                // and the world clock scales it.
                float ratio = dt > 0 ? step / (w.Speed * dt) : 1f;
                w.Anim.WalkRate(w.Pace * ratio);
                w.Anim.GameSpeed(speed);
            }
        }
    }
}
