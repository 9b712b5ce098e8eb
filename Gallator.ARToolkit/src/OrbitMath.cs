using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Pure math of the Desktop orbit camera: angles and distance to a world position.
    /// </summary>
    public static class OrbitMath
    {
        /// <summary>
        /// World position of an orbiting camera.
        /// The camera sits <paramref name="distance"/> behind the <paramref name="pivot"/> along -Z
        /// after rotating by the yaw around +Y and the pitch around +X.
        /// </summary>
        public static Vector3 ComputePosition(Vector3 pivot, float yawDegrees, float pitchDegrees, float distance)
        {
            Quaternion rotation = Quaternion.Euler(pitchDegrees, yawDegrees, 0f);
            // rotation * forward is the view direction, and stepping back along it puts the pivot
            // straight ahead. Pitch 90 gives (0, -1, 0), which places the camera distance metres
            // above the pivot.
            return pivot - (rotation * Vector3.forward) * distance;
        }
    }
}
