/*
 * Runs a first-person walk over the plant. Enter takes over the rig's camera, switches off the
 * build controller and locks the cursor, and Exit gives all of these back. While active, Update
 * reads mouse look and WASD or arrow-key movement each frame, then moves the ground position one
 * axis at a time against Blocked. It then integrates jumps and falls toward Support, places the
 * camera through Apply and names the entity ahead with FindTarget. Horizontal position is kept in
 * _position, while height is kept in _feet and _climb.
 */
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CircuitTycoon.Game.Input
{
    /// <summary>
    /// Enter forces the build controller back to Select, so no other tool stays armed while
    /// walking.
    /// </summary>
    public enum ToolMode { Select, Build, Demolish, Move, BoxSelect }

    /// <summary>
    /// A first-person walk through the plant, out of the same <see cref="GameState"/>, naming what is in
    /// front of you.
    /// </summary>
    public sealed partial class WalkMode : MonoBehaviour
    {
        public bool Active { get; private set; }
        public Vector3 Position => _position;
        /// <summary>
        /// Set each frame by FindTarget. It holds the entity name, plus a second line for a
        /// machine's first recipe output or a workbench's assembler, or null when nothing is in
        /// reach.
        /// </summary>
        public string LookingAt { get; private set; }

        const float EyeHeight = 1.45f;
        const float WalkSpeed = 2.6f;
        const float RunSpeed = 5.5f;
        const float Radius = 0.22f;         // stops you standing through the machines
        const float LookSensitivity = 0.12f;
        const float WalkFov = 70f;
        const float WalkNearClip = 0.05f;
        const float ReachDistance = 4f;

        /// <summary>
        /// A jump starts at sqrt(2 × 18 × 1.1), about 6.29 units per second, which slows to zero
        /// exactly JumpHeight up.
        /// </summary>
        const float Gravity = 18f;
        const float JumpHeight = 1.1f;
        const float StepHeight = 0.35f;

        GameState _game;
        CameraRig _rig;
        BuildController _build;
        Vector3 _position;          // ground position of the head
        float _yaw;
        float _pitch;
        float _bob;
        /// <summary>
        /// Height of the feet above ground, added to EyeHeight when placing the camera.
        /// </summary>
        float _feet;
        float _climb;               // vertical speed, while climbing or falling
        float _savedFov;
        float _savedNear;

        const float WallThickness = 0.32f;

        /// <summary>
        /// Create only wires references; the walk stays inactive until Enter is called.
        /// </summary>
        public static WalkMode Create(GameState game, CameraRig rig, BuildController build, Transform parent)
        {
            var go = new GameObject("WalkMode");
            go.transform.SetParent(parent, false);
            var w = go.AddComponent<WalkMode>();
            w._game = game;
            w._rig = rig;
            w._build = build;
            return w;
        }

        /// <summary>Steps off; a spot on the map that isn't a machine is preferred when there is one.</summary>
        public void Enter(Vector3 spot)
        {
            // The guard keeps a second Enter from overwriting the saved camera settings with the
            // walk values.
            if (Active || _rig == null) return;
            Active = true;
            // Height is dropped so _position stays on the ground plane; movement only changes x
            // and z.
            _position = FreeSpotNear(new Vector3(spot.x, 0, spot.z));
            _yaw = _rig.Yaw;
            // Positive pitch tilts the camera down, so the walk starts looking slightly at the
            // floor.
            _pitch = 8f;
            _feet = 0f;
            _climb = 0f;
            var cam = _rig.Camera;
            _savedFov = cam.fieldOfView;
            _savedNear = cam.nearClipPlane;
            cam.fieldOfView = WalkFov;
            cam.nearClipPlane = WalkNearClip;
            _rig.Suspended = true;
            if (_build != null)
            {
                _build.SetMode(ToolMode.Select);
                _build.SetSelection(null);
                _build.enabled = false;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Apply runs now so the camera moves to eye level at once rather than on the next
            // Update.
            Apply();
        }

        /// <summary>Back to the map.</summary>
        public void Exit()
        {
            if (!Active) return;
            Active = false;
            LookingAt = null;
            var cam = _rig != null ? _rig.Camera : null;
            if (cam != null)
            {
                cam.fieldOfView = _savedFov;
                cam.nearClipPlane = _savedNear;
            }
            if (_rig != null) _rig.Suspended = false;
            if (_build != null) _build.enabled = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// The nearest open spot around <paramref name="p"/>, searched in widening rings; <paramref name="p"/>
        /// itself when none is found.
        /// </summary>
        Vector3 FreeSpotNear(Vector3 p)
        {
            if (!Blocked(p)) return p;
            // Rings grow by 0.25 up to 6, giving 24 rings of 16 points 22.5 degrees apart. The
            // first open point wins, so nearer rings take priority.
            for (float r = 0.25f; r <= 6f; r += 0.25f)
                for (int i = 0; i < 16; i++)
                {
                    float a = i / 16f * Mathf.PI * 2f;
                    var c = p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                    if (!Blocked(c)) return c;
                }
            return p;
        }

        void OnDestroy()
        {
            // Exiting here keeps the cursor lock and walk camera settings from outliving the
            // component.
            if (Active) Exit();
        }

        void Update()
        {
            if (!Active) return;
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // Unscaled time keeps walking at normal speed even when Time.timeScale changes.
            float dt = Time.unscaledDeltaTime;

            if (mouse != null)
            {
                var look = mouse.delta.ReadValue();
                _yaw += look.x * LookSensitivity;
                // Clamped to -75..80 so the view cannot flip over; moving the mouse up lowers
                // pitch and raises the view.
                _pitch = Mathf.Clamp(_pitch - look.y * LookSensitivity, -75f, 80f);
            }

            Vector2 dir = Vector2.zero;
            bool run = false;
            if (kb != null)
            {
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) dir.y += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) dir.y -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) dir.x += 1;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) dir.x -= 1;
                run = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                // Requiring that the feet are not rising stops a jump from being retriggered
                // mid-air.
                bool grounded = _feet <= Support(_position) + 0.001f && _climb <= 0f;
                if (kb.spaceKey.wasPressedThisFrame && grounded)
                    _climb = Mathf.Sqrt(2f * Gravity * JumpHeight);
            }

            if (dir.sqrMagnitude > 0)
            {
                // The key vector is normalized before it is rotated by yaw, so diagonal movement
                // is no faster than straight movement.
                var flat = Quaternion.Euler(0, _yaw, 0) * new Vector3(dir.x, 0, dir.y).normalized;
                var step = flat * (run ? RunSpeed : WalkSpeed) * dt;
                // Slide along walls rather than stopping dead — easier to move around the machines.
                var tryX = _position + new Vector3(step.x, 0, 0);
                // Testing X and Z separately lets one component through when only the other is
                // blocked.
                if (!Blocked(tryX, _feet)) _position = tryX;
                var tryZ = _position + new Vector3(0, 0, step.z);
                if (!Blocked(tryZ, _feet)) _position = tryZ;
            }

            // Feet rise and fall toward the tile beneath.
            float floor = Support(_position);
            // While airborne, climb speed drops by Gravity each frame and landing clamps to the
            // floor. For example, at 60 fps a jump's 6.29 becomes about 5.99 after one frame.
            if (_climb > 0 || _feet > floor)
            {
                _climb -= Gravity * dt;
                _feet += _climb * dt;
                if (_feet <= floor) { _feet = floor; _climb = 0; }
            }
            else
            {
                // On the ground the feet snap to the floor height, so a higher Support under the
                // position lifts them at once.
                _feet = floor;
                _climb = 0;
                // Bob phase advances only when grounded and moving: 9 radians per second walking,
                // 14 running.
                if (dir.sqrMagnitude > 0) _bob += dt * (run ? 14f : 9f);
            }
            Apply();
            LookingAt = FindTarget();
        }

        void Apply()
        {
            var cam = _rig.Camera;
            float bobOffset = Mathf.Sin(_bob) * 0.025f;
            cam.transform.position = _position + Vector3.up * (EyeHeight + _feet + bobOffset);
            cam.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0);
        }

        /// <summary>
        /// The top of whatever stands on a tile; an owned tile whose building has no view counts as one unit high.
        /// </summary>
        float TileTop(GridPos tile)
        {
            // Tiles that are not owned count as flat ground, whatever stands on them.
            if (!_game.Land.OwnsTile(tile)) return 0f;
            var entity = _game.World.At(tile);
            if (entity == null) return 0f;
            var view = GameRoot.Instance != null && GameRoot.Instance.Views != null ? GameRoot.Instance.Views.ViewOf(entity) : null;
            return view != null ? view.TopHeight : 1f;
        }

        /// <summary>Whether a position at ground level is blocked.</summary>
        bool Blocked(Vector3 p) => Blocked(p, 0f);

        static bool Hits(Vector3 p, float x0, float z0, float x1, float z1)
        {
            // Clamping finds the rectangle's closest point to p. With a rectangle of 0..1 on both
            // axes, p at x 1.2, z 0.5 gives 0.04 < 0.0484 and hits, while x 1.3 gives 0.09 and
            // misses.
            float cx = Mathf.Clamp(p.x, x0, x1), cz = Mathf.Clamp(p.z, z0, z1);
            float dx = p.x - cx, dz = p.z - cz;
            return dx * dx + dz * dz < Radius * Radius;
        }

        string FindTarget()
        {
            var cam = _rig.Camera.transform;
            // Marches along the view ray in 0.1 steps from 0.3, and the first tile with an entity
            // at a sample no higher than 2.2 is reported.
            for (float d = 0.3f; d <= ReachDistance; d += 0.1f)
            {
                var p = cam.position + cam.forward * d;
                // Once below ground the ray only goes deeper, so the search stops.
                if (p.y < 0f) break;
                var tile = WorldMap.ToTile(p);
                var entity = _game.World.At(tile);
                // A sample above 2.2 skips the tile, but the march continues, so a lower entity
                // further on can still be found.
                if (entity == null || p.y > 2.2f) continue;
                var target = entity.Def.Name;
                if (entity is Machine m && m.Recipe != null)
                    target += "\n" + _game.Content.Item(m.Recipe.Outputs[0].Item).Name;
                else if (entity is WorkbenchEntity bench)
                {
                    var smith = _game.AssemblerAt(bench);
                    if (smith != null) target += "\n" + smith.Name + " is working here";
                }
                return target;
            }
            return null;
        }
    }
}
