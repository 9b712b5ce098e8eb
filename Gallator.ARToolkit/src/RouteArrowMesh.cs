using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Arrow built once, pointing along the Z axis, that a rotation turns where
    /// the stop says.
    ///
    /// It is built in code, so that the toolkit holds no asset to move between
    /// applications.
    /// </summary>
    public static class RouteArrowMesh
    {
        // Half widths of shaft and head, and the head's length: the arrow is one
        // meter from tail to tip before scaling.
        private const float ShaftHalfWidth = 0.14f;
        /// <summary>
        /// With these values the shaft is 0.28 m wide, and the head is 0.68 m wide and 0.42 m long.
        /// The tail sits at -0.5 and the tip at +0.5.
        /// </summary>
        private const float HeadHalfWidth = 0.34f;
        private const float HeadLength = 0.42f;

        /// <summary>Half the thickness, so that the arrow still shows edge-on.</summary>
        private const float HalfThickness = 0.04f;

        /// <summary>
        /// Shared by every arrow view and never destroyed here.
        /// </summary>
        private static Mesh shared;

        /// <summary>Shared mesh, built on first use.</summary>
        public static Mesh Shared => shared != null ? shared : (shared = Create());

        /// <summary>Builds an arrow of one meter's length along Z.</summary>
        public static Mesh Create()
        {
            // One profile of the arrow, counter-clockwise, read from X/Y.
            var profile = new[]
            {
                new Vector2(-ShaftHalfWidth, -0.5f),
                new Vector2(ShaftHalfWidth, -0.5f),
                new Vector2(ShaftHalfWidth, 0.5f - HeadLength),
                new Vector2(HeadHalfWidth, 0.5f - HeadLength),
                new Vector2(0f, 0.5f),
                new Vector2(-HeadHalfWidth, 0.5f - HeadLength),
                new Vector2(-ShaftHalfWidth, 0.5f - HeadLength),
            };

            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();

            // The top face sits at +0.04 and the bottom face at -0.04, making the arrow 0.08 m
            // thick at scale 1.
            foreach (float depth in new[] { HalfThickness, -HalfThickness })
            {
                int start = vertices.Count;
                // Profile X/Y becomes mesh X/Z, so the arrow lies flat, with its thickness along Y
                // and its tip pointing +Z for LookRotation to turn.
                foreach (Vector2 point in profile) vertices.Add(new Vector3(point.x, depth, point.y));

                bool facingUp = depth > 0f;

                // Shaft plus the triangle of the head.
                AddTriangle(triangles, start, 0, 6, 2, facingUp);
                AddTriangle(triangles, start, 0, 2, 1, facingUp);
                AddTriangle(triangles, start, 3, 5, 4, facingUp);
            }

            // One face per segment of the profile, joining both depths.
            for (int i = 0; i < profile.Length; i++)
            {
                Vector2 a = profile[i];
                // Wraps around from the last point to the first to close the outline.
                Vector2 b = profile[(i + 1) % profile.Length];

                // The sides get their own vertices, so RecalculateNormals gives flat sides with
                // sharp edges instead of smoothing into the caps.
                int start = vertices.Count;
                vertices.Add(new Vector3(a.x, HalfThickness, a.y));
                vertices.Add(new Vector3(b.x, HalfThickness, b.y));
                vertices.Add(new Vector3(b.x, -HalfThickness, b.y));
                vertices.Add(new Vector3(a.x, -HalfThickness, a.y));

                // Wound so that each side faces out of the counter-clockwise profile.
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            var mesh = new Mesh { name = "Route Arrow" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Normals come from the triangles, so they must be computed after SetTriangles.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddTriangle(
            System.Collections.Generic.List<int> triangles, int start, int a, int b, int c, bool facingUp)
        {
            // The lower face gets the opposite winding so that it faces down.
            triangles.Add(start + a);
            // Swapping b and c reverses the winding.
            triangles.Add(start + (facingUp ? b : c));
            triangles.Add(start + (facingUp ? c : b));
        }
    }
}
