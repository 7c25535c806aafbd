using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The world around the grid: skybox, sun, fog, clouds and a grassy plane
    /// that follows the camera.
    /// </summary>
    public sealed class Environment : MonoBehaviour
    {
        // Sits just under the factory's ground so the two planes don't fight.
        private const float GrassY = -0.04f;
        private const float FieldSize = 1000f;
        private const float TileWorld = 4f;
        private static readonly Color Horizon = new(0.72f, 0.82f, 0.9f);

        private Transform _field;
        private static readonly Vector2 CloudDrift = new(0.0022f, 0.0009f);

        // A cloud deck high above the field that drifts across the map.
        private const float CloudHeight = 150f;   // metres above the ground
        private const float CloudSize = 2400f;    // side of the deck, metres
        private const float CloudRepeat = 700f;   // metres the texture spans
        private Material _clouds;

        /// <summary>Fog starts this far past the rig's look-at distance and
        /// thickens over the next span.</summary>
        private const float FogStartPast = 40f;
        private const float FogEndPast = 230f;

        /// <summary>
        /// Turns the panoramic sky so the sun in the photo matches the
        /// directional light.
        /// </summary>
        private const float SkyRotation = 55.90801f;

        public static Environment Create(Light sun)
        {
            var go = new GameObject("Environment");
            var env = go.AddComponent<Environment>();
            env.BuildGrass();
            BuildSky(sun);
            // BuildSky must run first, since it is what sets _photoSky.
            if (!_photoSky) env.BuildClouds();   // the photo already has clouds
            DayNight.Create(sun, go.transform);
            return env;
        }

        private void BuildGrass()
        {
            Material mat;
            if (Surfaces.HasTextures)
            {
                mat = Surfaces.Stretched(Surfaces.GrassGround, FieldSize);
                mat.name = "Grass";
            }
            else
            {
                mat = Palette.Textured(MakeGrassTexture(), new Vector2(250f, 250f));
                mat.name = "Grass";
            }

            var field = new GameObject("Grass");
            field.transform.SetParent(transform, false);
            field.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The quad is scaled to a 1000 m square kept centred under the camera, so its edge
            // stays about 500 m off in every direction.
            field.transform.localScale = new Vector3(FieldSize, FieldSize, 1f);
            field.AddComponent<MeshFilter>().sharedMesh = Palette.Quad;
            var r = field.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;

            // Grass never casts a shadow.
            _field = field.transform;
            Follow();
        }

        // A transparent, unlit deck carrying the cloud texture.
        private void BuildClouds()
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Transparent");
            if (shader == null) return;   // keep the horizon fog's flat backdrop
            _clouds = new Material(shader) { name = "Clouds" };

            var cloudTex = MakeCloudTexture();
            if (_clouds.HasProperty("_BaseMap")) _clouds.SetTexture("_BaseMap", cloudTex);
            _clouds.mainTexture = cloudTex;
            // The texture repeats once every CloudRepeat metres across the deck.
            var tiles = Vector2.one * (CloudSize / CloudRepeat);
            if (_clouds.HasProperty("_BaseMap")) _clouds.SetTextureScale("_BaseMap", tiles);
            _clouds.mainTextureScale = tiles;

            if (_clouds.HasProperty("_Surface")) _clouds.SetFloat("_Surface", 1f);
            if (_clouds.HasProperty("_Blend")) _clouds.SetFloat("_Blend", 0f);
            _clouds.SetOverrideTag("RenderType", "Transparent");
            _clouds.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            _clouds.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            _clouds.SetInt("_ZWrite", 0);
            _clouds.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _clouds.renderQueue = (int)RenderQueue.Transparent;
            // Two-sided, so the deck shows from either side.
            if (_clouds.HasProperty("_Cull")) _clouds.SetFloat("_Cull", (float)CullMode.Off);

            var deck = new GameObject("Clouds");
            deck.transform.SetParent(transform, false);
            deck.transform.localPosition = new Vector3(0f, CloudHeight, 0f);
            deck.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            deck.transform.localScale = new Vector3(CloudSize, CloudSize, 1f);
            deck.AddComponent<MeshFilter>().sharedMesh = Palette.Quad;
            var r = deck.AddComponent<MeshRenderer>();
            r.sharedMaterial = _clouds;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // Tiling value noise: four wrapped lattices, coarse to fine, summed and
        // thresholded into soft-edged clouds.
        private static Texture2D MakeCloudTexture()
        {
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                name = "CloudTex",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };

            // A fixed seed gives the same clouds on every run.
            var rnd = new System.Random(777);
            var lattice = new float[4][];

            float Noise(int octave, float u, float v)
            {
                // Octaves 0 to 3 use lattices of 4, 8, 16 and 32 cells. Each divides 256, so the
                // texture tiles without a seam.
                int n = 4 << octave;
                float fx = u * n, fy = v * n;
                int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
                float tx = Mathf.SmoothStep(0f, 1f, fx - x0);
                float ty = Mathf.SmoothStep(0f, 1f, fy - y0);
                // Wrapping the far corner with % n makes the last cell blend back into the first.
                int x1 = (x0 + 1) % n, y1 = (y0 + 1) % n;
                x0 %= n;
                y0 %= n;
                var cells = lattice[octave];
                float bottom = Mathf.Lerp(cells[y0 * n + x0], cells[y0 * n + x1], tx);
                float top = Mathf.Lerp(cells[y1 * n + x0], cells[y1 * n + x1], tx);
                return Mathf.Lerp(bottom, top, ty);
            }

            // Filled before any pixel is sampled. Noise reads these arrays through the captured
            // variable.
            for (int o = 0; o < 4; o++)
            {
                int n = 4 << o;
                lattice[o] = new float[n * n];
                for (int i = 0; i < n * n; i++)
                    lattice[o][i] = (float)rnd.NextDouble();
            }

            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f, v = y / 256f;
                    // The weights sum to 1.0. Sums below 0.52 stay clear and sums from 0.72 up are
                    // full; for example, 0.62 gives 0.5.
                    float a = Mathf.Clamp01((0.5f * Noise(0, u, v)
                        + 0.25f * Noise(1, u, v)
                        + 0.15f * Noise(2, u, v)
                        + 0.1f * Noise(3, u, v) - 0.52f) / 0.2f);
                    // A smoothstep softens the edge, and opacity is capped at 0.85. For example,
                    // 0.5 stays 0.5 and then becomes 0.425.
                    a = a * a * (3f - 2f * a) * 0.85f;
                    float shade = Mathf.Lerp(0.93f, 1f, a);
                    px[y * 256 + x] = new Color(shade, shade, shade, a);
                }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        /// <summary>True once the photographic sky is loaded — the code-drawn
        /// clouds then stay off, since the photo's are already in it.</summary>
        public static bool PhotoSky => _photoSky;

        // The photograph (Resources/Textures/sky_day) on a panoramic skybox.
        // False when the asset isn't there, in which case the procedural sky draws.
        private static bool _photoSky;

        // The photographic sky when it is there; otherwise the procedural sky,
        // or a flat horizon colour if neither shader exists.
        private static void BuildSky(Light sun)
        {
            var cam = Camera.main;
            var photo = Resources.Load<Texture2D>("Textures/sky_day");
            var photoShader = photo != null ? Shader.Find("Skybox/Panoramic") : null;
            if (photoShader != null)
            {
                var sky = new Material(photoShader) { name = "Sky (photo)" };
                sky.SetTexture("_MainTex", photo);
                sky.SetFloat("_Mapping", 1f);     // latitude-longitude layout
                sky.SetFloat("_ImageType", 0f);   // 360 degrees
                sky.SetFloat("_Rotation", SkyRotation);
                sky.SetFloat("_Exposure", 1f);
                sky.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 1f));
                RenderSettings.skybox = sky;
                // Ambient light comes from the sky.
                RenderSettings.ambientMode = AmbientMode.Skybox;
                if (sun != null) RenderSettings.sun = sun;
                if (cam != null) cam.clearFlags = CameraClearFlags.Skybox;
                _photoSky = true;
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogColor = Horizon;
                // These fog distances hold only until LateUpdate finds a rig and replaces them.
                RenderSettings.fogStartDistance = 160f;
                RenderSettings.fogEndDistance = 390f;
                return;
            }

            _photoSky = false;
            var shader = Shader.Find("Skybox/Procedural");
            if (shader != null)
            {
                var sky = new Material(shader) { name = "Sky" };
                sky.SetFloat("_SunDisk", 2f);   // high-quality sun disk
                sky.SetFloat("_SunSize", 0.035f);
                sky.SetFloat("_SunSizeConvergence", 6f);
                sky.SetFloat("_AtmosphereThickness", 1.05f);
                sky.SetColor("_SkyTint", new Color(0.38f, 0.54f, 0.8f));
                sky.SetColor("_GroundColor", new Color(0.36f, 0.45f, 0.3f));
                sky.SetFloat("_Exposure", 1.25f);
                RenderSettings.skybox = sky;
                if (sun != null) RenderSettings.sun = sun;
                if (cam != null) cam.clearFlags = CameraClearFlags.Skybox;
            }
            else if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Horizon;
            }

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = Horizon;
            RenderSettings.fogStartDistance = 160f;
            RenderSettings.fogEndDistance = 390f;
        }

        private static Texture2D MakeGrassTexture()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = "GrassTex",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };

            // The base level is painted here; the mipmaps are generated from it.
            var dark = new Color(0.25f, 0.42f, 0.18f);
            var light = new Color(0.33f, 0.52f, 0.24f);
            var hi = new Color(0.45f, 0.62f, 0.3f);
            var rnd = new System.Random(1234);
            var px = new Color[128 * 128];

            // Sine sums that wrap with the tile, plus scattered light and dark speckles.
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v span 2π across the tile, and every sine has a whole-number
                    // frequency, so the pattern wraps at the edges.
                    float u = x / 128f * Mathf.PI * 2f, v = y / 128f * Mathf.PI * 2f;
                    float n = 0.5f
                        + 0.25f * Mathf.Sin(u * 2f + Mathf.Sin(v * 3f))
                        + 0.25f * Mathf.Sin(v * 2f + Mathf.Cos(u * 3f) * 1.3f);
                    var c = Color.Lerp(dark, light, Mathf.Clamp01(n));
                    float r = (float)rnd.NextDouble();
                    // About 7% of pixels get a highlight and 5% a dark speckle.
                    if (r > 0.93f) c = Color.Lerp(c, hi, 0.7f);
                    else if (r < 0.05f) c = Color.Lerp(c, dark, 0.6f);
                    c.a = 1f;
                    px[y * 128 + x] = c;
                }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        private void LateUpdate()
        {
            Follow();

            // Clouds drift by moving the texture, not the deck.
            if (_clouds != null)
            {
                // Time.time follows the game's time scale. At 0.0022 per second, one repeat takes
                // about 455 s, so a 700 m repeat drifts at roughly 1.5 m/s.
                var off = CloudDrift * Time.time;
                if (_clouds.HasProperty("_BaseMap")) _clouds.SetTextureOffset("_BaseMap", off);
                _clouds.mainTextureOffset = off;
            }

            // Fog is measured from the camera's focus, not the world origin.
            var rig = GameRoot.Instance != null ? GameRoot.Instance.Rig : null;
            if (rig == null) return;
            // In walk mode, focus is 6 m, so fog runs from 46 m to 236 m.
            float focus = (GameRoot.Instance.Walk != null && GameRoot.Instance.Walk.Active)
                ? 6f : rig.Distance;   // look-at distance from the eye
            RenderSettings.fogStartDistance = focus + FogStartPast;
            RenderSettings.fogEndDistance = focus + FogEndPast;
        }

        private void Follow()
        {
            var cam = Camera.main;
            if (cam == null || _field == null) return;
            var p = cam.transform.position;
            // Tile-aligned so the texture doesn't swim.
            float sx = Mathf.Round(p.x / TileWorld) * TileWorld;
            float sz = Mathf.Round(p.z / TileWorld) * TileWorld;
            _field.position = new Vector3(sx, GrassY, sz);
        }
    }
}
