using UnityEngine;
using UnityEngine.InputSystem;

namespace CircuitTycoon.Game.View
{
    /// An orbit rig: a pivot on the ground with a camera on a spherical arm around it.
    /// Pan stays flat across the XZ plane along the viewing direction; right-drag orbits
    /// the arm; zoom is a stepwise multiplier on the arm length.
    public sealed class CameraRig : MonoBehaviour
    {
        public Camera Camera { get; private set; }

        public float PanSpeed = 14f;
        public float MinDistance = 6f, MaxDistance = 140f;   // generous zoom-out for reading the whole base
        public float MinPitch = 24f, MaxPitch = 85f;
        public float RotateDegreesPerPixel = 0.3f;
        /// <summary>
        /// Each value has a current and a target; Update eases the current toward the target every
        /// frame.
        /// </summary>
        float _distance = 24f, _targetDistance = 24f;
        float _pitch = 52f, _targetPitch = 52f;
        float _yaw, _targetYaw;
        
        /// Screen-space movement before a right- or left-press becomes a deliberate camera drag
        /// rather than a click.
        public const float DragThreshold = 6f;

        /// Right-button press bookkeeping.
        bool _rightPressed;
        Vector2 _rightPressPos;

        /// Set when the current right-button drag has travelled far enough to count as a
        /// view rotation rather than a click.
        public bool RightDragged { get; private set; }

        /// True while the player is typing or otherwise using the keyboard elsewhere:
        /// WASD and the arrow keys must not move the camera then.
        public bool KeyboardBlocked { get; set; }

        /// True while the pointer is over a UI element; the view belongs to the UI then.
        public bool PointerOverUI { get; set; }

        /// Suspends all camera input and movement.
        public bool Suspended { get; set; }

        /// When true, a left-drag that starts on the ground pans the ground under the cursor.
        public bool AllowLeftDragPan { get; set; }

        /// Left-button press bookkeeping for the left-drag pan above.
        bool _leftPressed;
        Vector2 _leftPressPos;

        /// Set when the current left-button drag has travelled far enough to count as a pan.
        public bool LeftDragged { get; private set; }

        /// Optional clamp for the ground focus point in world XZ (x → X, y → Z).
        public Rect? PanArea { get; set; }
        /// <summary>
        /// Returns the smoothed current value, not the target.
        /// </summary>
        public float Distance => _distance;
        public float Yaw => _yaw;
        public Vector3 Target => _target;

        /// Turn smoothly to the nearest multiple of 360°.
        public void FaceNorth() => _targetYaw = Mathf.Round(_targetYaw / 360f) * 360f;

        /// Snap the view instantly to zero yaw with no smoothing.
        public void SnapNorth() => _yaw = _targetYaw = 0f;
        Vector3 _target;
        Vector3 _lastDragPoint;
        bool _panning;

        public static CameraRig Create(Vector3 focus)
        {
            var go = new GameObject("CameraRig");
            var rig = go.AddComponent<CameraRig>();
            var cam = Camera.main;
            if (cam == null)
            {
                var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
            }
            // The camera becomes a child of the rig, and Apply then places it in world space.
            cam.transform.SetParent(go.transform, false);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.10f, 0.12f, 0.14f);
            cam.nearClipPlane = 0.3f; cam.farClipPlane = 400f;
            cam.fieldOfView = 40f;
            rig.Camera = cam;
            rig._target = focus;
            // Apply runs at once so the first rendered frame already shows the pose.
            rig.Apply();
            return rig;
        }

        /// Jump instantly to a stored pose (bookmark recall).
        public void SetPose(Vector3 target, float yaw, float pitch, float distance)
        {
            // Y is forced to 0 so the target always lies on the ground plane that GroundPoint
            // uses.
            _target = new Vector3(target.x, 0f, target.z);
            _yaw = _targetYaw = yaw; _pitch = _targetPitch = pitch; _distance = _targetDistance = distance;
            Apply();
        }

        /// Restore the default yaw, pitch and distance; the target stays where it is.
        public void ResetView()
        {
            _distance = _targetDistance = 24f;
            _pitch = _targetPitch = 52f;
            _yaw = _targetYaw = 0f;
        }

        /// Re-center on a new point without changing yaw/pitch/distance.
        public void Focus(Vector3 point) => _target = new Vector3(point.x, 0f, point.z);

