using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Which way each <see cref="RouteArrow"/> points in the local space of the
    /// content, without Unity behind it so that it can be tested.
    /// </summary>
    public static class RouteArrowMath
    {
        /// <summary>Direction of the arrow in the local space of the model.</summary>
        public static Vector3 Direction(RouteArrow arrow)
        {
            // Arrows on the image lie in its XZ plane, with Up and Down along ±z. Straight and
            // Back use the vertical axis instead: -y and +y.
            switch (arrow)
            {
                case RouteArrow.Left:     return Vector3.left;
                case RouteArrow.Right:    return Vector3.right;
                case RouteArrow.Up:       return Vector3.forward;
                case RouteArrow.Down:     return Vector3.back;
                case RouteArrow.Straight: return Vector3.down;
                case RouteArrow.Back:     return Vector3.up;
                default:                  return Vector3.zero;
            }
        }

        /// <summary>
        /// Rotation that turns the forward axis of a mesh towards <see cref="Direction"/>.
        /// An arrow without direction gets the identity.
        /// </summary>
        public static Quaternion Rotation(RouteArrow arrow)
        {
            Vector3 direction = Direction(arrow);
            // None, or any unlisted value, gives a zero direction and therefore no rotation.
            if (direction == Vector3.zero) return Quaternion.identity;

            // LookRotation forbids an up axis aligned with the look direction.
            Vector3 up = Mathf.Abs(direction.y) > 0.5f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(direction, up);
        }

        /// <summary>The direction in words, for the hint text.</summary>
        public static string Words(RouteArrow arrow)
        {
            switch (arrow)
            {
                case RouteArrow.Left:     return "left";
                case RouteArrow.Right:    return "right";
                case RouteArrow.Up:       return "up";
                case RouteArrow.Down:     return "down";
                case RouteArrow.Straight: return "straight on";
                case RouteArrow.Back:     return "turn around";
                // The empty string lets RouteText leave out the brackets.
                default:                  return string.Empty;
            }
        }
    }
}
