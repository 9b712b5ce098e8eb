namespace Gallator.ARToolkit
{
    /// <summary>
    /// What the room scan is doing, for the interface: shown while scanning and once it is done.
    /// </summary>
    public readonly struct RoomScanProgress
    {
        /// <summary>
        /// floorFound defaults to true, so callers that leave it out never get the floor hint. The
        /// counts default to 0, which keeps their parts out of the progress text.
        /// </summary>
        public RoomScanProgress(bool isScanning, int surfaceCount, float surfaceArea, float checkedArea,
            bool isPrecise, bool floorFound = true, int obstacleCount = 0, int wallCount = 0)
        {
            ObstacleCount = obstacleCount;
            WallCount = wallCount;
            IsScanning = isScanning;
            SurfaceCount = surfaceCount;
            SurfaceArea = surfaceArea;
            CheckedArea = checkedArea;
            IsPrecise = isPrecise;
            FloorFound = floorFound;
        }

        public bool IsScanning { get; }

        /// <summary>How many surfaces there are at the moment.</summary>
        public int SurfaceCount { get; }

        /// <summary>
        /// The size of all surfaces together, in m².
        /// </summary>
        public float SurfaceArea { get; }

        /// <summary>
        /// How much surface area the scan has checked so far, in m². It shows the player that something is
        /// happening even when no new surface was found yet.
        /// </summary>
        public float CheckedArea { get; }

        /// <summary>
        /// When false, the progress text ends in "(tracking points)".
        /// </summary>
        public bool IsPrecise { get; }

        /// <summary>
        /// Whether the floor has been found. Until it is, point the phone at the floor near the feet.
        /// </summary>
        public bool FloorFound { get; }

        /// <summary>How many obstacles have been found so far.</summary>
        public int ObstacleCount { get; }

        /// <summary>How many walls have been found so far.</summary>
        public int WallCount { get; }
    }
}
