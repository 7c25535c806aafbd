/*
 * Draws a translucent pie wedge with a stroked rim, sweeping clockwise from the top by the
 * fraction in Value. Setting Value only asks for a repaint when the change is large enough to
 * show, and Draw runs from generateVisualContent to rebuild both shapes from the stored value.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// A ring that fills clockwise from twelve o'clock, drawn with Painter2D.
    /// </summary>
    internal sealed class ProgressPie : VisualElement
    {
        /// <summary>
        /// Colours used by the parameterless constructor; the wedge's 0.32 alpha lets the content
        /// behind it show through.
        /// </summary>
        private static readonly Color GreenWedge = new Color(0.32f, 0.60f, 0.34f, 0.32f);
        private static readonly Color GreenRim = new Color(0.55f, 0.90f, 0.55f, 1f);

        private readonly Color _wedge;
        private readonly Color _rim;
        private float _value;

        /// <summary>0..1</summary>
        public float Value
        {
            get { return _value; }
            // A change smaller than 0.004 is dropped without being stored; for example, 0.500 to
            // 0.503 keeps 0.500. A drop to exactly zero always applies, so a reset clears the
            // ring.
            set { if (Mathf.Abs(value - _value) >= 0.004f || (value == 0f && _value != 0f)) { _value = value; MarkDirtyRepaint(); } }
        }

        public ProgressPie() : this(GreenWedge, GreenRim) { }
        public ProgressPie(Color wedge, Color rim)
        {
            _wedge = wedge;
            _rim = rim;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext ctx)
        {
            // Values of 0.001 or less draw nothing at all.
            if (_value <= 0.001f) return;
            Rect rect = contentRect;
            Vector2 c = rect.center;
            // The shorter side sets the radius, so a non-square element still gets a round pie
            // centred in it.
            float r = Mathf.Min(rect.width, rect.height) / 2f;
            float from = -90f;                            // twelve o'clock.
            // The 0.9999 cap keeps the start and end angles apart at a full value: 1 sweeps from
            // -90 to about 269.96 degrees.
            float to = from + 360f * Mathf.Min(_value, 0.9999f);

            Painter2D p = ctx.painter2D;
            p.fillColor = _wedge;
            p.BeginPath();
            p.MoveTo(c);
            p.Arc(c, r, Angle.Degrees(from), Angle.Degrees(to));
            p.ClosePath();
            p.Fill();

            // Stroked inside the radius so the rim isn't half-clipped by the element's own bounds.
            p.strokeColor = _rim;
            p.lineWidth = 2.5f;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            // The 1.25 inset is half the 2.5 line width, so the stroke's outer edge lands on r.
            p.Arc(c, r - 1.25f, Angle.Degrees(from), Angle.Degrees(to));
            p.Stroke();
        }
    }
}
