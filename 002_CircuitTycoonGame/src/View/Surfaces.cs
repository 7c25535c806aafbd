using System.Collections.Generic;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// Real surfaces on the diorama. PBR sets from ambientCG, tiled between
    /// 0.4 m (plastic) and 2.7 m (concrete). The ground is the grass.
    /// </summary>
    public static class Surfaces
    {
        /// <summary>
        /// How bright the photograph's own colour is on average. The tint is divided
        /// by it, so the texture brings back the palette colour instead of darkening it.
        /// </summary>
        private const float TintMean = 0.8f;

        private static readonly Dictionary<string, (Texture2D albedo, Texture2D normal, Texture2D mask)> Loaded
            = new Dictionary<string, (Texture2D, Texture2D, Texture2D)>();

        /// <summary>Hands one material its surface. Anything the table does not name is left alone.</summary>
        public static void Apply(Material m, string materialName)
        {
            // Foliage is checked first so a leaf name is never textured as a tinted block, even if
            // it were also in the block table.
            if (Foliage.TryGetValue(materialName, out var leaf)) { Leaves(m, leaf); return; }

            if (!ByMaterial.TryGetValue(materialName, out var s)) return;
            // URP materials keep their colour in _BaseColor; the colour property is the fallback
            // for other shaders.
            var color = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
            Texture(m, s.set, color, s.mean);
        }

        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        private static readonly Set Grass    = new Set("grass", 2, false, 0.35f);
        private static readonly Set Asphalt  = new Set("asphalt", 2.5f, true);
        private static readonly Set Pavement = new Set("pavement", 1.8f, true);

        private static readonly Set Floor    = new Set("floor", 2, true, 0.7f);
        private static readonly Set Concrete = new Set("concrete", 2.7f, true);
        private static readonly Set Brick    = new Set("brick", 1, false, 0.6f);
        private static readonly Set Plaster  = new Set("plaster", 1, true);
        private static readonly Set Roof     = new Set("roof", 1.23f, true);
        private static readonly Set Wood     = new Set("wood", 1.5f, false);
        private static readonly Set BarkFir  = new Set("bark_fir", 1, false, 0.4f);
        private static readonly Set BarkOak  = new Set("bark_oak", 1, false, 0.4f);
        private static readonly Set BarkBirch = new Set("bark_birch", 1f, false, 0.4f);
        private static readonly Set Metal    = new Set("metal", 0.8f, true);
        private static readonly Set Paint    = new Set("paint", 1.2f, true, 0.8f);
        private static readonly Set Galv     = new Set("galv", 1, true, 0.9f);
        private static readonly Set Rubber   = new Set("rubber", 0.5f, true, 0.5f);
        private static readonly Set Plastic  = new Set("plastic", 0.4f, true, 0.8f);
        private static readonly Set Cardboard = new Set("cardboard", 0.5f, false, 0.5f);
        private static readonly Set Tiles    = new Set("tiles", 1, true, 0.7f);

        /// <summary>
        /// Material name to the set it is textured with, and the shade used
        /// where the set does not take the material's colour as its tint.
        /// </summary>
        private static readonly Dictionary<string, (Set set, float mean)> ByMaterial = new Dictionary<string, (Set, float)>
        {
            ["M_concrete"]              = (Concrete, 1),
            ["M_city_concrete"]         = (Concrete, 1),
            ["M_cinder"]                = (Concrete, 1),
            ["M_cinder_mortar"]         = (Concrete, 1),
            ["M_mortar"]                = (Concrete, 1),
            ["M_facade"]                = (Plaster, 1),
            ["M_facade_blue"]           = (Plaster, 1),
            ["M_facade_rib"]            = (Plaster, 1),
            ["M_brick"]                 = (Brick, 1),
            ["M_city_brick"]            = (Brick, 1),
            ["M_city_brick_dark"]       = (Brick, 0.8f),
            ["M_city_stucco"]           = (Plaster, 1),
            ["M_city_stucco_blue"]      = (Plaster, 1),
            ["M_city_stucco_green"]     = (Plaster, 1),
            ["M_city_stucco_pink"]      = (Plaster, 1),
            ["M_city_trim"]             = (Plaster, 1),
            ["M_city_roof"]             = (Roof, 1),
            ["M_city_roof_grey"]        = (Tiles, 1),
            ["M_city_roof_red"]         = (Tiles, 1),
            ["M_wood"]                  = (Wood, 1.7f),
            ["M_bark_fir"]              = (BarkFir, 1),
            ["M_bark_oak"]              = (BarkOak, 1),
            ["M_bark_birch"]            = (BarkBirch, 1.15f),
            ["M_pallet_wood"]           = (Wood, 1.4f),
            ["M_pallet_wood_light"]     = (Wood, 1.7f),
            ["M_steel"]                 = (Metal, 1),
            ["M_chrome"]                = (Metal, 1),
            ["M_stainless"]             = (Metal, 1),
            ["M_aluminium"]             = (Metal, 1),
            ["M_brass"]                 = (Metal, 1),
            ["M_dock_shutter"]          = (Metal, 1),
            ["M_frame_dark"]            = (Paint, 1),
            ["M_machine_blue"]          = (Paint, 1),
            ["M_machine_orange"]        = (Paint, 1),
            ["M_machine_grey"]          = (Paint, 1),
            ["M_machine_teal"]          = (Paint, 1),
            ["M_machine_indigo"]        = (Paint, 1),
            ["M_conveyor_grey"]         = (Paint, 1),
            ["M_dock_brown"]            = (Paint, 1),
            ["M_port_teal"]             = (Paint, 1),
            ["M_splitter"]              = (Paint, 1),
            ["M_underground"]           = (Paint, 1),
            ["M_inserter"]              = (Paint, 1),
            ["M_inserter_filter"]       = (Paint, 1),
            ["M_oven_grey"]             = (Paint, 1),
            ["M_safety"]                = (Paint, 1),
            ["M_port_in"]               = (Paint, 1),
            ["M_port_out"]              = (Paint, 1),
            ["M_festo_blue"]            = (Paint, 1),
            ["M_panel_white"]           = (Paint, 1),
            ["M_toolbox_red"]           = (Paint, 1),
            ["M_siding_trim"]           = (Paint, 1),
            ["M_container"]             = (Paint, 1),
            ["M_container_dark"]        = (Paint, 1),
            ["M_truck_white"]           = (Paint, 1),
            ["M_truck_blue"]            = (Paint, 1),
            ["M_truck_orange"]          = (Paint, 1),
            ["M_warehouse_clad"]        = (Paint, 1),
            ["M_warehouse_clad_dark"]   = (Paint, 1),
            ["M_city_pole"]             = (Paint, 1),
            ["M_siding"]                = (Galv, 1),
            ["M_siding_rib"]            = (Galv, 1),
            ["M_rollup"]                = (Galv, 1),
            ["M_rubber"]                = (Rubber, 1),
            ["M_tire"]                  = (Rubber, 1),
            ["M_esd_mat"]               = (Rubber, 1),
            ["M_black_plastic"]         = (Plastic, 1),
            ["M_cap_blue"]              = (Plastic, 1),
            ["M_reel_red"]              = (Plastic, 1),
            ["M_reel_white"]            = (Plastic, 1),
            ["M_reel_hub"]              = (Plastic, 1),
            ["M_uhmw"]                  = (Plastic, 1),
            ["M_handle_red"]            = (Plastic, 1),
            ["M_handle_yellow"]         = (Plastic, 1),
            ["M_handle_blue"]           = (Plastic, 1),
            ["M_cardboard"]             = (Cardboard, 1),
        };

        /// <summary>One ambientCG set, sized to the tile it was photographed at.</summary>
        private readonly struct Set
        {
            public readonly string Key;
            public readonly float Size;

            /// <summary>
            /// Whether the material's own colour tints the texture. An untinted
            /// set is drawn white, times the shade it is given.
            /// </summary>
            public readonly bool Tint;
            public readonly float Smooth;

            public Set(string key, float size, bool tint, float smooth = 1f)
            {
                Key = key; Size = size; Tint = tint; Smooth = smooth;
            }
        }

        /// <summary>
        /// Leaves are flat cut-outs, not tinted blocks. They are looked up before
        /// the block table and get their own picture, uncoloured.
        /// </summary>
        private static readonly Dictionary<string, string> Foliage = new Dictionary<string, string>
        {
            ["M_leaves_broad"]  = "leaves_broad",
            ["M_leaves_oak"]    = "leaves_oak",
            ["M_leaves_birch"]  = "leaves_birch",
            ["M_leaves_needles"]= "leaves_needles",
        };

        private static void Leaves(Material m, string key)
        {
            var albedo = Resources.Load<Texture2D>("Textures/" + key + "_albedo");
            // A missing leaf picture leaves the material exactly as it was.
            if (albedo == null) return;

            m.SetColor("_BaseColor", Color.white);
            m.SetTexture("_BaseMap", albedo);
            m.SetTextureScale("_BaseMap", Vector2.one);
            m.mainTexture = albedo;

            // Keyword enabled AND the shader's own switch on; one without the
            // other does nothing.
            m.SetFloat("_AlphaClip", 1);
            m.SetFloat("_Cutoff", 0.45f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetFloat("_Cull", 0); // a leaf is paper-thin, it has to be seen from both sides
            m.doubleSidedGI = true;

            m.SetFloat("_Smoothness", 0.12f);
            m.SetFloat("_Metallic", 0);

            // 2450 is the alpha-test queue, drawn after the opaque geometry.
            m.renderQueue = 2450; // the alpha-test queue, after opaque
        }

        public static Material GrassGround => Ground("grass", Grass, Color.white, 1.25f);
        public static Material AsphaltGround => Ground("asphalt", Asphalt, new Color(0.25f, 0.25f, 0.26f));
        public static Material PavementGround => Ground("pavement", Pavement, new Color(0.62f, 0.61f, 0.58f));

        public static Material KerbGround => Ground("kerb", Concrete, new Color(0.66f, 0.66f, 0.64f));

        /// <summary>
        /// The floor the factory stands on: the floor set tiled across the plot,
        /// with the grid drawn on top as a detail map.
        /// </summary>
        public static Material FactoryFloor(Texture2D grid, int plotSize)
        {
            var m = Palette.Pbr("FactoryFloor", Color.white, 0, smoothness: 0.5f, emission: 0f);
            Texture(m, Floor, new Color(0.33f, 0.34f, 0.36f), 1);

            // The floor set is tiled a whole number of times across the plot, at least once, so
            // the pattern meets itself at the plot edges; a 30 m plot with the 2 m floor set gives
            // 15 repeats. This overrides the 1/Size scale Texture just set.
            var tile = Vector2.one * Mathf.Max(1, Mathf.Round(plotSize / Floor.Size));
            m.SetTextureScale("_BaseMap", tile);
            m.mainTextureScale = tile;

            // The drawn lines go on top, one tiling only, they are not a second
            // material's worth of work.
            if (grid != null && m.HasProperty("_DetailAlbedoMap"))
            {
                m.EnableKeyword("_DETAIL_MULX2");
                m.SetTexture("_DetailAlbedoMap", grid);
                m.SetFloat("_DetailAlbedoMapScale", 1);
                m.SetTextureScale("_DetailAlbedoMap", Vector2.one * plotSize);
            }
            return m;
        }

        /// <summary>
        /// A copy of a ground material with its tiling multiplied by the given
        /// length, for a strip stretched across that many metres.
        /// </summary>
        public static Material Stretched(Material ground, float metres)
        {
            var m = new Material(ground) { name = ground.name + " (stretched)" };
            // The existing scale is multiplied, not replaced, so the per-metre tiling from Texture
            // carries over to a strip whose UVs run 0 to 1 along its length.
            var tile = m.GetTextureScale("_BaseMap") * metres;
            m.SetTextureScale("_BaseMap", tile);
            m.mainTextureScale = tile;
            return m;
        }

        /// <summary>
        /// The textured ground for a colour the palette lays down, or null when
        /// the colour has none or the textures are missing.
        /// </summary>
        public static Material ForGroundColor(uint rgb)
        {
            // Without textures every colour falls back to null so callers keep their flat palette
            // materials.
            if (!HasTextures) return null;
            return rgb switch
            {
                0x2E3134 => AsphaltGround,
                0x9E9E9E => PavementGround,
                0x8C8F91 => KerbGround,
                0xB9B6AE => ConcreteGround,
                0x6E8B4A => GrassGround,
                _ => null,
            };
        }
        public static Material ConcreteGround => Ground("concrete", Concrete, new Color(0.72f, 0.71f, 0.68f));

        /// <summary>
        /// Only the grass albedo is checked; the other sets can still be missing and their
        /// materials then keep their plain colour.
        /// </summary>
        public static bool HasTextures => Load(Grass.Key).albedo != null;

        private static Material Ground(string name, Set set, Color color, float shade = 1)
        {
            // A cached material that Unity has destroyed compares equal to null, so it is rebuilt
            // instead of returned.
            if (Cache.TryGetValue(name, out var cached) && cached != null) return cached;
            var m = Palette.Pbr("Ground_" + name, Color.white, 0, smoothness: 0.5f, emission: 0f);
            Texture(m, set, color, shade);
            // The cache is keyed by the name given, not by the set, so two grounds sharing a set
            // still get separate materials.
            Cache[name] = m; // cached per run
            return m;
        }

        /// <summary>
        /// Wires a set into a material, keeping the material's colour as the
        /// tint where the set takes one.
        /// </summary>
        private static void Texture(Material m, Set set, Color color, float shade)
        {
            var tex = Load(set.Key);
            if (tex.albedo == null) return;

            // The material's colour comes through on top of the map; the bare
            // texture would leave every yellow barrier grey.
            var tint = set.Tint ? color / TintMean : Color.white * shade;
            // Alpha always comes from the material's colour, so a transparent palette colour stays
            // transparent whatever the tint.
            tint.a = color.a;

            m.SetColor("_BaseColor", tint);
            m.SetTexture("_BaseMap", tex.albedo);
            // One texture repeat per Size metres of scene units; with box UVs in metres a 2.5 m
            // asphalt set gets a scale of 0.4.
            var tile = Vector2.one / set.Size;
            m.SetTextureScale("_BaseMap", tile);
            m.mainTextureScale = tile;

            if (tex.normal != null)
            {
                m.EnableKeyword("_NORMALMAP");
                m.SetTexture("_BumpMap", tex.normal);
                m.SetFloat("_BumpScale", 1);
            }
            if (tex.mask != null)
            {
                m.EnableKeyword("_METALLICSPECGLOSSMAP");
                m.SetTexture("_MetallicGlossMap", tex.mask);
                // Smoothness scales the mask's gloss, so 0.35 on grass keeps it mostly matte.
                m.SetFloat("_Smoothness", set.Smooth); // roughness map * multiplier

                // The mask doubles as the occlusion map.
                m.EnableKeyword("_OCCLUSIONMAP");
                m.SetTexture("_OcclusionMap", tex.mask);
                m.SetFloat("_OcclusionStrength", 1);
            }
        }

        /// <summary>Resources.Load at first use, cached by key; missing files come back null.</summary>
        private static (Texture2D albedo, Texture2D normal, Texture2D mask) Load(string key)
        {
            // A key is loaded once; a missing file is cached as null too, so it is not looked for
            // again.
            if (Loaded.TryGetValue(key, out var t)) return t;

            t = (Resources.Load<Texture2D>("Textures/" + key + "_albedo"),
                 Resources.Load<Texture2D>("Textures/" + key + "_normal"),
                 Resources.Load<Texture2D>("Textures/" + key + "_mask"));
            Loaded[key] = t;
            return t;
        }

        /// <summary>
        /// A box made from the palette cube, scaled to size, with box-projected
        /// UVs so a texture keeps its real size on every face.
        /// </summary>
        public static GameObject Slab(string name, Transform parent,
            Vector3 center, Vector3 size, Material material)
        {
            var src = Palette.Cube;
            // The vertices are scaled; the normals are kept as they are, a box's
            // axis normals do not change under scale.
            var sv = src.vertices; var sm = src.normals;
            var v = new Vector3[sv.Length];
            var positions = new Vector3[sv.Length];
            for (int i = 0; i < sv.Length; i++)
            {
                // The cube's vertices are taken as unit-sized, so scaling by size gives a box of
                // exactly that size around the local origin; the centre is added only for the UV
                // positions, since the object itself is moved there.
                v[i] = Vector3.Scale(sv[i], size);
                positions[i] = v[i] + center;
            }

            var mesh = new Mesh { name = name };
            mesh.vertices = v;
            mesh.normals = sm;
            // UVs come from the placed positions, centre included, so neighbouring slabs line
            // their textures up across the seams instead of each starting at its own corner.
            mesh.uv = BoxUVs(positions, sm);  // projected from the placed position
            mesh.triangles = src.triangles;
            // Tangents are needed for the normal map; they are built after UVs and triangles,
            // which they depend on.
            SafeTangents(mesh);
            mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Mesh.RecalculateTangents can hand back NaN or zero tangents. Those are
        /// replaced with one at right angles to the normal, of unit length.
        /// </summary>
        public static void SafeTangents(Mesh mesh)
        {
            mesh.RecalculateTangents();

            var t = mesh.tangents;
            var n = mesh.normals;
            bool fixedAny = false;
            for (int i = 0; i < t.Length; i++)
            {
                var v = t[i];
                var dir = new Vector3(v.x, v.y, v.z);
                // A tangent is kept only when it has no NaN and its length squared is above 1e-6;
                // anything else is rebuilt.
                if (!float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                    && dir.sqrMagnitude > 1e-6f) continue;

                var normal = i < n.Length ? n[i] : Vector3.up;
                // The reference axis switches to forward when the normal is near vertical, so the
                // cross product never collapses to zero on top and bottom faces.
                var ref3 = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
                var dir_ = Vector3.Cross(normal, ref3);
                dir_ = dir_.sqrMagnitude > 1e-6f ? dir_.normalized : Vector3.right;

                // The w of 1 sets the bitangent sign for every rebuilt tangent.
                t[i] = new Vector4(dir_.x, dir_.y, dir_.z, 1f);
                fixedAny = true;
            }
            // Tangents are written back only when one changed, leaving a clean mesh untouched.
            if (fixedAny) mesh.tangents = t;
        }

        /// <summary>
        /// Box-projected UVs in scene units: each vertex takes the two coordinates
        /// of the plane its normal faces most.
        /// </summary>
        public static Vector2[] BoxUVs(Vector3[] positions, Vector3[] normals)
        {
            var uv = new Vector2[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                var p = positions[i];
                // With no normal for a vertex it is treated as facing up and projected onto x,z.
                var n = normals != null && i < normals.Length ? normals[i] : Vector3.up;
                var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
                // Ties go to the top plane first, then the x-facing sides, so a diagonal normal
                // still gets one fixed projection.
                if (ay >= ax && ay >= az)       uv[i] = new Vector2(p.x, p.z); // top/bottom
                else if (ax >= az)              uv[i] = new Vector2(p.z, p.y); // sides
                else                            uv[i] = new Vector2(p.x, p.y);
            }
            return uv;
        }
    }
}
