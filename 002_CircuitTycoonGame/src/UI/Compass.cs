using CircuitTycoon.Game.Input;
using CircuitTycoon.Game.View;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI {
    /// A compass in the corner: a dial whose north edge always points toward the world's
    /// north, so you can read which way you are facing. Turns with the camera; shows which
    /// tile the cursor is on while developer mode is on.
    internal sealed class Compass {
        /// <summary>
        /// Builds a corner compass whose dial turns against the camera's yaw.
        /// </summary>
        readonly UIRoot _ui;
        readonly VisualElement _dial;
        readonly Label _where;
        readonly Label[] _letters = new Label[4]; // N, E, S, W in world order
        public readonly VisualElement Root;

        public Compass(UIRoot ui) {
            _ui = ui;
            Root = Ui.El("compass-wrap");
            var face = Ui.El("compass");
            // The dial turns; the face holds still under it.
            _dial = Ui.Ignore(Ui.El("compass-dial"));
            var needle = Ui.Ignore(Ui.El("compass-needle"));
            _dial.Add(needle);
            var names = new[] { "N", "E", "S", "W" };
            // r is the letters' distance from the dial's centre and cs the centre's offset, both
            // in UI pixels. The -8 and -9 then centre each letter's box on its point.
            float r = 24, cs = 32;
            for (int i = 0; i < 4; i++) {
                var l = Ui.Ignore(Ui.Text(names[i], "compass-letter"));
                if (i == 0) l.AddToClassList("compass-north");
                // The dial's up is world north and its right is east, so world direction `a`
                // sits at (sin a, -cos a) from the dial's centre.
                float a = i * 90f * Mathf.Deg2Rad;
                l.style.left = cs + Mathf.Sin(a) * r - 8;
                l.style.top = cs - Mathf.Cos(a) * r - 9;
                _letters[i] = l;
                _dial.Add(l);
            }
            face.Add(_dial);
            // Clicking the dial points the camera north again.
            face.RegisterCallback<PointerDownEvent>(evt => {
                // Only the primary button reacts. Stopping propagation keeps the click from
                // reaching the world under the compass.
                if (evt.button != 0) return;
                GameRoot.Instance?.Rig?.FaceNorth();
                evt.StopPropagation();
            });
            face.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltip("Compass: N is north. Click to face north.", face));
            face.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
            Root.Add(face);
            _where = Ui.Ignore(Ui.Text("", "compass-where"));
            Root.Add(_where);
        }

        public void Tick() {
            var rig = GameRoot.Instance?.Rig;
            // Does nothing until a camera rig exists, so the dial stays where it last was.
            if (rig == null) return;
            float yaw = rig.Yaw;
            // The dial turns opposite to the camera, so north stays on world north: at yaw 90 the
            // dial turns -90.
            _dial.style.rotate = new Rotate(new Angle(-yaw));
            // The letters stay the right way up.
            foreach (var l in _letters) l.style.rotate = new Rotate(new Angle(yaw));
            bool dev = _ui.GameRoot.DeveloperMode;
            Ui.Show(_where, dev);
            if (!dev) return;
            var hv = _ui.Build?.HoveredTile;
            // With no tile hovered the text is cleared, so no stale position stays on screen.
            if (hv == null) { _where.text = ""; return; }
            var e = _ui.Game.World.At(hv.Value);
            _where.text = e != null ? $"({hv.Value.X}, {hv.Value.Y})  {e.Def.Name}" : $"({hv.Value.X}, {hv.Value.Y})";
        }
    }
}
