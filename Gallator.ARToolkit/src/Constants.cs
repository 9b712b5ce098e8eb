/*
 * Shared constants: Unity render-queue numbers for the toolkit's AR layers, the status lines shown
 * to the user in each mode and scan stage, and the hints shown when wall placement finds no wall.
 */
namespace Gallator.ARToolkit
{
    /// <summary>
    /// Unity draws lower render-queue numbers first. Every value here is below 2000, the default
    /// queue for opaque geometry, so these layers draw before ordinary opaque objects and in the
    /// order listed.
    /// </summary>
    public static class RenderOrder
    {
        public const int ContactDepth = 1940;
        /// <summary>
        /// With one queue per slot, contact depth uses 1940 to 1943, which stays below SurfaceDepth
        /// at 1952.
        /// </summary>
        public const int ContactDepthSlots = 4;
        public const int SurfaceDepth = 1952;
        public const int SurfaceDepthSlots = 8;
        /// <summary>
        /// Eight slots of three queues each give 24 queues, 1952 to 1975, which ends before
        /// CameraImage at 1980.
        /// </summary>
        public const int SurfaceDepthQueuesPerSlot = 3;
        public const int CameraImage = 1980;
        public const int VirtualGround = 1985;
        public const int RoomOccluder = 1988;
        public const int PortalMask = 1989;
        public const int PlaneFill = 1990;
        public const int PlaneOutline = 1991;
        public const int ObstacleFill = 1992;
        public const int ObstacleOutline = 1993;
        public const int SurfaceMark = 1995;
    }

    /// <summary>
    /// User-facing status lines for the AR, desktop and fallback modes, including the scan and
    /// placement stages.
    /// </summary>
    public static class StatusMessages
    {
        public const string Checking = "Checking AR support...";
        public const string MovePhone = "Move your phone slowly to start tracking.";
        public const string TrackingLostWhileScanning = "The phone lost track of the room. Point it at something with detail and move slowly; the scan waits.";
        public const string ScanSurfaces = "Point the camera at the floor or a table and move slowly, or tap Scan Room.";
        public const string RoomScan = "Room scan: first point the phone at the floor near your feet, then walk slowly and look at every table top. Tap Finish Scan when done.";
        public const string TapToPlace = "Tap a highlighted surface to place the selected object.";
        public const string TouchManipulate = "Drag to move, pinch to scale, twist to rotate. Tap an object to edit it.";
        public const string LookForImages = "Point the camera at one of the image targets.";
        public const string DesktopPlace = "Desktop mode: click the grid to place. Right-drag to orbit, scroll to zoom.";
        public const string CameraPlace = "Camera view: click to place objects on the virtual floor. Right-drag to adjust the view.";
        public const string DesktopManipulate = "Drag to move, Q/E to rotate, Shift+scroll to scale, Delete to remove.";
        public const string Fallback = "AR is not supported on this device. Running in Desktop mode.";
        public const string FallbackCamera = "AR is not supported on this device. Showing the camera; tap to place objects.";
    }

    /// <summary>
    /// Hint text for when a wall placement finds no wall, in an AR form and a desktop form.
    /// </summary>
    public static class WallText
    {
        public const string NoWallAR = "No wall there yet. Point the phone at the wall for a moment, or scan the room.";
        public const string NoWallDesktop = "Click on the wall.";
    }
}
