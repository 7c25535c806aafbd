/*
 * Builds and refreshes the scene objects that draw one sim entity, with subclasses for belts,
 * inserters, workbenches, loading docks and storage crates. Init stores the game and entity and
 * calls Rebuild, which replaces the Body child, places the root at the footprint center, turns
 * Body by the facing, and calls the virtual Build to add a model or placeholder boxes under Body.
 * Once Build returns, Rebuild caches Body's renderers for highlighting and for measuring
 * TopHeight. Subclasses with Animates true read sim state again on each Animate call and rebuild
 * their child meshes only when the item they show changes.
 */
using UnityEngine;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Logistics;

namespace CircuitTycoon.Game.View
{
    /// One sim entity's visual. The root sits at the footprint center with Y
    /// rotation from Facing. Meshes do not know game rotation.
    public class EntityView : MonoBehaviour
    {
        /// <summary>
        /// Set by Init before the first Rebuild; subclasses read it for item colors and for world
        /// lookups.
        /// </summary>
        protected GameState Game;
        public Entity Entity { get; private set; }
        protected Transform Body;
        /// <summary>
        /// Starts empty so that SetHighlight before the first Rebuild loops over nothing.
        /// </summary>
        Renderer[] _renderers = new Renderer[0];
        /// <summary>
        /// Remembered so that Rebuild can tint the freshly built renderers again.
        /// </summary>
        bool _highlighted;

        // How far the top of the model rises above the root: the highest renderer
        // bound, at least 0.2 once built.
        public float TopHeight { get; private set; } = 1f;

        /// <summary>
        /// Must run before anything else is used, because Rebuild and every Build read Entity and
        /// Game.
        /// </summary>
        public void Init(GameState game, Entity entity)
        {
            Game = game;
            Entity = entity;
            Rebuild();
        }

        public void Rebuild()
        {
            // Destroy is deferred to the end of the frame, so the old body's renderers would still
            // be found below; renderers are therefore collected from the new Body alone.
            if (Body != null) Destroy(Body.gameObject);
            Body = new GameObject("Body").transform;
            Body.SetParent(transform, false);
            // The position is recomputed on every rebuild, so a changed origin or facing moves the
            // view.
            transform.position = WorldMap.FootprintCenter(Entity.Def, Entity.Origin, Entity.Facing);
            // Yaw is applied to Body and not to the root, so Build places its pieces in unrotated
            // local space where +Z is the facing direction.
            Body.localRotation = Quaternion.Euler(0f, WorldMap.Yaw(Entity.Facing), 0f);
            Build();
            // Anything Build creates is captured here, including items that a subclass's Animate
            // shows during Build. Renderers added by a later Animate are not in this list, so they
            // get no tint.
            _renderers = Body.GetComponentsInChildren<Renderer>();
            float top = 0.2f;
            // Heights are measured from the root's world Y, with a floor of 0.2. Example: a
            // renderer whose bounds top is 1.3 above the root gives 1.3, while a flat deck topping
            // out at 0.1 still gives 0.2.
            foreach (var r in _renderers) top = Mathf.Max(top, r.bounds.max.y - transform.position.y);
            TopHeight = top;
            // The old property blocks sat on the destroyed renderers, so the tint has to be set
            // again on the new ones.
            if (_highlighted) SetHighlight(true);
        }

        /// <summary>
        /// Footprint in tiles: X is Width, Z is Height and Y is fixed at 1. Placeholders use it to
        /// scale boxes for wider buildings.
        /// </summary>
        protected Vector3 LocalSize => new Vector3(Entity.Def.Width, 1f, Entity.Def.Height);

        // Instantiate the model for id if present. Caller adds the pieces.
        protected GameObject TryModel(string id) => ModelLibrary.Instantiate(id, Body);

