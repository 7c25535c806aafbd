/*
 * Runs a game state loaded from bundled JSON as a live menu backdrop. Start parses the factory,
 * builds the same world views the game uses under one root, locks the shared camera rig and pins
 * the time of day; Stop undoes each of those. Each frame Update advances the simulation in fixed
 * ticks. Once the road and city lanes are ready, it derives six camera shots from the land and the
 * busiest machines and blends the rig through them in a loop. Current and Black are static so the
 * menu can reach the live instance and read its fade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The menu backdrop: a baked factory, simulated live and filmed by the camera rig in slow, graded shots. It reuses
    /// every view the game uses; what it owns is the look, a shallow depth of field that keeps the subject crisp.
    /// </summary>
    public sealed class MenuShowcase : MonoBehaviour
    {
        /// <summary>
        /// The instance Start last made live; Stop and OnDestroy clear it only while it still
        /// points at this object.
        /// </summary>
        public static MenuShowcase Current { get; private set; }

        /// <summary>How far the backdrop is faded to black, eased 0-1; the menu draws it over the whole window.</summary>
        public static float Black { get; private set; } = 1f;

        /// <summary>
        /// Hour and Warmth go to DayNight's overrides while the showcase runs; Warmth also sets the
        /// bloom intensity in BuildLook.
        /// </summary>
        private const float Hour = 19.4f;
        private const float Warmth = 0.55f;
        /// <summary>
        /// Each shot lasts ShotSeconds, the first OpeningFade seconds fade up from black, and
        /// Aperture and FocalLength feed the bokeh depth of field.
        /// </summary>
        private const float ShotSeconds = 12f;
        private const float DissolveSeconds = 0.9f;
        private const float OpeningFade = 2.6f;
        private const float Aperture = 4.5f;
        private const float FocalLength = 70f;

        public GameState Game { get; private set; }

        private Transform _world;
        private RoadView _road;
        private CameraRig _rig;
        private List<Shot> _shots;
        /// <summary>
        /// _shot indexes _shots and _t is seconds into that shot, kept below ShotSeconds after each
        /// cut; _accumulator holds real time not yet spent on simulation ticks.
        /// </summary>
        private int _shot;
        private float _t;
        private float _accumulator;
        private Volume _volume;
        private VolumeProfile _profile;
        private DepthOfField _dof;


        /// <summary>Loads the baked factory and starts the backdrop; null when there is none or it doesn't load.</summary>
        public static MenuShowcase Start(CameraRig rig, ContentDatabase content)
        {
            TextAsset json = Resources.Load<TextAsset>("Showcase/menu_factory");
            if (json == null) return null;      /* No baked factory: no backdrop. */
            GameState game;
            // A parse failure logs a warning and returns null before any GameObject or override is
            // created.
            try { game = GameState.FromJson(content, json.text); }
            catch (Exception e) { Debug.LogWarning("[MenuShowcase] the baked factory didn't load (re-bake it): " + e.Message); return null; }
            // Build runs before Current is published and the overrides are set, and Black starts
            // at 1 so the backdrop stays dark until Update starts the reveal.
            var show = new GameObject("MenuShowcase").AddComponent<MenuShowcase>();
            show.Game = game;
            show._rig = rig;
            show.Build();
            Current = show;
            Black = 1f;
            DayNight.HourOverride = Hour;
            DayNight.WarmthOverride = Warmth;
            return show;
        }

        /// <summary>
        /// Undoes what Start set: clears both overrides, drops the fade, hands the rig back to
        /// input with its view reset, then destroys the world root and this object, whose OnDestroy
        /// frees the look profile.
        /// </summary>
        public void Stop()
        {
            if (Current == this) Current = null;
            DayNight.HourOverride = null;
            DayNight.WarmthOverride = null;
            Black = 0f;
            if (_rig != null)
            {
                _rig.Suspended = false;
                _rig.ResetView();
            }
            if (_world != null) Destroy(_world.gameObject);
            Destroy(gameObject);
        }

        private void Build()
        {
            // Every view is parented under this root so Stop can tear the set down with one
            // Destroy; the road view is kept because several views take it and Shots reads its
            // front gate.
            _world = new GameObject("ShowcaseWorld").transform;
            GroundView.Create(Game, _world, false);
            WallView.Create(Game, _world);
            _road = RoadView.Create(Game, _world);
            TruckManager.Create(Game, _road, _world);
            Forklifts.Create(Game, _road, _world);
            StaffView.Create(Game, _road, _world);
            Scenery.Create(Game, _world);
            CityView.Create(_road, _world);
            Pedestrians.Create(_road, _world);
            Traffic.Create(_world);
            InteriorLights.Create(Game, _world);
            EntityViews.Create(Game, _world);
            ItemRenderer.Create(Game, _world);
            /* No input on the rig while it films. */
            _rig.Suspended = true;
            BuildLook();
        }

        private void BuildLook()
        {
            // The profile is kept in _profile so OnDestroy can free it and its effects; the depth
            // of field is kept in _dof because Update retargets its focus each frame.
            var profile = _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "ShowcaseLook";
            _dof = profile.Add<DepthOfField>(true);
            _dof.mode.Override(DepthOfFieldMode.Bokeh);
            _dof.aperture.Override(Aperture);
            _dof.focalLength.Override(FocalLength);
            // 30 is only a starting focus; Update replaces it with the current pose distance.
            _dof.focusDistance.Override(30f);

            var vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.34f);
            vignette.smoothness.Override(0.5f);
            var balance = profile.Add<WhiteBalance>(true);
            balance.temperature.Override(20f);
            balance.tint.Override(3f);
            var color = profile.Add<ColorAdjustments>(true);
            color.postExposure.Override(1f);
            color.contrast.Override(22f);
            color.saturation.Override(14f);
            var split = profile.Add<SplitToning>(true);
            split.highlights.Override(new Color(1f, 0.78f, 0.52f));
            split.shadows.Override(new Color(0.38f, 0.52f, 0.62f));
            split.balance.Override(-15f);
            var lift = profile.Add<LiftGammaGain>(true);
            lift.lift.Override(new Vector4(0.96f, 0.98f, 1f, 0.03f));
            lift.gamma.Override(new Vector4(1f, 0.98f, 0.94f, 0.1f));
            var bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(0.95f);
            bloom.intensity.Override(Warmth);
            bloom.scatter.Override(0.72f);

            // A global volume at priority 50 takes precedence over global volumes of lower
            // priority.
            var go = new GameObject("ShowcaseLook");
            go.transform.SetParent(transform, false);
            _volume = go.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = 50;
            _volume.sharedProfile = profile;
        }

        private float _reveal = -1f;
        /// <summary>
        /// A rig pose: the point looked at, yaw and pitch in degrees, and the distance from that
        /// point, as passed to CameraRig.SetPose.
        /// </summary>
        private struct Pose
        {
            public Vector3 Target;
            public float Yaw, Pitch, Distance;
            public Pose(Vector3 target, float yaw, float pitch, float distance) { Target = target; Yaw = yaw; Pitch = pitch; Distance = distance; }
        }

        /// <summary>
        /// A shot blends From into To over ShotSeconds; Name only labels it.
        /// </summary>
        private struct Shot
        {
            public string Name;
            public Pose From, To;
            public Shot(string name, Pose from, Pose to) { Name = name; From = from; To = to; }
        }

        private void Update()
        {
            if (Game == null) return;
            /* Fixed simulation ticks, at most thirty a frame. */
            _accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            int guard = 0;
            while (_accumulator >= 1f / 60f && guard++ < 30)
            {
                Game.Step();
                _accumulator -= 1f / 60f;
            }
            if (_shots == null)
            {
                // Shots needs the road's front gate and the city area, so the camera waits until
                // both exist, with Black still at 1 from Start; the reveal clock and the shot time
                // start from zero only then.
                if (!_road.Ready || CityView.Lanes == null) return;
                _shots = Shots();
                _reveal = 0f;
                _t = 0f;
            }

            float dt = Time.unscaledDeltaTime;
            _reveal += dt;
            _t += dt;
            // At a cut the overshoot carries into the next shot, and the index wraps from the last
            // shot back to the first.
            if (_t >= ShotSeconds)
            {
                _t -= ShotSeconds;
                _shot = (_shot + 1) % _shots.Count;
            }
            var shot = _shots[_shot];
            // Each pose field is eased and blended on its own; LerpAngle takes the short way
            // round, so yaw 205 to 180 turns 25 degrees.
            float e = Ease(_t / ShotSeconds);
            var pose = new Pose(
                Vector3.Lerp(shot.From.Target, shot.To.Target, e),
                Mathf.LerpAngle(shot.From.Yaw, shot.To.Yaw, e),
                Mathf.Lerp(shot.From.Pitch, shot.To.Pitch, e),
                Mathf.Lerp(shot.From.Distance, shot.To.Distance, e));
            _rig.SetPose(pose.Target, pose.Yaw, pose.Pitch, pose.Distance);
            if (_dof != null) _dof.focusDistance.Override(pose.Distance);             /* Always the subject. */

            // intro falls from 1 to 0 over OpeningFade seconds and is smoothstepped; at 1.3s it is
            // 0.5 before and after the smoothstep.
            float intro = 1f - Mathf.Clamp01(_reveal / OpeningFade);
            intro = intro * intro * (3f - 2f * intro);
            // hold ramps from 1 at a cut down to 0 at 0.45s and back up over the last 0.45s; at t
            // = 0.2 or t = 11.8 it is about 0.56, and Black takes the darker of this dip and the
            // opening fade.
            float t = _t, must = 0.45f;     /* A dip to black on either side of each cut. */
            float hold = t < must ? 1f - t / must
                : t > ShotSeconds - must ? (t - (ShotSeconds - must)) / must : 0f;
            Black = Mathf.Max(intro, Mathf.SmoothStep(0f, 1f, hold));
        }

        /// <summary>The camera's ease: nearly linear with a touch of heaviness in and out (a dolly's, not a tween's).</summary>
        private static float Ease(float x) { return Mathf.Lerp(x, x * x * (3f - 2f * x), 0.7f); }

        /// <summary>
        /// Called once from Update, so the shots reflect the land and machine counts at that moment
        /// only.
        /// </summary>
        private List<Shot> Shots()
        {
            /* The land's box, for the wide. */
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            // Each owned cell widens the box from its minimum tile to 12 past it on both axes.
            foreach (var c in Game.Land.Owned)
            {
                var t = c.MinTile;
                minX = Mathf.Min(minX, t.X); minZ = Mathf.Min(minZ, t.Y);
                maxX = Mathf.Max(maxX, t.X + 12); maxZ = Mathf.Max(maxZ, t.Y + 12);
            }
            // Tile X and Y become world x and z; the wide shot scales with span, e.g. a span of 48
            // opens at distance 48*0.95+22 = 67.6 and ends at 48*0.8+16 = 54.4.
            var center = new Vector3((minX + maxX) / 2f, 0f, (minZ + maxZ) / 2f);
            float span = Mathf.Max(maxX - minX, maxZ - minZ);

            /* The eight busiest machines: their centre is the focus, and the widest pair of them under 30m apart
             * gives the line the camera walks. */
            var machines = Game.Entities.OfType<Machine>().OrderByDescending(m => m.CompletedCrafts).Take(8)
                .Select(m => WorldMap.FootprintCenter(m.Def, m.Origin, m.Facing)).ToList();
            var focus = machines.Count > 0
                ? machines.Aggregate(Vector3.zero, (a, b) => a + b) / machines.Count : center;
            // Turns a direction into a yaw through atan2 of its negated x and z; offset (1, 0, 0)
            // gives -90.
            float YawFrom(Vector3 offset) { return Mathf.Atan2(-offset.x, -offset.z) * Mathf.Rad2Deg; }
            var gapA = focus;
            var gapB = focus + Vector3.right * 10f;
            float widest = 0f;
            // Every ordered pair is tried, each machine with itself included; a zero separation
            // never beats widest, so gapA and gapB stay at the focus and 10 east of it unless two
            // machines lie under 30 apart.
            foreach (var a in machines) foreach (var b in machines)
            {
                var sep = a - b;
                if (sep.sqrMagnitude <= widest || sep.magnitude >= 30f) continue;
                widest = (a - b).sqrMagnitude;
                gapA = a;
                gapB = b;
            }
            if (gapB.x < gapA.x) (gapA, gapB) = (gapB, gapA);     /* West to east: the leg steps forward rather than back. */
            var along = (gapB - gapA).normalized;
            var front = WallView.EntranceCenter(_road.FrontGate);
            // The Town shot's anchor is the city area's centre x, 6 inside its yMax edge, when
            // CityView reports an area; otherwise it sits 12 back from the front gate.
            var street = CityView.Area(Game, out var nearby)
                ? new Vector3(nearby.center.x, 0f, nearby.yMax - 6f) : front + Vector3.back * 12f;
            var gapMid = (gapA + gapB) / 2f;
            // across points from the gap line's middle toward the land's centre with its
            // along-line part removed; when that leaves almost nothing, as with the centre on the
            // line, the horizontal perpendicular of along is used.
            var across = center - gapMid;
            across -= along * Vector3.Dot(across, along);
            if (across.sqrMagnitude < 0.01f) across = Vector3.Cross(Vector3.up, along);
            across.Normalize();
            // The Line shot opens leaning 0.55 of along into across and closes leaning 0.15
            // against it, starting and ending 1.5 in from the gap's ends.
            float headOnYaw = YawFrom(across + along * 0.55f);
            float reverseYaw = YawFrom(across - along * 0.15f);

            /* Six shots of 12s each, played in a loop. */
            return new List<Shot>
            {
                new Shot("Establishing", new Pose(center + Vector3.back * span * 0.12f, 205f, 33f, span * 0.95f + 22f),
                                         new Pose(center + Vector3.back * span * 0.18f, 180f, 29f, span * 0.8f + 16f)),
                new Shot("Floor", new Pose(focus, 35f, 40f, 19f), new Pose(focus + Vector3.forward * 2f, 68f, 36f, 15f)),
                new Shot("Line", new Pose(gapA + along * 1.5f, headOnYaw, 31f, 14f), new Pose(gapB - along * 1.5f, reverseYaw, 29f, 12.5f)),
                new Shot("Town", new Pose(street + new Vector3(-25f, 0f, 0f), 160f, 31f, 23f),
                                 new Pose(street + new Vector3(-12f, 0f, 0f), 176f, 28f, 20f)),
                new Shot("Hero", new Pose(focus, -35f, 47f, 36f), new Pose(focus, 2f, 43f, 31f)),
                new Shot("Gate", new Pose(front + new Vector3(-3f, 0f, 3f), 14f, 38f, 15f),
                                 new Pose(front + new Vector3(3f, 0f, 3f), -12f, 35f, 13f))
            };
        }

        /// <summary>
        /// Also runs on Stop's Destroy; checking Current first leaves a newer showcase registered.
        /// </summary>
        private void OnDestroy()
        {
            if (Current == this) Current = null;
            // The look's profile and its effects were made in code for this showcase alone.
            if (_profile != null) { foreach (var c in _profile.components) Destroy(c); Destroy(_profile); }
        }
    }
}
