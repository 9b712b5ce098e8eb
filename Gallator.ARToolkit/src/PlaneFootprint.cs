using Unity.Collections;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>A horizontal plane's height, world XZ bounds and area.</summary>
    public readonly struct PlaneFootprint
    {
        public PlaneFootprint(float height, Rect bounds, float area)
        {
            this.Height = height;
            this.Bounds = bounds;
            this.Area = area;
        }

        public float Height { get; }
        public Rect Bounds { get; }
        public float Area { get; }

        /// <summary>Projects a plane's polygon boundary into world XZ bounds; an empty boundary
        /// gives a zero-size rect at the plane's origin.</summary>
        public static PlaneFootprint FromBoundary(Matrix4x4 localToWorld, NativeArray<Vector2> boundary, float area)
        {
            // Column 3 is the translation, so the height is the plane origin's Y, not a boundary
            // point's.
            Vector4 origin = localToWorld.GetColumn(3);
            if (boundary.Length == 0)
            {
                return new PlaneFootprint(origin.y, new Rect(origin.x, origin.z, 0f, 0f), area);
            }

            // The rect is the axis-aligned box of the transformed boundary. A 1 m square turned
            // 45° gives about 1.41 m per side.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < boundary.Length; i++)
            {
                // Boundary points lie in the plane's local XZ, with boundary y mapped to local z.
                Vector3 world = localToWorld.MultiplyPoint3x4(new Vector3(boundary[i].x, 0f, boundary[i].y));
                min = Vector2.Min(min, new Vector2(world.x, world.z));
                max = Vector2.Max(max, new Vector2(world.x, world.z));
            }

            return new PlaneFootprint(origin.y, Rect.MinMaxRect(min.x, min.y, max.x, max.y), area);
        }
    }
}
