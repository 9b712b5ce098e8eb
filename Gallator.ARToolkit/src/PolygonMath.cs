/*
 * Stateless plan helpers on loops whose Vector2.y holds world Z: shoelace area, perimeter,
 * distance from a point to a segment or an outline, even-odd containment, crossing of unbounded
 * lines, strict crossing of segments, and a self-crossing check. Each loop is treated as closed,
 * so a last-to-first edge is always included, and it is walked as the pair (previous, i).
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // Plan geometry on the X/Z plane: the room before and after it is tidied.
    // Everything here takes loops as a sequence of corners with no repeated
    // closing corner; a clockwise loop has a negative area.
    internal static class PolygonMath
    {
        /// <summary>
        /// Shoelace sum. For (0,0),(1,0),(1,1),(0,1) the edge terms are 0, 0, 1 and 1, giving 2 ×
        /// 0.5 = 1, positive for this counterclockwise order. An empty loop gives 0.
        /// </summary>
        public static float SignedArea(IReadOnlyList<Vector2> loop)
        {
            var area = 0f;
            for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
            {
                area += (loop[previous].x * loop[i].y) - (loop[i].x * loop[previous].y);
            }

            return area * 0.5f;
        }

        public static float Area(IReadOnlyList<Vector2> loop) =>
            Mathf.Abs(SignedArea(loop));

        /// <summary>
        /// Signed areas are added before the absolute value is taken, so a hole wound against its
        /// outline subtracts: 10 and −2 give 8.
        /// </summary>
        public static float Area(IReadOnlyList<List<Vector2>> loops)
        {
            var area = 0f;
            for (var i = 0; i < loops.Count; i++) area += SignedArea(loops[i]);
            return Mathf.Abs(area);
        }

        public static float Perimeter(IReadOnlyList<Vector2> loop)
        {
            var total = 0f;
            for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
            {
                total += Vector2.Distance(loop[i], loop[previous]);
            }

            return total;
        }

        public static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            var edge = b - a;
            var lengthSquared = edge.sqrMagnitude;
            // A segment of near-zero length is treated as the point a.
            if (lengthSquared < 1e-12f) return Vector2.Distance(point, a);

            // The clamp picks the nearest point on the segment rather than on its infinite line.
            var t = Mathf.Clamp01(Vector2.Dot(point - a, edge) / lengthSquared);
            return Vector2.Distance(point, a + (edge * t));
        }

        public static float DistanceToOutline(Vector2 point, IReadOnlyList<Vector2> loop)
        {
            // An empty loop gives float.MaxValue.
            var best = float.MaxValue;
            for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
            {
                best = Mathf.Min(best, DistanceToSegment(point, loop[previous], loop[i]));
            }

            return best;
        }

        // Crossing test over every loop; a hole inside the outline is left out.
        public static bool Contains(IReadOnlyList<List<Vector2>> loops, Vector2 point)
        {
            var inside = false;
            for (var l = 0; l < loops.Count; l++)
            {
                var loop = loops[l];
                for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
                {
                    var a = loop[i];
                    var b = loop[previous];
                    // The half-open test counts a corner that lies exactly on the point's height
                    // once, and never counts a level edge. Each edge crossed to the right of the
                    // point flips inside.
                    if ((a.y > point.y) == (b.y > point.y)) continue;
                    var x = a.x + ((point.y - a.y) * (b.x - a.x) / (b.y - a.y));
                    if (point.x < x) inside = !inside;
                }
            }

            return inside;
        }

        // Where two unbounded lines meet in 2D; false when they run together.
        public static bool Intersect(
            Vector2 pointA, Vector2 directionA,
            Vector2 pointB, Vector2 directionB,
            out Vector2 crossing)
        {
            // 2D cross product of the directions. The directions are not normalised, so the 1e-6
            // limit depends on their lengths as well as the angle.
            var denominator = (directionA.x * directionB.y) - (directionA.y * directionB.x);
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                crossing = default;
                return false;
            }

            var step = pointB - pointA;
            // Along is the distance on line A in units of directionA, so a unit direction gives
            // the distance itself.
            var along = ((step.x * directionB.y) - (step.y * directionB.x)) / denominator;
            crossing = pointA + (directionA * along);
            return true;
        }

        public static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            var sideA = Side(c, d, a);
            var sideB = Side(c, d, b);
            var sideC = Side(a, b, c);
            var sideD = Side(a, b, d);
            // Both products must be strictly negative, so segments that only touch, or that lie on
            // one line, do not count as crossing.
            return (sideA * sideB) < 0f && (sideC * sideD) < 0f;
        }

        // True when no two edges cross; adjacent edges always share a corner.
        public static bool IsSimple(IReadOnlyList<Vector2> loop)
        {
            var count = loop.Count;
            for (var i = 0; i < count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % count];
                // Starting at i + 2 skips the next edge, which shares corner b.
                for (var j = i + 2; j < count; j++)
                {
                    // The closing edge is next to edge 0 through corner 0, so that pair is skipped
                    // too. A triangle therefore has no pairs left to check and passes.
                    if (i == 0 && j == count - 1) continue;
                    if (SegmentsCross(a, b, loop[j], loop[(j + 1) % count])) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Twice the signed area of the triangle (a, b, point). It is positive when the point lies
        /// left of a→b.
        /// </summary>
        private static float Side(Vector2 a, Vector2 b, Vector2 point) =>
            ((b.x - a.x) * (point.y - a.y)) - ((b.y - a.y) * (point.x - a.x));
    }
}
