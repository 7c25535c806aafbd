using UnityEngine;
using CircuitTycoon.Sim;

namespace CircuitTycoon.Game.View
{
    /// Dusk to dawn. The sun arcs across its fixed azimuth, the light warms toward
    /// the horizon, the fog turns and settles, and a solid-color camera clear
    /// follows the fog.
    public sealed class DayNight : MonoBehaviour
    {
        /// <summary>
        /// Hours outside Sunrise..Sunset count as night; at exactly 4 or 23 the light is already
        /// moonlight.
        /// </summary>
        const float Sunrise = 4f;
        const float Sunset = 23f;
        const float MaxElevation = 48f;   // path height at noon
        const float MoonIntensity = 0.05f;
        /// <summary>
        /// With Cycle false the game hour is ignored, so only HourOverride moves the sun; 13.5 is
        /// the fixed hour used otherwise.
        /// </summary>
        static readonly bool Cycle = false;   // off: the sun holds its afternoon position
        static readonly Color NoonLight = new Color(1f, 0.97f, 0.92f);
        static readonly Color LowSunLight = new Color(1f, 0.62f, 0.36f);
        static readonly Color MoonLight = new Color(0.55f, 0.65f, 0.95f);
        static readonly Color DayHaze = new Color(0.72f, 0.82f, 0.9f);
        static readonly Color DuskHaze = new Color(0.86f, 0.62f, 0.48f);
        static readonly Color NightHaze = new Color(0.04f, 0.05f, 0.09f);

        Light _sun;
        float _dayIntensity, _skyExposure = 1.25f;

        /// 1 at night, 0 in full daylight.
        public static float Night { get; private set; }

        /// Tooling hooks: when set, they pin the hour and the warmth.
        public static float? HourOverride { get; set; }
        public static float? WarmthOverride { get; set; }

        public static DayNight Create(Light sun, Transform parent)
        {
            var go = new GameObject("DayNight");
            go.transform.SetParent(parent, false);
            var dn = go.AddComponent<DayNight>();
            dn._sun = sun;
            // Keeps daytime intensity at least 0.8 so a dim scene light still reads as day; 1.2 is
            // used when there is no sun.
            dn._dayIntensity = sun != null ? Mathf.Max(0.8f, sun.intensity) : 1.2f;
            // The skybox exposure is read once here and then rewritten every frame, so this
            // captured value is the daytime ceiling the cycle returns to.
            var sky = RenderSettings.skybox;      // same instance the game assigned
            if (sky != null && sky.HasProperty("_Exposure"))
                dn._skyExposure = sky.GetFloat("_Exposure");
            return dn;
        }

        void LateUpdate()
        {
            if (_sun == null) return;
            var game = GameRoot.Instance != null ? GameRoot.Instance.Game : null;
            float hour = HourOverride ?? (Cycle && game != null ? game.Hour : 13.5f);
            // InverseLerp clamps, so t stays in 0..1 even for night hours.
            float t = Mathf.InverseLerp(Sunrise, Sunset, hour);   // 0 at sunrise, 1 at sunset
            bool day = hour > Sunrise && hour < Sunset;
            // Example: hour 13.5 gives t = 0.5 and s = 1; hour 6 gives t of about 0.105 and s of
            // about 0.32.
            float s = day ? Mathf.Sin(t * Mathf.PI) : 0f;            // 0..1, 1 at noon
            // Light reaches full strength once s passes 0.25, so most of the day is at full
            // intensity and only the ends fade.
            float dxn = Mathf.Clamp01(s * 4f);                       // light strength, dusk to dawn
            // Darkness drops to 0 once s passes 0.4, later than light strength reaches full.
            Night = 1f - Mathf.Clamp01(s * 2.5f);                    // darkness, dusk to dawn
            // Warmth is 1 at the horizon and 0 once s passes about 0.45; at night the fog blend is
            // already dark through dxn, so 0 is used there.
            float warmth = WarmthOverride ?? (day ? 1f - Mathf.Clamp01(s * 2.2f) : 0f);

            if (day)
            {
                // Azimuth runs 90 to 270 over the day; adding 180 turns the light to shine from
                // that bearing, not toward it.
                float az = 90f + t * 180f;                            // east -> south -> west
                // The 4 degree floor keeps the sun from lying flat on the ground near sunrise and
                // sunset.
                float elev = Mathf.Max(4f, s * MaxElevation);
                _sun.transform.rotation = Quaternion.Euler(elev, az + 180f, 0f);
                _sun.intensity = Mathf.Lerp(MoonIntensity, _dayIntensity, dxn);
                _sun.color = Color.Lerp(NoonLight, LowSunLight, warmth);
            }
            else
            {
                // The moon holds one fixed direction, unrelated to the sun's path.
                _sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
                _sun.intensity = MoonIntensity;
                _sun.color = MoonLight;
            }

            // Haze mixes day and dusk by warmth, then fades to the night color by light strength.
            var haze = Color.Lerp(NightHaze, Color.Lerp(DayHaze, DuskHaze, warmth), dxn);
            RenderSettings.fogColor = haze;
            // Ambient follows daylight; the photo sky gets less of it.
            RenderSettings.ambientIntensity = Mathf.Lerp(0.07f, Environment.PhotoSky ? 1f : 1.35f, dxn);

            var cam = Camera.main;
            if (cam != null && cam.clearFlags == CameraClearFlags.SolidColor)
                cam.backgroundColor = haze;
            var sky = RenderSettings.skybox;
            if (sky != null && sky.HasProperty("_Exposure"))
                sky.SetFloat("_Exposure", Mathf.Lerp(MoonIntensity, _skyExposure, dxn));
        }
    }
}
