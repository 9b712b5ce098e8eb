using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>How to place a tilted full-screen quad whose texture has the native camera orientation.</summary>
    public readonly struct CameraFeedPlacement
    {
        public CameraFeedPlacement(Vector3 scale, float rotationDegrees, bool flipVertical)
        {
            Scale = scale;
            RotationDegrees = rotationDegrees;
            FlipVertical = flipVertical;
        }

        public Vector3 Scale { get; }
        public float RotationDegrees { get; }
        public bool FlipVertical { get; }
    }

    /// <summary>
    /// Scales and orients a tilted full-screen quad as a webcam texture needs.
    /// A webcam texture is native landscape, so filling the portrait screen
    /// means rotating it and scaling it to cover. Pure, so the math is
    /// unit-testable.
    /// </summary>
    public static class CameraFeedLayout
    {
        /// <param name="viewHeight">World height the cover must fill (at the quad plane).</param>
        /// <param name="viewAspect">Screen width / height.</param>
        /// <param name="textureWidth">Texture width in pixels.</param>
        /// <param name="textureHeight">Texture height in pixels.</param>
        /// <param name="rotationAngle">Clockwise rotation reported by the device.</param>
        /// <param name="verticallyMirrored">Whether the device reports a mirrored image.</param>
        public static CameraFeedPlacement Compute(float viewHeight, float viewAspect, int textureWidth, int textureHeight, int rotationAngle, bool verticallyMirrored)
        {
            // Degenerate sizes give a zero scale, which hides the quad instead of dividing by
            // zero.
            if (textureWidth <= 0 || textureHeight <= 0 || viewHeight <= 0f || viewAspect <= 0f)
                return new CameraFeedPlacement(Vector3.zero, 0f, false);

            // 90, -90 and 270 all count as a quarter turn, so width and height swap. A 1280x720
            // texture turned 90 degrees has aspect 0.5625.
            bool quarterTurns = Mathf.Abs(rotationAngle) % 180 == 90;
            float textureAspect = quarterTurns
                ? (float)textureHeight / textureWidth
                : (float)textureWidth / textureHeight;

            // Cover is computed in screen orientation, before the quad is rotated.
            var cover = CoverSize(viewHeight, viewAspect, textureAspect);
            // The quad is scaled first and rotated afterwards, so for a quarter turn its axes swap
            // back.
            var scale = quarterTurns ? new Vector3(cover.y, cover.x, 1f) : new Vector3(cover.x, cover.y, 1f);
            // The reported angle is negated so the quad turns the image back by it.
            return new CameraFeedPlacement(scale, -rotationAngle, verticallyMirrored);
        }

        /// <summary>Unrotated size, such as it covers the view (no stretching).</summary>
        public static Vector2 CoverSize(float viewHeight, float viewAspect, float imageAspect)
        {
            float viewWidth = viewHeight * viewAspect;
            // When the image is wider than the view, height is kept and the sides overflow. View
            // 1x2 (aspect 0.5) with image aspect 0.5625 gives 1.125x2.
            bool widthLimited = imageAspect >= viewAspect;
            return widthLimited
                ? new Vector2(viewHeight * imageAspect, viewHeight)
                : new Vector2(viewWidth, viewWidth / imageAspect);
        }
    }
}
