using System.Collections.Generic;
using CircuitTycoon.Game.Input;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The town across the highway, south of the land: a main street with shops and offices,
    /// houses at its east end and your warehouse at its west end. A side street at each end joins
    /// it to the highway. It is laid out from the road and rebuilt when the road moves.
    ///
    /// The lanes, driveways, sidewalks and warehouse stop are static, so the cars, walkers and
    /// trucks read them whichever board built the town, the game's or the menu's.
    /// </summary>
    public sealed class CityView : MonoBehaviour
    {
        /// The car lanes: the highway both ways and the town's streets. Null until built, and a new
        /// graph on every rebuild.
        public static LaneGraph Lanes { get; private set; }
        /// The ways in to the lots along main street's south side.
        public static IReadOnlyList<Driveway> Driveways { get; private set; }
        /// The highway's sidewalk and the town's.
        public static SidewalkGraph Paths { get; private set; }
        /// Where trucks stop at the warehouse: at the highway's south kerb, by its roller door.
        public static Vector3? WarehouseStop { get; private set; }

        // The town's extent and streets, in metres from the middle of the land (x) and from the
        // south edge of the highway's sidewalk (z, going south).
        const float WestEdge = -44f, EastEdge = 50f, Depth = 22f;
        const float WestStreet = -24f, EastStreet = 46f;
        const float MainStreet = 5.3f;
        const float HalfRoad = 2f;       // the lanes run 1 either side of the centre line
        const float Walk = RoadView.SidewalkWidth;
        const float RoadY = 0.012f, WalkY = 0.022f, PadY = 0.018f;
        const float WarehouseHeight = 6f;
        const float RoofLift = 5f;

        // What stands along main street's south side, west to east, while there is room: S a shop,
        // O an office, P a car park with a driveway, H a house with its own.
        const string Plan = "SSPOSPOHH";

        static readonly string[] Stucco = {"M_city_stucco", "M_city_stucco_blue", "M_city_stucco_green", "M_city_stucco_pink"};
        static readonly uint[] StuccoColors = {0xE8D9B5u, 0xB9CFE0u, 0xC5DDB8u, 0xE9C3C8u};
        static readonly uint[] Awnings = {0xB23A3Au, 0x2F6E4Fu, 0x2F62B5u, 0xD9772Bu};
        const uint Glass = 0x29465Cu;

        static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        static CityView _owner;

        RoadView _road;
        Vector3? _built;                 // the road's highway ends and sidewalk the town was laid out from
        Transform _roof;
        Bounds _box;
        readonly List<GameObject> _crates = new List<GameObject>();
        int _shown = -1;
        float _lift;
        bool _pressed;
        Vector2 _pressAt;

        public static CityView Create(RoadView road, Transform parent)
        {
            var root = new GameObject("City");
            root.transform.SetParent(parent, false);
            var view = root.AddComponent<CityView>();
            view._road = road;
            if (road.Ready) view.Rebuild();
            return view;
        }

        /// <summary>
        /// The town's ground in world x/z (x to x, z to y), worked out from the land alone, so the
        /// camera and the trees know it before any view is built.
        /// </summary>
        public static bool Area(GameState game, out Rect town)
        {
            town = default;
            var loop = game != null ? LandOutline.MainLoop(game.Land) : null;
            if (loop == null) return false;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue;
            foreach (var p in loop)
            {
                minX = System.Math.Min(minX, p.X); maxX = System.Math.Max(maxX, p.X); minY = System.Math.Min(minY, p.Y);
            }
            // The same edge RoadView lays the highway's sidewalk up to.
            town = Town((float)(minX + maxX) / 2f, (float)minY - RoadView.RoadOuter - 0.14f - Walk);
            return true;
        }

        static Rect Town(float middle, float north) =>
            Rect.MinMaxRect(middle + WestEdge, north - Depth, middle + EastEdge, north);

        void OnDestroy()
        {
            // Only the town that set the statics clears them: the menu board's town goes at the end
            // of the frame in which the game's is built.
            if (_owner != this) return;
            _owner = null;
            Lanes = null; Driveways = null; Paths = null; WarehouseStop = null;
        }

        void LateUpdate()
        {
            // The road rebuilds when the land changes; the town follows once its highway has moved.
            if (_road == null || !_road.Ready) return;
            if (_built != Key()) Rebuild();
        }

        Vector3 Key() => new Vector3(_road.HighwayWest.x, _road.HighwayEast.x, _road.SidewalkZ);

        void Rebuild()
        {
            _built = Key();
            for (var i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            _crates.Clear();
            _shown = -1;
            _lift = 0f;

            var west = _road.HighwayWest;
            var east = _road.HighwayEast;
            var town = Town((west.x + east.x) / 2f, _road.SidewalkZ - Walk / 2f);
            float middle = town.xMin - WestEdge, north = town.yMax, h = west.z;
            float xw = middle + WestStreet, xe = middle + EastStreet, zm = north - MainStreet;

            // Cars keep right: eastbound on the south lane, southbound on the west one. Points that
            // meet are one node, so every crossing is a junction. The highway turns round at its
            // far ends, so no car runs out of road.
            var lanes = new LaneGraph();
            lanes.Chain(new[] {P(west.x, h - 1), P(xw - 1, h - 1), P(xw + 1, h - 1), P(xe - 1, h - 1), P(xe + 1, h - 1),
                P(east.x, h - 1), P(east.x, h + 1)});
            lanes.Chain(new[] {P(east.x, h + 1), P(xe + 1, h + 1), P(xe - 1, h + 1), P(xw + 1, h + 1), P(xw - 1, h + 1),
                P(west.x, h + 1), P(west.x, h - 1)});
            lanes.Chain(new[] {P(xw - 1, zm - 1), P(xw + 1, zm - 1), P(xe - 1, zm - 1), P(xe + 1, zm - 1)});
            lanes.Chain(new[] {P(xe + 1, zm + 1), P(xe - 1, zm + 1), P(xw + 1, zm + 1), P(xw - 1, zm + 1)});
            foreach (var x in new[] {xw, xe})
            {
                lanes.Chain(new[] {P(x - 1, h + 1), P(x - 1, h - 1), P(x - 1, zm + 1), P(x - 1, zm - 1)});
                lanes.Chain(new[] {P(x + 1, zm - 1), P(x + 1, zm + 1), P(x + 1, h - 1), P(x + 1, h + 1)});
            }

            // The sidewalks: the highway's, main street's two, one down each side street, and one
            // past the warehouse's office door. Walkers cross the streets at the corners.
            float walkN = zm + HalfRoad + Walk / 2f, walkS = zm - HalfRoad - Walk / 2f;
            float wOut = xw - HalfRoad - Walk / 2f, wIn = xw + HalfRoad + Walk / 2f, eIn = xe - HalfRoad - Walk / 2f;
            var paths = new SidewalkGraph();
            paths.RunX(_road.SidewalkZ, new[] {west.x + 4, wOut, wIn, eIn, east.x - 4});
            paths.RunX(walkN, new[] {wIn, eIn});
            paths.RunX(walkS, new[] {wOut, wIn, eIn});
            foreach (var x in new[] {wIn, eIn})
            {
                paths.Run(x, _road.SidewalkZ, x, walkN);
                paths.Run(x, walkN, x, walkS);
            }
            paths.Run(wOut, _road.SidewalkZ, wOut, walkS);

            // Asphalt and sidewalks, flat slabs just above the ground like the road's bands.
            var ground = Part("Streets");
            var asphalt = Ground(0x2E3134u);
            var pavement = Ground(0x9E9E9Eu);
            Slab("Asphalt", ground, xw - HalfRoad, xe + HalfRoad, 0f, RoadY, zm - HalfRoad, zm + HalfRoad, asphalt);
            foreach (var x in new[] {xw, xe})
                Slab("Asphalt", ground, x - HalfRoad, x + HalfRoad, 0f, RoadY, zm + HalfRoad, h - HalfRoad, asphalt);
            Slab("Sidewalk", ground, xw + HalfRoad, xe - HalfRoad, 0f, WalkY, walkN - Walk / 2f, walkN + Walk / 2f, pavement);
            Slab("Sidewalk", ground, xw + HalfRoad, xe - HalfRoad, 0f, WalkY, walkS - Walk / 2f, walkS + Walk / 2f, pavement);
            Slab("Sidewalk", ground, wIn - Walk / 2f, wIn + Walk / 2f, 0f, WalkY, walkN + Walk / 2f, north, pavement);
            Slab("Sidewalk", ground, eIn - Walk / 2f, eIn + Walk / 2f, 0f, WalkY, walkN + Walk / 2f, north, pavement);
            Slab("Sidewalk", ground, wOut - Walk / 2f, wOut + Walk / 2f, 0f, WalkY, walkS - Walk / 2f, north, pavement);

            // The lots along main street's south side.
            var driveways = new List<Driveway>();
            float kerb = zm - HalfRoad, front = kerb - Walk - 0.4f;
            float at = xw + HalfRoad + 0.5f, end = xe - HalfRoad - 0.5f;
            var n = 0;
            foreach (var lot in Plan)
            {
                float width = lot == 'S' ? 6.5f : lot == 'P' ? 3.5f : 9f;
                if (at + width > end) break;
                switch (lot)
                {
                    case 'S': Shop(at, at + width, front, n); break;
                    case 'O': Office(at, at + width, front, n); break;
                    case 'P':
                        driveways.Add(new Driveway(at + width / 2f, kerb, kerb - 5f));
                        Slab("CarPark", ground, at, at + width, 0f, PadY, kerb - 7f, kerb - Walk, Ground(0xB9B6AEu));
                        break;
                    default:
                        // The house, set back behind a front garden, and its drive beside it.
                        House(at, at + 6.5f, front - 2f, n);
                        driveways.Add(new Driveway(at + 7.75f, kerb, kerb - 5.5f));
                        Slab("Drive", ground, at + 6.6f, at + width - 0.1f, 0f, PadY, kerb - 8f, kerb - Walk, Ground(0xB9B6AEu));
                        break;
                }
                at += width;
                n++;
            }

            // The warehouse at the west end of main street, its roller door on the highway.
            float wx0 = town.xMin + 1f, wx1 = wOut - Walk / 2f - 0.5f;
            Warehouse(wx0, wx1, north - 17f, north - 1f, walkS);

            Lanes = lanes;
            Driveways = driveways;
            Paths = paths;
            WarehouseStop = new Vector3((wx0 + wx1) / 2f, 0f, h - 1.3f);
            _owner = this;
        }

        static Vector3 P(float x, float z) => new Vector3(x, 0f, z);

        Transform Part(string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            return t;
        }

        /// A box given by its extents on each axis, in the parent's space.
        static GameObject Slab(string name, Transform parent, float x0, float x1, float y0, float y1,
            float z0, float z1, Material material) =>
            Surfaces.Slab(name, parent, new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f),
                new Vector3(x1 - x0, y1 - y0, z1 - z0), material);

        /// The road's textured ground for a colour, else its plain colour.
        static Material Ground(uint rgb) => Surfaces.ForGroundColor(rgb) ?? Palette.Solid(rgb);

        /// A city surface: the set Surfaces textures that material name with, tinted.
        static Material Surface(string name, uint rgb)
        {
            var key = name + rgb;
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = Palette.Pbr(name, Palette.ToColor(rgb), 0f, 0.2f, 0f);
            Surfaces.Apply(m, name);
            return Cache[key] = m;
        }

        // -- buildings ------------------------------------------------------------------------
        //
        // Each faces north onto main street, its front at z = front.

        void Shop(float x0, float x1, float front, int n)
        {
            var shop = Part("Shop");
            float back = front - 9f, top = 4.2f, door = (x0 + x1) / 2f;
            Slab("Body", shop, x0, x1, 0f, top, back, front, Surface(Stucco[n % 4], StuccoColors[n % 4]));
            Slab("Parapet", shop, x0 - 0.1f, x1 + 0.1f, top, top + 0.4f, back - 0.1f, front + 0.1f, Surface("M_city_trim", 0xEDEAE2u));
            Slab("Awning", shop, x0 + 0.3f, x1 - 0.3f, 2.7f, 2.85f, front, front + 1.1f, Palette.Solid(Awnings[n % 4]));
            Slab("Window", shop, x0 + 0.4f, door - 1.1f, 0.5f, 2.5f, front, front + 0.04f, Palette.Solid(Glass));
            Slab("Window", shop, door + 1.1f, x1 - 0.4f, 0.5f, 2.5f, front, front + 0.04f, Palette.Solid(Glass));
            Slab("Doorway", shop, door - 1f, door + 1f, 0f, 2.2f, front, front + 0.02f, Palette.Solid(0x1E2328u));
            // Glass doors that slide open for whoever walks by, and block the walker while shut.
            var entrance = new GameObject("Entrance").transform;
            entrance.SetParent(shop, false);
            entrance.localPosition = new Vector3(door, 0f, front + 0.08f);
            FrontDoor.Attach(entrance, standalone: true);
        }

        void Office(float x0, float x1, float front, int n)
        {
            var office = Part("Office");
            int floors = 3 + n % 2;
            float back = front - 12f, top = floors * 3f + 0.6f, mid = (x0 + x1) / 2f;
            var walls = n % 2 == 0 ? Surface("M_city_concrete", 0xC8C4BCu) : Surface("M_city_brick", 0xA0553Du);
            Slab("Body", office, x0, x1, 0f, top, back, front, walls);
            Slab("Roof", office, x0 + 0.3f, x1 - 0.3f, top, top + 0.1f, back + 0.3f, front - 0.3f, Surface("M_city_roof", 0x6B6E70u));
            // A band of windows on each floor, and the door below.
            for (var f = 0; f < floors; f++)
                Slab("Windows", office, x0 + 0.5f, x1 - 0.5f, f * 3f + 0.9f, f * 3f + 2.4f, front, front + 0.04f, Palette.Solid(Glass));
            Slab("Door", office, mid - 0.8f, mid + 0.8f, 0f, 2.3f, front, front + 0.06f, Palette.Solid(0x1E2328u));
        }

        void House(float x0, float x1, float front, int n)
        {
            var house = Part("House");
            float back = front - 8f, top = 3.2f, mid = (x0 + x1) / 2f;
            Slab("Body", house, x0, x1, 0f, top, back, front,
                n % 2 == 0 ? Surface("M_city_brick_dark", 0x8A4A38u) : Surface("M_city_stucco", StuccoColors[0]));
            // A roof in three steps, standing for a pitched one.
            var roof = n % 2 == 0 ? Surface("M_city_roof_grey", 0x5E6266u) : Surface("M_city_roof_red", 0x9C4A36u);
            Slab("Roof", house, x0 - 0.3f, x1 + 0.3f, top, top + 0.5f, back - 0.3f, front + 0.3f, roof);
            Slab("Roof", house, x0 - 0.1f, x1 + 0.1f, top + 0.5f, top + 1f, back + 1.5f, front - 1.5f, roof);
            Slab("Roof", house, x0 + 0.1f, x1 - 0.1f, top + 1f, top + 1.4f, back + 3f, front - 3f, roof);
            Slab("Door", house, mid - 0.5f, mid + 0.5f, 0f, 2.1f, front, front + 0.05f, Surface("M_wood", 0x7A5230u));
            Slab("Window", house, mid - 2.3f, mid - 1f, 1f, 2.2f, front, front + 0.04f, Palette.Solid(Glass));
            Slab("Window", house, mid + 1f, mid + 2.3f, 1f, 2.2f, front, front + 0.04f, Palette.Solid(Glass));
        }

        /// <summary>
        /// Clad walls round a concrete floor with three rows of racks, and a roof of its own that
        /// lifts off while the pointer is on the building. The office door faces the side street
        /// at <paramref name="doorZ"/>.
        /// </summary>
        void Warehouse(float x0, float x1, float z0, float z1, float doorZ)
        {
            var root = Part("Warehouse");
            const float wall = 0.3f, top = WarehouseHeight;
            var clad = Surface("M_warehouse_clad", 0xC9CDD0u);
            float mid = (x0 + x1) / 2f;
            Slab("Floor", root, x0, x1, 0f, 0.05f, z0, z1, Ground(0xB9B6AEu));
            Slab("Wall", root, x0, x1, 0f, top, z1 - wall, z1, clad);
            Slab("Wall", root, x0, x1, 0f, top, z0, z0 + wall, clad);
            Slab("Wall", root, x0, x0 + wall, 0f, top, z0 + wall, z1 - wall, clad);
            Slab("Wall", root, x1 - wall, x1, 0f, top, z0 + wall, z1 - wall, clad);
            Slab("RollerDoor", root, mid - 2f, mid + 2f, 0f, 4.2f, z1, z1 + 0.06f, Surface("M_rollup", 0xA8ADB2u));
            Slab("Door", root, x1, x1 + 0.06f, 0f, 2.1f, doorZ - 0.5f, doorZ + 0.5f, Palette.Solid(Glass));
            _roof = new GameObject("Roof").transform;
            _roof.SetParent(root, false);
            Slab("Roof", _roof, x0 - 0.2f, x1 + 0.2f, top, top + 0.25f, z0 - 0.2f, z1 + 0.2f,
                Surface("M_warehouse_clad_dark", 0x4A5258u));

            // Three rows of racks behind the loading area, three shelves each. The crates are made
            // bottom shelf first, so the racks fill from the floor up.
            const int slots = 12;
            float rx0 = x0 + 1f, rx1 = x1 - 1f, pitch = (rx1 - rx0) / slots;
            var rows = new[] {z1 - 4.5f, z1 - 8.5f, z1 - 12.5f};
            foreach (var z in rows)
            {
                for (var k = 0; k <= 3; k++)
                    foreach (var side in new[] {-0.5f, 0.5f})
                        Palette.Box("Upright", root, new Vector3(Mathf.Lerp(rx0, rx1, k / 3f), 2.2f, z + side),
                            new Vector3(0.1f, 4.4f, 0.1f), 0x3D6FA8u);
                for (var level = 0; level < 3; level++)
                    Palette.Box("Shelf", root, new Vector3((rx0 + rx1) / 2f, 0.1f + level * 1.4f, z),
                        new Vector3(rx1 - rx0, 0.08f, 1.1f), 0xD9772Bu);
            }
            for (var level = 0; level < 3; level++)
                foreach (var z in rows)
                    for (var s = 0; s < slots; s++)
                    {
                        var crate = Palette.Box("Crate", root, new Vector3(rx0 + (s + 0.5f) * pitch, 0.59f + level * 1.4f, z),
                            new Vector3(0.9f, 0.9f, 0.9f), 0xB58B57u);
                        crate.SetActive(false);
                        _crates.Add(crate);
                    }
            _box = new Bounds(new Vector3(mid, top / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, top, z1 - z0));
        }

        // -- the warehouse at play ------------------------------------------------------------

        void Update()
        {
            if (_roof == null) return;
            ShowStock();
            var mouse = Mouse.current;
            var hover = Pointed(mouse);
            if (mouse != null)
            {
                // A click is a press and a release on the warehouse that didn't drag, while the
                // build tool is idle: in any other mode the click belongs to the tool.
                var screen = mouse.position.ReadValue();
                if (hover && mouse.leftButton.wasPressedThisFrame) { _pressed = true; _pressAt = screen; }
                else if (_pressed && !mouse.leftButton.isPressed)
                {
                    _pressed = false;
                    var build = GameRoot.Instance.Build;
                    if (hover && (screen - _pressAt).magnitude <= CameraRig.DragThreshold
                        && (build == null || build.Mode == ToolMode.Select))
                        GameRoot.Instance.UI.OpenWarehouse();
                }
            }
            // The roof eases up off the walls so the racks show, and back down.
            _lift = Mathf.Lerp(_lift, hover ? RoofLift : 0f, 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            _roof.localPosition = Vector3.up * _lift;
        }

        /// As many crates on the racks as the warehouse is full; any stock at all shows one.
        void ShowStock()
        {
            var game = GameRoot.Instance != null ? GameRoot.Instance.WorldGame : null;
            if (game == null) return;
            var stock = game.Warehouse;
            var shown = stock.Capacity > 0
                ? Mathf.Min(_crates.Count, Mathf.CeilToInt((float)stock.Total / stock.Capacity * _crates.Count)) : 0;
            if (shown == _shown) return;
            _shown = shown;
            for (var i = 0; i < _crates.Count; i++) _crates[i].SetActive(i < shown);
        }

        /// <summary>
        /// Whether the pointer is on the warehouse: in a game (not on the menu board), from the map
        /// camera, not over the UI and not on a truck, which the build tool picks.
        /// </summary>
        bool Pointed(Mouse mouse)
        {
            var root = GameRoot.Instance;
            if (mouse == null || root == null || root.Game == null || root.Rig == null || root.Rig.Suspended) return false;
            var screen = mouse.position.ReadValue();
            if (root.UI.IsPointerOverUI(screen)) return false;
            var ray = root.Rig.Camera.ScreenPointToRay(screen);
            if (root.Trucks != null && root.Trucks.Pick(ray) != null) return false;
            // The ray against the box, one pair of faces at a time, as Truck.Hit does.
            float near = 0f, far = float.MaxValue;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = ray.origin[axis], d = ray.direction[axis], lo = _box.min[axis], hi = _box.max[axis];
                if (Mathf.Abs(d) < 1e-6f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t0 = (lo - o) / d, t1 = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(t0, t1));
                far = Mathf.Min(far, Mathf.Max(t0, t1));
                if (near > far) return false;
            }
            return true;
        }
    }
}
