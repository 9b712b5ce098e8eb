using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Intersects a camera ray with a horizontal plane at a fixed height, kept within the
    /// rendered extent so placements match the visible matrix instead of drifting to infinity.
    /// </summary>
    public static class PlaneRaycast
    {
        public static bool TryIntersect(Ray ray, float planeHeight, float halfExtent, out Vector3 point)
        {
            var plane = new Plane(Vector3.up, new Vector3(0f, planeHeight, 0f));
            // Rejects rays that point away from the plane and rays that start on it.
            if (!plane.Raycast(ray, out var distance) || distance <= 0f)
            {
                point = default;
                return false;
            }

            point = ray.GetPoint(distance);
            // The extent is a square centred on the world origin in x and z. A hit outside it
            // still fills `point` but returns false.
            return Mathf.Abs(point.x) <= halfExtent && Mathf.Abs(point.z) <= halfExtent;
        }
    }
}
