/*
 * Chooses the status text to show from a snapshot of the toolkit state. StatusContext carries the
 * mode, tracking and scanning flags, plane and placement counts, and camera feed flag. Resolve
 * dispatches on the mode, and each branch tests its conditions in a fixed priority, so the first
 * match wins.
 */
namespace Gallator.ARToolkit
{
    /// <summary>
    /// An immutable snapshot. The camera feed and scanning flags default to false when omitted.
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
        public static string Resolve(StatusContext context)
        {
            switch (context.Mode)
            {
                case ToolkitMode.AR:
                    return ResolveAR(context);

                case ToolkitMode.Desktop:
                    return ResolveDesktop(context);

                // Any mode other than AR or Desktop, such as Undetermined, shows the checking
                // message.
                default:
                    return StatusMessages.Checking;
            }
        }

        static string ResolveAR(StatusContext context)
        {
            // Lost tracking takes precedence over everything else in AR, with its own message when
            // it happens during a scan.
            if (!context.IsTracking)
            {
                if (context.IsScanning)
                {
                    return StatusMessages.TrackingLostWhileScanning;
                }

                return StatusMessages.MovePhone;
            }

            // Checked before the placeable, placing and plane hints.
            if (context.IsScanning)
            {
                return StatusMessages.RoomScan;
            }

            if (!context.HasPlaceables)
            {
                return StatusMessages.LookForImages;
            }

            // Once anything is placed, the manipulate hint replaces the plane and tap hints. For
            // example, tracking and not scanning, with placeables, 0 placed and 0 planes gives
            // ScanSurfaces, while the same with 2 planes gives TapToPlace.
            if (context.PlacedCount > 0)
            {
                return StatusMessages.TouchManipulate;
            }

            if (context.PlaneCount == 0)
            {
                return StatusMessages.ScanSurfaces;
            }

            return StatusMessages.TapToPlace;
        }

        static string ResolveDesktop(StatusContext context)
        {
            // The fallback messages win over the placed-count hint, so a mobile device in fallback
            // never sees the desktop manipulate text.
            if (context.IsFallback)
            {
                if (!context.IsCameraFeedActive)
                {
                    return StatusMessages.Fallback;
                }

                return StatusMessages.FallbackCamera;
            }

            if (context.PlacedCount > 0)
            {
                return StatusMessages.DesktopManipulate;
            }

            if (!context.IsCameraFeedActive)
            {
                return StatusMessages.DesktopPlace;
            }

            return StatusMessages.CameraPlace;
        }
    }
}
