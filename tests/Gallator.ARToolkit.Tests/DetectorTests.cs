/*
 * Runs the image-target detector end to end on synthetic greyscale frames. A seeded poster of
 * random rectangles is registered as a target and pasted into a noise frame. The detection's
 * corners and camera pose are then checked against the geometry of the paste. Create clears
 * ImageTargetDetectors.Factory and boots the engine before asking for a detector, and DetectorFact
 * skips these tests in ARM processes.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>Skipped only where OpenCvSharp serves no native runtime: the project ships linux-x64's.</summary>
    public sealed class DetectorFactAttribute : FactAttribute
    {
        public DetectorFactAttribute()
        {
            // Any Arm or Arm64 process gets a skip reason naming its runtime identifier; every
            // other architecture runs the test.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 || RuntimeInformation.ProcessArchitecture == Architecture.Arm)
                Skip = "No OpenCvSharp native runtime is served for " + RuntimeInformation.RuntimeIdentifier + ".";
        }
    }

    /// <summary>The ORB detector as the program reaches it: the boot registers it, the toolkit creates it.</summary>
    public class DetectorTests
    {
        /// <summary>
        /// Focal length 500 px, principal point at the centre of a 640 × 480 frame.
        /// </summary>
        static readonly CameraIntrinsics Lens = new CameraIntrinsics(500f, new Vector2(320f, 240f), 640, 480);

        static IImageTargetDetector Create()
        {
            // With the factory cleared first, a non-null detector can only come from what
            // Engine.Boot registers.
            ImageTargetDetectors.Factory = null;
            Engine.Boot();
            IImageTargetDetector detector = ImageTargetDetectors.TryCreate();
            Assert.NotNull(detector);
            return detector;
        }

        /// <summary>A grey poster covered with random grey rectangles: plenty of corners, none repeated.</summary>
        static byte[] Poster()
        {
            // The fixed seed makes the poster the same on every run.
            var random = new System.Random(1234);
            var pixels = new byte[320 * 240];
            Array.Fill(pixels, (byte)128);
            for (int n = 0; n < 400; n++)
            {
                // Sides are 4–40 px, and x < 320 - w and y < 240 - h keep each rectangle inside
                // the poster.
                int w = random.Next(4, 41), h = random.Next(4, 41), x = random.Next(0, 320 - w), y = random.Next(0, 240 - h);
                byte value = (byte)random.Next(256);
                for (int row = y; row < y + h; row++) Array.Fill(pixels, value, row * 320 + x, w);
            }
            return pixels;
        }

        static byte[] Noise()
        {
            var random = new System.Random(7);
            var frame = new byte[640 * 480];
            // Next(90, 111) yields 90–110 inclusive: low-contrast noise that gives few strong
            // features.
            for (int i = 0; i < frame.Length; i++) frame[i] = (byte)random.Next(90, 111);
            return frame;
        }

        [DetectorFact]
        public void FindsPastedPosterWithCornersAndDistance()
        {
            using IImageTargetDetector detector = Create();
            byte[] poster = Poster();
            Assert.Equal(new[] { "poster" },
                detector.SetTargets(new[] { new DetectorTarget("poster", poster, 320, 240, new Vector2(0.2f, 0.15f)) }));
            byte[] frame = Noise();
            // The poster goes in at column 160, row 120. Its corners are therefore (160,120),
            // (480,120), (480,360) and (160,360), and its centre (320,240) is the principal point.
            for (int row = 0; row < 240; row++) Array.Copy(poster, row * 320, frame, (row + 120) * 640 + 160, 320);

            ImageDetection found = Assert.Single(detector.Detect(frame, 640, 480, Lens));
            Assert.Equal("poster", found.Name);
            Assert.True(found.Inliers >= 12);
            Vector2[] expected = { new Vector2(160, 120), new Vector2(480, 120), new Vector2(480, 360), new Vector2(160, 360) };
            for (int i = 0; i < 4; i++) Assert.True(Vector2.Distance(expected[i], found.Corners[i]) < 2f, "corner " + i + ": " + found.Corners[i]);
            Vector3 position = found.CameraPose.position;
            // By the pinhole model, 320 px spanning 0.2 m at f = 500 puts it at z = 500 × 0.2 /
            // 320 = 0.3125 m, within ±3%. Centred on the principal point, x and y stay near zero.
            Assert.InRange(position.z, 0.3125f * 0.97f, 0.3125f * 1.03f);
            Assert.InRange(position.x, -0.005f, 0.005f);
            Assert.InRange(position.y, -0.005f, 0.005f);
            // A uniform frame has no features, so nothing is detected.
            var blank = new byte[640 * 480];
            Array.Fill(blank, (byte)100);
            Assert.Empty(detector.Detect(blank, 640, 480, Lens));
        }

        [DetectorFact]
        public void AcceptsNoFeaturelessTarget()
        {
            using IImageTargetDetector detector = Create();
            var blank = new byte[320 * 240];
            Array.Fill(blank, (byte)200);
            // A uniform target yields no features, so SetTargets accepts none and returns an empty
            // list.
            Assert.Empty(detector.SetTargets(new[] { new DetectorTarget("wall", blank, 320, 240, new Vector2(0.2f, 0.15f)) }));
        }
    }
}
