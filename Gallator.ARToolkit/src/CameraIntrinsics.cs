using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>Pinhole camera model: the device camera's focal length and principal point.</summary>
    public readonly struct CameraIntrinsics
    {
        public CameraIntrinsics(float focal, Vector2 principal, int width, int height)
        {
            Focal = focal;
            Principal = principal;
            Width = width;
            Height = height;
        }

        /// <summary>Focal length, in the same (square) pixels as <see cref="Width"/> and <see cref="Height"/>.</summary>
        public float Focal { get; }
        public Vector2 Principal { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Intrinsics of the toolkit's synthetic camera, derived from the same
        /// numbers that place the image on screen: a quad seen by a perspective
        /// camera fills its height at exactly <c>distance * height / quadHeight</c>
        /// pixels of the captured image.
        /// </summary>
        public static CameraIntrinsics FromDisplayedImage(int width, int height, float distance, float quadHeight)
        {
            // Max keeps a zero quad height from dividing by zero. Distance 1, height 720 and quad
            // height 2 give a focal of 360 px.
            float focal = distance * height / Mathf.Max(0.0001f, quadHeight);
            // The synthetic camera has no lens offset, so the principal point sits at the exact
            // image center.
            return new CameraIntrinsics(focal, new Vector2(width * 0.5f, height * 0.5f), width, height);
        }

        /// <summary>The same lens on an image resized by <paramref name="factor"/>.</summary>
        public CameraIntrinsics Scaled(float factor)
        {
            // Focal and principal scale exactly while sizes are rounded. With odd sizes, the
            // principal can drift slightly from half the rounded size.
            return new CameraIntrinsics(Focal * factor, Principal * factor,
                Mathf.RoundToInt(Width * factor), Mathf.RoundToInt(Height * factor));
        }
    }
}
