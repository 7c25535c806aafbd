/*
 * Finds the bounding rectangle of a set of entities and remaps positions inside that rectangle for
 * a quarter turn, so a group can be rotated as one unit.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim
{
    /// <summary>Bounds and quarter-turn rotation of a group of placed buildings.</summary>
    public static class GroupLayout
    {
        public static void Bounds(IEnumerable<Entity> entities, out GridPos min, out int width, out int height)
        {
            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;
            foreach (var e in entities)
            {
                if (e.Origin.X < minX) minX = e.Origin.X;
                if (e.Origin.Y < minY) minY = e.Origin.Y;
                if (e.Origin.X + e.Width - 1 > maxX) maxX = e.Origin.X + e.Width - 1;
                if (e.Origin.Y + e.Height - 1 > maxY) maxY = e.Origin.Y + e.Height - 1;
            }
            // An empty set leaves minX untouched and is reported as a zero-size rectangle at the
            // default position.
            if (minX == int.MaxValue)
            {
                min = default;
                width = height = 0;
                return;
            }
            min = new GridPos(minX, minY);
            width = maxX - minX + 1;
            height = maxY - minY + 1;
        }

        /// <summary>
        /// The rectangle is given by its lower-left offset and unrotated size; clockwise, a 1-wide
        /// piece at (0,0) in a 3-wide group moves to (0, 3-0-1) = (0,2).
        /// </summary>
        public static GridPos RotateRect(GridPos rel, int w, int h, int groupW, int groupH, bool clockwise) =>
            clockwise ? new GridPos(rel.Y, groupW - rel.X - w) : new GridPos(groupH - rel.Y - h, rel.X);

        /// <summary>
        /// The same mapping for a single tile, with the size fixed at one.
        /// </summary>
        public static GridPos RotateCell(GridPos cell, int groupW, int groupH, bool clockwise) =>
            clockwise ? new GridPos(cell.Y, groupW - 1 - cell.X) : new GridPos(groupH - 1 - cell.Y, cell.X);

        public static Direction Turn(Direction d, bool clockwise) => clockwise ? d.Clockwise() : d.CounterClockwise();
    }
}
