/*
 * Recognises registered flat images in grayscale camera frames and estimates each one's pose.
 * SetTargets runs ORB once per target image and keeps its keypoints and descriptors. Detect runs
 * ORB on the frame, then for each target runs k-NN matching with a ratio filter, a RANSAC
 * homography and a shape check, and finally solves PnP on the four projected corners. The ORB
 * instances, the matcher and the prepared target list are shared by every call until Dispose,
 * after which Detect returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using UnityEngine;

namespace Gallator.ARToolkit.OpenCV
{
    /// <summary>
    /// Webcam image tracker built from ORB features, k-NN descriptor matching
    /// and RANSAC homography. The pose is estimated from the homography
    /// corners and <see cref="CameraIntrinsics"/>.
    /// </summary>
    public sealed class OrbImageTargetDetector : IImageTargetDetector
    {
        /// <summary>
        /// Upper bounds on how many keypoints ORB keeps in each camera frame and in each target
        /// image.
        /// </summary>
        private const int FrameFeatures = 1500;
        private const int TargetFeatures = 1000;
        private const int MinTargetKeyPoints = 30;
        private const float RatioTest = 0.75f;    // Lowe's ratio for k-NN match filtering
        private const int MinGoodMatches = 15;    // below this the pose is too under-constrained
        private const int MinInliers = 12;
        /// <summary>
        /// RANSAC counts a correspondence as an outlier when its point, mapped through the
        /// candidate homography, lands farther than this many pixels from its matched frame point.
        /// </summary>
        private const double RansacThresholdPixels = 4.0;
        private const double MinAreaFraction = 0.002; // reject degenerate, near-zero quads

        private readonly ORB frameOrb = ORB.Create(FrameFeatures);
        private readonly ORB targetOrb = ORB.Create(TargetFeatures);
        /// <summary>
        /// Hamming distance suits ORB's binary descriptors; cross-check is disabled so KnnMatch can
        /// return two neighbours per query.
        /// </summary>
        private readonly BFMatcher matcher = new BFMatcher(NormTypes.Hamming, false);
        private readonly List<PreparedTarget> targets = new List<PreparedTarget>();
        private bool disposed;

        public IReadOnlyList<string> SetTargets(IReadOnlyList<DetectorTarget> newTargets)
        {
            // Disposes the previous targets' descriptor Mats first, so each call replaces the
            // whole set rather than adding to it.
            ReleaseTargets();
            foreach (var source in newTargets)
            {
                var prepared = Prepare(source);
                if (prepared != null) targets.Add(prepared);
                else Debug.LogWarning($"[Gallator AR Toolkit] Image '{source.Name}' has too little detail for webcam recognition.");
            }

            // Only targets that prepared successfully are named, in input order.
            return targets.Select(t => t.Name).ToList();
        }

        public IReadOnlyList<ImageDetection> Detect(
            byte[] gray, int width, int height, CameraIntrinsics intrinsics)
        {
            var results = new List<ImageDetection>();
            // The buffer must hold at least one byte per pixel; a 640x480 frame needs 307200
            // bytes.
            if (disposed || targets.Count == 0 || gray == null || gray.Length < width * height)
            {
                return results;
            }

            using var frame = Mat.FromPixelData(height, width, MatType.CV_8UC1, gray);
            using var frameDescriptors = new Mat();
            frameOrb.DetectAndCompute(frame, null, out var frameKeyPoints, frameDescriptors);
            // A frame with fewer keypoints than MinGoodMatches cannot give any target enough
            // matches, so every target is skipped.
            if (frameDescriptors.Empty() || frameKeyPoints.Length < MinGoodMatches)
            {
                return results;
            }

            foreach (var target in targets)
            {
                if (TryLocate(target, frameKeyPoints, frameDescriptors, width, height, intrinsics,
                        out var detection))
                {
                    results.Add(detection);
                }
            }

            return results;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ReleaseTargets();
            frameOrb.Dispose();
            targetOrb.Dispose();
            matcher.Dispose();
        }

        private PreparedTarget Prepare(DetectorTarget target)
        {
            // A null result makes SetTargets log a warning and skip this target.
            if (target.Gray == null || target.Width <= 0 || target.Height <= 0) return null;

            using var raw = Mat.FromPixelData(target.Height, target.Width, MatType.CV_8UC1, target.Gray);
            var descriptors = new Mat();
            targetOrb.DetectAndCompute(raw, null, out var keyPoints, descriptors);
            // On success the descriptors Mat belongs to the PreparedTarget and is disposed later
            // in ReleaseTargets.
            if (keyPoints.Length < MinTargetKeyPoints || descriptors.Empty())
            {
                descriptors.Dispose();
                return null;
            }

            return new PreparedTarget(target.Name, keyPoints, descriptors,
                target.Width, target.Height, target.PhysicalSize);
        }

        private bool TryLocate(PreparedTarget target, KeyPoint[] frameKeyPoints, Mat frameDescriptors,
            int width, int height, CameraIntrinsics intrinsics, out ImageDetection detection)
        {
            detection = default;

            // Lowe's ratio test needs the best two candidates per query and keeps
            // only matches clearly better than the runner-up (cross-check off).
            var good = matcher.KnnMatch(target.Descriptors, frameDescriptors, 2)
                .Where(m => m.Length == 2 && m[0].Distance < RatioTest * m[1].Distance)
                .Select(m => m[0])
                .ToList();
            // With a ratio of 0.75, a best distance of 30 against a runner-up of 50 passes (30 <
            // 37.5), while 40 against 50 fails.
            if (good.Count < MinGoodMatches) return false;

            // Target descriptors are the query set, so QueryIdx indexes target keypoints and
            // TrainIdx indexes frame keypoints.
            var objectPoints = good.Select(m =>
                new Point2d(target.KeyPoints[m.QueryIdx].Pt.X, target.KeyPoints[m.QueryIdx].Pt.Y));
            var scenePoints = good.Select(m =>
                new Point2d(frameKeyPoints[m.TrainIdx].Pt.X, frameKeyPoints[m.TrainIdx].Pt.Y));

            using var inlierMask = new Mat();
            using var homography = Cv2.FindHomography(objectPoints, scenePoints, HomographyMethods.Ransac,
                RansacThresholdPixels, inlierMask);
            // Nonzero entries in the mask are the RANSAC inliers, and that count is also reported
            // in the detection.
            if (homography.Empty() || Cv2.CountNonZero(inlierMask) < MinInliers) return false;

            // The target image corners go top-left, top-right, bottom-right, bottom-left. They are
            // mapped into frame pixels in the same order as the 3D points in EstimatePose.
            var corners = Cv2.PerspectiveTransform(new[]
            {
                new Point2f(0, 0), new Point2f(target.Width, 0),
                new Point2f(target.Width, target.Height), new Point2f(0, target.Height)
            }, homography);

            if (!IsPlausibleQuad(corners, width, height)) return false;

            var pose = EstimatePose(corners, target.PhysicalSize, intrinsics);
            var frameCorners = corners.Select(p => new Vector2(p.X, p.Y)).ToArray();
            detection = new ImageDetection(target.Name, pose, frameCorners, Cv2.CountNonZero(inlierMask));
            return true;
        }

        private static bool IsPlausibleQuad(Point2f[] corners, int width, int height)
        {
            if (!Cv2.IsContourConvex(corners)) return false;
            // The quad must cover a minimum share of the frame; for 640x480 that is 0.002 × 307200
            // = 614.4 square pixels.
            return Math.Abs(Cv2.ContourArea(corners)) >= MinAreaFraction * width * height;
        }

        // Coplanar object/image correspondences solved with IPPE (4 corners).
        private static Pose EstimatePose(Point2f[] frameCorners, Vector2 physicalSize,
            CameraIntrinsics intrinsics)
        {
            // The target is centred at the origin on the z = 0 plane in physical units, so the
            // solved translation comes out in those units.
            float halfWidth = physicalSize.x * 0.5f, halfHeight = physicalSize.y * 0.5f;
            var objectPoints = new[]
            {
                new Point3f(-halfWidth, -halfHeight, 0), new Point3f(halfWidth, -halfHeight, 0),
                new Point3f(halfWidth, halfHeight, 0), new Point3f(-halfWidth, halfHeight, 0)
            };
            // A pinhole matrix with a single focal length for both axes and no skew. The
            // zero-filled array passed to SolvePnP means no lens distortion is assumed.
            var cameraMatrix = new double[,]
            {
                { intrinsics.Focal, 0, intrinsics.Principal.x },
                { 0, intrinsics.Focal, intrinsics.Principal.y },
                { 0, 0, 1 }
            };

            var rvec = new double[3];
            var tvec = new double[3];
            Cv2.SolvePnP(objectPoints, frameCorners, cameraMatrix, new double[4], ref rvec, ref tvec,
                false, SolvePnPMethod.IPPE);

            // Rodrigues turns the axis-angle vector into a 3x3 rotation matrix, which
            // PoseConversion takes together with the translation.
            Cv2.Rodrigues(rvec, out double[,] rotation, out _);
            return PoseConversion.OpenCvToUnityCamera(rotation, tvec);
        }

        private void ReleaseTargets()
        {
            // Only the descriptor Mats need disposing, because the keypoints are plain managed
            // arrays.
            foreach (var target in targets) target.Descriptors.Dispose();
            targets.Clear();
        }

        /// <summary>
        /// Holds one target's precomputed features and sizes, and owns its descriptor Mat until
        /// ReleaseTargets.
        /// </summary>
        private sealed class PreparedTarget
        {
            public PreparedTarget(string name, KeyPoint[] keyPoints, Mat descriptors,
                int width, int height, Vector2 physicalSize)
            {
                Name = name;
                KeyPoints = keyPoints;
                Descriptors = descriptors;
                Width = width;
                Height = height;
                PhysicalSize = physicalSize;
            }

            public string Name { get; }
            public KeyPoint[] KeyPoints { get; }
            public Mat Descriptors { get; }
            public int Width { get; }
            public int Height { get; }
            public Vector2 PhysicalSize { get; }
        }
    }
}
