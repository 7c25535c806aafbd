/*
 * Turns a closed list of points, with the last point joined back to the first, into a loop
 * addressed by distance travelled. The constructor builds a running-length table once. Every query
 * then reads that table: Sample maps a distance to a point, Project maps a point back to a
 * distance, and AppendForward emits the corners between two distances.
 */
namespace CircuitTycoon.Game.View;

using System.Collections.Generic;

using UnityEngine;

/// A closed polyline with arc-length sampling, shared by the ring movers.
/// `s` runs 0..Length and wraps.
public sealed class LaneLoop
{
    private readonly List<Vector3> _points;
    private readonly float[] _cumulative; // length Points.Count + 1

    public LaneLoop(List<Vector3> points)
    {
        _points = points;
        // Entry i is the distance from point 0 to point i, and the extra last entry includes the
        // closing segment back to point 0. For example, points (0,0,0), (2,0,0), (2,0,3) give 0,
        // 2, 5 and about 8.61.
        _cumulative = new float[points.Count + 1];
        for (int i = 0; i < points.Count; i++)
            _cumulative[i + 1] =
                _cumulative[i]
                + Vector3.Distance(points[i], points[(i + 1) % points.Count]);
    }

    public float Length => _cumulative[_points.Count];

    public Vector3 Sample(float s)
    {
        // Wrapping first lets callers pass any distance, including negative or past-the-end
        // values.
        s = Mathf.Repeat(s, Length);
        int i = Segment(s);
        float span = _cumulative[i + 1] - _cumulative[i];
        // A zero-length segment returns its start point instead of dividing by a near-zero span.
        float f = span > 1e-5f ? (s - _cumulative[i]) / span : 0f;
        return Vector3.Lerp(_points[i], _points[(i + 1) % _points.Count], f);
    }

    /// Nearest loop position to `p` (arc-length s).
    public float Project(Vector3 p)
    {
        float best = float.MaxValue,
            bestS = 0f;
        for (int i = 0; i < _points.Count; i++)
        {
            var a = _points[i];
            var d = _points[(i + 1) % _points.Count] - a;
            // The projection onto the segment is clamped to its ends, and a degenerate segment
            // tests only its start point.
            float t =
                d.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude)
                    : 0f;
            float dist = (a + d * t - p).sqrMagnitude;
            if (dist < best)
            {
                best = dist;
                // The arc length of the nearest foot point is the segment's start plus fraction t
                // of its length; on a tie, the earlier segment is kept.
                bestS = _cumulative[i] + d.magnitude * t;
            }
        }
        return bestS;
    }

    /// How far ahead (going the loop's way) `s1` is of `s0`.
    public float Forward(float s0, float s1) => Mathf.Repeat(s1 - s0, Length);

    /// Appends points s0 → s1 going forward, through any corners between.
    public void AppendForward(List<Vector3> path, float s0, float s1)
    {
        int count = _points.Count;
        path.Add(Sample(s0));
        float remaining = Forward(s0, s1);
        float here = Mathf.Repeat(s0, Length);
        int i = Segment(here);
        float toCorner = _cumulative[i + 1] - here;
        // Steps corner by corner until the rest fits inside the current segment. The small
        // tolerance stops float error just past a corner from adding that corner right beside the
        // final sample.
        while (remaining > toCorner + 1e-4f)
        {
            remaining -= toCorner;
            i = (i + 1) % count;
            path.Add(_points[i]);
            toCorner = _cumulative[i + 1] - _cumulative[i];
        }
        path.Add(Sample(s1));
    }

    private int Segment(float s)
    {
        // Binary search over Cumulative.
        int lo = 0,
            hi = _points.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving. The result is the last segment whose start is at or
            // before s; with the table 0, 2, 5, 8.61 and s = 3, it gives segment 1.
            int mid = (lo + hi + 1) / 2;
            if (_cumulative[mid] <= s)
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }
}
