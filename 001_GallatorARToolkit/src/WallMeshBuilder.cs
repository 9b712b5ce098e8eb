using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Walls as one filled upright quad each, at least <see cref="WallRaycast.MinWallHeight"/> tall,
    /// plus thin bars along the bottom and up both ends, like the edges of
    /// <see cref="ObstacleMeshBuilder"/>. The wall materials draw both faces.
    /// </summary>
    internal static class WallMeshBuilder
    {
        /// <summary>Replaces what output holds with the walls.</summary>
        public static void Build(IReadOnlyList<WallSegment> segments, ObstacleMeshData output)
        {
            output.Clear();
            for (int i = 0; i < segments.Count; i++)
            {
                WallSegment wall = segments[i];
                float top = Mathf.Max(wall.Top, wall.Bottom + WallRaycast.MinWallHeight);
                Vector3 a = new Vector3(wall.A.x, wall.Bottom, wall.A.y);
                Vector3 b = new Vector3(wall.B.x, wall.Bottom, wall.B.y);
                Vector3 up = new Vector3(0f, top - wall.Bottom, 0f);
                AddQuad(output.FillVertices, output.FillTriangles, a, a + up, b + up, b);
                AddBar(output, a, b);
                AddBar(output, a, a + up);
                AddBar(output, b, b + up);
            }
        }

        /// <summary>A square bar of the obstacle edge width from one point to another, its ends open.</summary>
        private static void AddBar(ObstacleMeshData output, Vector3 from, Vector3 to)
        {
            Vector3 direction = to - from;
            float length = direction.magnitude;
            if (length < 1e-5f)
            {
                return;
            }

            direction /= length;
            // An upright bar crosses with right, since crossing with up gives no side.
            Vector3 side = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 up = Vector3.Cross(direction, side);
            float half = ObstacleMeshBuilder.EdgeWidth * 0.5f;
            side *= half;
            up *= half;

            List<Vector3> vertices = output.OutlineVertices;
            List<int> triangles = output.OutlineTriangles;
            AddQuad(vertices, triangles, from - side - up, from + side - up, to + side - up, to - side - up);
            AddQuad(vertices, triangles, from + side - up, from + side + up, to + side + up, to + side - up);
            AddQuad(vertices, triangles, from + side + up, from - side + up, to - side + up, to + side + up);
            AddQuad(vertices, triangles, from - side + up, from - side - up, to - side - up, to - side + up);
        }

        private static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c,
            Vector3 d)
        {
            int start = vertices.Count;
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