        // The def's model when there is one, else placeholder boxes.
        protected virtual void Build()
        {
            var def = Entity.Def;
            var sz = LocalSize;
            // TryModel adds the model under Body as a side effect, so a non-null result means the
            // model stays and no placeholder is built.
            if (TryModel(def.Id) != null)
            {
                // A model carries its own tops; the belt on the deck is ours.
                if (def.Kind == BuildingKind.DroneTower)
                {
                    // Only DroneTower models get extra tread pieces. Every other kind returns with
                    // the model alone.
                    BeltTread.Straight(Body, -0.5f, -0.5f, -0.14f);
                    BeltTread.Straight(Body, 0.5f, -0.5f, -0.14f);
                }
                return;
            }
            switch (def.Kind)
            {
                case BuildingKind.Machine:
                    // Bench top on four legs, with a board and an iron.
                    Palette.Box("Top", Body, new Vector3(0f, 0.42f, 0f),
                                new Vector3(sz.x * 0.95f, 0.08f, 0.9f), def.Color);
                    // The legs sit at fixed positions while the top scales with width. With Width
                    // 2 the top spans ±0.95, so legs at ±0.85 fall under it.
                    foreach (float lx in new[] { -0.85f, 0.85f })
                    foreach (float lz in new[] { -0.35f, 0.35f })
                        Palette.Box("Leg", Body, new Vector3(lx, 0.2f, lz),
                                    new Vector3(0.08f, 0.4f, 0.08f), Palette.Shade(def.Color, 0.6f));
                    Palette.Box("Board", Body, new Vector3(-0.3f, 0.48f, 0f),
                                new Vector3(0.45f, 0.03f, 0.32f), 0x2E7D32);
                    Palette.Box("Iron", Body, new Vector3(0.5f, 0.5f, 0.15f),
                                new Vector3(0.08f, 0.08f, 0.35f), 0x9E9E9E);
                    break;

                case BuildingKind.LoadingDock:
                    Palette.Box("Platform", Body, new Vector3(0f, 0.15f, 0f),
                                new Vector3(0.95f, 0.3f, 0.95f), def.Color);
                    Palette.Box("Crate", Body, new Vector3(-0.15f, 0.42f, -0.15f),
                                new Vector3(0.4f, 0.25f, 0.4f), 0xBCAAA4);
                    // The platform is 0.3 tall and centered at 0.15, so its top is at 0.30 and the
                    // arrow at 0.31 lies just above it.
                    Arrow(0.31f, 0xFFD54F);
                    break;

                case BuildingKind.StorageContainer:
                    Palette.Box("Base", Body, new Vector3(0f, 0.2f, 0f),
                                new Vector3(0.95f, 0.4f, 0.95f), def.Color);
                    // The base's top is at 0.2 + 0.2 = 0.4, so the slot at 0.41 rests on it.
                    Palette.Box("Slot", Body, new Vector3(0f, 0.41f, 0f),
                                new Vector3(0.6f, 0.02f, 0.6f), 0x004D40);
                    // Sign standing above the base.
                    Palette.Box("Sign", Body, new Vector3(0f, 0.75f, 0.42f),
                                new Vector3(0.5f, 0.35f, 0.04f), 0xFFD54F);
                    break;

                case BuildingKind.DroneTower:
                    Palette.Box("Bed", Body, new Vector3(0f, 0.05f, 0f),
                                new Vector3(sz.x * 0.98f, 0.1f, 0.98f), 0x424242);
                    Palette.Box("Housing", Body, new Vector3(0f, 0.3f, 0.1f),
                                new Vector3(sz.x * 0.9f, 0.35f, 0.5f), def.Color);
                    // The bed's top is at 0.1, so both arrows at y 0.12 lie on the bed, one on
                    // each side at x ±0.6.
                    Arrow(0.12f, 0xB0BEC5, -0.6f);
                    Arrow(0.12f, 0xB0BEC5, 0.6f);
                    break;

                default:
                    // A box 0.9 tall centered at 0.45 rests on y 0.
                    Palette.Box("Box", Body, new Vector3(0f, 0.45f, 0f),
                                new Vector3(sz.x * 0.94f, 0.9f, sz.z * 0.94f), def.Color);
                    break;
            }
        }

        /// <summary>
        /// The x argument shifts the whole arrow sideways, and y is the height of the pieces'
        /// centers. The pieces are children of Body, so the arrow turns with the facing.
        /// </summary>
        protected void Arrow(float y, uint color, float x = 0f)
        {
            // Stem pointing along local +Z and a small head, all one color.
            var stem = Palette.Box("Arrow", Body, new Vector3(x, y, 0.05f),
                                   new Vector3(0.1f, 0.02f, 0.4f), color);
            var l = Palette.Box("ArrowL", Body, new Vector3(x - 0.09f, y, 0.15f),
                                new Vector3(0.06f, 0.02f, 0.22f), color);
            var r = Palette.Box("ArrowR", Body, new Vector3(x + 0.09f, y, 0.15f),
                                new Vector3(0.06f, 0.02f, 0.22f), color);
            l.transform.localRotation = Quaternion.Euler(0f, 40f, 0f);
            r.transform.localRotation = Quaternion.Euler(0f, -40f, 0f);
            stem.name = "Arrow";
        }

