using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Depth noise curve: sigma(d) = 0.01 + 0.005 * d^2 metres. Centralized so every tolerance,
    /// margin, band and weight derived from depth noise reads the same curve and can be retuned
    /// in one place.
    /// </summary>
    public static class DepthNoise
    {
        public const float Base = 0.01f;
        public const float K = 5e-3f;

        /// <summary>A hit inside this much of the plane is still a hit.</summary>
        public const float MinHitTolerance = 0.03f;

        /// <summary>However noisy the far band, a hit this much or more below is a miss.</summary>
        public const float MaxHitTolerance = 0.06f;

        /// <summary>A miss clears its surface by this margin or more.</summary>
        public const float MinMissMargin = 0.06f;

        /// <summary>Bands are never thinner than this along the view.</summary>
        public const float MinBand = 0.04f;

        const float FullWeightSigma = 0.015f;

        /// <summary>
        /// 0.015 m at 1 m, 0.03 m at 2 m, 0.055 m at 3 m.
        /// </summary>
        public static float Sigma(float distance) => Base + K * distance * distance;
        public static float HitTolerance(float distance) =>
            Mathf.Clamp(2f * Sigma(distance), MinHitTolerance, MaxHitTolerance);
        /// <summary>
        /// 3 sigma at 1 m is 0.045, raised to 0.06. At 2 m it is 0.09.
        /// </summary>
        public static float MissMargin(float distance) => Mathf.Max(MinMissMargin, 3f * Sigma(distance));
        /// <summary>
        /// 0.0375 at 1 m is raised to 0.04. At 3 m it is 0.1375.
        /// </summary>
        public static float Band(float distance) => Mathf.Max(MinBand, 2.5f * Sigma(distance));

        /// <summary>
        /// Fusion precision weight: full precision up to 15 mm sigma (1 m), decaying as the
        /// inverse variance beyond.
        /// </summary>
        public static float HeightWeight(float distance)
        {
            var ratio = FullWeightSigma / Sigma(distance);
            // At 2 m, (0.015 / 0.03)^2 gives a weight of 0.25.
            return Mathf.Min(1f, ratio * ratio);
        }
    }
}
