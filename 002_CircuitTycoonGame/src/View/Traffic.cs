/*
 * Moves a handful of decorative cars over the city lane graph. Each frame Update checks
 * CityView.Lanes, rebuilds the cars when the graph object changes, and then steps each car by its
 * mode. Driving cars follow lane edges in Drive and slow behind others found by Ahead; passing a
 * free driveway may switch them to Entering. FollowDrive walks the three-point driveway path in
 * and, after a Parked countdown, back out. Finish hands the car back to the street. The shared
 * _busyDriveways set holds at most one car per driveway from the moment a car turns in until it
 * rejoins the street.
 */
using UnityEngine;
using CircuitTycoon.Sim;

namespace CircuitTycoon.Game.View;

/// <summary>City traffic: cars following the lane graph, keeping a gap to the car ahead and
/// now and then pulling into a driveway to park for a while.</summary>
public sealed class Traffic : MonoBehaviour
{
    /// <summary>
    /// Upper bound on spawned cars; Spawn skips a car when it finds no node with an outgoing edge
    /// or the model fails to instantiate.
    /// </summary>
    private const int Count = 7;
    private const float Speed = 4.2f;
    private const float DriveSpeed = 1.6f;
    private const float Gap = 2.6f;
    private const float Turn = 6f;
    /// <summary>
    /// Checked once per driveway mouth a car crosses, as NextDouble &lt;= 0.3.
    /// </summary>
    private const float DrivewayChance = 0.3f;

    /// <summary>
    /// Spawn prefers index 0 or 1 and falls back to indices 2 to 4.
    /// </summary>
    private static readonly string[] Models =
    {
        "sub_car", "sub_car_gray", "city_car_red", "city_car_blue", "city_car_white"
    };
    // Paint choices for the grey hatchback; 0 keeps the model's own colours.
    private static readonly uint[] Paints =
    {
        0x000000, 0x3D8B4A, 0xE8C33A, 0x2F62B5, 0xEDEDED, 0x24282C, 0x8A4FA8, 0xD9772B
    };

    /// <summary>
    /// Along is the distance travelled from node From toward node To; the Drive fields are only
    /// meaningful while the car is away from the street.
    /// </summary>
    private sealed class Car
    {
        public Transform Body = null!;
        public Mode Mode;
        public int From, To;
        public float Along;
        public float Speed;
        public float Pace;          // individual cruise factor so cars bunch up naturally
        /// <summary>
        /// Street point, kerb point, parking point: Entering walks the indices upward and Leaving
        /// walks them back down.
        /// </summary>
        public System.Collections.Generic.List<Vector3>? Drive;
        public int DriveIndex;
        public float DriveAlong;
        public float ParkLeft;
        public int DrivewayId = -1;
        /// <summary>
        /// Last street direction; Finish uses it to face the car along the street again after it
        /// backs out.
        /// </summary>
        public Vector3 Heading = Vector3.forward;
    }

    private enum Mode
    {
        Driving,
        Entering,
        Parked,
        Leaving
    }

    public static Traffic Create(Transform parent)
    {
        var go = new GameObject("Traffic");
        go.transform.SetParent(parent, false);
        return go.AddComponent<Traffic>();
    }

    private readonly System.Collections.Generic.List<Car> _cars = new();
    private LaneGraph _lanes = null!;
    /// <summary>
    /// With a fixed seed, the first spawn on a given lane graph picks the same nodes, models and
    /// paints each time the component is created.
    /// </summary>
    private System.Random _rng = new(77);

