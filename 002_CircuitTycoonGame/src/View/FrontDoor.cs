using System.Collections.Generic;
using CircuitTycoon.Game.Input;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The front door of the shop: two glass leaves that slide apart whenever someone is within
    /// reach. The walker and the staff open it; a standalone door also opens for pedestrians.
    ///
    /// Mounted <see cref="Standalone"/> on the Entrance wall piece it also blocks the gap while
    /// shut. Otherwise it becomes the shop's <see cref="Current"/> door and never blocks.
    /// </summary>
    public sealed class FrontDoor : MonoBehaviour
    {
        /// <summary>
        /// Each leaf's width; the doorway spans two leaves, so 1.0 world units shut.
        /// </summary>
        const float LeafWidth = 0.5f;
        /// <summary>
        /// Horizontal radius that opens the door; compared squared in Near, so 1.8 becomes 3.24.
        /// </summary>
        const float OpenDistance = 1.8f;

        /// <summary>Every live door.</summary>
        public static readonly List<FrontDoor> All = new List<FrontDoor>();

        /// <summary>The shop's front door. Set only by a door that was not attached standalone.</summary>
        public static FrontDoor Current { get; private set; }

        /// <summary>True when the door was attached standalone; only then does it block.</summary>
        public bool Standalone { get; private set; }
        /// <summary>Both panels' spread: 0 shut, 1 fully open.</summary>
        public float Openness => _open;

        /// <summary>World X of the doorway's centre.</summary>
        public float CenterX => transform.position.x;
        /// <summary>Half the doorway's width.</summary>
        public float HalfWidth => LeafWidth;

        /// <summary>
        /// Openness per second; a full swing from 0 to 1 takes about 0.45 s.
        /// </summary>
        const float Speed = 2.2f;

        Transform _left;
        Transform _right;
        float _open;

        /// <summary>Adds the panels as <paramref name="entrance"/>'s children, so destroying the
        /// wall piece takes the door with it.</summary>
        public static FrontDoor Attach(Transform entrance, bool standalone = false)
        {
            // The component lives on the entrance itself, so its transform is the doorway's centre
            // and frame.
            var door = entrance.gameObject.AddComponent<FrontDoor>();
            door.Standalone = standalone;
            door._left = Leaf(entrance, "DoorLeft", 0f);
            door._right = Leaf(entrance, "DoorRight", 180f);
            // Places the leaves at the shut pose before the first Update runs.
            door.Apply();
            // A later non-standalone door replaces an earlier one as Current.
            if (!standalone) Current = door;
            All.Add(door);
            return door;
        }

        /// <summary>True while a standalone door is shut and <paramref name="p"/> is in its gap.</summary>
        public bool Blocks(Vector3 p, float radius)
        {
            // Above 0.85 open, the gap counts as passable even before the leaves finish sliding.
            if (!Standalone || _open > 0.85f) return false;
            Vector3 local = transform.InverseTransformPoint(p);
            // Box test in the door's local frame: x across both leaves (±1.0 plus radius), z a
            // thin slab (±0.12 plus radius).
            return Mathf.Abs(local.x) < LeafWidth * 2f + radius && Mathf.Abs(local.z) < 0.12f + radius;
        }

        static Transform Leaf(Transform parent, string name, float turn)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            // The right leaf is turned 180° so both panels mirror around the centre.
            t.localRotation = Quaternion.Euler(0f, turn, 0f);
            // The model's own door panel when the library has one, else a plain glass box.
            if (ModelLibrary.Instantiate("entrance_door", t) == null)
                Palette.Box("Glass", t, new Vector3(0f, 1.0f, 0f),
                    new Vector3(LeafWidth, 1.9f, 0.03f), 0x29_46_5C);
            return t;
        }

        void OnDestroy()
        {
            // Cleared only if this door still holds it, so a newer Current is left alone.
            if (Current == this) Current = null;
            All.Remove(this);
        }

        void Update()
        {
            WalkMode walk = GameRoot.Instance?.Walk;
            // The walker counts only while walk mode is active; otherwise null, which Near
            // rejects.
            bool near = Near(walk != null && walk.Active ? walk.Position : (Vector3?)null);
            // Open for whichever staff member is reaching it.
            StaffView staff = GameRoot.Instance?.Staff;
            if (!near && staff != null)
                foreach (Vector3 p in staff.PeoplePositions)
                    if (Near(p)) { near = true; break; }
            // Pedestrians open only standalone doors; the other checks stop early once someone is
            // near.
            if (!near && Standalone && Pedestrians.Current != null)
                foreach (Pedestrians.Walker pw in Pedestrians.Current.Walkers)
                    if (pw.Body != null && Near(pw.Body.position)) { near = true; break; }
            float goal = near ? 1f : 0f;
            // Moves at a fixed rate towards the goal, so reversing mid-swing continues smoothly
            // from where it is.
            _open = Mathf.MoveTowards(_open, goal, Speed * Time.deltaTime);
            Apply();
        }

        bool Near(Vector3? p)
        {
            if (p == null) return false;
            Vector3 d = (Vector3)p - transform.position;
            // Height is ignored, so someone on another level still opens the door if they are
            // above or below it.
            d.y = 0f;
            return d.sqrMagnitude < OpenDistance * OpenDistance;
        }

        void Apply()
        {
            // Eased, so the leaves start and stop gently while openness itself changes linearly.
            float t = Mathf.SmoothStep(0f, 1f, _open);
            // Shut: each leaf centre is at 0.25, so the two leaves meet in the middle. Open: 0.75,
            // so each has slid one leaf width outwards.
            float slide = LeafWidth / 2f + LeafWidth * t;
            _left.localPosition = new Vector3(-slide, 0f, 0f);
            _right.localPosition = new Vector3(slide, 0f, 0f);
        }
    }
}
