using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Analytic ray/rectangle intersection against the toolkit's wall model.
    ///
    /// Walls are vertical segments from their bottom to their top. The nearest wall along the
    /// ray wins, so nothing lands behind a closer wall.
    /// </summary>
    public static class WallRaycast
    {
        /// <summary>
        /// Walls are treated as at least this tall above their bottom, so a wall measured only
        /// near the floor still reaches a usable height.
        /// </summary>
        public const float MinWallHeight = 2.4f;

        /// <summary>Closest wall hit across the model, or false when no wall is hit.</summary>
        public static bool TryHit(Ray ray, IReadOnlyList<WallSegment> walls, out Pose pose)
        {
            pose = default;
            if (walls == null) return false;

            var nearest = float.MaxValue;
            var found = false;
            var normal = Vector3.zero;

            for (var i = 0; i < walls.Count; i++)
            {
                var wall = walls[i];
                // For example, a wall with bottom 0 and top 1.1 is tested up to 2.4, while one
                // with top 3 keeps 3.
                var top = Mathf.Max(wall.Top, wall.Bottom + MinWallHeight);
                // A strictly nearer hit is required, so on equal distances the earlier wall in the
                // list wins.
                if (!TryHit(ray, wall.A, wall.B, wall.Bottom, top, out var distance)
                    || distance >= nearest) continue;

                nearest = distance;
                found = true;

                // Front normal: the wall direction turned a quarter on the ground plane.
                var along = wall.Direction;
                // This normal can point away from the viewer. WallPose turns it toward the viewer.
                normal = new Vector3(-along.y, 0f, along.x);
            }

            if (!found) return false;

            pose = WallPose(ray.GetPoint(nearest), normal, ray.origin);
            return true;
        }

        /// <summary>Ray distance to a vertical segment, or false when the segment is missed.</summary>
        public static bool TryHit(Ray ray, Vector2 a, Vector2 b, float bottom, float top,
            out float distance)
        {
            distance = 0f;

            var along = b - a;
            float length = along.magnitude;
            // Segments shorter than 0.1 mm have no direction.
            if (length < 1e-4f) return false;

            along /= length;
            var normal = new Vector2(-along.y, along.x);

            // Only x and z of the ray matter for the vertical plane through the segment. Since the
            // ray direction is unit length, `distance` is in metres along the full 3D ray.
            float denominator = ray.direction.x * normal.x + ray.direction.z * normal.y;
            if (Mathf.Abs(denominator) < 1e-6f) return false; // parallel

            Vector2 origin = new Vector2(ray.origin.x, ray.origin.z) - a;
            distance = -Vector2.Dot(origin, normal) / denominator;
            if (distance <= 0f) return false;

            var point = ray.GetPoint(distance);
            // Position along the segment from A. It must lie between 0 and the segment length to
            // count as a hit.
            var position = Vector2.Dot(new Vector2(point.x, point.z) - a, along);

            return position >= 0f && position <= length &&
                   point.y >= bottom && point.y <= top;
        }

        /// <summary>
        /// Upright pose facing a surface normal on the ground plane, turned to the viewer when
        /// that is what faces it.
        /// </summary>
        public static Pose WallPose(Vector3 point, Vector3 normal, Vector3 viewer)
        {
            // Flattened so the pose stays upright even when a tilted normal is passed.
            normal.y = 0f;

            var toViewer = viewer - point;
            toViewer.y = 0f;

            // A zero normal falls back to the direction toward the viewer. When the viewer is
            // straight above or below the point, Vector3.back is used.
            if (normal.sqrMagnitude < 1e-8f) normal = toViewer;
            if (normal.sqrMagnitude < 1e-8f) normal = Vector3.back;

            normal.Normalize();
            // After this flip, LookRotation makes the pose's forward face the viewer.
            if (Vector3.Dot(normal, toViewer) < 0f) normal = -normal;

            return new Pose(point, Quaternion.LookRotation(normal, Vector3.up));
        }

        /// <summary>
        /// Intersection of a ray with a vertical rectangle: centered at `center`, facing `normal`,
        /// `halfWidth` either side of the plane's ground-plane line and between the absolute
        /// `bottom` and `top` heights.
        /// </summary>
        public static bool TryIntersectRectangle(
            Ray ray, Vector3 center, Vector3 normal, float halfWidth, float bottom, float top, out Vector3 point)
        {
            point = default;

            float denominator = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f) return false; // parallel to the plane

            float distance = Vector3.Dot(center - ray.origin, normal) / denominator;
            if (distance <= 0f) return false;

            point = ray.GetPoint(distance);

            var lateral = Vector3.Cross(Vector3.up, normal);
            // A horizontal plane has no sideways direction, so it is rejected even though `point`
            // was already set.
            if (lateral.sqrMagnitude < 1e-8f) return false; // vertical normal

            // Width is measured only sideways from the centre. Height is checked against absolute
            // bottom and top, not around center.y.
            var offset = Mathf.Abs(Vector3.Dot(point - center, lateral.normalized));
            return offset <= halfWidth && point.y >= bottom && point.y <= top;
        }
    }
}