        /// <summary>
        /// Tints each material slot through a property block and leaves the shared materials alone.
        /// Turning the tint off clears each slot's block with null. Only renderers cached by the
        /// last Rebuild are affected.
        /// </summary>
        public void SetHighlight(bool on)
        {
            _highlighted = on;
            var tint = new Color(1f, 0.92f, 0.4f);
            foreach (var r in _renderers)
            {
                // Unity compares a destroyed renderer equal to null, so renderers destroyed after
                // caching are skipped.
                if (r == null) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!on || mats[i] == null) { r.SetPropertyBlock(null, i); continue; }
                    var block = new MaterialPropertyBlock();
                    // Materials without _BaseColor blend from white. The blend is 45% toward the
                    // tint: pure blue (0,0,1) becomes (0.45, 0.414, 0.73).
                    var baseCol = mats[i].HasProperty("_BaseColor") ? mats[i].GetColor("_BaseColor") : Color.white;
                    block.SetColor("_BaseColor", Color.Lerp(baseCol, tint, 0.45f));
                    r.SetPropertyBlock(block, i);
                }
            }
        }

        // True for views that move or blink.
        public virtual bool Animates => false;
        /// <summary>
        /// The base class does nothing. EntityViews calls this every LateUpdate, but only for views
        /// whose Animates was true when they were added.
        /// </summary>
        public virtual void Animate() { }
    }

    /// A belt tile: flat deck with two rails and an arrow showing flow.
    public sealed class BeltView : EntityView
    {
        /// <summary>
        /// The cast holds because EntityViews creates a BeltView only for a BeltEntity.
        /// </summary>
        BeltEntity Belt => (BeltEntity)Entity;
        /// <summary>
        /// Null means the belt was built straight or underground.
        /// </summary>
        Direction? _builtCurve;           // the shape the meshes were made for

        /// <summary>
        /// EntityViews polls this after belts are rebuilt and rebuilds only the views whose curve
        /// source has moved away from the built one.
        /// </summary>
        public bool ShapeChanged => Belt.CurveFrom != _builtCurve;

        protected override void Build()
        {
            var belt = Belt;
            // This is recorded before branching, so ShapeChanged reflects this build whichever
            // branch below runs.
            _builtCurve = belt.CurveFrom;
            if (belt.Def.Kind == BuildingKind.UndergroundBelt)
            {
                bool exit = belt.IsExit;
                // The model when present, with the tread through its open half.
                if (TryModel(exit ? "underground_exit" : "underground_entrance") != null)
                {
                    BeltTread.Straight(Body, 0f, exit ? 0.06f : -0.5f, exit ? 0.5f : -0.06f);
                    // The red marker is made only during Build, so it goes away only when this
                    // view is rebuilt.
                    if (belt.Partner == null)   // no partner yet
                        Palette.Box("Unpaired", Body, new Vector3(0f, 0.5f, exit ? -0.22f : 0.22f),
                                    new Vector3(0.18f, 0.06f, 0.18f), 0xE53935);
                    return;
                }
                Palette.Box("Bed", Body, new Vector3(0f, 0.04f, 0f),
                            new Vector3(0.96f, 0.08f, 0.96f), 0x424242);
                // The hood sits toward −Z for an exit and toward +Z for an entrance.
                Palette.Box("Hood", Body, new Vector3(0f, 0.22f, exit ? -0.22f : 0.22f),
                            new Vector3(0.96f, 0.36f, 0.52f), Entity.Def.Color);
                if (belt.Partner == null)   // no partner yet
                    Palette.Box("Unpaired", Body, new Vector3(0f, 0.45f, exit ? -0.22f : 0.22f),
                                new Vector3(0.2f, 0.06f, 0.2f), 0xE53935);
                Arrow(0.085f, 0x9E9E9E);
            }
            else if (belt.CurveFrom.HasValue)
            {
                // Flow coming in from the clockwise neighbor turns left.
                bool leftTurn = belt.CurveFrom.Value == belt.Facing.Clockwise();
                // When no curve model exists, the arcs are built from meshes. In both cases the
                // curved tread is added afterward.
                if (TryModel(leftTurn ? "belt_curve_left" : "belt_curve_right") == null)
                    BuildCurve(leftTurn);
                BeltTread.Curve(Body, leftTurn);
            }
            else if (TryModel("belt") != null)
            {
                BeltTread.Straight(Body);
            }
            else
            {
                Palette.Box("Bed", Body, new Vector3(0f, 0.04f, 0f),
                            new Vector3(0.96f, 0.08f, 1f), Entity.Def.Color);
                Palette.Box("RailL", Body, new Vector3(-0.47f, 0.07f, 0f),
                            new Vector3(0.04f, 0.06f, 1f), 0xFFC107);
                Palette.Box("RailR", Body, new Vector3(0.47f, 0.07f, 0f),
                            new Vector3(0.04f, 0.06f, 1f), 0xFFC107);
                Arrow(0.085f, 0x616161);
            }
        }

        // Curved belt: concentric arc pieces around the inner corner, mirrored on X
        // for right turns.
        void BuildCurve(bool leftTurn)
        {
            // The pivot lies on the z = 0.5 edge: at x −0.5 for a left turn and x 0.5 for a right
            // turn.
            var pivot = new Vector3(leftTurn ? -0.5f : 0.5f, 0f, 0.5f);

            // The radii are measured in tiles from the pivot. The bed spans 0.02–0.98 and a thin
            // rail runs along each edge. The mirror flag flips the arc for right turns.
            ArcPiece("Bed", pivot, 0.0200f, 0.9800f, 0f, 0.08f, Entity.Def.Color, !leftTurn);
            ArcPiece("RailInner", pivot, 0.0100f, 0.0500f, 0.04f, 0.1f, 0xFFC107, !leftTurn);
            ArcPiece("RailOuter", pivot, 0.9500f, 0.9900f, 0.04f, 0.1f, 0xFFC107, !leftTurn);

            // Flow arrow along the arc, pointing the way around.
            float m = leftTurn ? 1f : -1f;
            var holder = new GameObject("ArrowHolder").transform;
            holder.SetParent(Body, false);
            // 0.3536 is 0.5·sin 45°, which puts the arrow at radius 0.5, halfway around the
            // quarter arc. For a left turn it lands at (−0.146, 0, 0.146).
            holder.localPosition = pivot + new Vector3(m * 0.3536f, 0f, -0.3536f);
            // The 45° yaw keeps the arrow tangent to the arc at that point.
            holder.localRotation = Quaternion.Euler(0f, 45f * m, 0f);
            Palette.Box("Arrow", holder, new Vector3(0f, 0.085f, -0.05f),
                        new Vector3(0.1f, 0.02f, 0.3f), 0x616161);
            var l = Palette.Box("ArrowL", holder, new Vector3(-0.08f, 0.085f, 0.04f),
                                new Vector3(0.06f, 0.02f, 0.2f), 0x616161);
            var r = Palette.Box("ArrowR", holder, new Vector3(0.08f, 0.085f, 0.04f),
                                new Vector3(0.06f, 0.02f, 0.2f), 0x616161);
            l.transform.localRotation = Quaternion.Euler(0f, 40f, 0f);
            r.transform.localRotation = Quaternion.Euler(0f, -40f, 0f);
        }

        void ArcPiece(string name, Vector3 pivot, float rIn, float rOut,
                      float y0, float y1, uint color, bool mirror)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Body, false);
            go.transform.localPosition = pivot;
            go.AddComponent<MeshFilter>().sharedMesh = Palette.Arc(rIn, rOut, y0, y1, mirror);
            go.AddComponent<MeshRenderer>().sharedMaterial = Palette.Solid(color);
        }
    }

    /// Inserter: pivot swings the arm between pickup and drop, with the held
    /// item in the gripper while carrying.
    public sealed class InserterView : EntityView
    {
        /// <summary>
        /// Pivot joint whose rotation Animate sets each frame.
        /// </summary>
        Transform _pivot;
        /// <summary>
        /// The pivot's rotation relative to Body when built. Animate composes it so that a model's
        /// own pivot pose is kept.
        /// </summary>
        Quaternion _pivotRest;
        /// <summary>
        /// The pivot's position in Body space, used to place the held item.
        /// </summary>
        Vector3 _pivotInBody;
        /// <summary>
        /// How far below the pivot the gripper bottom sits: −0.2 with a model, −0.12 for the
        /// placeholder claw.
        /// </summary>
        float _clawBottom;
        Transform _held;
        string _heldItem;

        public override bool Animates => true;

        protected override void Build()
        {
            var model = TryModel(Entity.Def.Id);
            _pivot = model != null ? ModelLibrary.FindDeep(model.transform, "Pivot") : null;
            _clawBottom = -0.2f;
            if (_pivot == null)
            {
                // Placeholder: rebuild from boxes if there is no model with a pivot.
                if (model != null) Destroy(model);
                Palette.Box("Base", Body, new Vector3(0f, 0.06f, 0f),
                            new Vector3(0.5f, 0.12f, 0.5f), 0x37474F);
                Palette.Box("Post", Body, new Vector3(0f, 0.25f, 0f),
                            new Vector3(0.12f, 0.3f, 0.12f), Entity.Def.Color);
                _pivot = new GameObject("Pivot").transform;
                _pivot.SetParent(Body, false);
                _pivot.localPosition = new Vector3(0f, 0.4f, 0f);
                Palette.Box("Arm", _pivot, new Vector3(0f, 0f, 0.42f),
                            new Vector3(0.08f, 0.06f, 0.84f), Entity.Def.Color);
                Palette.Box("Claw", _pivot, new Vector3(0f, -0.06f, 0.84f),
                            new Vector3(0.16f, 0.12f, 0.06f), 0x616161);
                _clawBottom = -0.12f;
            }
            // Captured before any arm rotation is applied.
            _pivotRest = Quaternion.Inverse(Body.rotation) * _pivot.rotation;
            _pivotInBody = Body.InverseTransformPoint(_pivot.position);
            _held = new GameObject("Held").transform;
            _held.SetParent(Body, false);
            _heldItem = null;
            // Called here so that the arm pose and held item are right on the first frame.
            Animate();
        }

        public override void Animate()
        {
            var ins = (Inserter)Entity;
            // ArmPosition 0 gives a yaw of 180°, so the arm points along local −Z. At 1 it points
            // along +Z, and at 0.5 the yaw is 90°.
            var arm = Quaternion.Euler(0f, 180f - 180f * ins.ArmPosition, 0f);
            // The world rotation is Body's rotation, then the swing, then the pose the pivot had
            // when built.
            _pivot.rotation = Body.rotation * arm * _pivotRest;
            // The claw point relative to the pivot, in body space.
            _held.localPosition = _pivotInBody + arm * new Vector3(0f, _clawBottom, 0.84f);
            _held.localRotation = arm;

            bool hasItem = ins.Held != null;
            _held.gameObject.SetActive(hasItem);
            // Children are rebuilt only when the item id changes. When nothing is held, _held is
            // only hidden, so the same item coming back reuses its children.
            if (hasItem && ins.Held != _heldItem) ShowHeld(ins.Held);
        }

        void ShowHeld(string item)
        {
            _heldItem = item;
            for (int i = _held.childCount - 1; i >= 0; i--) Destroy(_held.GetChild(i).gameObject);

            var model = ModelLibrary.Instantiate("item_" + item, _held);
            if (model == null)
            {
                // A 0.16 cube centered at −0.08 has its top at 0, so it hangs below the claw
                // point.
                Palette.Box("HeldCube", _held, new Vector3(0f, -0.08f, 0f),
                            new Vector3(0.16f, 0.16f, 0.16f), Game.Content.Item(item).Color);
                return;
            }
            // Rest on the gripper bottom: move the asset down by its own top so it
            // keeps its pose.
            float top = ModelLibrary.TopOf(model);
            model.transform.localPosition += Vector3.down * top;
            // Shadow casting is forced on for the held item's renderers.
            foreach (var r in model.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    /// Workbench: the board on the pad while the staff works a recipe.
    public sealed class WorkbenchView : EntityView
    {
        Transform _item;
        string _itemId;

        public override bool Animates => true;

        /// <summary>
        /// The cast holds because EntityViews creates a WorkbenchView only for a WorkbenchEntity.
        /// </summary>
        WorkbenchEntity Bench => (WorkbenchEntity)Entity;

        protected override void Build()
        {
            // The base class draws the bench itself, either a model or placeholder boxes.
            base.Build();
            _item = new GameObject("BoardOnBench").transform;
            _item.SetParent(Body, false);
            // Fixed point on the bench top where the item is shown.
            _item.localPosition = new Vector3(-0.2f, 0.785f, -0.12f);
            _itemId = null;
            Animate();
        }

        public override void Animate()
        {
            var wb = Bench;
            // The item shows only while staff are working and a recipe is set.
            bool hasItem = wb.StaffWorking && wb.StaffRecipe != null;
            _item.gameObject.SetActive(hasItem);
            if (!hasItem) return;
            // Only the recipe's first output is shown.
            string id = wb.StaffRecipe.Outputs[0].Item;
            if (id == _itemId) return;
            _itemId = id;
            // Old children are destroyed before the new item model is added.
            for (int i = _item.childCount - 1; i >= 0; i--) Destroy(_item.GetChild(i).gameObject);
            if (ModelLibrary.Instantiate("item_" + id, _item) == null)
                Palette.Box("Board", _item, new Vector3(0f, 0.02f, 0f),
                            new Vector3(0.3f, 0.04f, 0.22f), Game.Content.Item(id).Color);
        }
    }

    /// Loading dock: the lamp blinks while paused, is off when empty, shows ready
    /// when a belt outside the wall can take a lane's stock, and waiting otherwise.
    public sealed class DockView : EntityView
    {
        SignalLamp _lamp;

        public override bool Animates => true;

        protected override void Build()
        {
            base.Build();
            // The lamp is looked up on the built body. If none is found, Animate returns at once.
            _lamp = SignalLamp.Find(Body.gameObject);
            Animate();
        }

        public override void Animate()
        {
            if (_lamp == null) return;
            var dock = (LoadingDock)Entity;
            if (dock.Paused)
            {
                // Alternates between states 1 and −1 every half second of unscaled time, so it
                // keeps blinking while Time.timeScale is zero.
                _lamp.Show(Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f ? 1 : -1);
                return;
            }
            if (!dock.HasAnyItem) { _lamp.Show(0); return; }
            // Fed needs a belt on the tile in front of the origin, along the facing, and the dock
            // standing at the outside wall.
            bool fed = Game.World.At<BeltEntity>(Entity.Origin + Entity.Facing.Offset()) != null
                       && Game.IsAtOutsideWall(Entity);
            bool ready = false;
            // Checks lanes 0 and 1 and stops at the first lane whose item has stock.
            for (int l = 0; l < 2 && !ready; l++)
            {
                string item = dock.ItemForLane(l);
                ready = item != null && dock.Count(item) > 0;
            }
            // State 2 needs both conditions. Any other stocked case shows state 1.
            _lamp.Show(fed && ready ? 2 : 1);
        }
    }

    /// Storage crate: a fill gauge inside the crate whose color is the commonest
    /// item and whose height is the fill - the same read a container gives.
    public sealed class StorageView : EntityView
    {
        /// <summary>
        /// Gauge placement in Body space. GaugeZ −0.492 lies 0.022 beyond the placeholder box's −Z
        /// face at −0.47.
        /// </summary>
        const float GaugeX = 0.27f;
        const float GaugeZ = -0.492f;
        const float GaugeBottom = 0.15f;
        const float GaugeHeight = 0.6f;

        Transform _gauge;
        Renderer _gaugeRenderer;
        string _gaugeItem;

        public override bool Animates => true;

        protected override void Build()
        {
            if (TryModel(Entity.Def.Id) == null)
                Palette.Box("Container", Body, new Vector3(0f, 0.45f, 0f),
                            new Vector3(0.94f, 0.86f, 0.94f), Entity.Def.Color);
            // Starts white and flat. Animate sets its height and its material.
            _gauge = Palette.Box("Gauge", Body, new Vector3(GaugeX, GaugeBottom, GaugeZ),
                                 new Vector3(0.06f, 0.01f, 0.012f), 0xFFFFFF).transform;
            _gaugeRenderer = _gauge.GetComponent<Renderer>();
            _gaugeItem = null;
            Animate();
        }

        public override void Animate()
        {
            var storage = (StorageCrate)Entity;
            // The gauge is hidden when the crate is empty.
            _gauge.gameObject.SetActive(storage.Total > 0);
            if (storage.Total == 0) return;
            // Example: a FillFraction of 0.5 gives 0.3. The 0.02 floor keeps a nearly empty
            // crate's gauge visible.
            float height = Mathf.Max(0.02f, GaugeHeight * storage.FillFraction);
            _gauge.localScale = new Vector3(0.06f, height, 0.012f);
            // The bottom stays at GaugeBottom: with height 0.3 the center is at 0.15 + 0.15 =
            // 0.30.
            _gauge.localPosition = new Vector3(GaugeX, GaugeBottom + height / 2f, GaugeZ);
            string item = storage.MostCommon;
            // The material is swapped only when the commonest item changes.
            if (item != _gaugeItem)
            {
                _gaugeItem = item;
                _gaugeRenderer.sharedMaterial = Palette.Solid(Game.Content.Item(item).Color);
            }
        }
    }
}
