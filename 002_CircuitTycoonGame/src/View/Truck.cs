using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
  // Goods truck that drives a route through the yard. The model is scaled up so deliveries
  // read at human size.
  public sealed class Truck : MonoBehaviour
  {
    public const float Scale = 1.5f;
    const float Speed = 5f;
    const float Dwell = 2.5f;
    const float Brake = 2.5f;

    List<Vector3> _path;
    float[] _cumulative;          // cumulative arc length at each vertex
    float _stopDistance;          // where it idles
    float _distance;
    float _dwellLeft;
    bool _arrived;
    bool _timed;                  // wall-clock-synced mode (replay)
    float _approachTime, _exitTime, _clock;
    (float dist, float arrive, float dwellEnd)[] _stops;
    float _exitAt;
    int _stopPhase;
    public Vector3 Stop { get; private set; }
    public bool Shipping { get; private set; }
    public bool FromPort;
    public Shipment Shipment;
    public bool Arrived => _arrived;
    public bool AtStop => Arrived && !Departed; // arrived but not yet departed — hoverable for the manifest
    public StockTransfer Transfer { get; private set; }
    // The current leg in words, for the hover manifest.
    public string Status
    {
      get
      {
        // Multi-stop trips number their phases as even for driving to stop i and odd for waiting
        // there, so 0 to 3 cover two stops and anything past that is the return leg.
        if (_stops != null && Transfer == null)
          return _stopPhase switch
          {
            0 => "Coming to collect from the Shipping Port",
            1 => "Loading at the Shipping Port",
            2 => "Taking the load to the warehouse in town",
            3 => "Unloading at the warehouse",
            _ => "Empty, heading back to the depot",
          };
        if (Transfer != null)
        {
          var from = Transfer.ToWarehouse ? "stock room" : "warehouse";
          var to = Transfer.ToWarehouse
            ? "warehouse in town" : Transfer.DockId != 0 ? "loading dock" : "stock room";
          return _stopPhase switch
          {
            0 => "Coming to the " + from + " to collect stock",
            1 => "Loading at the " + from,
            2 => "Taking stock to the " + to,
            3 => "Unloading at the " + to,
            _ => "Empty, heading back to the depot",
          };
        }
        // A single-stop truck: parts deliveries unload at the stop, pickups load there and leave
        // full.
        if (!Shipping) return Arrived ? (Departed ? "Empty, heading back to the supplier" : "Unloading at the " + Destination)
          : "Bringing parts to the " + Destination;
        return FromPort
          ? (Arrived ? (Departed ? "Delivering: you're paid when it leaves the map" : "Loading at the Shipping Port")
            : "Coming to collect from the Shipping Port")
          : (Arrived ? (Departed ? "Delivering to the customer" : "Loading at the " + Destination)
            : "Coming to collect the goods you sold");
      }
    }
    public string Destination = "front entrance";
    public readonly SortedDictionary<string, int> Cargo = new SortedDictionary<string, int>();
    public int CargoCount => Cargo.Values.Sum();
    public void AddCargo(string item, int count)
    {
      if (count <= 0) return;
      // Adds to an existing count rather than replacing it; non-positive counts are ignored, so an
      // item never gets a zero or negative entry.
      Cargo[item] = (Cargo.TryGetValue(item, out var have) ? have : 0) + count;
    }

    // Screen pick support: the ray against the truck's bounding box in its local space.
    public bool Hit(Ray ray, out float distance)
    {
      // The ray is moved into local space so the box can be tested axis-aligned even while the
      // truck turns; distance therefore comes back in local units, which Scale stretches.
      var origin = transform.InverseTransformPoint(ray.origin);
      var dir = transform.InverseTransformDirection(ray.direction);
      var min = new Vector3(-0.5f, 0f, -1.15f) * Scale;
      var max = new Vector3(0.5f, 1.2f, 1.15f) * Scale;
      var near = 0f;
      var far = float.MaxValue;
      for (var axis = 0; axis < 3; axis++)
      {
        // A ray parallel to this slab can only hit if its origin already lies between the two
        // faces.
        if (Mathf.Abs(dir[axis]) < 1e-6f)
        {
          if (origin[axis] < min[axis] || origin[axis] > max[axis]) { distance = 0f; return false; }
          continue;
        }
        var t0 = (min[axis] - origin[axis]) / dir[axis];
        var t1 = (max[axis] - origin[axis]) / dir[axis];
        if (t0 > t1) { var swap = t0; t0 = t1; t1 = swap; }
        // Near starts at zero, so a box behind the ray origin is missed and an origin inside the
        // box gives distance 0.
        near = Mathf.Max(near, t0);
        far = Mathf.Min(far, t1);
        if (near > far) { distance = 0f; return false; }
      }
      distance = near;
      return true;
    }

    Renderer[] _renderers = new Renderer[0];
    bool _highlighted;
    public void SetHighlight(bool on)
    {
      _highlighted = on;
      var tint = new Color(1f, 0.92f, 0.4f);
      foreach (var r in _renderers)
      {
        if (r == null) continue;
        var mats = r.sharedMaterials;
        for (var m = 0; m < mats.Length; m++)
        {
          // Clearing the block restores the shared material's own colour; unhighlighting never
          // allocates.
          if (!on || mats[m] == null) { r.SetPropertyBlock(null, m); continue; }
          var block = new MaterialPropertyBlock();
          var hasBase = mats[m].HasProperty("_BaseColor");
          var baseColor = hasBase ? mats[m].GetColor("_BaseColor") : Color.white;
          // Blends 45% toward the tint, so white (1,1,1) becomes about (1, 0.96, 0.73); materials
          // without _BaseColor are tinted from white.
          block.SetColor("_BaseColor", Color.Lerp(baseColor, tint, 0.45f));
          r.SetPropertyBlock(block, m);
        }
      }
    }

    /// <summary>
    /// In timed mode departure follows the clock alone, so a replay seek reports it at once; in
    /// live mode it needs the dwell to have counted down. A multi-stop truck has departed while it
    /// drives on from a stop it reached.
    /// </summary>
    public bool Departed => _stops != null ? _arrived && _stopPhase % 2 == 0 : _timed ? _clock >= _approachTime + _dwellLeft : _arrived && _dwellLeft <= 0f;
    public bool Finished { get; private set; }

    public void Init(List<Vector3> path, int stopIndex, Vector3 stop, bool shipping,
      float approachSeconds = -1f, float dwellSeconds = Dwell, float exitSeconds = -1f)
    {
      // Positive arrive/exit times switch to wall-clock mode — positions become a pure function
      // of elapsed time, so a replay can seek anywhere and rebuild the truck identically. Dwell
      // defaults to the live 2.5s only when the caller passes nothing.
      _timed = approachSeconds > 0f && exitSeconds > 0f;
      _approachTime = approachSeconds; _exitTime = exitSeconds;
      _path = path; Stop = stop; Shipping = shipping;
      _cumulative = new float[path.Count];
      for (var i = 1; i < path.Count; i++)
        _cumulative[i] = _cumulative[i - 1] + Vector3.Distance(path[i - 1], path[i]);
      // stopIndex must be a valid path index; the stop position itself comes from the separate
      // stop argument.
      _stopDistance = _cumulative[stopIndex];
      _dwellLeft = dwellSeconds;
      // One model for pickups, another for parts deliveries; a plain box if neither loads.
      var model = ModelLibrary.Instantiate(shipping ? "truck_shipping" : "truck_parts", transform);
      if (model == null)
        Palette.Box("Truck", transform, new Vector3(0, 0.5f, 0), new Vector3(0.9f, 1.0f, 2.2f),
          shipping ? 0xEF6C00u : 0x1565C0u);
      else model.transform.localScale = Vector3.one * Scale;
      _renderers = GetComponentsInChildren<Renderer>();
      // Snapping faces the first leg on spawn instead of turning in from the default rotation.
      Place(0, snap: true);
    }

    // A multi-stop trip: the truck waits at each stop between its arrive and dwell-end times,
    // then heads back to the depot. Without a transfer it is a Shipping Port pickup.
    public void InitStops(List<Vector3> path, (int index, float arrive, float dwell)[] stops, float exitAt,
      StockTransfer transfer)
    {
      _path = path;
      _cumulative = new float[path.Count];
      for (var i = 1; i < path.Count; i++)
        _cumulative[i] = _cumulative[i - 1] + Vector3.Distance(path[i - 1], path[i]);
      _stops = new (float dist, float arrive, float dwellEnd)[stops.Length];
      for (var i = 0; i < stops.Length; i++)
        _stops[i] = (_cumulative[stops[i].index], stops[i].arrive, stops[i].dwell);
      _exitAt = exitAt;
      Transfer = transfer;
      Stop = path[stops[0].index];
      // Only a Shipping Port pickup counts as shipping.
      Shipping = transfer == null;
      Destination = transfer == null || transfer.ToWarehouse ? "warehouse"
        : transfer.DockId != 0 ? "loading dock" : "stock room";
      var model = ModelLibrary.Instantiate(Shipping ? "truck_shipping" : "truck_parts", transform);
      if (model == null)
        Palette.Box("Truck", transform, new Vector3(0, 0.5f, 0), new Vector3(0.9f, 1.0f, 2.2f),
          Shipping ? 0xEF6C00u : 0x1565C0u);
      else model.transform.localScale = Vector3.one * Scale;
      _renderers = GetComponentsInChildren<Renderer>();
      Place(0, snap: true);
    }

    void UpdateStops(float dt)
    {
      _clock += dt;
      var cur = 0f; var curEnd = 0f;
      for (var i = 0; i < _stops.Length; i++)
      {
        var s = _stops[i];
        if (_clock < s.arrive)
        {
          // Eases out of the previous stop and into the next one.
          _stopPhase = 2 * i;
          // Each leg's duration runs from the previous dwell end to this arrival; the 0.01s floor
          // avoids dividing by zero when they coincide.
          var t = Mathf.Clamp01((_clock - curEnd) / Mathf.Max(0.01f, s.arrive - curEnd));
          _distance = Mathf.Lerp(cur, s.dist, Mathf.SmoothStep(0f, 1f, t));
          Place(dt, snap: false);
          return;
        }
        if (_clock < s.dwellEnd)
        {
          _stopPhase = 2 * i + 1;
          _arrived = true; _distance = s.dist;
          Place(dt, snap: false);
          return;
        }
        // A finished stop becomes the start point and start time of the next leg.
        cur = s.dist; curEnd = s.dwellEnd;
      }
      _stopPhase = 2 * _stops.Length; // heading back to the depot
      var end = _cumulative[_cumulative.Length - 1];
      // The last leg speeds up quadratically, like the single-stop exit, and the truck finishes
      // the instant exitAt is reached, even short of the path end.
      var t2 = (_clock - curEnd) / Mathf.Max(0.01f, _exitAt - curEnd);
      if (t2 >= 1f) { Finished = true; return; }
      _distance = cur + (end - cur) * t2 * t2;
      Place(dt, snap: false);
    }

    void Update()
    {
      if (Finished) return;
      // Unscaled time times the game speed, so pausing Unity's timeScale does not freeze trucks
      // but a zero game speed does.
      var dt = Time.unscaledDeltaTime * (GameRoot.Instance != null ? GameRoot.Instance.Speed : 1);
      if (dt <= 0) return;
      if (_stops != null) { UpdateStops(dt); return; }
      if (_timed) { UpdateTimed(dt); return; }
      if (!_arrived)
      {
        var remaining = _stopDistance - _distance;
        // Slows linearly over the last 2.5 units, never below 15% of speed, so it always reaches
        // the stop; e.g. 1 unit left gives 5 × 0.4 = 2 units/s.
        var v = Speed * Mathf.Clamp(remaining / Brake, 0.15f, 1f);
        _distance = Mathf.Min(_stopDistance, _distance + v * dt);
        if (_distance >= _stopDistance - 0.001f) _arrived = true;
      }
      else if (_dwellLeft > 0)
      {
        _dwellLeft -= dt;
        // A parts delivery is unloaded once the wait ends; a pickup keeps its load.
        if (_dwellLeft <= 0 && !Shipping) Cargo.Clear();
      }
      else
      {
        var out2 = _distance - _stopDistance;
        // Pulls away from 20% speed and reaches full speed 2 units past the stop.
        var v = Speed * Mathf.Clamp(0.2f + out2 / Brake, 0.2f, 1f);
        _distance += v * dt;
        if (_distance >= _cumulative[_cumulative.Length - 1]) { Finished = true; return; }
      }
      Place(dt, snap: false);
    }

    void UpdateTimed(float dt)
    {
      _clock += dt;
      var total = _cumulative[_cumulative.Length - 1];
      if (_clock < _approachTime)
      {
        var t = _clock / _approachTime;
        // Ease-out: at half the approach time the truck has covered 75% of the way.
        _distance = _stopDistance * (1f - (1f - t) * (1f - t));   // decelerates to the stop
      }
      else if (_clock < _approachTime + _dwellLeft)
      {
        _arrived = true;
        _distance = _stopDistance;
      }
      else
      {
        var t = (_clock - _approachTime - _dwellLeft) / _exitTime;
        if (t >= 1f) { Finished = true; return; }
        _distance = _stopDistance + (total - _stopDistance) * t * t;  // accelerates away
      }
      Place(dt, snap: false);
    }

    void Place(float dt, bool snap)
    {
      var i = 1;
      while (i < _cumulative.Length - 1 && _cumulative[i] < _distance) i++;
      var a = _path[i - 1]; var b = _path[i];
      var segLen = _cumulative[i] - _cumulative[i - 1];
      var u = segLen > 0.0001f ? (_distance - _cumulative[i - 1]) / segLen : 0f;
      transform.position = Vector3.Lerp(a, b, u);
      var dir = b - a;
      // Zero-length segments keep the previous heading rather than producing an undefined look
      // rotation.
      if (dir.sqrMagnitude < 1e-6f) return;
      var target = Quaternion.LookRotation(dir.normalized, Vector3.up);
      // Frame-rate independent turn: about 1 − e^(−8dt) of the remaining angle per frame, roughly
      // 12.5% at 60 fps.
      transform.rotation = snap ? target : Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-8f * dt));
    }
  }
}
