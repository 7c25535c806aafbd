/*
 * Builds and animates the conveyor-belt surface: flat strips for straight runs and quarter-circle
 * arcs for corners, all drawn with one lazily created material whose albedo and normal textures
 * are generated procedurally at startup. Straight and Curve cache their meshes and hand them to
 * Make, which spawns a child GameObject that shares both mesh and material. Animate then shifts
 * that one material's texture offset along V each frame, so every piece built so far scrolls
 * together. Mesh V coordinates follow distance along the belt, which keeps the pattern continuous
 * where pieces meet.
 */
using System.Collections.Generic;
using UnityEngine;
using CircuitTycoon.Sim;

namespace CircuitTycoon.Game.View
{
    /// Belt surface: a looped tread texture scrolled along the belt direction at the
    /// belt's speed. The offset is driven by unscaled frame time, so it stays continuous
    /// across mesh rebuilds and simulation-speed changes. All tread pieces share one
    /// material, so the texture reads as one conveyor.
    public static class BeltTread
    {
        /// <summary>
        /// Every tread vertex sits at this height.
        /// </summary>
        public const float SurfaceY = 0.0965f;
        /// <summary>
        /// Gives a strip 0.86 wide, the same width as the arc's 0.07 to 0.93 radius band.
        /// </summary>
        const float HalfWidth = 0.43f;

        /// <summary>
        /// Keyed by the two z ends formatted to two decimals, e.g. "-0.50/0.50".
        /// </summary>
        static readonly Dictionary<string, Mesh> Partial = new Dictionary<string, Mesh>();
        /// <summary>
        /// Holds at most two meshes, one per turn direction.
        /// </summary>
        static readonly Dictionary<bool, Mesh> Curves = new Dictionary<bool, Mesh>();
        static Material _material;
        /// <summary>
        /// Scroll position, kept in [0, 1) by Mathf.Repeat.
        /// </summary>
        static float _offset;
        /// <summary>
        /// Frame in which Animate last advanced the offset.
        /// </summary>
        static int _lastFrame = -1;

        public static Material Material
        {
            get
            {
                // Built on first access from anywhere, including Make, so the textures are
                // generated only once.
                if (_material != null) return _material;
                MakeTextures(out Texture2D albedo, out Texture2D normal);
                _material = Palette.Textured(albedo, Vector2.one);
                _material.name = "BeltTread";
                if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", 0.3f);
                // Normal-map setup runs only if the shader exposes _BumpMap; otherwise the normal
                // texture goes unused.
                if (_material.HasProperty("_BumpMap"))
                {
                    _material.EnableKeyword("_NORMALMAP");
                    _material.SetTexture("_BumpMap", normal);
                    _material.SetFloat("_BumpScale", 1f);
                }
                return _material;
            }
        }

        /// Scroll the shared tread material; call once per frame while belts are visible.
        public static void Animate(float tilesPerSecond)
        {
            // The frame check lets several callers invoke Animate in one frame without speeding up
            // the scroll, and nothing moves until some piece has created the material.
            if (Time.frameCount == _lastFrame || _material == null) return;
            _lastFrame = Time.frameCount;
            // The offset moves backwards and wraps, e.g. 0.01 - 1.875 × 0.016 = -0.02 becomes
            // 0.98.
            _offset = Mathf.Repeat(_offset - tilesPerSecond * Time.unscaledDeltaTime, 1f);
            var off = new Vector2(0f, _offset);
            _material.mainTextureOffset = off;
            if (_material.HasProperty("_BaseMap")) _material.SetTextureOffset("_BaseMap", off);
        }

        /// <summary>
        /// Integer multiply first, then float divide: speed 8 gives 480 / 256 = 1.875 tiles per
        /// second.
        /// </summary>
        public static float BeltTilesPerSecond(int beltSpeed) => beltSpeed * 60 / 256f;

