using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Pure math of the poster's contents, testable without Unity's renderer.
    /// </summary>
    public static class PosterLayout
    {
        /// <summary>
        /// Local scale of a quad that must measure imageSize in world meters, knowing
        /// that its parent already scales.
        ///
        /// A primitive quad measures one meter where it is born, so whatever the
        /// parent scales the quad must divide by. The width goes along the image X,
        /// the height along its Z once the content is flat.
        /// </summary>
        public static Vector3 QuadScale(Vector2 imageSize, Vector3 parentScale)
        {
            // The image height divides by the parent's z, because the quad lies flat. An image of
            // 0.6 × 0.4 under a scale of (2, 1, 2) gives (0.3, 0.2, 1).
            return new Vector3(
                Divide(imageSize.x, parentScale.x),
                Divide(imageSize.y, parentScale.z),
                1f);
        }

        /// <summary>
        /// Picture size that keeps the file's ratio, measured by its own width.
        /// With no file at hand it falls back to a 16:9 one so it still shows.
        /// </summary>
        public static Vector2 FitWidth(float width, int pixelWidth, int pixelHeight)
        {
            if (pixelWidth <= 0 || pixelHeight <= 0)
                return new Vector2(width, width * 9f / 16f);

            // For example, a width of 0.5 with a 1920 × 1080 file gives a height of 0.28125.
            return new Vector2(width, width * pixelHeight / pixelWidth);
        }

        private static float Divide(float value, float divisor)
        {
            // The absolute value keeps a mirrored parent from flipping the sign of the size. A
            // near-zero divisor leaves the value unscaled.
            return Mathf.Abs(divisor) < 0.0001f ? value : value / Mathf.Abs(divisor);
        }
    }
}
