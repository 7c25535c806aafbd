using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The dispatch yard's forklifts.
    ///
    /// One system reads the Sim.ForkliftTrip records; the simulation gives
    /// them no body, so no entity view is involved. Each trip gets a lift that
    /// follows its position and heading, and its load shows only while
    /// ForkliftTrip.LoadCount is above zero.
    /// </summary>
    public sealed class Forklifts : MonoBehaviour
    {
        private sealed class Lift
        {
            public GameObject Go;
            public Transform Load;
        }

        /// <summary>
        /// Keyed by trip id. _seen records which ids appeared this frame, and _gone collects the
        /// rest, because the dictionary can't be changed while it is being enumerated.
        /// </summary>
        private readonly Dictionary<int, Lift> _lifts = new();
        private readonly HashSet<int> _seen = new();
        private readonly List<int> _gone = new();

        private const float Scale = 0.8f;        // scale of the stock model and the stand-in
        private const float ScanHeight = 1.55f;  // height the scanned lift is scaled to
        private const float LoadWidth = 0.62f;   // side of the carried load

        private GameState _game;

        public static Forklifts Create(GameState game, RoadView road, Transform parent)
        {
            var go = new GameObject("Forklifts");
            go.transform.SetParent(parent, false);
            var forklifts = go.AddComponent<Forklifts>();
            forklifts._game = game;
            return forklifts;
        }

        private void Update()
        {
            if (_game == null) return;
            _seen.Clear();
            foreach (var trip in _game.Forklifts)
            {
                var at = _game.ForkliftPosition(trip);
                if (at == null) continue;
                _seen.Add(trip.Id);

                if (!_lifts.TryGetValue(trip.Id, out var l))
                {
                    // The scanned lift when the scan is there; the stock model
                    // if not; a box stand-in as the last resort.
                    var go = Scanned() ?? ModelLibrary.Instantiate("forklift", transform) ?? Fallback();
                    go.name = "Forklift";
                    // The scanned lift is already sized; the others are scaled.
                    if (go.transform.childCount == 0 ||
                        ModelLibrary.FindDeep(go.transform, "Turned") == null)
                        go.transform.localScale = Vector3.one * Scale;
                    l = new Lift { Go = go, Load = ModelLibrary.FindDeep(go.transform, "Load") };
                    _lifts[trip.Id] = l;
                }

                var (x, z, next) = at.Value;
                // Adding 0.5 puts the lift on the tile's centre.
                var pos = new Vector3(x + 0.5f, 0f, z + 0.5f);   // wheelbase on the lane's line
                l.Go.transform.position = pos;
                var fwd = WorldMap.TileCenter(next) - pos;
                fwd.y = 0f;
                // Skipped when the lift already stands on the next tile's centre, where the
                // direction would be zero.
                if (fwd.sqrMagnitude > 0.0001f)
                    l.Go.transform.rotation = Quaternion.Slerp(l.Go.transform.rotation,
                        Quaternion.LookRotation(fwd), 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));

                if (l.Load != null) l.Load.gameObject.SetActive(trip.LoadCount > 0);
            }

            _gone.Clear();
            // Ids are collected first and removed afterwards, outside the enumeration.
            foreach (var id in _lifts.Keys)
                if (!_seen.Contains(id)) _gone.Add(id);
            foreach (var id in _gone)
            {
                Destroy(_lifts[id].Go);
                _lifts.Remove(id);
            }
        }

        /// <summary>
        /// The scanned lift, turned to face forward and scaled to ScanHeight,
        /// with a pallet load placed at its front. Null when the scan is missing.
        /// </summary>
        private GameObject Scanned()
        {
            if (ModelLibrary.Prefab("forklift_scan") == null) return null;
            var go = new GameObject("Forklift");
            go.transform.SetParent(transform, false);
            var carry = new GameObject("Turned").transform;
            carry.SetParent(go.transform, false);
            // Turns the scan half a turn about the vertical axis inside its own child, so the
            // outer object can still be rotated freely.
            carry.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var lift = ModelLibrary.Instantiate("forklift_scan", carry);
            if (lift == null) { Destroy(go); return null; }
            lift.transform.localScale *=
                ScanHeight / Mathf.Max(0.1f, ModelLibrary.TopOf(lift));

            var bounds = Bounds(go.transform, lift.transform);
            var load = new GameObject("Load").transform;
            load.SetParent(go.transform, false);
            // A pallet model scaled to LoadWidth and set on its base; boxes
            // stand in when the model is missing.
            var pallet = ModelLibrary.Instantiate("prop_pallet_full_a", load);
            float loadLength;
            if (pallet != null)
            {
                var pb = Bounds(load, pallet.transform);
                // Scales the smaller footprint side to LoadWidth. For example, a 1.24 side gives a
                // factor of 0.5.
                float xy = LoadWidth / Mathf.Max(0.05f, Mathf.Min(pb.size.x, pb.size.z));
                pallet.transform.localScale *= xy;
                // Measured again after scaling, then shifted so the pallet is centred with its
                // base at y = 0.
                pb = Bounds(load, pallet.transform);
                pallet.transform.localPosition -=
                    new Vector3(pb.center.x, pb.min.y, pb.center.z);
                loadLength = pb.size.z;
            }
            else
            {
                Palette.Box("Pallet", load, new Vector3(0f, 0.06f, 0f),
                    new Vector3(LoadWidth, 0.12f, LoadWidth), 0xb0884fU);
                Palette.Box("Boxes", load, new Vector3(0f, 0.36f, 0f),
                    new Vector3(LoadWidth * 0.9f, 0.48f, LoadWidth * 0.9f), 0xc49a6cU);
                loadLength = LoadWidth;
            }
            // The load sits at the lift's front end, just above its base.
            load.localPosition = new Vector3(bounds.center.x,
                bounds.min.y + 0.08f, bounds.max.z - loadLength / 2f);
            return go;
        }

        /// <summary>The local bounds of every renderer under <paramref name="part"/>,
        /// gathered in the frame of <paramref name="space"/>.</summary>
        private static Bounds Bounds(Transform space, Transform part)
        {
            bool any = false;
            var b = new Bounds();
            foreach (var rend in part.GetComponentsInChildren<Renderer>())
            {
                var wb = rend.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Transforms all eight corners of each world-space box, so the result can be
                    // looser than the mesh itself.
                    var corner = wb.center + Vector3.Scale(wb.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f,
                                    (c & 2) == 0 ? -1f : 1f,
                                    (c & 4) == 0 ? -1f : 1f));
                    var p = space.InverseTransformPoint(corner);
                    // The first corner seeds the box, so the origin isn't drawn in. With no
                    // renderers, the result is a zero box at the origin.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        private GameObject Fallback()
        {
            // No scan and no model: a small box forklift.
            var go = new GameObject("Forklift");
            go.transform.SetParent(transform, false);
            Palette.Box("Body", go.transform, new Vector3(0f, 0.3f, -0.1f),
                new Vector3(0.76f, 0.4f, 1f), 0xf2b705U);
            Palette.Box("Mast", go.transform, new Vector3(0f, 1f, 0.44f),
                new Vector3(0.55f, 2.0f, 0.08f), 0x2b2f33U);
            var load = new GameObject("Load").transform;
            load.SetParent(go.transform, false);
            Palette.Box("Pallet", load, new Vector3(0f, 0.3f, 0.95f),
                new Vector3(0.66f, 0.4f, 0.66f), 0xb0884fU);
            return go;
        }
    }
}
