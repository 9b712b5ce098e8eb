/*
 * Snap turns each edge into a Line (midpoint, unit direction, length) and straightens those close
 * to the room axes. It then drops dents, merges neighbouring lines that lie on one wall, rebuilds
 * corners where neighbouring lines meet, and merges corners that end up too close. The order
 * matters: a dent must go before its two neighbours become adjacent and can merge, and corners
 * come from the merged lines. The result is checked against the scanned loop, and output is filled
 * only when every step passes. The lines and corners lists are reused across calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // Tidies a room's outline: an edge within a few degrees of the wall axes
    // becomes parallel to them, tiny jogs go, and the walls are drawn as single
    // lines. Other edges (curves, diagonals) keep their direction.
    internal sealed class PolygonSnapper
    {
        private struct Line
        {
            public Vector2 Point;
            public Vector2 Direction;
            public float Length;

            // -1 when the edge is none of the four wall directions, 0 along the
            // room's X, 1 along its Z. Only edges that agree are merged.
            public int Axis;
        }

        /// <summary>
        /// SnapDegrees is in degrees, and the distances are in metres. MaxAreaChange is a fraction
        /// of the original area: for 10 m², at most 1.5 m² of change.
        /// </summary>
        public const float SnapDegrees = 10f;
        public const float MergeDistance = 0.05f;
        public const float MinEdge = 0.05f;
        public const float MaxDent = 0.1f;
        public const float MaxAreaChange = 0.15f;

        // Within ten centimetres of where scanning saw it: small enough that
        // the room keeps the shape it was scanned as.
        public const float MaxMove = 0.1f;

        private readonly List<Line> lines = new List<Line>();
        private readonly List<Vector2> corners = new List<Vector2>();

        public bool Snap(IReadOnlyList<Vector2> loop, float yaw, List<Vector2> output)
        {
            output.Clear();
            if (loop.Count < 3) return false;

            MinAreaRectangle.AxesOf(yaw, out var axisX, out var axisZ);
            lines.Clear();
            // If no edge is straightened there is nothing to tidy, and Snap returns false.
            var straightened = 0;
            for (var i = 0; i < loop.Count; i++)
            {
                var from = loop[i];
                var to = loop[(i + 1) % loop.Count];
                var direction = to - from;
                var length = direction.magnitude;
                // Repeated corners give zero-length edges, which are skipped.
                if (length < 1e-5f) continue;

                var line = new Line
                {
                    Point = (from + to) * 0.5f,
                    Direction = direction / length,
                    Length = length,
                    Axis = -1,
                };
                if (Mathf.Abs(RoomAxes.Difference(RoomAxes.YawOf(direction), yaw)) <= SnapDegrees)
                {
                    // The edge takes whichever axis it runs closer to, and Z wins a tie.
                    var onZ = Mathf.Abs(Vector2.Dot(line.Direction, axisZ)) >= Mathf.Abs(Vector2.Dot(line.Direction, axisX));
                    var axis = onZ ? axisZ : axisX;
                    // The sign is kept, so the straightened edge still points the way the loop
                    // goes.
                    line.Direction = Vector2.Dot(line.Direction, axis) < 0f ? -axis : axis;
                    line.Axis = onZ ? 1 : 0;
                    straightened++;
                }

                lines.Add(line);
            }

            if (straightened == 0 || lines.Count < 3) return false;

            DropDents();
            MergeParallel();
            if (lines.Count < 3 || !FindCorners(loop) || !DropShortEdges()) return false;
            if (!IsCloseTo(loop)) return false;

            output.AddRange(corners);
            return true;
        }

        // An edge shorter than MaxDent between two edges on one line is a dent
        // in that line and goes.
        private void DropDents()
        {
            var dropped = true;
            // Each pass removes at most one edge and starts again, stopping when nothing is
            // removed or only three lines remain.
            while (dropped && lines.Count > 3)
            {
                dropped = false;
                for (var i = 0; i < lines.Count; i++)
                {
                    var before = lines[(i + lines.Count - 1) % lines.Count];
                    var after = lines[(i + 1) % lines.Count];
                    // For example, two 2 m X-edges offset by 3 cm, with a 3 cm jog between them:
                    // the jog goes, and MergeParallel then joins the two.
                    if (lines[i].Length >= MaxDent || !AreOnOneLine(before, after)) continue;
                    lines.RemoveAt(i);
                    dropped = true;
                    break;
                }
            }
        }

        private static bool AreOnOneLine(Line a, Line b)
        {
            // Unsnapped edges never merge, and neither do edges that point opposite ways.
            if (a.Axis < 0 || a.Axis != b.Axis || Vector2.Dot(a.Direction, b.Direction) < 0f) return false;
            var across = new Vector2(-a.Direction.y, a.Direction.x);
            // Across is the unit normal, so this is the sideways gap between the two midpoints.
            return Mathf.Abs(Vector2.Dot(b.Point - a.Point, across)) <= MergeDistance;
        }

        private void MergeParallel()
        {
            var merged = true;
            while (merged && lines.Count > 3)
            {
                merged = false;
                for (var i = 0; i < lines.Count && lines.Count > 3; i++)
                {
                    var next = (i + 1) % lines.Count;
                    var first = lines[i];
                    var second = lines[next];
                    if (!AreOnOneLine(first, second)) continue;
                    var length = first.Length + second.Length;
                    // The new midpoint is weighted by length. Lines with midpoints at 0.5 and 2.5
                    // and lengths 1 and 3 give 2.0 and a length of 4, the midpoint of the span
                    // from 0 to 4. The first line's direction is kept.
                    first.Point = ((first.Point * first.Length) + (second.Point * second.Length)) / length;
                    first.Length = length;
                    lines[i] = first;
                    lines.RemoveAt(next);
                    merged = true;
                    break;
                }
            }
        }

        private bool FindCorners(IReadOnlyList<Vector2> loop)
        {
            corners.Clear();
            for (var i = 0; i < lines.Count; i++)
            {
                // Corner i lies between lines i − 1 and i, so the corners follow the order of the
                // lines.
                var before = lines[(i + lines.Count - 1) % lines.Count];
                var after = lines[i];
                if (PolygonMath.Intersect(before.Point, before.Direction, after.Point, after.Direction, out var crossing)
                    && Mathf.Abs(Vector2.Dot(before.Direction, after.Direction)) < 0.985f)
                {
                    corners.Add(crossing);
                    continue;
                }

                // Lines that run (nearly) together have no usable crossing: the
                // midpoint between the end of one and the start of the other is
                // projected onto each, giving two corners.
                var mid = ((before.Point + (before.Direction * (before.Length * 0.5f))
                            + after.Point - (after.Direction * (after.Length * 0.5f))) * 0.5f);
                corners.Add(before.Point + (before.Direction * Vector2.Dot(mid - before.Point, before.Direction)));
                corners.Add(after.Point + (after.Direction * Vector2.Dot(mid - after.Point, after.Direction)));
            }

            // Nearly parallel neighbours add two corners, so there can be more corners than lines.
            return corners.Count >= 3;
        }

        private bool DropShortEdges()
        {
            var dropped = true;
            while (dropped && corners.Count > 3)
            {
                dropped = false;
                for (var i = 0; i < corners.Count; i++)
                {
                    var next = (i + 1) % corners.Count;
                    if (Vector2.Distance(corners[i], corners[next]) >= MinEdge) continue;
                    // A pair closer than MinEdge becomes its midpoint, one pair per pass.
                    corners[i] = (corners[i] + corners[next]) * 0.5f;
                    corners.RemoveAt(next);
                    dropped = true;
                    break;
                }
            }

            return corners.Count >= 3;
        }

        private bool IsCloseTo(IReadOnlyList<Vector2> loop)
        {
            var original = PolygonMath.SignedArea(loop);
            var snapped = PolygonMath.SignedArea(corners);
            // Rejects a near-zero original area, a flip in winding (a sign change), or an area
            // change beyond MaxAreaChange.
            if (Mathf.Abs(original) < 1e-6f || original * snapped <= 0f
                || Mathf.Abs(snapped - original) > MaxAreaChange * Mathf.Abs(original))
            {
                return false;
            }

            for (var i = 0; i < corners.Count; i++)
            {
                // Each new corner must lie within MaxMove of the scanned outline.
                if (PolygonMath.DistanceToOutline(corners[i], loop) > MaxMove) return false;
            }

            // A snapped loop whose edges cross each other is rejected.
            return PolygonMath.IsSimple(corners);
        }
    }
}
