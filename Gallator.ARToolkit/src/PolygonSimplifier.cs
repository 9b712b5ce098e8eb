/*
 * Simplify picks two far-apart corners as anchors and marks them in keep. Reduce then splits each
 * half with an explicit stack of index ranges instead of recursion, and marks the farthest corner
 * beyond the tolerance each time. The second half's range runs past the end of the loop, and
 * indices are taken modulo the count. The marked corners are copied out in their original order.
 * The stack and keep array are reused across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // Thins out an outline: corners that lie within the tolerance of the line
    // between the corners kept around them are dropped.
    internal sealed class PolygonSimplifier
    {
        private readonly Stack<Vector2Int> ranges = new Stack<Vector2Int>();
        /// <summary>
        /// The array only grows, and only its first count entries are cleared for each call.
        /// </summary>
        private bool[] keep = Array.Empty<bool>();

        // Douglas-Peucker, started from two corners far apart, so the closed
        // loop is reduced as two open halves.
        public void Simplify(IReadOnlyList<Vector2> loop, float tolerance, List<Vector2> output)
        {
            output.Clear();
            var count = loop.Count;
            if (count < 3) return;
            if (keep.Length < count) keep = new bool[count];
            else Array.Clear(keep, 0, count);

            var first = 0;
            // The corner farthest from corner 0 is found first, and then the corner farthest from
            // that one; this gives two well-separated anchors.
            var second = FarthestFrom(loop, first);
            first = FarthestFrom(loop, second);
            if (first > second)
            {
                (first, second) = (second, first);
            }

            keep[first] = true;
            keep[second] = true;
            Reduce(loop, first, second, tolerance);
            // Second up to first + count wraps past the end, so this half covers the corners after
            // second and then those before first.
            Reduce(loop, second, first + count, tolerance);

            for (var i = 0; i < count; i++)
            {
                if (keep[i]) output.Add(loop[i]);
            }

            // A loop whose corners all lie on one line keeps only its two anchors, so it comes
            // back empty.
            if (output.Count < 3) output.Clear();
        }

        private static int FarthestFrom(IReadOnlyList<Vector2> loop, int index)
        {
            var best = index;
            var distance = -1f;
            for (var i = 0; i < loop.Count; i++)
            {
                // Squared distance is enough for comparing. A tie keeps the earlier index.
                var candidate = (loop[i] - loop[index]).sqrMagnitude;
                if (candidate > distance)
                {
                    distance = candidate;
                    best = i;
                }
            }

            return best;
        }

        private void Reduce(IReadOnlyList<Vector2> loop, int from, int to, float tolerance)
        {
            var count = loop.Count;
            ranges.Clear();
            ranges.Push(new Vector2Int(from, to));
            while (ranges.Count > 0)
            {
                var range = ranges.Pop();
                var a = loop[range.x % count];
                var b = loop[range.y % count];

                var worst = -1;
                // Starting at the tolerance means only a corner strictly farther than it can split
                // the range, and worst ends at the farthest such corner.
                var distance = tolerance;
                for (var i = range.x + 1; i < range.y; i++)
                {
                    var offset = PolygonMath.DistanceToSegment(loop[i % count], a, b);
                    if (offset <= distance) continue;
                    worst = i;
                    distance = offset;
                }

                // If no corner lies beyond the tolerance, every corner inside this range is
                // dropped.
                if (worst < 0) continue;
                // In the wrapped half, worst can exceed the count, so the modulo maps it back to a
                // real corner.
                keep[worst % count] = true;
                ranges.Push(new Vector2Int(range.x, worst));
                ranges.Push(new Vector2Int(worst, range.y));
            }
        }
    }
}
