using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace CircuitTycoon.Game.Input
{
    /// <summary>
    /// The mouse in the world and the build keys: placing with a ghost, belt runs, demolishing, selecting,
    /// moving and turning buildings, and the clicks on trucks, belt items, the company sign and plots for sale.
    /// </summary>
    public sealed class BuildController : MonoBehaviour
    {
        const uint ValidColor = 0x4CD964, InvalidColor = 0xFF4A3D, BoxColor = 0x4FA3FF;
        const uint InColor = 0x3DDC57, OutColor = 0xFF9A2E;
        const float GhostHeight = 0.6f;
        /// <summary>The pointer ray is searched for buildings from this height down, above the tallest roof.</summary>
        const float MaxTop = 3f;
        /// <summary>How far outside a guide outline, in tiles, a piece still snaps onto it.</summary>
        const float SnapReach = 1f;

        public ToolMode Mode { get; private set; }
        /// <summary>The building Build places; never null while Mode is Build.</summary>
        public BuildingDef Building { get; private set; }
        /// <summary>The ghost's facing in Build, the held building's in Move.</summary>
        public Direction Facing => Mode == ToolMode.Move && _held.Count > 0 ? _held[0].Facing : _facing;
        public Entity Moving => _held.Count > 0 ? _held[0].Entity : null;
        public int MovingCount => _held.Count;
        public IReadOnlyList<Entity> Selection => _selection;
        public Truck SelectedTruck { get; private set; }
        /// <summary>The ground tile under the pointer; null over the UI or off the ground.</summary>
        public GridPos? HoveredTile { get; private set; }
        /// <summary>The tutorial's outlines: a picked building snaps onto an unbuilt one nearby.</summary>
        public TutorialLayout.Piece[] Guide { get; set; }

        /// <summary>Raised with the first selected building, or null.</summary>
        public event Action<Entity> SelectionChanged;
        public event Action ToolChanged;
        public event Action<Truck> TruckSelected;
        public event Action<string> ItemClicked;
        public event Action SignClicked;
        public event Action<bool, Vector2> SignHovered;
        public event Action<string, Vector2> ItemHovered;
        public event Action<Entity, Vector2> BuildingHovered;
        public event Action<WorkbenchEntity> WorkbenchClicked;
        public event Action<ChunkPos> PlotClicked;
        public event Action<string> Error;

        GameState _game;
        CameraRig _rig;
        EntityViews _views;
        Func<Vector2, bool> _overUI;
        Direction _facing;
        readonly List<Entity> _selection = new List<Entity>();
        /// <summary>What Move holds: each building's origin relative to the group's corner, and its facing.</summary>
        readonly List<Placement> _held = new List<Placement>();
        int _heldW, _heldH;

        // The left-button gesture.
        bool _pressed;
        Vector2 _pressPos;
        GridPos _pressTile;
        bool _pressShift;
        /// <summary>A run's first leg: along x or along y, chosen when the pointer first leaves the start tile.</summary>
        bool? _runAlongX;
        /// <summary>The last building a demolish drag took, so each is tried once.</summary>
        Entity _demolished;
        bool _rightPressed;

        // What the pointer is over, so each hover ends once.
        Entity _hoverBuilding;
        string _hoverItem;
        bool _hoverSign;
        Truck _hoverTruck;
        SignText _sign;
        float _signSearchAt;
        bool _windowWasOpen;

        // The ghost: placements with their ports, the box-select rectangle and the building a demolish click takes.
        readonly List<(BuildingDef Def, GridPos Origin, Direction Facing, uint Color)> _pieces = new List<(BuildingDef, GridPos, Direction, uint)>();
        (GridPos, GridPos)? _box;
        Entity _doomed;
        Transform _ghost;
        int _ghostKey;

        public static BuildController Create(GameState game, CameraRig rig, EntityViews views, Func<Vector2, bool> isPointerOverUI, Transform parent)
        {
            var go = new GameObject("BuildController");
            go.transform.SetParent(parent, false);
            var b = go.AddComponent<BuildController>();
            b._game = game;
            b._rig = rig;
            b._views = views;
            b._overUI = isPointerOverUI;
            game.EntityRemoved += b.OnRemoved;
            return b;
        }

        void OnDestroy()
        {
            if (_game != null) _game.EntityRemoved -= OnRemoved;
        }

        void OnDisable()
        {
            // Walk mode turns the tool off: the ghost, the hovers and their tooltips go with it.
            _pressed = false;
            HoveredTile = null;
            if (_game != null) Hover(default, default, null, 0f, false);
            ClearGhost();
            if (_rig != null) _rig.AllowLeftDragPan = false;
        }

        // ---- the tool ---------------------------------------------------------------------------

        public void SetMode(ToolMode mode)
        {
            // Build needs a building and Move something held; without them the tool falls back to Select.
            if ((mode == ToolMode.Build && Building == null) || (mode == ToolMode.Move && _held.Count == 0)) mode = ToolMode.Select;
            if (mode != ToolMode.Build) Building = null;
            if (mode != ToolMode.Move) _held.Clear();
            _pressed = false;
            Mode = mode;
            ToolChanged?.Invoke();
        }

        public void SelectBuilding(BuildingDef def)
        {
            Building = def;
            SetMode(ToolMode.Build);
        }

        public void Select(Entity e) => SetSelection(e == null ? null : new[] { e });

        public void SetSelection(IEnumerable<Entity> group)
        {
            var next = group == null ? new List<Entity>() : group.Where(e => e != null).Distinct().ToList();
            // A truck and buildings are never selected together.
            if (next.Count > 0 && SelectedTruck != null) SelectTruck(null);
            foreach (var e in _selection) Highlight(e, false);
            _selection.Clear();
            _selection.AddRange(next);
            foreach (var e in _selection) Highlight(e, true);
            SelectionChanged?.Invoke(_selection.Count > 0 ? _selection[0] : null);
        }

        public void SelectTruck(Truck truck)
        {
            if (SelectedTruck != null && SelectedTruck != _hoverTruck) SelectedTruck.SetHighlight(false);
            if (truck != null && _selection.Count > 0) SetSelection(null);
            SelectedTruck = truck;
            if (truck != null) truck.SetHighlight(true);
            TruckSelected?.Invoke(truck);
        }

        public void TogglePause(Entity e)
        {
            if (e != null) Report(_game.SetPaused(e, !e.Paused));
        }

        /// <summary>Turns a building a quarter in place, about the centre of its footprint.</summary>
        public void RotateBuilding(Entity e, bool clockwise)
        {
            if (e == null) return;
            var p = Turned(new[] { e }, clockwise)[0];
            if (Report(_game.Relocate(e, p.Origin, p.Facing))) AudioManager.Play(AudioManager.Sfx.Rotate, 0.7f);
        }

        /// <summary>Turns the selection a quarter as one, keeping its layout, about the centre of its bounds.</summary>
        public void RotateSelection(bool clockwise)
        {
            if (_selection.Count == 0) return;
            if (Report(_game.RelocateGroup(Turned(_selection, clockwise)))) AudioManager.Play(AudioManager.Sfx.Rotate, 0.7f);
        }

        public void StartMove(Entity e)
        {
            if (e != null) Hold(new[] { e });
        }

        public void StartMoveSelection() => Hold(_selection);

        public void DeleteSelection()
        {
            var doomed = _selection.ToList();
            SetSelection(null);
            // The rest still go when one can't; the first refusal is the one reported.
            string error = null;
            foreach (var e in doomed)
            {
                var r = _game.Remove(e.Origin);
                if (!r.Ok && error == null) error = r.Error;
            }
            if (error != null) Error?.Invoke(error);
        }

        void Hold(IReadOnlyList<Entity> group)
        {
            if (group.Count == 0) return;
            if (group.Any(e => e is StockRoomEntity)) { Error?.Invoke("The stock room is built into the factory."); return; }
            Building = null;
            _held.Clear();
            _held.AddRange(Layout(group, out _, out _heldW, out _heldH));
            _pressed = false;
            Mode = ToolMode.Move;
            ToolChanged?.Invoke();
        }

        /// <summary>R in Build or Move turns what follows the pointer.</summary>
        void Turn(bool clockwise)
        {
            if (Mode == ToolMode.Move) TurnLayout(_held, ref _heldW, ref _heldH, clockwise);
            else _facing = GroupLayout.Turn(_facing, clockwise);
            AudioManager.Play(AudioManager.Sfx.Rotate, 0.7f);
            ToolChanged?.Invoke();
        }

        bool Report(CommandResult r)
        {
            if (!r.Ok) Error?.Invoke(r.Error);
            return r.Ok;
        }

        void Highlight(Entity e, bool on)
        {
            var view = _views.ViewOf(e);
            if (view != null) view.SetHighlight(on);
        }

        void ClearSelection()
        {
            if (SelectedTruck != null) SelectTruck(null);
            if (_selection.Count > 0) SetSelection(null);
        }

        void OnRemoved(Entity e)
        {
            if (_held.Any(p => p.Entity == e)) SetMode(ToolMode.Select);
            if (_selection.Remove(e)) SelectionChanged?.Invoke(_selection.Count > 0 ? _selection[0] : null);
        }

        // ---- layouts ----------------------------------------------------------------------------

        /// <summary>Each building's origin relative to the group's bounds, with the bounds' corner and size.</summary>
        static List<Placement> Layout(IEnumerable<Entity> group, out GridPos min, out int w, out int h)
        {
            GroupLayout.Bounds(group, out min, out w, out h);
            var corner = min;
            return group.Select(e => new Placement(e, e.Origin - corner, e.Facing)).ToList();
        }

        /// <summary>A quarter turn of a layout inside its w x h bounds, whose width and height then swap.</summary>
        static void TurnLayout(List<Placement> layout, ref int w, ref int h, bool clockwise)
        {
            for (int i = 0; i < layout.Count; i++)
            {
                var p = layout[i];
                var size = WorldMap.FootprintSize(p.Entity.Def, p.Facing);
                layout[i] = new Placement(p.Entity, GroupLayout.RotateRect(p.Origin, (int)size.x, (int)size.z, w, h, clockwise),
                    GroupLayout.Turn(p.Facing, clockwise));
            }
            int was = w;
            w = h;
            h = was;
        }

        /// <summary>The group turned a quarter about the centre of its bounds, so a 2 x 3 turns into a 3 x 2 on the
        /// same spot and turning back puts it where it was.</summary>
        static List<Placement> Turned(IReadOnlyList<Entity> group, bool clockwise)
        {
            var layout = Layout(group, out var min, out int w, out int h);
            TurnLayout(layout, ref w, ref h, clockwise);
            // w and h are already swapped here.
            var corner = new GridPos(min.X + (h - w) / 2, min.Y + (w - h) / 2);
            return layout.Select(p => new Placement(p.Entity, corner + p.Origin, p.Facing)).ToList();
        }

        /// <summary>Where the held buildings go with the pointer on tile: centred on it, or onto a guide outline.</summary>
        List<Placement> HeldAt(GridPos tile)
        {
            var corner = new GridPos(tile.X - (_heldW - 1) / 2, tile.Y - (_heldH - 1) / 2);
            var moves = _held.Select(p => new Placement(p.Entity, corner + p.Origin, p.Facing)).ToList();
            if (moves.Count == 1)
            {
                var origin = moves[0].Origin;
                var facing = moves[0].Facing;
                if (Snap(moves[0].Entity.Def, tile, ref origin, ref facing)) moves[0] = new Placement(moves[0].Entity, origin, facing);
            }
            return moves;
        }

        /// <summary>
        /// Where Build puts its pieces with the pointer on tile. A belt or inserter drag lays an L from the press
        /// tile: along the axis the pointer first left by, then round the corner to the pointer. Belts face along
        /// their leg, the corner taking the new leg's way; inserters keep the tool's facing.
        /// </summary>
        List<(GridPos Origin, Direction Facing)> Run(GridPos tile)
        {
            var run = new List<(GridPos, Direction)>();
            bool runs = Building.Kind == BuildingKind.Belt || Building.Kind == BuildingKind.Inserter;
            if (!_pressed || !runs || tile == _pressTile)
            {
                _runAlongX = null;
                var origin = WorldMap.OriginForHover(Building, tile, _facing);
                var facing = _facing;
                Snap(Building, tile, ref origin, ref facing);
                run.Add((origin, facing));
                return run;
            }
            if (_runAlongX == null) _runAlongX = Math.Abs(tile.X - _pressTile.X) >= Math.Abs(tile.Y - _pressTile.Y);
            var corner = _runAlongX.Value ? new GridPos(tile.X, _pressTile.Y) : new GridPos(_pressTile.X, tile.Y);
            Direction? first = Toward(_pressTile, corner), second = Toward(corner, tile);
            bool belt = Building.Kind == BuildingKind.Belt;
            var at = _pressTile;
            for (; at != corner; at += first.Value.Offset()) run.Add((at, belt ? first.Value : _facing));
            for (; ; at += second.Value.Offset())
            {
                run.Add((at, belt ? second ?? first.Value : _facing));
                if (at == tile) break;
            }
            return run;
        }

        /// <summary>The way from a tile to another in line with it; null for the same tile.</summary>
        static Direction? Toward(GridPos from, GridPos to)
        {
            if (from == to) return null;
            if (from.X != to.X) return to.X > from.X ? Direction.East : Direction.West;
            return to.Y > from.Y ? Direction.North : Direction.South;
        }

        /// <summary>Near an unbuilt guide piece of the same building, its outline and facing; the nearest one wins.</summary>
        bool Snap(BuildingDef def, GridPos tile, ref GridPos origin, ref Direction facing)
        {
            if (Guide == null) return false;
            var at = WorldMap.TileCenter(tile);
            float best = float.MaxValue;
            bool found = false;
            foreach (var piece in Guide)
            {
                if (piece.Building != def.Id || TutorialLayout.IsBuilt(_game, piece)) continue;
                var c = WorldMap.FootprintCenter(def, piece.Origin, piece.Facing);
                var size = WorldMap.FootprintSize(def, piece.Facing);
                // Tiles outside the outline: 0 on it, 0.5 beside it.
                float gap = Mathf.Max(Mathf.Abs(at.x - c.x) - size.x / 2f, Mathf.Abs(at.z - c.z) - size.z / 2f);
                float d = (at - c).sqrMagnitude;
                if (gap > SnapReach || d >= best) continue;
                best = d;
                origin = piece.Origin;
                facing = piece.Facing;
                found = true;
            }
            return found;
        }

        // ---- input ------------------------------------------------------------------------------

        void Update()
        {
            var mouse = Mouse.current;
            if (_game == null || _rig == null || mouse == null) return;
            var kb = Keyboard.current;
            var screen = mouse.position.ReadValue();
            bool overUI = _overUI != null && _overUI(screen);
            bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            // The camera keeps the wheel and its drags off the UI too.
            _rig.PointerOverUI = overUI;
            var ray = _rig.Camera.ScreenPointToRay(screen);
            HoveredTile = !overUI && _rig.GroundPoint(screen, out var ground) ? WorldMap.ToTile(ground) : (GridPos?)null;
            float underAt = 0f;
            var under = overUI ? null : BuildingUnder(ray, out underAt);

            bool picking = Mode == ToolMode.Select && !overUI;
            Hover(ray, screen, picking ? under : null, underAt, picking);
            // A left-drag pans only from empty floor in Select, so it never steals a click or a box.
            _rig.AllowLeftDragPan = picking && !shift && under == null && _hoverTruck == null && _hoverItem == null && !_hoverSign;

            if (kb != null && !_rig.KeyboardBlocked) Keys(kb, shift, under);

            if (mouse.rightButton.wasPressedThisFrame) _rightPressed = !overUI;
            if (_rightPressed && !mouse.rightButton.isPressed)
            {
                _rightPressed = false;
                // A release that ends an orbit belongs to the camera.
                if (!_rig.RightDragged && Mode != ToolMode.Select) SetMode(ToolMode.Select);
            }

            if (mouse.leftButton.wasPressedThisFrame && !overUI && HoveredTile != null)
            {
                _pressed = true;
                _pressPos = screen;
                _pressTile = HoveredTile.Value;
                _pressShift = shift;
                _runAlongX = null;
                _demolished = null;
            }
            if (_pressed)
            {
                if (mouse.leftButton.isPressed) Drag(under);
                else Release(ray, screen, under);
            }
            ShowGhost(under);
        }

        void LateUpdate()
        {
            // Esc is read after every Update, so UIRoot has judged it against the tool as it was and opens
            // the menu only for an Esc the tool had no use for. One that closed a window is left alone.
            var kb = Keyboard.current;
            if (kb != null && _rig != null && kb.escapeKey.wasPressedThisFrame && !_rig.KeyboardBlocked && !_windowWasOpen) Escape();
            var ui = GameRoot.Instance != null ? GameRoot.Instance.UI : null;
            _windowWasOpen = ui != null && ui.OpenWindowNow != null;
        }

        void Escape()
        {
            if (Mode != ToolMode.Select) SetMode(ToolMode.Select);
            else ClearSelection();
        }

        void Keys(Keyboard kb, bool shift, Entity under)
        {
            if (kb.xKey.wasPressedThisFrame) SetMode(Mode == ToolMode.Demolish ? ToolMode.Select : ToolMode.Demolish);
            if (kb.rKey.wasPressedThisFrame)
            {
                if (Mode == ToolMode.Build || Mode == ToolMode.Move) Turn(!shift);
                else if (Mode != ToolMode.Demolish) Act(under, e => RotateBuilding(e, !shift), () => RotateSelection(!shift));
            }
            if (Mode != ToolMode.Select && Mode != ToolMode.BoxSelect) return;
            if (kb.mKey.wasPressedThisFrame) Act(under, StartMove, StartMoveSelection);
            if (kb.hKey.wasPressedThisFrame)
                Act(under, TogglePause, () => _game.SetPausedGroup(_selection, _selection.Any(e => e.IsPausable && !e.Paused)));
            if (kb.deleteKey.wasPressedThisFrame) Act(under, e => Report(_game.Remove(e.Origin)), DeleteSelection);
        }

        /// <summary>R, M, H and Del act on the building under the pointer, or on the selection when the pointer
        /// is on none or on one of the selection.</summary>
        void Act(Entity under, Action<Entity> one, Action group)
        {
            if (_selection.Count > 0 && (under == null || _selection.Contains(under)))
            {
                if (_selection.Count == 1) one(_selection[0]);
                else group();
            }
            else if (under != null) one(under);
        }

        void Drag(Entity under)
        {
            if (Mode != ToolMode.Demolish || under == null || under == _demolished) return;
            _demolished = under;
            Report(_game.Remove(under.Origin));
        }

        void Release(Ray ray, Vector2 screen, Entity under)
        {
            // A drag that panned the view is not a click.
            if (_rig.LeftDragged || HoveredTile == null) { _pressed = false; return; }
            var tile = HoveredTile.Value;
            bool moved = (screen - _pressPos).magnitude > CameraRig.DragThreshold;
            // The run is read while the drag still counts as one.
            var run = Mode == ToolMode.Build ? Run(tile) : null;
            _pressed = false;
            switch (Mode)
            {
                case ToolMode.Build:
                    foreach (var (origin, facing) in run)
                    {
                        // A run passes over what is already built; a single piece says why it can't go.
                        if (run.Count > 1 && _game.World.At(origin) != null) continue;
                        if (!Report(_game.Place(Building.Id, origin, facing))) break;
                    }
                    break;
                case ToolMode.Move:
                    var moves = HeldAt(tile);
                    var r = moves.Count == 1 ? _game.Relocate(moves[0].Entity, moves[0].Origin, moves[0].Facing) : _game.RelocateGroup(moves);
                    if (Report(r)) SetMode(ToolMode.Select);
                    break;
                case ToolMode.BoxSelect:
                    BoxSelect(_pressTile, tile, _pressShift);
                    break;
                case ToolMode.Select:
                    if (_pressShift && moved) BoxSelect(_pressTile, tile, true);
                    else if (!moved) Click(under, _pressShift);
                    break;
            }
        }

        void Click(Entity under, bool shift)
        {
            if (_hoverTruck != null) { SelectTruck(_hoverTruck); return; }
            if (_hoverItem != null)
            {
                var item = _hoverItem;
                ClearSelection();
                ItemClicked?.Invoke(item);
                return;
            }
            if (_hoverSign) { SignClicked?.Invoke(); return; }
            if (under != null)
            {
                if (shift)
                {
                    var group = _selection.ToList();
                    if (!group.Remove(under)) group.Add(under);
                    SetSelection(group);
                    return;
                }
                Select(under);
                if (under is WorkbenchEntity bench) WorkbenchClicked?.Invoke(bench);
                return;
            }
            var tile = HoveredTile.Value;
            if (!_game.Land.OwnsTile(tile) && _game.Land.IsBuyable(tile.Chunk)) PlotClicked?.Invoke(tile.Chunk);
            else if (!shift) ClearSelection();
        }

        /// <summary>Selects every building in the box; the stock room stays out, as it can't be moved or removed.</summary>
        void BoxSelect(GridPos a, GridPos b, bool add)
        {
            var found = add ? _selection.ToList() : new List<Entity>();
            var seen = new HashSet<Entity>(found);
            for (int x = Math.Min(a.X, b.X); x <= Math.Max(a.X, b.X); x++)
                for (int y = Math.Min(a.Y, b.Y); y <= Math.Max(a.Y, b.Y); y++)
                {
                    var e = _game.World.At(new GridPos(x, y));
                    if (e != null && !(e is StockRoomEntity) && seen.Add(e)) found.Add(e);
                }
            SetSelection(found);
        }

        // ---- pointer picks ----------------------------------------------------------------------

        /// <summary>The building the ray meets first, and how far along the ray. It is marched down from roof
        /// height, so a tall machine is hit on its side and not only at its foot.</summary>
        Entity BuildingUnder(Ray ray, out float distance)
        {
            distance = 0f;
            if (ray.direction.y > -0.01f) return null;
            for (float y = Mathf.Min(MaxTop, ray.origin.y); y >= 0f; y -= 0.1f)
            {
                distance = (ray.origin.y - y) / -ray.direction.y;
                var e = _game.World.At(WorldMap.ToTile(ray.GetPoint(distance)));
                if (e == null) continue;
                var view = _views.ViewOf(e);
                if (y <= (view != null ? view.TopHeight : 1f)) return e;
            }
            return null;
        }

        /// <summary>Hovers in Select: trucks light up, belt items, the sign and buildings get their tooltips.
        /// Each hover is raised every frame, to follow the pointer, and ended once.</summary>
        void Hover(Ray ray, Vector2 screen, Entity building, float buildingAt, bool picks)
        {
            var root = GameRoot.Instance;
            var trucks = root != null ? root.Trucks : null;
            var items = root != null ? root.Items : null;
            Truck truck = picks && trucks != null ? trucks.Pick(ray) : null;
            string item = null;
            Vector3 at = default;
            if (picks && truck == null && items != null) items.Pick(ray, out item, out at);
            // The sign wins over a building only in front of it: with the view turned round it stands behind them.
            bool sign = picks && truck == null && item == null && HitsSign(ray, out float signAt) && (building == null || signAt < buildingAt);
            // A held button shows no building tooltip.
            if (truck != null || item != null || sign || _pressed) building = null;

            if (truck != _hoverTruck)
            {
                if (_hoverTruck != null && _hoverTruck != SelectedTruck) _hoverTruck.SetHighlight(false);
                if (truck != null) truck.SetHighlight(true);
                _hoverTruck = truck;
            }
            if (items != null) items.Hover = item != null ? at : (Vector3?)null;
            if (item != null || _hoverItem != null) ItemHovered?.Invoke(item, screen);
            _hoverItem = item;
            if (sign || _hoverSign) SignHovered?.Invoke(sign, screen);
            _hoverSign = sign;
            if (building != null || _hoverBuilding != null) BuildingHovered?.Invoke(building, screen);
            _hoverBuilding = building;
        }

        /// <summary>Whether the ray meets the company sign's board, through the BoxCollider it carries for this.</summary>
        bool HitsSign(Ray ray, out float distance)
        {
            distance = 0f;
            if (_sign == null && Time.unscaledTime >= _signSearchAt)
            {
                _sign = FindFirstObjectByType<SignText>();
                _signSearchAt = Time.unscaledTime + 1f;
            }
            var box = _sign != null ? _sign.GetComponent<BoxCollider>() : null;
            if (box == null) return false;
            // In the collider's own space the board is an axis-aligned box round its centre.
            var o = _sign.transform.InverseTransformPoint(ray.origin) - box.center;
            var d = _sign.transform.InverseTransformDirection(ray.direction);
            var half = box.size * 0.5f;
            float near = 0f, far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-6f)
                {
                    if (Mathf.Abs(o[axis]) > half[axis]) return false;
                    continue;
                }
                float t0 = (-half[axis] - o[axis]) / d[axis], t1 = (half[axis] - o[axis]) / d[axis];
                near = Mathf.Max(near, Mathf.Min(t0, t1));
                far = Mathf.Min(far, Mathf.Max(t0, t1));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }

        // ---- the ghost --------------------------------------------------------------------------

        /// <summary>Gathers what the tool would do with the pointer where it is, and redraws the ghost only when
        /// that has changed.</summary>
        void ShowGhost(Entity under)
        {
            _pieces.Clear();
            _box = null;
            _doomed = null;
            if (HoveredTile is GridPos tile)
            {
                if (Mode == ToolMode.Build)
                    foreach (var (origin, facing) in Run(tile))
                        _pieces.Add((Building, origin, facing, _game.CheckSite(Building, origin, facing, null).Ok ? ValidColor : InvalidColor));
                else if (Mode == ToolMode.Move)
                {
                    var leaving = _held.Select(p => p.Entity).ToList();
                    foreach (var p in HeldAt(tile))
                        _pieces.Add((p.Entity.Def, p.Origin, p.Facing, _game.CheckSite(p.Entity.Def, p.Origin, p.Facing, leaving).Ok ? ValidColor : InvalidColor));
                }
                else if (Mode == ToolMode.Demolish) _doomed = under;
                if (_pressed && (Mode == ToolMode.BoxSelect || (Mode == ToolMode.Select && _pressShift))) _box = (_pressTile, tile);
            }

            var key = new HashCode();
            foreach (var p in _pieces) { key.Add(p.Def.Id); key.Add(p.Origin); key.Add(p.Facing); key.Add(p.Color); }
            key.Add(_box);
            key.Add(_doomed != null ? _doomed.Id : 0);
            int k = key.ToHashCode();
            if (k == _ghostKey) return;
            ClearGhost();
            _ghostKey = k;
            if (_pieces.Count == 0 && _box == null && _doomed == null) return;

            _ghost = new GameObject("Ghost").transform;
            _ghost.SetParent(transform, false);
            foreach (var p in _pieces) DrawPiece(p.Def, p.Origin, p.Facing, p.Color);
            if (_box is (GridPos a, GridPos b))
            {
                int w = Math.Abs(a.X - b.X) + 1, h = Math.Abs(a.Y - b.Y) + 1;
                var centre = new Vector3(Math.Min(a.X, b.X) + w / 2f, 0.03f, Math.Min(a.Y, b.Y) + h / 2f);
                Tint(Palette.Box("Box", _ghost, centre, new Vector3(w, 0.04f, h), BoxColor), BoxColor, 0.25f);
            }
            if (_doomed != null)
            {
                // A red hood over the building, a little larger and taller than it.
                var view = _views.ViewOf(_doomed);
                float top = (view != null ? view.TopHeight : 1f) + 0.1f;
                var size = WorldMap.FootprintSize(_doomed.Def, _doomed.Facing);
                var centre = WorldMap.FootprintCenter(_doomed.Def, _doomed.Origin, _doomed.Facing) + Vector3.up * (top / 2f);
                Tint(Palette.Box("Doomed", _ghost, centre, new Vector3(size.x + 0.1f, top, size.z + 0.1f), InvalidColor), InvalidColor, 0.3f);
            }
        }

        /// <summary>A see-through footprint, with green arrows into its input ports and orange ones out of its
        /// outputs; a building without ports gets one arrow the way it faces.</summary>
        void DrawPiece(BuildingDef def, GridPos origin, Direction facing, uint color)
        {
            var size = WorldMap.FootprintSize(def, facing);
            var centre = WorldMap.FootprintCenter(def, origin, facing);
            Tint(Palette.Box("Ghost " + def.Id, _ghost, centre + Vector3.up * (GhostHeight / 2f),
                new Vector3(size.x - 0.08f, GhostHeight, size.z - 0.08f), color), color, 0.35f);
            bool any = false;
            foreach (var port in Ports.Placed(def, origin, facing))
            {
                any = true;
                // On the tile outside the port, where its belt goes: inputs point in, outputs point out.
                var at = WorldMap.TileCenter(port.Tile) + WorldMap.Dir(port.Side) * 0.75f + Vector3.up * 0.06f;
                Arrow(at, port.IsOutput ? port.Side : port.Side.Opposite(), port.IsOutput ? OutColor : InColor);
            }
            if (!any) Arrow(centre + Vector3.up * (GhostHeight + 0.02f), facing, 0xFFFFFF);
        }

        void Arrow(Vector3 at, Direction way, uint color)
        {
            var arrow = Palette.ArrowMarker("Arrow", _ghost, 0f, 0.5f);
            arrow.transform.position = at;
            arrow.transform.rotation = Quaternion.LookRotation(WorldMap.Dir(way));
            Tint(arrow, color, 0.9f);
        }

        static void Tint(GameObject go, uint color, float alpha)
        {
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = Palette.Ghost(color, alpha);
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        void ClearGhost()
        {
            if (_ghost != null) Destroy(_ghost.gameObject);
            _ghost = null;
            _ghostKey = 0;
        }
    }
}
