/*
 * Central factory for the city view's colors, materials and meshes. Colors travel as packed
 * 0xRRGGBB integers and become cached materials on the shader the build actually has: the lit
 * shader is tried in order from the URP Lit shader down to simpler fallbacks. Meshes such as
 * built-in primitives, highway arcs and the arrow are built lazily and kept in static fields or
 * dictionaries, so every caller shares the same instances. Box and ArrowMarker combine these
 * pieces into ready GameObjects parented under a caller's transform.
 */
namespace CircuitTycoon.Game.View;

using System.Collections.Generic;

using UnityEngine;

using Rendering = UnityEngine.Rendering;

/// The city view's flat colors and simple shapes: solid-lit and ghost
/// materials, textured floors, the highway arcs, the map's arrow markers and
/// plain boxes.
public static class Palette
{
    /// Unity's built-in primitives, built once.
    public static Mesh Cube {
        // Unity's overloaded null check also treats a destroyed mesh as null, so a lost mesh is
        // rebuilt on the next read.
        get =>
            _cube != null ? _cube : (_cube = BuiltinMesh(PrimitiveType.Cube));
    }

    public static Mesh Quad {
        get =>
            _quad != null ? _quad : (_quad = BuiltinMesh(PrimitiveType.Quad));
    }

    public static Mesh Sphere {
        get =>
            _sphere != null
                ? _sphere
                : (_sphere = BuiltinMesh(PrimitiveType.Sphere));
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into 0..1 channels with alpha 1; for example, 0x336699 gives (0.2, 0.4,
    /// 0.6).
    /// </summary>
    public static Color ToColor(uint rgb) =>
        new(
            (rgb >> 16 & 255) / 255f,
            (rgb >> 8 & 255) / 255f,
            (rgb & 255) / 255f
        );

    public static uint Shade(uint rgb, float factor)
    {
        // Scales each channel, then clamps back into a byte and repacks. For example, 0x808080
        // with factor 2 reaches about 256 per channel, clamps to 255 and returns 0xFFFFFF.
        var c = ToColor(rgb) * factor;
        return (uint)Mathf.Clamp(c.r * 255, 0, 255) << 16
            | (uint)Mathf.Clamp(c.g * 255, 0, 255) << 8
            | (uint)Mathf.Clamp(c.b * 255, 0, 255);
    }

    // ---- Materials: cached, shared, platform-lit. ----

    private static readonly Dictionary<uint, Material> Opaque = new();
    private static readonly Dictionary<uint, Material> Transparent = new();

    /// <summary>
    /// Returns one shared opaque material per color, so renderers using the same color can batch;
    /// callers must not edit the returned material.
    /// </summary>
    public static Material Solid(uint rgb)
    {
        // A cached entry destroyed by Unity compares equal to null and is replaced below.
        if (Opaque.TryGetValue(rgb, out var cached) && cached != null)
            return cached;

        cached = new Material(LitShader)
        {
            name = $"Solid_{rgb:X6}",
            enableInstancing = true,
        };
        SetColor(cached, ToColor(rgb));
        if (cached.HasProperty("_Smoothness"))
            cached.SetFloat("_Smoothness", 0.25f);
        return Opaque[rgb] = cached;
    }

    /// A lit material with metal, smoothness and optional glow; below full
    /// alpha it turns transparent and casts no shadow. Not cached.
    public static Material Pbr(
        string name,
        Color color,
        float metallic,
        float smoothness,
        float emission,
        float alpha = 1f
    )
    {
        // A new material is created on every call, so the caller owns it.
        var material = new Material(LitShader)
        {
            name = name,
            enableInstancing = true,
        };
        // Alpha is written into the color before it is applied, so the transparent path below
        // blends with that alpha.
        color.a = alpha;
        SetColor(material, color);
        if (alpha < 1f)
        {
            MakeTransparent(material);
            material.SetShaderPassEnabled("ShadowCaster", false);
        }
        if (material.HasProperty("_Metallic"))
            material.SetFloat("_Metallic", metallic);
        if (material.HasProperty("_Smoothness"))
            material.SetFloat("_Smoothness", smoothness);
        if (emission > 0f && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            // The glow color is the base color scaled by emission, so 0.5 gives a half-bright glow
            // of the same hue.
            material.SetColor("_EmissionColor", color * emission);
            material.globalIlluminationFlags =
                MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        return material;
    }

    /// A see-through, non-interactive overlay: painted ground lines, the hub
    /// glow, status lights.
    public static Material Ghost(uint rgb, float alpha)
    {
        // Packs alpha into the top byte beside the 24-bit color, so each color/alpha pair gets its
        // own cached material. For example, alpha 0.5 truncates to 127 (0x7F000000), and alphas
        // that truncate to the same byte share one material.
        var key = rgb ^ ((uint)(alpha * 255) << 24);
        if (Transparent.TryGetValue(key, out var cached) && cached != null)
            return cached;

        // Unlit: the overlay ignores scene lighting.
        cached = new Material(UnlitShader) { name = $"Ghost_{rgb:X6}" };
        var c = ToColor(rgb);
        c.a = alpha;
        SetColor(cached, c);
        MakeTransparent(cached);
        return Transparent[key] = cached;
    }

    /// Lit, textured, tiled — the ground's office floor.
    public static Material Textured(Texture texture, Vector2 tiling)
    {
        // The texture and tiling are set both through _BaseMap for URP Lit and through
        // mainTexture, so either shader family picks them up. A tiling of (10, 10) repeats the
        // texture ten times along each UV axis.
        var material = new Material(LitShader) { name = "Textured" };
        if (material.HasProperty("_BaseMap"))
            material.SetTexture("_BaseMap", texture);
        material.mainTexture = texture;
        material.mainTextureScale = tiling;
        if (material.HasProperty("_BaseMap"))
            material.SetTextureScale("_BaseMap", tiling);
        if (material.HasProperty("_Smoothness"))
            material.SetFloat("_Smoothness", 0.05f);
        return material;
    }

    // ---- Highway interchange: one solid sweep. ----

    private static readonly Dictionary<string, Mesh> Arcs = new();

    /// A quarter-turn ribbon built flat at y=0 and lifted by its holder: width
    /// rOut-rIn, thick y0..y1. `mirror` flips it in X for the westbound span.
    public static Mesh Arc(
        float rIn,
        float rOut,
        float y0,
        float y1,
        bool mirror,
        int segments = 12
    )
    {
        // Radii and heights are rounded to three decimals in the key, so nearly equal requests
        // share one cached mesh.
        var key =
            $"{rIn:F3}/{rOut:F3}/{y0:F3}/{y1:F3}/{mirror}";
        if (Arcs.TryGetValue(key, out var cached) && cached != null)
            return cached;

        var verts = new List<Vector3>();
        var tris = new List<int>();
        float sx = mirror ? -1f : 1f;
        Vector3 top = Vector3.up * y1,
            bottom = Vector3.up * y0;
        // Three quad-strips: top, outer edge, inner edge.
        for (int k = 0; k < segments; k++)
        {
            // Consecutive unit directions at steps k and k+1 are scaled by the inner and outer
            // radii to form each strip quad.
            var a = ArcPoint(k);
            var b = ArcPoint(k + 1);
            E(
                a * rIn + top,
                a * rOut + top,
                b * rOut + top,
                b * rIn + top
            );
            E(
                a * rOut + top,
                a * rOut + bottom,
                b * rOut + bottom,
                b * rOut + top
            );
            E(
                a * rIn + bottom,
                a * rIn + top,
                b * rIn + top,
                b * rIn + bottom
            );
        }

        Vector3 ArcPoint(int k)
        {
            // The angle runs from 0 to a quarter turn: k = 0 gives (0, 0, -1), and k = segments
            // gives (±1, 0, 0), so the sweep goes from -Z to +X, or to -X when mirrored.
            float a = k / (float)segments * Mathf.PI * 0.5f;
            return new Vector3(Mathf.Sin(a) * sx, 0f, -Mathf.Cos(a));
        }

        // Quad, wound both ways so it shows from either side.
        void E(Vector3 p, Vector3 q, Vector3 r, Vector3 s)
        {
            // Each pass adds its own four vertices instead of reusing them. If the front and back
            // faces shared vertices, RecalculateNormals would average their opposite normals
            // toward zero.
            for (int pass = 0; pass < 2; pass++)
            {
                int v0 = verts.Count;
                verts.Add(p);
                verts.Add(q);
                verts.Add(r);
                verts.Add(s);
                if (pass == 0)
                    tris.AddRange(
                        new[] { v0, v0 + 1, v0 + 2, v0, v0 + 2, v0 + 3 }
                    );
                else
                    tris.AddRange(
                        new[] { v0, v0 + 2, v0 + 1, v0, v0 + 3, v0 + 2 }
                    );
            }
        }

        // The mesh name carries the key, which makes cached arcs tell apart.
        var m = new Mesh { name = "Arc " + key };
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return Arcs[key] = m;
    }

    /// Map destination marker: a flat arrow pointing along +Z.
    private static Mesh _arrow;

    public static Mesh Arrow
    {
        get
        {
            if (_arrow != null)
                return _arrow;
            var m = new Mesh { name = "Arrow" };
            // Vertices 0 to 3 are the shaft, 0.24 wide, from z = -0.5 to 0.05. Vertices 4 to 6 are
            // the head, 0.6 wide at its base, with the tip at z = 0.5. The whole arrow is one unit
            // long.
            var v = new Vector3[]
            {
                new(-0.12f, 0, -0.5f),
                new(0.12f, 0, -0.5f),
                new(0.12f, 0, 0.05f),
                new(-0.12f, 0, 0.05f),
                new(-0.3f, 0, 0.05f),
                new(0.3f, 0, 0.05f),
                new(0, 0, 0.5f),
            };
            m.vertices = v;
            // The shaft's two triangles and the head's triangle are listed once in each winding,
            // so the arrow shows from above and below.
            m.triangles = new[]
            {
                0,
                3,
                2,
                0,
                2,
                1,
                4,
                6,
                5,
                0,
                2,
                3,
                0,
                1,
                2,
                4,
                5,
                6,
            };
            // Normals are set to straight up instead of recalculated, so both windings light as an
            // upward-facing surface.
            var n = new Vector3[v.Length];
            for (int i = 0; i < n.Length; i++)
                n[i] = Vector3.up;
            m.normals = n;
            m.RecalculateBounds();
            return _arrow = m;
        }
    }

    public static GameObject ArrowMarker(
        string name,
        Transform parent,
        float y,
        float length
    )
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        o.transform.localPosition = new Vector3(0, y, 0);
        // The arrow mesh is one unit long, so the scale makes it `length` long and 0.6 × length
        // wide; Y stays 1 because the mesh is flat.
        o.transform.localScale = new Vector3(length, 1, length);
        o.AddComponent<MeshFilter>().sharedMesh = Arrow;
        var r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = Solid(0xffffff);
        return o;
    }

    /// A plain lit box: building bodies, kiosks, office desks.
    public static GameObject Box(
        string name,
        Transform parent,
        Vector3 localPos,
        Vector3 size,
        uint rgb
    )
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        o.transform.localPosition = localPos;
        o.transform.localScale = size;
        // The built-in cube is one unit on each side, so the scale equals the box size.
        o.AddComponent<MeshFilter>().sharedMesh = Cube;
        var r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = Solid(rgb);
        return o;
    }

    // ---- Shaders: whatever exists, logged fallbacks. ----

    /// The platform lit shader, looked up by name so a build missing one still
    /// runs. A miss logs rather than throwing.
    private static Shader Find(params string[] names)
    {
        // Names are tried in order. A later name logs a warning that names the preferred shader,
        // and if nothing matches, the method logs an error and returns null.
        foreach (var name in names)
        {
            var shader = Shader.Find(name);
            if (shader == null) continue;
            if (name != names[0])
                Debug.LogWarning(
                    "Shader '" + names[0] + "' isn't in this build; using '" + name + "'."
                );
            return shader;
        }
        Debug.LogError(
            "None of these shaders are in this build: " + string.Join(", ", names)
        );
        return null;
    }

    public static Shader LitShader
    {
        get
        {
            // A null result is not stored, so the next access searches and logs again.
            if (_lit == null)
                _lit = Find(
                    "Universal Render Pipeline/Lit",
                    "Standard",
                    "Sprites/Default"
                );
            return _lit;
        }
    }

    private static Shader UnlitShader
    {
        get
        {
            // If no unlit shader is found, the lit shader serves the overlays instead.
            if (_unlit == null)
                _unlit = Find(
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Color",
                    "Unlit/Transparent",
                    "Sprites/Default"
                ) ?? LitShader;
            return _unlit;
        }
    }

    private static void SetColor(Material m, Color c)
    {
        // Both the URP (_BaseColor) and built-in (_Color) color properties are set when present,
        // so one call covers either shader family.
        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", c);
    }

    private static void MakeTransparent(Material m)
    {
        // Sets the blend and surface settings that both shader families read, and moves the
        // material into the transparent render queue. Depth writes are turned off, so overlays
        // behind it still draw.
        if (m.HasProperty("_Surface")) // URP
            m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_Blend"))
            m.SetFloat("_Blend", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetInt("_SrcBlend", 5); // SrcAlpha
        m.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)Rendering.RenderQueue.Transparent;
    }

    private static Mesh BuiltinMesh(PrimitiveType type)
    {
        // A temporary primitive is created only to borrow its shared mesh. Destroying the holder
        // leaves the mesh asset in place.
        var holder = GameObject.CreatePrimitive(type);
        var mesh = holder.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(holder);
        return mesh;
    }

    /// <summary>
    /// Backing fields for the lazy Cube, Quad, Sphere and shader properties, which stay null until
    /// first read.
    /// </summary>
    private static Mesh _cube,
        _quad,
        _sphere;
    private static Shader _lit,
        _unlit;
}
