using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Pure math for touch manipulation: twist, pinch, scale clamping and facing.
    /// </summary>
    public static class ManipulationMath
    {
        /// <summary>
        /// This is compared with squared lengths in two places: 0.0001 squared is 0.01 px or 0.01
        /// m. In PinchScale it is compared with a plain distance.
        /// </summary>
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Degrees to rotate an object for two fingers moving from one pair of positions to the
        /// next (positive = counter-clockwise on screen). Zero when either span is degenerate, so
        /// fingers landing on top of each other cannot produce a huge spin.
        /// </summary>
        public static float TwistDeltaDegrees(Vector2 prevA, Vector2 prevB, Vector2 curA, Vector2 curB)
        {
            Vector2 previousSpan = prevB - prevA;
            Vector2 currentSpan = curB - curA;
            if (previousSpan.sqrMagnitude < Epsilon || currentSpan.sqrMagnitude < Epsilon) return 0f;
            // The result stays within -180 to 180, so one frame never turns more than half a
            // circle.
            return Vector2.SignedAngle(previousSpan, currentSpan);
        }

        /// <summary>Scale multiplier after one frame of pinching, clamped to the palette limits.</summary>
        public static float PinchScale(float currentScale, float previousDistance, float currentDistance, Vector2 limits)
        {
            // A zero previous span keeps the current scale instead of dividing by zero.
            if (previousDistance < Epsilon) return ClampScale(currentScale, limits);
            return ClampScale(currentScale * (currentDistance / previousDistance), limits);
        }

        /// <summary>Scale multiplier after a number of mouse-wheel notches, each worth a factor.</summary>
        public static float StepScale(float currentScale, float steps, float stepFactor, Vector2 limits)
        {
            // steps may be negative. At 0.1 per notch, one notch up then one down gives 1.1 ×
            // 1/1.1 = 1.0, and two notches up give 1.21.
            return ClampScale(currentScale * Mathf.Pow(1f + stepFactor, steps), limits);
        }

        /// <summary>Clamp a scale multiplier to a palette's limits, tolerating reversed limits.</summary>
        public static float ClampScale(float value, Vector2 limits)
        {
            // Limits of (5, 0.2) act the same as (0.2, 5).
            float low = Mathf.Min(limits.x, limits.y);
            float high = Mathf.Max(limits.x, limits.y);
            return Mathf.Clamp(value, low, high);
        }

        /// <summary>
        /// The rotation that turns an object at <paramref name="from"/> to face
        /// <paramref name="target"/>, upright (yaw only). Identity when the two points are in
        /// line vertically, so an object never pitches towards the camera while it floats up.
        /// </summary>
        public static Quaternion YawTowards(Vector3 from, Vector3 target)
        {
            Vector3 flat = target - from;
            flat.y = 0f;
            if (flat.sqrMagnitude < Epsilon) return Quaternion.identity;
            return Quaternion.LookRotation(flat.normalized, Vector3.up);
        }
    }
}
