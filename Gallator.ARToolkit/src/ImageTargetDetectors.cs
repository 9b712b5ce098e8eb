using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>A physical image searched for in the camera image, as plain data.</summary>
    public sealed class DetectorTarget
    {
        public DetectorTarget(string name, byte[] gray, int width, int height, Vector2 physicalSize)
        {
            Name = name;
            Gray = gray;
            Width = width;
            Height = height;
            PhysicalSize = physicalSize;
        }

        public string Name { get; }
        /// <summary>Row major grayscale pixels, row 0 at the top.</summary>
        public byte[] Gray { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>Printed width and height, in meters.</summary>
        public Vector2 PhysicalSize { get; }
    }

    /// <summary>One target found in the current camera image.</summary>
    public readonly struct ImageDetection
    {
        public ImageDetection(string name, Pose cameraPose, Vector2[] corners, int inliers)
        {
            Name = name;
            CameraPose = cameraPose;
            Corners = corners;
            Inliers = inliers;
        }

        public string Name { get; }
        /// <summary>Pose of the target center, in the camera's Unity space captured at detection time.</summary>
        public Pose CameraPose { get; }
        /// <summary>Image corners of the target, top left, top right, bottom right, bottom left.</summary>
        public Vector2[] Corners { get; }
        public int Inliers { get; }
    }

    /// <summary>Where the Editor/desktop image recognition comes from.</summary>
    public static class ImageTargetDetectors
    {
        /// <summary>
        /// While null, webcam recognition is off. A detector is provided by assigning this.
        /// </summary>
        public static Func<IImageTargetDetector> Factory { get; set; }

        /// <summary>
        /// Only says a factory is set. TryCreate can still return null.
        /// </summary>
        public static bool IsAvailable => Factory != null;

        public static IImageTargetDetector TryCreate()
        {
            if (Factory == null) return null;
            // A throwing factory becomes a warning and a null detector, so setup failure only
            // disables recognition.
            try
            {
                return Factory();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Gallator AR Toolkit] Webcam image recognition is not available: " + e.Message);
                return null;
            }
        }
    }
}
