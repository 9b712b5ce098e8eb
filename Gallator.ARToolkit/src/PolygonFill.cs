/*
 * Covers footprint loops with flat trapezoids in the y = 0 plane. Each corner is first projected
 * onto the room axes that the yaw gives. The region is then cut into strips at every corner's
 * height along the Z axis, and within each strip the edges crossing its middle are paired left to
 * right. All loops are collected together, so a hole's edges take part in the pairing and its area
 * stays uncovered. The levels, edges and spans lists are reused and cleared on each call, and
 * output is appended to the caller's lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // A footprint as flat trapezoids.
    internal sealed class PolygonFill
    {
        private const float SameHeight = 1e-5f;

        /// <summary>
        /// Low is the end with the smaller height, whatever the loop's direction.
        /// </summary>
        private readonly struct Edge
        {
            public Edge(Vector2 low, Vector2 high)
            {
                Low = low;
                High = high;
            }

            public Vector2 Low { get; }
            public Vector2 High { get; }

            public float At(float height)
            {
                // The division is never by zero, because nearly level edges are never stored. The
                // clamp keeps a height just outside the edge on its nearest end.
                var t = Mathf.Clamp01((height - Low.y) / (High.y - Low.y));
                return Mathf.LerpUnclamped(Low.x, High.x, t);
            }
        }

        /// <summary>
        /// Low, High and Middle are the edge's positions at the strip's bottom, top and middle.
        /// Pairs are sorted by Middle, since edges that meet at a corner share their Low or High
        /// value.
        /// </summary>
        private readonly struct Span
        {
            public Span(float low, float high, float middle)
            {
                Low = low;
                High = high;
                Middle = middle;
            }

            public float Low { get; }
            public float High { get; }
            public float Middle { get; }

            public static readonly System.Comparison<Span> ByMiddle =
                (a, b) => a.Middle.CompareTo(b.Middle);
        }

        private readonly List<float> levels = new List<float>();
        private readonly List<Edge> edges = new List<Edge>();
        private readonly List<Span> spans = new List<Span>();

        public void Trapezoids(
            IReadOnlyList<List<Vector2>> loops,
            float yaw,
            List<Vector3> vertices,
            List<int> triangles)
        {
            MinAreaRectangle.AxesOf(yaw, out var axisX, out var axisZ);
            levels.Clear();
            edges.Clear();

            // The heights to cut at, and the walls to cut across them.
            for (var l = 0; l < loops.Count; l++)
            {
                var loop = loops[l];
                // A loop with fewer than three corners adds neither heights nor edges.
                if (loop.Count < 3) continue;
                for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
                {
                    // Here x is the position along axisX and y the position along axisZ, which is
                    // the height used for cutting.
                    var p = new Vector2(Vector2.Dot(loop[previous], axisX), Vector2.Dot(loop[previous], axisZ));
                    var q = new Vector2(Vector2.Dot(loop[i], axisX), Vector2.Dot(loop[i], axisZ));
                    levels.Add(q.y);
                    // A nearly level edge still adds its height. It lies on a strip boundary and
                    // so crosses no strip.
                    if (Mathf.Abs(p.y - q.y) > SameHeight) edges.Add(p.y < q.y ? new Edge(p, q) : new Edge(q, p));
                }
            }

            levels.Sort();

            // Heights that repeat, or nearly do, give empty strips that the SameHeight check
            // skips.
            for (var i = 0; i + 1 < levels.Count; i++)
            {
                var low = levels[i];
                var high = levels[i + 1];
                if (high - low <= SameHeight) continue;
                AddStrip(low, high, axisX, axisZ, vertices, triangles);
            }
        }

        private void AddStrip(
            float low,
            float high,
            Vector2 axisX,
            Vector2 axisZ,
            List<Vector3> vertices,
            List<int> triangles)
        {
            spans.Clear();
            var middle = (low + high) * 0.5f;
            for (var i = 0; i < edges.Count; i++)
            {
                var edge = edges[i];
                // An edge is kept when Low.y ≤ middle < High.y. For a strip from 1 to 2, an edge
                // from 0 to 1 is out and an edge from 1 to 3 is in.
                if (edge.Low.y > middle || edge.High.y <= middle) continue;
                spans.Add(new Span(edge.At(low), edge.At(high), edge.At(middle)));
            }

            // Inside and outside the footprint alternate from one crossing to the
            // next. A pair that meets at both ends has no area and is skipped.
            spans.Sort(Span.ByMiddle);
            for (var i = 0; i + 1 < spans.Count; i += 2)
            {
                var left = spans[i];
                var right = spans[i + 1];
                if (right.Low - left.Low <= SameHeight && right.High - left.High <= SameHeight) continue;
                // Corners go left-bottom, left-top, right-top, right-bottom and are split into
                // triangles (0,1,2) and (0,2,3).
                var start = vertices.Count;
                vertices.Add(ToWorld(left.Low, low, axisX, axisZ));
                vertices.Add(ToWorld(left.High, high, axisX, axisZ));
                vertices.Add(ToWorld(right.High, high, axisX, axisZ));
                vertices.Add(ToWorld(right.Low, low, axisX, axisZ));
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 3);
            }
        }

        /// <summary>
        /// Weights the two room axes by the local coordinates to get the world X/Z point back, and
        /// sets y to 0.
        /// </summary>
        private static Vector3 ToWorld(float along, float across, Vector2 axisX, Vector2 axisZ)
        {
            var point = axisX * along + axisZ * across;
            return new Vector3(point.x, 0f, point.y);
        }
    }
}