    private void Update()
    {
        // With no lane graph there is nowhere to drive, so any existing cars are removed.
        if (CityView.Lanes == null)
        {
            if (_cars.Count > 0) Clear();
            return;
        }
        // This is a reference check, so any new graph object triggers a full respawn, even one
        // with identical contents.
        if (!ReferenceEquals(_lanes, CityView.Lanes))
        {
            // World rebuilt: re-anchor the cars onto the new road geometry.
            Clear();
            _lanes = CityView.Lanes;
            Spawn();
        }
        float time = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1f;
        if (time <= 0f) return;
        // Speeds between 0 and 1 still run at real time. For example, 0.5 gives the raw frame time
        // and 3 gives three times it, while a paused game has already returned above.
        float dt = Time.unscaledDeltaTime * Mathf.Max(1f, time);    // still alive at 3x and 10x
        foreach (var c in _cars)
        {
            switch (c.Mode)
            {
                case Mode.Driving: Drive(c, dt); break;
                case Mode.Entering: FollowDrive(c, dt, true); break;
                case Mode.Parked:
                    c.ParkLeft -= dt;
                    // Leaving starts from the last path point, the parking spot, and walks back
                    // toward index 0.
                    if (c.ParkLeft <= 0f) { c.Mode = Mode.Leaving; c.DriveIndex = c.Drive!.Count - 1; c.DriveAlong = 0f; }
                    break;
                case Mode.Leaving: FollowDrive(c, dt, false); break;
            }
        }
    }

    private void Clear()
    {
        foreach (var c in _cars)
            if (c.Body != null) Destroy(c.Body.gameObject);
        _cars.Clear();
        // Driveways are freed along with their cars, so the new cars start with every driveway
        // available.
        _busyDriveways.Clear();
    }

