namespace Gallator.ARToolkit
{
    /// <summary>
    /// Inputs for one status message. Camera feed and scanning default to false.
    /// </summary>
    public readonly struct StatusContext
    {
        public StatusContext(ToolkitMode mode, bool isFallback, bool isTracking, int planeCount,
            int placedCount, bool hasPlaceables, bool isCameraFeedActive = false, bool isScanning = false)
        {
            Mode = mode;
            IsFallback = isFallback;
            IsTracking = isTracking;
            PlaneCount = planeCount;
            PlacedCount = placedCount;
            HasPlaceables = hasPlaceables;
            IsCameraFeedActive = isCameraFeedActive;
            IsScanning = isScanning;
        }

        public ToolkitMode Mode { get; }
        public bool IsFallback { get; }
        public bool IsTracking { get; }
        public int PlaneCount { get; }
        public int PlacedCount { get; }
        public bool HasPlaceables { get; }
        public bool IsCameraFeedActive { get; }
        public bool IsScanning { get; }
    }

    public static class StatusMessageResolver
    {
        /// <summary>
        /// Undetermined and any other mode show the checking message.
        /// </summary>
        public static string Resolve(StatusContext context)
        {
            switch (context.Mode)
            {
                case ToolkitMode.AR:
                    return ResolveAR(context);

                case ToolkitMode.Desktop:
                    return ResolveDesktop(context);

                default:
                    return "Checking AR support...";
            }
        }

        static string ResolveAR(StatusContext context)
        {
            // Lost tracking overrides every other hint. While scanning, it tells the user the scan
            // waits.
            if (!context.IsTracking)
            {
                if (context.IsScanning)
                {
                    return "The phone lost track of the room. Point it at something with detail " +
                           "and move slowly; the scan waits.";
                }

                return "Move your phone slowly to start tracking.";
            }

            // Checked before the placeable, placing and plane hints.
            if (context.IsScanning)
            {
                return "Room scan: first point the phone at the floor near your feet, then walk " +
                       "slowly and look at every table top. Tap Finish Scan when done.";
            }

            // With no placeables only image targets are left, so this shows even when planes
            // exist.
            if (!context.HasPlaceables)
            {
                return "Point the camera at one of the image targets.";
            }

            // Once something is placed the gesture hint replaces the plane hints, even with no
            // planes.
            if (context.PlacedCount > 0)
            {
                return "Drag to move, pinch to scale, twist to rotate. Tap an object to edit it.";
            }

            if (context.PlaneCount == 0)
            {
                return "Point the camera at the floor or a table and move slowly, or tap Scan Room.";
            }

            return "Tap a highlighted surface to place the selected object.";
        }

        static string ResolveDesktop(StatusContext context)
        {
            // The fallback message comes before the placed-object hint, so a phone without AR
            // never shows the keyboard controls.
            if (context.IsFallback)
            {
                if (!context.IsCameraFeedActive)
                {
                    return "AR is not supported on this device. Running in Desktop mode.";
                }

                return "AR is not supported on this device. Showing the camera; tap to place objects.";
            }

            if (context.PlacedCount > 0)
            {
                return "Drag to move, Q/E to rotate, Shift+scroll to scale, Delete to remove.";
            }

            // The camera feed flag chooses between grid wording and camera-view wording.
            if (!context.IsCameraFeedActive)
            {
                return "Desktop mode: click the grid to place. Right-drag to orbit, scroll to zoom.";
            }

            return "Camera view: click to place objects on the virtual floor. Right-drag to adjust the view.";
        }
    }
}
