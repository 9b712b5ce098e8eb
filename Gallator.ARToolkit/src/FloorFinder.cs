/*
 * Estimates the floor height under the camera from the best source available, in a fixed order:
 * the room-scan floor, then the lowest suitable AR plane, then the desktop virtual ground, and
 * last the camera height minus an assumed phone height. Find gathers the inputs for the current
 * mode, and Resolve makes the choice. A NaN or null input means that source had nothing. Plane
 * data is copied into PlaneSample values, so LowestFloorPlane filters plain values rather than
 * live trackables.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    public readonly struct FloorEstimate
    {
        public FloorEstimate(float height, FloorSource source)
        {
            Height = height;
            Source = source;
        }

        public float Height { get; }
        public FloorSource Source { get; }
        /// <summary>
        /// Only the camera-minus-phone-height guess counts as unmeasured; scan, plane and virtual
        /// ground results all count as measured.
        /// </summary>
        public bool IsMeasured => Source != FloorSource.Fallback;
    }

    public static class FloorFinder
    {
        /// <summary>
        /// Planes more than this many meters below the camera are not treated as floor.
        /// </summary>
        public const float MaxDepthBelowCamera = 3f;
        /// <summary>
        /// Minimum plane area in square meters, computed as size.x times size.y.
        /// </summary>
        public const float MinPlaneArea = 0.5f;

        public static FloorEstimate Find(ARToolkitManager manager, float phoneHeight = 1.5f)
        {
            var camera = manager != null ? manager.ActiveCamera : null;
            // Without a camera, the fallback is counted from height 0, so the default phone height
            // gives -1.5.
            var cameraY = camera != null ? camera.transform.position.y : 0f;
            var scanFloor = float.NaN;
            var planeFloor = float.NaN;
            float? virtualGround = null;
            if(manager != null && manager.Mode == ToolkitMode.AR)
            {
                if(manager.RoomScanner != null)
                {
                    // A NaN FloorHeight from the scanner lets the plane result decide.
                    scanFloor = manager.RoomScanner.FloorHeight;
                }
                if(manager.PlaneManager != null)
                {
                    planeFloor = LowestFloorPlane(PlaneSamples(manager), cameraY);
                }
            }
            else if(manager != null && manager.Mode == ToolkitMode.Desktop && manager.DesktopGround != null)
            {
                virtualGround = manager.DesktopGround.Height;
            }
            return Resolve(scanFloor, planeFloor, virtualGround, cameraY, phoneHeight);
        }

        internal static FloorEstimate Resolve(
            float scanFloor, float planeFloor, float? virtualGround, float cameraY, float phoneHeight)
        {
            // The first source that is not NaN or null wins, even when a later one also has a
            // value.
            if(!float.IsNaN(scanFloor))
            {
                return new FloorEstimate(scanFloor, FloorSource.Scan);
            }
            if(!float.IsNaN(planeFloor))
            {
                return new FloorEstimate(planeFloor, FloorSource.Plane);
            }
            if(virtualGround.HasValue)
            {
                return new FloorEstimate(virtualGround.Value, FloorSource.VirtualGround);
            }
            // A negative phone height is clamped to zero, so the fallback is never above the
            // camera. Example: cameraY 1.6 and phoneHeight 1.5 give 0.1.
            return new FloorEstimate(cameraY - Mathf.Max(0f, phoneHeight), FloorSource.Fallback);
        }

        internal static float LowestFloorPlane(System.Collections.Generic.IEnumerable<PlaneSample> planes, float cameraY)
        {
            var lowest = float.NaN;
            foreach(var plane in planes)
            {
                // Skips planes that do not face up, are not tracking, have been merged into
                // another plane, or are smaller than MinPlaneArea.
                if(!plane.IsHorizontalUp || !plane.IsTracking || plane.IsSubsumed || plane.Area < MinPlaneArea)
                {
                    continue;
                }
                // Only planes below the camera and within 3 m of it count. Example: with the
                // camera at 1.4, a plane at 1.5 is rejected, one at -1.7 (3.1 below) is rejected,
                // and one at 0 is kept.
                if(plane.Y >= cameraY || cameraY - plane.Y > MaxDepthBelowCamera)
                {
                    continue;
                }
                // The lowest qualifying plane wins; NaN is returned when none qualifies.
                if(float.IsNaN(lowest) || plane.Y < lowest)
                {
                    lowest = plane.Y;
                }
            }
            return lowest;
        }

        private static System.Collections.Generic.IEnumerable<PlaneSample> PlaneSamples(ARToolkitManager manager)
        {
            // Lazy: the trackables are read only while LowestFloorPlane loops over the result.
            foreach(var plane in manager.PlaneManager.trackables)
            {
                yield return new PlaneSample(
                    plane.transform.position.y,
                    plane.alignment == PlaneAlignment.HorizontalUp,
                    plane.trackingState == TrackingState.Tracking,
                    plane.subsumedBy != null,
                    plane.size.x * plane.size.y);
            }
        }

        /// <summary>
        /// A snapshot of the plane fields the floor filter reads; IsSubsumed is true when
        /// subsumedBy is set.
        /// </summary>
        internal readonly struct PlaneSample
        {
            public PlaneSample(float y, bool isHorizontalUp, bool isTracking, bool isSubsumed, float area)
            {
                Y = y;
                IsHorizontalUp = isHorizontalUp;
                IsTracking = isTracking;
                IsSubsumed = isSubsumed;
                Area = area;
            }

            public float Y { get; }
            public bool IsHorizontalUp { get; }
            public bool IsTracking { get; }
            public bool IsSubsumed { get; }
            public float Area { get; }
        }
    }
}