    private void Spawn()
    {
        if (_lanes.Nodes.Count == 0) return;
        for (int i = 0; i < Count; i++)
        {
            // Start on a node that has somewhere to go.
            int from = _rng.Next(_lanes.Nodes.Count);
            int guard = 0;
            while (_lanes.Out[from].Count == 0 && ++guard < 50) from = _rng.Next(_lanes.Nodes.Count);
            if (_lanes.Out[from].Count == 0) continue;

            var body = new GameObject("Car").transform;
            body.SetParent(transform, false);
            // Every fourth car is the plain one, the rest the grey one; the city cars stand in
            // when those models are missing.
            string preferred = Models[i % 4 == 3 ? 0 : 1];
            string model = ModelLibrary.Prefab(preferred) != null ? preferred
                : Models[2 + i % 3];
            // The sub_ models are drawn at 0.6 scale.
            body.localScale = Vector3.one * (model.StartsWith("sub_") ? 0.6f : 1f);
            var instance = ModelLibrary.Instantiate(model, body);
            if (instance == null) { Destroy(body.gameObject); continue; }
            // Give the grey hatchback a random paint.
            if (model == "sub_car_gray")
            {
                uint rgb = Paints[_rng.Next(Paints.Length)];
                if (rgb != 0x000000)
                {
                    // Unpacks the 0xRRGGBB channels into 0–1 floats and brightens them by 1.45.
                    var tint = new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f) * 1.45f;
                    // Reading renderer.materials gives this renderer its own material instances,
                    // so the tint stays on this car.
                    foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
                    foreach (var mat in renderer.materials)
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                }
            }

            var car = new Car
            {
                Body = body,
                Mode = Mode.Driving,
                From = from,
                To = _lanes.Out[from][_rng.Next(_lanes.Out[from].Count)],
                Pace = 0.85f + (float)_rng.NextDouble() * 0.3f       // ±15% of the cruise speed
            };
            car.Along = (float)_rng.NextDouble() * Vector3.Distance(_lanes.Nodes[car.From], _lanes.Nodes[car.To]);
            car.Speed = Speed * car.Pace;
            var d = _lanes.Nodes[car.To] - _lanes.Nodes[car.From];
            // A zero-length first edge falls back to facing +Z.
            car.Heading = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
            body.position = _lanes.Nodes[car.From] + car.Heading * car.Along;
            body.rotation = Quaternion.LookRotation(car.Heading);
            _cars.Add(car);
        }
    }

    private void Drive(Car c, float dt)
    {
        var a = _lanes.Nodes[c.From];
        var b = _lanes.Nodes[c.To];
        float length = Vector3.Distance(a, b);
        float want = Speed * c.Pace;
        float ahead = Ahead(c, length);
        // Below the 2.6 gap the car aims to stop, and from 2.6 to 6.5 it scales linearly. For
        // example, ahead = 4.55 gives (4.55 − 2.6) / 3.9 = 0.5, half the cruise speed.
        if (ahead < Gap) want = 0f;
        else if (ahead < 6.5f) want *= (ahead - Gap) / 3.9f;
        // Braking at 9 per second is faster than accelerating at 3 per second.
        c.Speed = Mathf.MoveTowards(c.Speed, want, (want < c.Speed ? 9f : 3f) * dt);

        float step = c.Speed * dt;
        float previous = c.Along;
        c.Along += step;

        // A free driveway mouth the car passes on a level street may turn it in.
        if (Mathf.Abs(b.z - a.z) < 0.01f && CityView.Driveways != null)
            foreach (var (id, d) in Enumerate(CityView.Driveways))
            {
                if (Mathf.Abs(d.Kerb - a.z) > 2.2f) continue;       // wrong street
                if (_busyDriveways.Contains(id)) continue;
                float sign = Mathf.Sign(b.x - a.x);
                float before = a.x + sign * previous, after = a.x + sign * c.Along;
                // The driveway counts when its X lies between the car's x before and after this
                // frame's step, in the direction of travel.
                bool crosses = sign > 0 ? before < d.X && after >= d.X : before > d.X && after <= d.X;
                if (crosses && _rng.NextDouble() <= DrivewayChance)
                {
                    _busyDriveways.Add(id);
                    c.DrivewayId = id;
                    c.Drive = new() { new(d.X, 0, a.z), new(d.X, 0, d.Kerb), new(d.X, 0, d.Park) };
                    c.Mode = Mode.Entering;
                    c.DriveIndex = 0;
                    c.DriveAlong = 0f;
                    // Along points at the mouth, so the car resumes from there when Finish
                    // switches it back to Driving.
                    c.Along = Mathf.Abs(d.X - a.x);         // snap onto the strip's mouth
                    return;
                }
            }

        // This is a loop so one large step can carry the car across several short edges, keeping
        // the leftover distance.
        while (c.Along >= length)
        {
            c.Along -= length;
            var onward = _lanes.Out[c.To];
            // At a node with no outgoing edge, the target becomes a randomly drawn node and the
            // loop stops.
            if (onward.Count == 0) { c.From = c.To; c.To = _rng.Next(_lanes.Nodes.Count); break; }
            // Prefer going straight on, sometimes take a random turn.
            int pick = onward[0]; float best = -2f;
            var d = (b - a).normalized;
            foreach (int n in onward)
            {
                float dot = Vector3.Dot(d, (_lanes.Nodes[n] - b).normalized);
                if (dot > best) { best = dot; pick = n; }
            }
            // Forty percent of the time a uniformly random outgoing edge replaces the straight
            // pick, and that can still be the straight one.
            if (onward.Count > 1 && _rng.NextDouble() < 0.4) pick = onward[_rng.Next(onward.Count)];
            c.From = c.To; c.To = pick;
            a = _lanes.Nodes[c.From]; b = _lanes.Nodes[c.To];
            // The 0.01 floor stops a zero-length edge from looping forever.
            length = Mathf.Max(0.01f, Vector3.Distance(a, b));
        }
        var dir = (b - a).normalized;
        c.Body.position = a + dir * c.Along;
        c.Heading = dir;
        // The blend factor 1 − e^(−6·dt) smooths the turn the same way at any frame rate; at 60
        // fps it is about 0.095 per frame.
        c.Body.rotation = Quaternion.Slerp(c.Body.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-6f * dt));
    }

    /// <summary>Distance from the car to the nearest car ahead: on the same edge, just past
    /// the node it is heading for, or in a driveway close to its path.</summary>
    private float Ahead(Car c, float length)
    {
        // float.MaxValue means nothing is ahead, and Drive then cruises at full pace.
        float best = float.MaxValue;
        foreach (var o in _cars)
        {
            if (o == c || o.Mode == Mode.Parked) continue;
            // Same-edge cars give their distance along the edge. Cars on any edge leaving the next
            // node count as the rest of this edge plus their own progress. Entering or leaving
            // cars count when within 1.6 sideways of this edge's line and ahead on it.
            if (o.Mode == Mode.Driving && o.From == c.From && o.To == c.To && o.Along > c.Along)
                best = Mathf.Min(best, o.Along - c.Along);
            else if (o.Mode == Mode.Driving && o.From == c.To)
                best = Mathf.Min(best, length - c.Along + o.Along);
            else if (o.Mode != Mode.Driving)
            {
                // A car in a driveway, if it is close to our path.
                var op = o.Body.position;
                var a = _lanes.Nodes[c.From];
                var d = (_lanes.Nodes[c.To] - a).normalized;
                float along = Vector3.Dot(op - a, d);
                if (Vector3.Cross(d, op - a).magnitude < 1.6f && along > c.Along && along < length)
                    best = Mathf.Min(best, along - c.Along);
            }
        }
        return best;
    }

    // ---- Driveways -----------------------------------------------------------------------

    /// <summary>Moves a car along its driveway path, in towards the parking spot or back out
    /// to the street.</summary>
    private void FollowDrive(Car c, float dt, bool entering)
    {
        int from = c.DriveIndex, to = entering ? from + 1 : from - 1;
        // Stepping off either end of the path hands the car to Finish.
        if (to < 0 || to >= c.Drive!.Count) { Finish(c, entering); return; }
        var a = c.Drive[from]; var b = c.Drive[to];
        float length = Mathf.Max(0.01f, Vector3.Distance(a, b));
        c.Speed = Mathf.MoveTowards(c.Speed, DriveSpeed, 4f * dt);
        c.DriveAlong += c.Speed * dt;
        if (c.DriveAlong >= length)
        {
            c.DriveAlong -= length;
            c.DriveIndex = to;
            c.Body.position = b;
            // At most one path point is passed per frame, and overshoot carries into the next
            // segment.
            to = entering ? to + 1 : to - 1;
            if (to < 0 || to >= c.Drive.Count) { Finish(c, entering); return; }
            a = c.Drive[c.DriveIndex]; b = c.Drive[to];
            length = Mathf.Max(0.01f, Vector3.Distance(a, b));
        }
        var dir = (b - a).normalized;
        c.Body.position = a + dir * c.DriveAlong;
        // Only entering turns the body, so a leaving car backs out still facing the parking spot.
        if (entering) c.Body.rotation = Quaternion.Slerp(c.Body.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-6f * dt));
    }

    private void Finish(Car c, bool entering)
    {
        // The park lasts 8 to 26 seconds of game-scaled time.
        if (entering) { c.Mode = Mode.Parked; c.Body.position = c.Drive![c.Drive.Count - 1]; c.ParkLeft = 8f + (float)_rng.NextDouble() * 18f; c.Speed = 0f; }
        else
        {
            c.Mode = Mode.Driving;
            c.Body.position = c.Drive![0];
            c.Body.rotation = Quaternion.LookRotation(c.Heading);
            c.Speed = 0f;
            // The car is back on its street edge at the mouth, and the driveway becomes free for
            // other cars.
            _busyDriveways.Remove(c.DrivewayId); c.DrivewayId = -1; c.Drive = null;
        }
    }

    /// <summary>
    /// The index paired with each driveway is the id stored in _busyDriveways and Car.DrivewayId.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(int, Driveway)> Enumerate(System.Collections.Generic.IReadOnlyList<Driveway> list)
    {
        for (int i = 0; i < list.Count; i++) yield return (i, list[i]);
    }

    /// <summary>
    /// Indices of driveways a car is currently entering, parked in or leaving.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _busyDriveways = new();
}
