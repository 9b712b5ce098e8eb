using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Feature points as a scan source, for an AR session with no real depth. Points below a
    /// minimum confidence are skipped where the provider reports one; all others count.
    /// `IsPrecise` is false.
    /// </summary>
    internal sealed class FeaturePointScanSource : IScanFrameSource
    {
        const float MinConfidence = 0.2f;   // out of 1, where present at all

        readonly XROrigin origin;
        readonly Camera camera;
        ARPointCloudManager pointClouds;
        /// <summary>
        /// Set only when Begin enabled or added the manager, so End never turns off one the session
        /// was already running.
        /// </summary>
        bool turnedOnForScan;

        public FeaturePointScanSource(XROrigin xrOrigin, Camera arCamera)
        {
            origin = xrOrigin;
            camera = arCamera;
        }

        public bool IsPrecise => false;

        public bool IsAvailable => origin != null && camera != null;

        public void Begin()
        {
            if (!IsAvailable) return;

            pointClouds = origin.GetComponent<ARPointCloudManager>();
            if (pointClouds == null)
            {
                // the session was not asked for point clouds; ask for them now
                pointClouds = origin.gameObject.AddComponent<ARPointCloudManager>();
                // A manager added here is disabled at End, not removed.
                turnedOnForScan = true;
                return;
            }
            if (!pointClouds.enabled)
            {
                pointClouds.enabled = true;
                turnedOnForScan = true;
            }
        }

        public void End()
        {
            // Only what Begin turned on is turned off again.
            if (turnedOnForScan && pointClouds != null) pointClouds.enabled = false;
            turnedOnForScan = false;
        }

        public bool TryReadFrame(ScanFrame frame)
        {
            if (pointClouds == null || camera == null) return false;

            var cameraTransform = camera.transform;
            // The frame is reset before any point is read, so a false return still leaves it
            // emptied.
            frame.Reset(cameraTransform.position, false);
            frame.Rotation = cameraTransform.rotation;

            foreach (var cloud in pointClouds.trackables)
            {
                var positions = cloud.positions;
                if (!positions.HasValue) continue;

                var confidences = cloud.confidenceValues;
                var points = positions.Value;
                var cloudTransform = cloud.transform;

                for (int i = 0; i < points.Length; i++)
                {
                    if (confidences.HasValue && i < confidences.Value.Length)
                    {
                        // points without a confidence value are let through
                        if (confidences.Value[i] < MinConfidence) continue;
                    }
                    // Cloud positions are in the cloud's local space; the frame takes world
                    // positions.
                    frame.Add(cloudTransform.TransformPoint(points[i]), false);
                }
            }

            // False for a frame with no surviving points as well as for a missing manager.
            return frame.Count > 0;
        }
    }
}