        void Update() {
            if (Suspended) return;
            var kb = Keyboard.current; var mouse = Mouse.current;
            // Unscaled time keeps camera motion independent of the simulation speed and of
            // pausing.
            float dt = Time.unscaledDeltaTime;

            // WASD / arrow pan, suppressed while the keyboard is in use elsewhere.
            if (kb != null && !KeyboardBlocked)
            {
                var move = Vector2.zero;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) move.y += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) move.y -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) move.x += 1;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) move.x -= 1;
                if (move != Vector2.zero)
                {
                    var planar = Quaternion.Euler(0f, _yaw, 0f);
                    // Pan speed scales with zoom, so the on-screen speed stays about the same;
                    // Shift multiplies it by 2.5.
                    float speed = PanSpeed * (_distance / 24f) * (kb.leftShiftKey.isPressed ? 2.5f : 1f);
                    _target += planar * new Vector3(move.x, 0f, move.y).normalized * speed * dt;
                }
            }

            if (mouse != null)
            {
                // Scroll zoom: stepwise multiplier on the distance.
                float scroll = mouse.scroll.ReadValue().y;
                if (!PointerOverUI && Mathf.Abs(scroll) > 0.01f)
                    _targetDistance = Mathf.Clamp(_targetDistance * (scroll > 0 ? 0.88f : 1.14f), MinDistance, MaxDistance);

                var pos = mouse.position.ReadValue();

                // Right-drag: orbit around the target. The drag only starts once the pointer
                // has travelled past DragThreshold, so a plain right-click never rotates.
                if (mouse.rightButton.wasPressedThisFrame)
                {
                    // A press that starts over the UI never orbits, even if the pointer later
                    // leaves the UI.
                    _rightPressed = !PointerOverUI;
                    _rightPressPos = pos;
                    RightDragged = false;
                }

                if (!mouse.rightButton.isPressed) _rightPressed = false;

                if (_rightPressed)
                {
                    if (!RightDragged && (pos - _rightPressPos).magnitude > DragThreshold)
                        RightDragged = true;
                    if (RightDragged)
                    {
                        var d = mouse.delta.ReadValue();
                        _targetYaw += d.x * RotateDegreesPerPixel;
                        _targetPitch = Mathf.Clamp(_targetPitch - d.y * RotateDegreesPerPixel, MinPitch, MaxPitch);
                    }
                }

                // Left-drag (only while AllowLeftDragPan is on): grab the ground under the
                // cursor and hold it there as the mouse moves — same ground-anchored ray math
                // as middle-drag pan. A discrete click never pans (it has to travel past
                // DragThreshold), so clicks aren't hijacked.
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    // Left-drag pan needs a ground hit at the moment of the press; that hit
                    // becomes the anchor point.
                    _leftPressed = AllowLeftDragPan && !PointerOverUI && GroundPoint(pos, out _lastDragPoint);
                    _leftPressPos = pos;
                    LeftDragged = false;
                }

                if (!mouse.leftButton.isPressed) _leftPressed = false;
                if (_leftPressed && !LeftDragged && (pos - _leftPressPos).magnitude > DragThreshold)
                    LeftDragged = true;

                // Anchor the grab point on press, over the UI too, so the frames after it pan from
                // the ground under the press.
                if (mouse.middleButton.wasPressedThisFrame)
                    GroundPoint(pos, out _lastDragPoint);

                // Middle-drag or left-drag pan. A middle press that starts over the UI
                // doesn't pan on that first frame.
                bool mid = mouse.middleButton.isPressed
                           && (!mouse.middleButton.wasPressedThisFrame || !PointerOverUI);
                _panning = mid || (_leftPressed && LeftDragged);
                // Ground-anchored pan: move the target so the grabbed ground point stays
                // under the pointer. Only XZ moves.
                if (_panning && GroundPoint(pos, out var cur))
                    _target += _lastDragPoint - cur;
            }

            // PanArea keeps the ground point inside the given bounds.
            if (PanArea is Rect pa) _target = new Vector3(
                Mathf.Clamp(_target.x, pa.xMin, pa.xMax), 0f,
                Mathf.Clamp(_target.z, pa.yMin, pa.yMax));

            // The factor 1 - e^(-k·dt) gives smoothing that is independent of frame rate.
            _distance = Mathf.Lerp(_distance, _targetDistance, 1f - Mathf.Exp(-12f * dt));
            _yaw = Mathf.LerpAngle(_yaw, _targetYaw, 1f - Mathf.Exp(-14f * dt));
            _pitch = Mathf.Lerp(_pitch, _targetPitch, 1f - Mathf.Exp(-14f * dt));
            Apply();
            // The anchor is re-sampled after Apply so that next frame's delta is measured against
            // the camera that has just moved.
            if (_panning && mouse != null)
                GroundPoint(mouse.position.ReadValue(), out _lastDragPoint);
        }

        void Apply()
        {
            var rot = Quaternion.Euler(_pitch, _yaw, 0f);
            transform.position = _target;
            // The camera sits _distance back along its view direction, so it always looks at the
            // target.
            Camera.transform.position = _target - rot * Vector3.forward * _distance;
            Camera.transform.rotation = rot;
        }

        /// Intersect the ray through a screen point with the ground plane (y = 0).
        public bool GroundPoint(Vector2 screen, out Vector3 point)
        {
            var ray = Camera.ScreenPointToRay(screen);
            var ground = new Plane(Vector3.up, Vector3.zero);
            // The raycast fails when the ray is parallel to the ground or points away from it, for
            // example above the horizon.
            if (ground.Raycast(ray, out float d)) { point = ray.GetPoint(d); return true; }
            point = default;
            return false;
        }
    }
}
