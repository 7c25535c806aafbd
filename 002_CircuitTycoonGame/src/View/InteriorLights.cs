using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>The interior lighting: a grid of warm point lights near the ceiling over the
    /// owned land, switched on with the night and scaled by how dark it is. The grid is rebuilt
    /// whenever the owned land changes.</summary>
    public sealed class InteriorLights : MonoBehaviour
    {
        const float Spacing = 6f;            // roughly one light per 6 tiles along each side
        const float Height = 2.7f;           // just under the ceiling
        const float Range = 9f;
        const float NightIntensity = 5.5f;
        static readonly Color Warm = new Color(1f, 0.9f, 0.74f);

        readonly List<Light> _lights = new List<Light>();
        GameState _game;
        bool _dirty = true;

        public static InteriorLights Create(GameState game, Transform parent)
        {
            var go = new GameObject("InteriorLights");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<InteriorLights>();
            view._game = game;
            // Only marks the grid dirty; the rebuild happens in the next LateUpdate, so several
            // land changes in one frame cost a single rebuild.
            game.LandChanged += view.MarkDirty;
            return view;
        }

        void OnDestroy()
        {
            if (_game != null) _game.LandChanged -= MarkDirty;
        }

        void MarkDirty() => _dirty = true;

        void Rebuild()
        {
            _dirty = false;
            foreach (var l in _lights) if (l != null) Destroy(l.gameObject);
            _lights.Clear();

            const int chunkSize = 12;
            // Lights per chunk side: 12 / 6 = 2, so there are 4 per chunk. The value is at least 1
            // even if Spacing is larger than a chunk.
            int firstOfChunk = Mathf.Max(1, Mathf.RoundToInt(chunkSize / Spacing));
            // Evenly splits the chunk: with 2 lights the step is 6, so the lights sit at 3 and 9.
            float step = (float)chunkSize / firstOfChunk;
            foreach (var chunk in _game.Land.Owned)
            {
                GridPos min = chunk.MinTile;
                for (int ix = 0; ix < firstOfChunk; ix++)
                    for (int iz = 0; iz < firstOfChunk; iz++)
                    {
                        var go = new GameObject("CeilingLight");
                        go.transform.SetParent(transform, false);
                        go.transform.position = new Vector3(
                            min.X + step * (ix + 0.5f), Height, min.Y + step * (iz + 0.5f));
                        var l = go.AddComponent<Light>();
                        l.type = LightType.Point;
                        l.color = Warm;
                        l.range = Range;
                        l.shadows = LightShadows.None;
                        l.intensity = 0f;
                        // Created dark; LateUpdate decides whether they switch on.
                        l.enabled = false;
                        _lights.Add(l);
                    }
            }
        }

        void LateUpdate()
        {
            // The first frame always rebuilds, because _dirty starts true.
            if (_dirty) Rebuild();
            // Switched off outright during the day: point lights are the most expensive
            // per-pixel thing here.
            float n = DayNight.Night;
            // A small threshold, so near-zero night does not keep the lights enabled.
            bool lit = n > 0.01f;
            foreach (var l in _lights)
            {
                if (l == null) continue;
                l.enabled = lit;
                // Intensity scales linearly with darkness: with Night at 0.5 it is 2.75.
                if (lit) l.intensity = NightIntensity * n;
            }
        }
    }
}
