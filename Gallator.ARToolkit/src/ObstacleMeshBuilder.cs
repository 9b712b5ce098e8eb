/*
 * Turns box obstacles into two sets of mesh data: a top and four sides (no bottom) go to
 * FillVertices and FillTriangles, and the twelve box edges, as square tubes, go to OutlineVertices
 * and OutlineTriangles. Build clears the output and then calls Add for each volume in turn. Add
 * first works out the eight corners into one shared static buffer, and only then emits faces and
 * bars from it. Every quad gets four vertices of its own, so no vertices are shared between quads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // An obstacle as a filled top and four filled sides, plus its twelve edges
    // as thin bars EdgeWidth across.
    internal static class ObstacleMeshBuilder
    {
        /// <summary>
        /// Indices 0 to 3 are the bottom footprint in order around it, and 4 to 7 are the same
        /// corners raised by the box height. Each Add overwrites the whole buffer before it reads
        /// any of it.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[8];

        public const float EdgeWidth = 0.01f; // m

        public static void Build(IReadOnlyList<ObstacleVolume> volumes, ObstacleMeshData output)
        {
            // Build replaces what the output held before. Add on its own only appends.
            output.Clear();
            for (var i = 0; i < volumes.Count; i++)
            {
                var volume = volumes[i];
                Add(in volume, output);
            }
        }

        public static void Add(in ObstacleVolume volume, ObstacleMeshData output)
        {
            SetCorners(in volume);
            var vertices = output.FillVertices;
            var triangles = output.FillTriangles;

            // Top, and the four sides, as quads.
            AddQuad(vertices, triangles, Corners[4], Corners[5], Corners[6], Corners[7]);
            for (var i = 0; i < 4; i++)
            {
                var next = (i + 1) % 4;
                // Side i joins bottom corners i and next with their raised copies. The start index
                // wraps through % 4, so side 3 closes back on corner 0.
                AddQuad(vertices, triangles, Corners[next], Corners[next + 4], Corners[i + 4], Corners[i]);
            }

            // Each pass adds one bottom edge, one top edge and one upright edge, so four passes
            // give all twelve bars.
            for (var i = 0; i < 4; i++)
            {
                var next = (i + 1) % 4;
                AddBar(output, Corners[i], Corners[next]);
                AddBar(output, Corners[i + 4], Corners[next + 4]);
                AddBar(output, Corners[i], Corners[i + 4]);
            }
        }

        private static void SetCorners(in ObstacleVolume volume)
        {
            var halfX = volume.Size.x * 0.5f;
            var halfZ = volume.Size.z * 0.5f;
            var pose = volume.Pose;
            // The box's own frame goes around the footprint as (-x,-z), (-x,+z), (+x,+z), (+x,-z).
            // Pose.position is the bottom centre, so no corner is shifted down.
            Corners[0] = pose.position + pose.rotation * new Vector3(-halfX, 0, -halfZ);
            Corners[1] = pose.position + pose.rotation * new Vector3(-halfX, 0, halfZ);
            Corners[2] = pose.position + pose.rotation * new Vector3(halfX, 0, halfZ);
            Corners[3] = pose.position + pose.rotation * new Vector3(halfX, 0, -halfZ);

            // The height is rotated as well, so a tilted pose tilts the whole box rather than just
            // its footprint.
            var height = pose.rotation * new Vector3(0, volume.Size.y, 0);
            for (var i = 0; i < 4; i++) Corners[i + 4] = Corners[i] + height;
        }

        internal static void AddBar(ObstacleMeshData output, Vector3 from, Vector3 to)
        {
            var direction = to - from;
            var length = direction.magnitude;
            // An edge of almost no length, for example from a size of zero on one axis, adds no
            // bar. This also keeps the division below from being by zero.
            if (length < 1e-5f) return;
            direction /= length;

            // The helper axis must not be nearly parallel to the edge. An upright edge such as
            // (0,1,0) uses right, and every other edge uses up.
            var side = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            // Direction and side are both unit vectors at right angles, so up is a unit vector as
            // well, and all three are at right angles to each other.
            var up = Vector3.Cross(direction, side);
            var half = EdgeWidth * 0.5f;
            side *= half;
            up *= half;

            var vertices = output.OutlineVertices;
            var triangles = output.OutlineTriangles;
            // Four long faces make a square tube around the segment. Its two ends stay open.
            AddQuad(vertices, triangles, from - side - up, from + side - up, to + side - up, to - side - up);
            AddQuad(vertices, triangles, from + side - up, from + side + up, to + side + up, to + side - up);
            AddQuad(vertices, triangles, from + side + up, from - side + up, to - side + up, to + side + up);
            AddQuad(vertices, triangles, from - side + up, from - side - up, to - side - up, to - side + up);
        }

        internal static void AddQuad(
            List<Vector3> vertices,
            List<int> triangles,
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 d)
        {
            // The quad becomes triangles (a,b,c) and (a,c,d). The indices are offset by the vertex
            // count before the add, so the indices earlier quads wrote stay valid.
            var start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 3);
        }
    }
}
