using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The two ground directions of a rectangle turned by a room yaw.
    /// </summary>
    internal static class MinAreaRectangle
    {
        /// <summary>
        /// The room's X and Z directions on the ground plane for a yaw in degrees, as
        /// Quaternion.Euler(0, yaw, 0) turns right and forward. Both are unit length and at right
        /// angles, and YawOf(axisZ) gives the yaw back.
        /// </summary>
        public static void AxesOf(float yaw, out Vector2 axisX, out Vector2 axisZ)
        {
            float radians = yaw * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            axisX = new Vector2(cos, -sin);
            axisZ = new Vector2(sin, cos);
        }
    }
}
