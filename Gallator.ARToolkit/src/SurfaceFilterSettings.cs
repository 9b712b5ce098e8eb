namespace Gallator.ARToolkit
{
    /// <summary>
    /// The sizes, in 0.05 m cells, by which <see cref="SurfaceRegionFilter"/> decides which cells of a level
    /// are shown: one set for the floor and one for raised levels.
    /// </summary>
    internal readonly struct SurfaceFilterSettings
    {
        /// <summary>
        /// Regions under 0.2 m² go; holes up to 0.25 m² are filled, and holes under a level above the
        /// floor whatever their size.
        /// </summary>
        public static readonly SurfaceFilterSettings Floor = new SurfaceFilterSettings(80, 100, true);

        /// <summary>Regions under 0.1 m² go; holes up to 0.1 m² are filled.</summary>
        public static readonly SurfaceFilterSettings Raised = new SurfaceFilterSettings(40, 40, false);

        private SurfaceFilterSettings(int minRegionCells, int maxHoleCells, bool fillCovered)
        {
            MinRegionCells = minRegionCells;
            MaxHoleCells = maxHoleCells;
            FillCovered = fillCovered;
        }

        /// <summary>Connected regions with fewer cells are not shown.</summary>
        public int MinRegionCells { get; }

        /// <summary>Enclosed holes with at most this many cells are filled.</summary>
        public int MaxHoleCells { get; }

        /// <summary>Whether a hole whose cells are all covered by a level above is filled at any size.</summary>
        public bool FillCovered { get; }
    }
}
