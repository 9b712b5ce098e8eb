using System.Globalization;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The texts of the room scan interface. They are kept apart from the interface itself, so they can
    /// be tested and changed in one place. Everything is in English.
    /// </summary>
    public static class RoomScanText
    {
        public const string ScanButton = "Scan Room";

        public const string FinishButton = "Finish Scan";

        public const string NoSurfaces = "No surfaces found. Tap Scan Room and move more slowly.";

        public const string NoScannedSurface = "No scanned surface there. Tap Scan Room to add more.";

        public const string ScanReset = "Scan cleared. Look around again.";

        /// <summary>
        /// The device has no depth sensing: the scan works from tracking points and is less exact.
        /// </summary>
        public const string LessPrecise = "This phone has no depth sensing, so the scan uses tracking points and is less " +
            "exact.";

        public const string DepthUnusable = "The depth image of this phone cannot be used, so the scan uses tracking points" +
            " and is less exact.";

        /// <summary>
        /// The depth image had to be read the other way than announced, so the scan starts again.
        /// </summary>
        public const string DepthRecalibrated = "The depth image was read the wrong way. The scan starts again.";

        /// <summary>The floor is measured poorly because it is shiny or plain.</summary>
        public const string ShinyFloor = "Shiny or plain floor: the phone measures it poorly. Move slowly and turn on more " +
            "light.";

        public const string FindingFloor = "point the phone at the floor near your feet";

        public const string SetFloorButton = "Set Floor";

        public const string FloorSet = "This surface is the floor now.";

        /// <summary>
        /// The scanned geometry no longer matches the room it stands in. The player has to start over.
        /// </summary>
        public const string ScanMoved = "The scan no longer matches the room. Tap Scan Room, then Reset, and scan again.";

        /// <summary>
        /// The scan found nothing new for a while and asks for confirmation. The player decides: finish,
        /// or keep scanning.
        /// </summary>
        public const string LooksComplete = "The scan has found nothing new for a while. Tap Finish Scan when you are done.";

        public const string PhoneWarm = "The phone is getting warm, so the scan is slower now.";

        public const string PhoneHot = "The phone is hot. The scan was finished to let it cool down.";

        /// <summary>Something already stands where the camera aims.</summary>
        public const string ObstacleThere = "Something stands there. Pick a free spot.";

        /// <summary>The spot lies behind a wall.</summary>
        public const string WallThere = "That is behind a wall. Pick a spot in the room.";

        /// <summary>The spot is rejected because it is too far from where the scan started.</summary>
        public const string TooFar = "This is too far from where the scan started. Nothing is added here.";

        /// <summary>
        /// While a scan runs the button offers to finish it; otherwise it offers to start one.
        /// </summary>
        public static string ButtonText(bool isScanning)
        {
            return isScanning ? FinishButton : ScanButton;
        }

        /// <summary>
        /// While scanning, the area checked so far is shown, so the player sees that something happens.
        /// </summary>
        public static string Progress(RoomScanProgress progress)
        {
            // Example: 3 surfaces and 4.27 m² checked give "Scanning · 3 surfaces · 4.3 m²
            // checked".
            string text = "Scanning · " + Surfaces(progress.SurfaceCount) + " · " + Area(progress.CheckedArea) + " m² checked";
            // The obstacle and wall parts are left out at zero, so an early scan shows only
            // surfaces and area.
            if (progress.ObstacleCount > 0)
            {
                text += " · " + Obstacles(progress.ObstacleCount);
            }

            if (progress.WallCount > 0)
            {
                text += " · " + Walls(progress.WallCount);
            }

            // The floor hint comes last and only until a floor is found.
            if (!progress.FloorFound)
            {
                text += " · " + FindingFloor;
            }

            // Tracking-point scans get the suffix, so the player knows the numbers are rougher.
            return progress.IsPrecise ? text : text + " (tracking points)";
        }

        public static string Finished(RoomScanProgress progress)
        {
            // The final text uses the area of the surfaces, not the area checked while scanning.
            return "Scan finished: " + Surfaces(progress.SurfaceCount) + ", " + Area(progress.SurfaceArea) + " m².";
        }

        private static string Area(float squareMeters)
        {
            // The invariant culture keeps the point as decimal separator on every device, so 4.27
            // always reads "4.3".
            return squareMeters.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string Surfaces(int count)
        {
            // Only exactly 1 takes the singular; 0 reads "0 surfaces".
            return count == 1 ? "1 surface" : count + " surfaces";
        }

        private static string Obstacles(int count)
        {
            return count == 1 ? "1 obstacle" : count + " obstacles";
        }

        private static string Walls(int count)
        {
            return count == 1 ? "1 wall" : count + " walls";
        }
    }
}
