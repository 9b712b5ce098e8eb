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
                ObstacleMeshBuilder.AddQuad(output.FillVertices, output.FillTriangles, a, a + up, b + up, b);
                ObstacleMeshBuilder.AddBar(output, a, b);
                ObstacleMeshBuilder.AddBar(output, a, a + up);
                ObstacleMeshBuilder.AddBar(output, b, b + up);
            }
        }
    }
}
