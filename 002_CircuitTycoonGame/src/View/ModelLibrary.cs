/*
 * Loads bundled models and people from Resources and caches each prefab, mesh, metadata table and
 * remapped material for the session. Every instance's materials pass through Remap, which keys by
 * material name. Remap takes values from the materials manifests when the name is listed,
 * otherwise clones pipeline-ready materials or converts built-in ones to URP Lit; it then applies
 * the pack's name conventions and Surfaces.Apply. People use their own prefab keys, the people
 * metadata for walk speed and the female flag, and a shared animator controller loaded once.
 * TryGetMesh hands out a model's best single mesh with the same remapped materials, without
 * instantiating it.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// Every bundled model and person loads once per session as a prefab and is stamped out per instance. Materials are
    /// remapped at instantiation: to the properties declared in the materials manifests beside the models when a slot is
    /// listed there, otherwise built-in shaders are converted to URP's Lit, GPU-instanced.
    /// </summary>
    public static class ModelLibrary
    {
        /// <summary>
        /// Prefabs holds model ids and "People/" keys side by side, null entries included for
        /// failed loads; Remapped is keyed by slot name, so same-named materials from different
        /// models share one result.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Material> Remapped = new Dictionary<string, Material>();
        /// <summary>
        /// _women and _walkSpeeds fill together from the people metadata; _walkSpeeds being null
        /// means the file hasn't been read yet.
        /// </summary>
        private static readonly HashSet<string> _women = new HashSet<string>();
        /// <summary>
        /// Stays null until Specs first reads the manifests, then is never reloaded.
        /// </summary>
        private static Dictionary<string, MaterialEntry> _specs;
        private static Dictionary<string, float> _walkSpeeds;
        /// <summary>
        /// _peopleControllerLooked records that the load was tried, so a missing controller isn't
        /// looked up again for every person.
        /// </summary>
        private static RuntimeAnimatorController _peopleController;
        private static bool _peopleControllerLooked;

        /// <summary>The prefab's own root; load failures are remembered too and answered with null.</summary>
        public static GameObject Prefab(string id)
        {
            // A cached null answers at once, so a missing id costs the Resources lookups only the
            // first time.
            if (Prefabs.TryGetValue(id, out var found)) return found;
            // Models/ is searched before Models/External/, so an id present in both resolves to
            // the top-level one.
            found = Resources.Load<GameObject>("Models/" + id) ?? Resources.Load<GameObject>("Models/External/" + id);
            Prefabs[id] = found;
            return found;
        }

        public static bool PersonIsFemale(string id)
        {
            PersonWalkSpeed(id);        /* Loads the people's metadata on first use. */
            return _women.Contains(id);
        }

        /// <summary>The person's walk speed from the people metadata, or 0 when it isn't listed.</summary>
        public static float PersonWalkSpeed(string id)
        {
            // Read once: a missing or empty file leaves an empty table, so every id gets speed 0
            // and counts as not female for the rest of the session. With duplicate ids the last
            // speed wins and any female entry sticks.
            if (_walkSpeeds == null)
            {
                _walkSpeeds = new Dictionary<string, float>();
                var file = Resources.Load<TextAsset>("People/people_meta");
                var parsed = file != null ? JsonUtility.FromJson<PeopleMetaFile>(file.text) : null;
                if (parsed?.people != null)
                    foreach (var person in parsed.people)
                    {
                        _walkSpeeds[person.id] = person.walkSpeed;
                        if (person.female) _women.Add(person.id);
                    }
            }
            return _walkSpeeds.TryGetValue(id, out var speed) ? speed : 0f;
        }

        /// <summary>A person with remapped materials and, when its animator has none, the shared people controller;
        /// null when the model doesn't load.</summary>
        public static GameObject InstantiatePerson(string id, Transform parent)
        {
            // The "People/" prefix keeps people apart from plain model ids in the shared table,
            // and unlike Prefab there is no External fallback.
            var key = "People/" + id;
            if (!Prefabs.TryGetValue(key, out var prefab))
            {
                prefab = Resources.Load<GameObject>(key);
                Prefabs[key] = prefab;
            }
            if (prefab == null) return null;
            var instance = Object.Instantiate(prefab, parent, false);
            instance.name = id;
            // Every renderer is remapped here, skinned ones included, and each edited array is
            // assigned back to its renderer.
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
            {
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Remap(mats[i]);
                renderer.sharedMaterials = mats;
            }
            var animator = instance.GetComponentInChildren<Animator>();
            // An animator that already has a controller keeps it.
            if (animator != null && animator.runtimeAnimatorController == null)
            {
                if (!_peopleControllerLooked)
                {
                    _peopleController = Resources.Load<RuntimeAnimatorController>("People/PeopleAnimator");
                    _peopleControllerLooked = true;
                }
                if (_peopleController != null) animator.runtimeAnimatorController = _peopleController;
            }
            return instance;
        }

        /// <summary>An instance of the model with remapped materials, or null when the model doesn't load.</summary>
        public static GameObject Instantiate(string id, Transform parent)
        {
            var prefab = Prefab(id);
            if (prefab == null) return null;
            var instance = Object.Instantiate(prefab, parent, false);
            instance.name = id;
            // Only MeshRenderers are remapped, so other renderers in a model keep their imported
            // materials.
            foreach (var renderer in instance.GetComponentsInChildren<MeshRenderer>())
            {
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Remap(mats[i]);
                renderer.sharedMaterials = mats;
            }
            return instance;
        }

        /// <summary>The bundled model's mesh and per-submesh remapped materials, loaded once; a mesh whose name holds
        /// LOD0 wins over the others.</summary>
        private sealed class ItemMesh
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 MeshToModel;
        }
        private static readonly Dictionary<string, ItemMesh> Meshes = new Dictionary<string, ItemMesh>();

        /// <summary>
        /// Built on first request per id; a model with no usable mesh filter or no MeshRenderer
        /// beside it is cached as null, so later calls return false at once with null outputs and
        /// an identity matrix.
        /// </summary>
        public static bool TryGetMesh(string id, out Mesh mesh, out Material[] materials, out Matrix4x4 meshToModel)
        {
            if (!Meshes.TryGetValue(id, out var m))
            {
                var prefab = Prefab(id);
                var mesh0 = prefab != null ? BestMeshFilter(prefab) : null;
                var renderer = mesh0 != null ? mesh0.GetComponent<MeshRenderer>() : null;
                if (mesh0 != null && renderer != null)
                {
                    var mats = renderer.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = Remap(mats[i]);
                    // MeshToModel is the chosen filter's local-to-world matrix on the prefab
                    // asset, placing the mesh as it sits in the model; the materials come from
                    // that one renderer only.
                    m = new ItemMesh { Mesh = mesh0.sharedMesh, Materials = mats, MeshToModel = mesh0.transform.localToWorldMatrix };
                }
                Meshes[id] = m;
            }
            mesh = m != null ? m.Mesh : null;
            materials = m != null ? m.Materials : null;
            meshToModel = m != null ? m.MeshToModel : Matrix4x4.identity;
            return mesh != null;
        }

        /// <summary>
        /// Inactive children count and meshless filters are skipped; the first name containing LOD0
        /// returns at once, otherwise the first filter with a mesh, or null.
        /// </summary>
        private static MeshFilter BestMeshFilter(GameObject prefab)
        {
            MeshFilter first = null;
            foreach (var candidate in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (candidate.sharedMesh == null) continue;
                if (candidate.name.Contains("LOD0")) return candidate;
                if (first == null) first = candidate;
            }
            return first;
        }

        /// <summary>First named descendant (the prefab hierarchies are shallow, so a recursive find is fine).</summary>
        public static Transform FindDeep(Transform t, string name)
        {
            // Depth-first, checking the node before its children in order, so the first match in
            // hierarchy order wins even when a shallower one sits in a later branch.
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var hit = FindDeep(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>How far the model's renderers reach above its pivot.</summary>
        public static float TopOf(GameObject model)
        {
            // Starting from 0 keeps the result from going negative; bounds are world-space and
            // measured from the model's current pivot height, e.g. a pivot at y 2 and a top at 5
            // give 3.
            float top = 0f;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                top = Mathf.Max(top, renderer.bounds.max.y - model.transform.position.y);
            return top;
        }

        [System.Serializable]
        private sealed class MaterialEntry
        {
            /// <summary>
            /// JsonUtility fills these by field name, so each must match a manifest key; an alpha
            /// of 0, absent key included, is treated by Remap as fully opaque.
            /// </summary>
            public string name;
            public float r, g, b, metallic, smoothness, emission, alpha;
        }

        [System.Serializable]
        private sealed class MaterialFile { public MaterialEntry[] materials; }

        [System.Serializable]
        private sealed class PersonMeta
        {
            /// <summary>
            /// Filled by field name from the people metadata; a walkSpeed of 0 looks the same to
            /// callers as an unlisted person.
            /// </summary>
            public string id;
            public float walkSpeed;
            public bool female;
        }

        [System.Serializable]
        private sealed class PeopleMetaFile { public PersonMeta[] people; }

        private static Material Remap(Material imported)
        {
            if (imported == null) return Palette.Solid(16711935); /* Magenta flags a slot the import left unassigned. */
            // Stripping " (Instance)" makes a runtime copy look up the manifest and the cache
            // under its asset's name.
            var slot = imported.name.Replace(" (Instance)", "");
            // A cached material that has since been destroyed compares as null and is rebuilt.
            if (Remapped.TryGetValue(slot, out var cached) && cached != null) return cached;
            Material result;
            /* The manifest's entry for the slot, when it has one. */
            var spec = Specs().TryGetValue(slot, out var entry) ? entry : null;
            if (spec == null)
            {
                /* Materials already made for this pipeline are cloned as they are, GPU-instanced; built-in ones are
                 * converted. */
                if (!IsBuiltIn(imported))
                {
                    result = new Material(imported)
                    {
                        enableInstancing = true
                    };
                }
                else
                {
                    result = ConvertToUrp(imported);
                }
            }
            else
            {
                // A manifest entry ignores the imported shader: Palette.Pbr builds from the listed
                // colour, metallic, smoothness and emission.
                result = Palette.Pbr(slot, new Color(spec.r, spec.g, spec.b), spec.metallic, spec.smoothness, spec.emission,
                    spec.alpha > 0f ? spec.alpha : 1f);
            }
            bool convention = spec == null;	/* Without a manifest entry the pack's name conventions apply: `_cutout` slots are cut out and `M_tint_RRGGBB` slots take that colour. */
            if (convention && slot.EndsWith("_cutout")) MakeCutout(result);
            // The slot must be at least 13 characters; the six hex digits sit right after the
            // 7-character prefix, e.g. M_tint_FF8000 gives orange.
            if (convention && slot.StartsWith("M_tint_") && slot.Length >= 13
                && result.HasProperty("_BaseColor")
                && uint.TryParse(slot.Substring(7, 6), NumberStyles.HexNumber, null, out uint rgb))
            {
                // 0xFF8000 splits by shifts into 255, 128 and 0, giving base colour (1, 0.502, 0).
                result.SetColor("_BaseColor", new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f));
            }
            // Surfaces.Apply runs on every newly built material, listed or not, and the result is
            // cached so later slots with this name skip all of the above.
            Surfaces.Apply(result, slot);
            Remapped[slot] = result;
            return result;
        }

        private static bool IsBuiltIn(Material m)
        {
            // A missing or unsupported shader also counts as built-in, so such a material is
            // rebuilt on Lit rather than cloned.
            var sh = m.shader;
            if (sh == null) return true;
            string name = sh.name;
            return name == "Standard" || name == "Standard (Specular setup)" || name.StartsWith("Legacy Shaders/")
                || name.StartsWith("Mobile/") || !sh.isSupported;
        }

        /// <summary>A built-in PBR material's textures and gloss under URP's Lit, GPU-instanced; without this every model
        /// would draw as a pink error material.</summary>
        private static Material ConvertToUrp(Material src)
        {
            // Each property is read only when the source shader declares it, with fallbacks of
            // white colour, metallic 0, smoothness 0.5 and bump scale 1.
            var m = new Material(Palette.LitShader) { name = src.name, enableInstancing = true };
            var baseMap = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (baseMap != null)
            {
                m.SetTexture("_BaseMap", baseMap);
                m.SetTextureScale("_BaseMap", src.GetTextureScale("_MainTex"));
                m.SetTextureOffset("_BaseMap", src.GetTextureOffset("_MainTex"));
            }
            m.SetColor("_BaseColor", src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white);

            var normal = src.HasProperty("_BumpMap") ? src.GetTexture("_BumpMap") : null;
            if (normal != null)
            {
                m.SetTexture("_BumpMap", normal);
                m.SetFloat("_BumpScale", src.HasProperty("_BumpScale") ? src.GetFloat("_BumpScale") : 1f);
                m.EnableKeyword("_NORMALMAP");
            }
            var metallicMap = src.HasProperty("_MetallicGlossMap") ? src.GetTexture("_MetallicGlossMap") : null;
            if (metallicMap != null)
            {
                m.SetTexture("_MetallicGlossMap", metallicMap);
                // With a metallic gloss map, _GlossMapScale becomes the smoothness and no scalar
                // metallic is set.
                m.EnableKeyword("_METALLICSPECGLOSSMAP");
                m.SetFloat("_Smoothness", src.HasProperty("_GlossMapScale") ? src.GetFloat("_GlossMapScale") : 1f);
            }
            else
            {
                m.SetFloat("_Metallic", src.HasProperty("_Metallic") ? src.GetFloat("_Metallic") : 0f);
                m.SetFloat("_Smoothness", src.HasProperty("_Glossiness") ? src.GetFloat("_Glossiness") : 0.5f);
            }
            var occlusion = src.HasProperty("_OcclusionMap") ? src.GetTexture("_OcclusionMap") : null;
            if (occlusion != null)
            {
                m.SetTexture("_OcclusionMap", occlusion);
                m.EnableKeyword("_OCCLUSIONMAP");
            }
            var emissionMap = src.HasProperty("_EmissionMap") ? src.GetTexture("_EmissionMap") : null;
            var emission = src.HasProperty("_EmissionColor") ? src.GetColor("_EmissionColor") : Color.black;
            // Emission turns on only for a map or a colour with a channel above 0.001, so black
            // emission leaves the keyword off.
            if (emissionMap != null || emission.maxColorComponent > 1e-3f)
            {
                if (emissionMap != null) m.SetTexture("_EmissionMap", emissionMap);
                m.SetColor("_EmissionColor", emission);
                m.EnableKeyword("_EMISSION");
            }
            // Standard's _Mode 1 is its cutout mode, so those materials get the same alpha
            // clipping as _cutout slots.
            if (src.HasProperty("_Mode") && Mathf.RoundToInt(src.GetFloat("_Mode")) == 1) MakeCutout(m);
            return m;
        }

        private static void MakeCutout(Material m)
        {
            // Each property is set only if the shader declares it; pixels with alpha below 0.4 are
            // discarded, and culling is turned off so back faces draw too.
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.4f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            /* Cutouts read matte. */
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_ALPHATEST_ON");
            // The tag and render queue place the material with alpha-tested geometry, and
            // instancing is switched on again for whichever material arrives here.
            m.SetOverrideTag("RenderType", "TransparentCutout");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            m.enableInstancing = true;
        }

        private static Dictionary<string, MaterialEntry> Specs()
        {
            // Both manifests are read once and a missing file is skipped; entries are keyed by
            // name, so a people entry replaces a model entry of the same name.
            if (_specs != null) return _specs;
            _specs = new Dictionary<string, MaterialEntry>();
            foreach (var source in new[] { "Models/materials", "People/people_materials" })
            {
                var file = Resources.Load<TextAsset>(source);
                if (file == null) continue;
                var parsed = JsonUtility.FromJson<MaterialFile>(file.text);
                if (parsed?.materials != null)
                    foreach (var spec in parsed.materials) _specs[spec.name] = spec;
            }
            return _specs;
        }
    }
}