        /// Straight tread strip from (x, z0) to (x, z1). Meshes are cached per z0/z1 pair;
        /// UV.V follows z so the scrolling texture lines up between neighbouring pieces.
        public static GameObject Straight(Transform parent, float x = 0f, float z0 = -0.5f, float z1 = 0.5f)
        {
            // z values that round alike to two decimals share one mesh.
            var key = $"{z0:F2}/{z1:F2}";
            // The null test also catches a cached mesh that Unity has destroyed, so it is rebuilt.
            if (!Partial.TryGetValue(key, out var mesh) || mesh == null)
            {
                mesh = StripMesh(z0, z1);
                Partial[key] = mesh;
            }
            return Make("Tread", parent, new Vector3(x, 0f, 0f), mesh);
        }

        /// Quarter-circle arc tread around the corner of the tile on the turn side.
        /// UV.V stays the running arc length so the texture scrolls continuously
        /// through the corner.
        public static GameObject Curve(Transform parent, bool leftTurn)
        {
            if (!Curves.TryGetValue(leftTurn, out var mesh) || mesh == null)
            {
                mesh = ArcMesh(leftTurn);
                Curves[leftTurn] = mesh;
            }
            return Make("Tread", parent, Vector3.zero, mesh);
        }

        static GameObject Make(string name, Transform parent, Vector3 pos, Mesh mesh)
        {
            var go = new GameObject(name);
            // Passing false keeps the local coordinates set next, not world ones.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            // sharedMesh hands over the cached mesh itself, so pieces built from the same key
            // share one mesh.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        static Mesh StripMesh(float z0, float z1)
        {
            var mesh = new Mesh { name = "TreadStrip" };
            mesh.vertices = new[]
            {
                new Vector3(-HalfWidth, SurfaceY, z0), new Vector3(HalfWidth, SurfaceY, z0),
                new Vector3(HalfWidth, SurfaceY, z1), new Vector3(-HalfWidth, SurfaceY, z1)
            };
            // U runs 0 to 1 across the width and V equals z, so a strip ending at z = 0.5 meets
            // the next one starting there with the same V.
            mesh.uv = new[]{ new Vector2(0f, z0), new Vector2(1f, z0), new Vector2(1f, z1), new Vector2(0f, z1) };
            mesh.normals = new[]{ Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // With w = -1, Cross(up, +X) × w points along +Z, the direction in which V grows.
            var tangent = new Vector4(1f, 0f, 0f, -1f);
            mesh.tangents = new[]{ tangent, tangent, tangent, tangent };
            mesh.triangles = new[]{ 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh ArcMesh(bool leftTurn)
        {
            const int Segments = 14;
            // The arc pivots on the tile's far corner on the turn side, at x = ±0.5, z = 0.5.
            var center = new Vector3(leftTurn ? -0.5f : 0.5f, SurfaceY, 0.5f);
            float side = leftTurn ? 1f : -1f;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var tangents = new List<Vector4>();
            var triangles = new List<int>();
            for (int i = 0; i <= Segments; i++)
            {
                float t = i / (float)Segments;
                float angle = t * Mathf.PI * 0.5f;
                // At angle 0 the radial is (0, 0, -1); at 90° it is (±1, 0, 0), sweeping a quarter
                // circle.
                var radial = new Vector3(Mathf.Sin(angle) * side, 0f, -Mathf.Cos(angle));
                // Arc length along the 0.5 centreline, so V runs from 0 to π/4 ≈ 0.785 across the
                // corner.
                float length = angle * 0.5f;
                // Inner and outer edges for each of the 15 rings (Segments + 1).
                vertices.Add(center + radial * 0.07f);
                vertices.Add(center + radial * 0.93f);
                var surfaceDirection = leftTurn ? -radial : radial;
                var bitangent = new Vector3(Mathf.Cos(angle) * side, 0f, Mathf.Sin(angle));
                // The sign of w is chosen so that Cross(normal, tangent) × w matches the
                // bitangent, the direction in which V increases along the arc.
                float sign = Vector3.Dot(Vector3.Cross(Vector3.up, surfaceDirection), bitangent) >= 0f ? 1f : -1f;
                var tangent = new Vector4(surfaceDirection.x, surfaceDirection.y, surfaceDirection.z, sign);
                tangents.Add(tangent); tangents.Add(tangent);
                // Left turns swap U so it still grows along the tangent, which points inward for
                // them.
                uv.Add(new Vector2(leftTurn ? 1f : 0f, length));
                uv.Add(new Vector2(leftTurn ? 0f : 1f, length));
                if (i == 0) continue;
                int ia = (i - 1) * 2;
                int ib = i * 2;
                // Each segment's quad goes in twice, once in each winding, so it shows from either
                // side.
                triangles.AddRange(new[]{ ia, ia + 1, ib + 1, ia, ib + 1, ib, ia, ib + 1, ia + 1, ia, ib, ib + 1 });
            }
            var mesh = new Mesh { name = leftTurn ? "TreadCurveLeft" : "TreadCurveRight" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTangents(tangents);
            mesh.SetTriangles(triangles, 0);
            var normals = new Vector3[vertices.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// Tread plate: four ridges along the texture plus a slow diagonal grain, darkened
        /// at the side edges with a faint wear band down the middle. The normal map is
        /// derived from the same height field.
        static void MakeTextures(out Texture2D albedo, out Texture2D normal)
        {
            const int W = 128, H = 256;
            var h = new float[W * H];
            for (int v = 0; v < H; v++)
            {
                float y = v / (float)H;
                // sin² of 4πy is squared again, giving four sharp ridges along V.
                float a = Mathf.Pow(Mathf.Sin(y * 4f * Mathf.PI) * Mathf.Sin(y * 4f * Mathf.PI), 2f);
                for (int u = 0; u < W; u++)
                {
                    float x = u / (float)W;
                    // Integer cycle counts in both x and y keep the grain seamless when the
                    // texture wraps.
                    float grain = 0.5f + 0.25f * Mathf.Sin((x * 3f + y * 2f) * Mathf.PI * 2f)
                                       + 0.25f * Mathf.Sin((x * 5f - y) * Mathf.PI * 2f);
                    // With a and grain both in [0, 1], the height stays between 0 and 0.63.
                    h[v * W + u] = a * 0.55f + grain * 0.08f;
                }
            }
            albedo = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "BeltTreadTex" };
            // Repeat is required, since strip V values and the scroll offset both go beyond [0,
            // 1].
            albedo.wrapMode = TextureWrapMode.Repeat;
            albedo.filterMode = FilterMode.Trilinear;
            albedo.anisoLevel = 8;
            // The normal map is stored as linear data.
            normal = new Texture2D(W, H, TextureFormat.RGBA32, true, true) { name = "BeltTreadNormal" };
            normal.wrapMode = TextureWrapMode.Repeat;
            normal.filterMode = FilterMode.Trilinear;
            normal.anisoLevel = 8;

            var gray0 = new Color(0.075f, 0.077f, 0.083f);
            var gray1 = new Color(0.12f, 0.122f, 0.13f);
            var cs = new Color[W * H];
            var ns = new Color[W * H];
            for (int v = 0; v < H; v++)
                for (int u = 0; u < W; u++)
                {
                    float hh = h[v * W + u];
                    // Dividing by W - 1 makes facet reach exactly 1 at the last column.
                    float facet = u / (float)(W - 1);
                    float wear = Mathf.Exp(-Mathf.Pow((facet - 0.5f) / 0.22f, 2f)) * 0.035f;
                    // Roughly six columns at each side fall within 0.04 and are darkened to 75%.
                    float edge = Mathf.Min(facet, 1f - facet) < 0.04f ? 0.75f : 1f;
                    var c = Color.Lerp(gray0, gray1, hh) * edge + new Color(wear, wear, wear * 0.95f);
                    c.a = 1f;
                    cs[v * W + u] = c;

                    // Central differences wrap at the edges, so the normal map tiles like the
                    // heights.
                    float dx = h[v * W + (u + 1) % W] - h[v * W + (u + W - 1) % W];
                    float dy = h[((v + 1) % H) * W + u] - h[((v + H - 1) % H) * W + u];
                    // The 1.6 factor steepens the slopes, and components are mapped from [-1, 1]
                    // into [0, 1].
                    var n = new Vector3(-dx * 1.6f, -dy * 1.6f, 1f).normalized;
                    ns[v * W + u] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                }
            albedo.SetPixels(cs);
            // Apply(true) builds the mip chain that the trilinear filtering samples.
            albedo.Apply(true);
            normal.SetPixels(ns);
            normal.Apply(true);
        }
    }
}
