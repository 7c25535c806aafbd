/*
 * Stores game content definitions: items, recipes, buildings and research keyed by string id, and
 * roles keyed by StaffRole. Each kind has a dictionary for lookup and a list that keeps
 * registration order for enumeration. The Add methods reject duplicates. Lookups either throw or
 * return false. CanRun decides which buildings may execute a recipe, either by exact building id
 * or by machine class and tier. Validate checks recipes, research and the starting lists against
 * the registered definitions and reports every broken reference in one exception, so it belongs
 * after all registration is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitTycoon.Sim
{
    /// <summary>
    /// In-memory registry of all content definitions. Definitions reference each other by id
    /// (strings); lookups resolve them. Iteration order is insertion order, which keeps
    /// simulation deterministic.
    /// </summary>
    public sealed class ContentDatabase
    {
        /// <summary>
        /// Each id-keyed dictionary is paired with a list below it. AddTo writes to both, so the
        /// two always hold the same definitions, and the list supplies the stable insertion order.
        /// </summary>
        private readonly Dictionary<string, ItemDef> _items = new Dictionary<string, ItemDef>();
        private readonly Dictionary<string, RecipeDef> _recipes = new Dictionary<string, RecipeDef>();
        private readonly Dictionary<string, BuildingDef> _buildings = new Dictionary<string, BuildingDef>();
        private readonly Dictionary<string, ResearchDef> _research = new Dictionary<string, ResearchDef>();
        private readonly List<ItemDef> _itemList = new List<ItemDef>();
        private readonly List<RecipeDef> _recipeList = new List<RecipeDef>();
        private readonly List<BuildingDef> _buildingList = new List<BuildingDef>();
        private readonly List<ResearchDef> _researchList = new List<ResearchDef>();
        /// <summary>
        /// Roles bypass AddTo, so only the duplicate check in Add(RoleDef) applies to them.
        /// </summary>
        private readonly Dictionary<StaffRole, RoleDef> _roles = new Dictionary<StaffRole, RoleDef>();
        private readonly List<RoleDef> _roleList = new List<RoleDef>();

        /// <summary>
        /// This field is not readonly, so it can be replaced wholesale as well as edited in place.
        /// </summary>
        public EconomyConfig Economy = new EconomyConfig();

        /// <summary>Buildings available from the start.</summary>
        public readonly List<string> StartingBuildings = new List<string>();

        /// <summary>Recipes known from the start.</summary>
        public readonly List<string> StartingRecipes = new List<string>();

        /// <summary>
        /// Each property returns the live backing list, so definitions added later are visible
        /// through a reference taken earlier.
        /// </summary>
        public IReadOnlyList<ItemDef> Items { get { return _itemList; } }
        public IReadOnlyList<RecipeDef> Recipes { get { return _recipeList; } }
        public IReadOnlyList<BuildingDef> Buildings { get { return _buildingList; } }
        public IReadOnlyList<ResearchDef> ResearchProjects { get { return _researchList; } }
        public IReadOnlyList<RoleDef> Roles { get { return _roleList; } }

        /// <summary>Register a staff-role definition.</summary>
        public RoleDef Add(RoleDef d)
        {
            // The check runs before any write, so a duplicate leaves both role collections
            // unchanged.
            if (_roles.ContainsKey(d.Role)) throw new ArgumentException("Duplicate role " + d.Role + ".");
            _roles[d.Role] = d;
            _roleList.Add(d);
            return d;
        }

        /// <summary>The definition for a role, or throws if unknown.</summary>
        public RoleDef Role(StaffRole role)
        {
            RoleDef d;
            if (!_roles.TryGetValue(role, out d)) throw new KeyNotFoundException("Unknown role " + role + ".");
            return d;
        }

        /// <summary>
        /// Each Add returns its argument, so a definition can be created and registered in one
        /// expression.
        /// </summary>
        public ItemDef Add(ItemDef d) { AddTo(_items, _itemList, d.Id, d); return d; }
        public RecipeDef Add(RecipeDef d) { AddTo(_recipes, _recipeList, d.Id, d); return d; }
        public BuildingDef Add(BuildingDef d) { AddTo(_buildings, _buildingList, d.Id, d); return d; }
        public ResearchDef Add(ResearchDef d) { AddTo(_research, _researchList, d.Id, d); return d; }

        /// <summary>
        /// These go through Get, which throws KeyNotFoundException for a null or unknown id; use
        /// the TryGet forms when absence is expected.
        /// </summary>
        public ItemDef Item(string id) { return Get(_items, id, "item"); }
        public RecipeDef Recipe(string id) { return Get(_recipes, id, "recipe"); }
        public BuildingDef Building(string id) { return Get(_buildings, id, "building"); }
        public ResearchDef Research(string id) { return Get(_research, id, "research"); }

        /// <summary>
        /// A null id is swapped for an empty key, which AddTo never accepts, so the result is false
        /// instead of an ArgumentNullException from the dictionary.
        /// </summary>
        public bool TryGetItem(string id, out ItemDef d) { return _items.TryGetValue(id ?? "", out d); }
        public bool TryGetRecipe(string id, out RecipeDef d) { return _recipes.TryGetValue(id ?? "", out d); }
        public bool TryGetBuilding(string id, out BuildingDef d) { return _buildings.TryGetValue(id ?? "", out d); }
        public bool TryGetResearch(string id, out ResearchDef d) { return _research.TryGetValue(id ?? "", out d); }

        /// <summary>Recipes a building of the given id can run.</summary>
        public IEnumerable<RecipeDef> RecipesFor(string buildingId)
        {
            BuildingDef building;
            // This is an iterator, so nothing runs until enumeration. An unknown or null building
            // id then yields an empty sequence rather than throwing.
            if (!_buildings.TryGetValue(buildingId ?? "", out building)) yield break;
            foreach (var r in _recipeList)
                if (CanRun(building, r)) yield return r;
        }

        public IEnumerable<RecipeDef> RecipesFor(BuildingDef building) { return RecipesFor(building.Id); }

        /// <summary>
        /// All buildings that can run the recipe, ordered by tier ascending.
        /// </summary>
        public IEnumerable<BuildingDef> MachinesFor(RecipeDef recipe)
        {
            // OrderBy is a stable sort, so buildings of equal tier keep their registration order,
            // and the first result is a lowest-tier machine.
            return _buildingList.Where(b => CanRun(b, recipe)).OrderBy(b => b.Tier);
        }

        /// <summary>
        /// A building runs a recipe if its own id matches the recipe's building code, OR it is a
        /// machine of that class with a tier at least the recipe's tier and (optionally) enough
        /// input slots.
        /// </summary>
        public static bool CanRun(BuildingDef b, RecipeDef r)
        {
            // An exact id match skips the tier and input-slot checks entirely.
            if (r.Building == b.Id) return true;
            // Example: a recipe with Building "assembler" and Tier 2 is refused by an
            // assembler-class machine of Tier 1 but accepted by one of Tier 2 or 3.
            if (b.MachineClass == null || r.Building != b.MachineClass || r.Tier > b.Tier) return false;
            // A MaxRecipeInputs of zero or less means no slot limit.
            if (b.MaxRecipeInputs > 0)
                return r.Inputs.Select(i => i.Item).Distinct().Count() <= b.MaxRecipeInputs;
            return true;
        }

        /// <summary>Throws InvalidOperationException if cross-references are broken. Call after content load and in tests.</summary>
        public void Validate()
        {
            // Errors are gathered rather than thrown one by one, so a single run lists every
            // problem.
            var errors = new List<string>();

            foreach (var r in _recipeList)
            {
                if (!_buildingList.Any(b => CanRun(b, r)))
                    errors.Add("Recipe '" + r.Id + "': no building runs it ('" + r.Building + "', tier " + r.Tier + ", " + r.Inputs.Length + " inputs).");
                foreach (var i in r.Inputs)
                    if (!_items.ContainsKey(i.Item)) errors.Add("Recipe '" + r.Id + "' input '" + i.Item + "' unknown.");
                foreach (var o in r.Outputs)
                    if (!_items.ContainsKey(o.Item)) errors.Add("Recipe '" + r.Id + "' output '" + o.Item + "' unknown.");
                // A recipe with no outputs is still checked above for a runnable building.
                if (r.Outputs.Length == 0) errors.Add("Recipe '" + r.Id + "' has no outputs.");
            }

            foreach (var res in _researchList)
            {
                foreach (var p in res.Prerequisites)
                    if (!_research.ContainsKey(p)) errors.Add("Research '" + res.Id + "' prerequisite '" + p + "' unknown.");
                foreach (var b in res.UnlockBuildings)
                    if (!_buildings.ContainsKey(b)) errors.Add("Research '" + res.Id + "' unlocks unknown building '" + b + "'.");
                foreach (var r in res.UnlockRecipes)
                    if (!_recipes.ContainsKey(r)) errors.Add("Research '" + res.Id + "' unlocks unknown recipe '" + r + "'.");
                if (res.PrototypeRecipe != null && !_recipes.ContainsKey(res.PrototypeRecipe))
                    errors.Add("Research '" + res.Id + "' prototype recipe '" + res.PrototypeRecipe + "' unknown.");
                // The count is only required when a prototype recipe is named.
                if (res.PrototypeRecipe != null && res.PrototypeCount <= 0)
                    errors.Add("Research '" + res.Id + "' needs a prototype count.");
            }

            // The starting lists are public and mutable, so their ids are checked here as well.
            foreach (var b in StartingBuildings) if (!_buildings.ContainsKey(b)) errors.Add("Starting building '" + b + "' unknown.");
            foreach (var r in StartingRecipes) if (!_recipes.ContainsKey(r)) errors.Add("Starting recipe '" + r + "' unknown.");

            if (errors.Count > 0) throw new InvalidOperationException("Content errors:\n" + string.Join("\n", errors));
        }

        private static void AddTo<T>(Dictionary<string, T> map, List<T> list, string id, T def)
        {
            // Both null and empty ids are rejected before the dictionary is touched.
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Definition id is empty.");
            if (map.ContainsKey(id)) throw new ArgumentException("Duplicate definition id '" + id + "'.");
            map.Add(id, def);
            list.Add(def);
        }

        private static T Get<T>(Dictionary<string, T> map, string id, string kind)
        {
            T value;
            // The null test comes first because TryGetValue throws on a null key. A null id
            // therefore falls through to the KeyNotFoundException with empty quotes in its
            // message.
            if (id != null && map.TryGetValue(id, out value)) return value;
            throw new KeyNotFoundException("Unknown " + kind + " id '" + id + "'.");
        }
    }
}
