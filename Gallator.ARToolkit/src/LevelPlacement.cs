namespace Gallator.ARToolkit
{
    /// <summary>
    /// Where a level stands in the room model: its drawn height, the floor height, and how much of it
    /// is shown.
    /// </summary>
    internal readonly struct LevelPlacement
    {
        /// <summary>
        /// The builder sets wholeFloor only for the floor level, once the floor state is trusted
        /// and the level usable, so WholeFloor always implies IsFloor.
        /// </summary>
        public LevelPlacement(float height, float? floorHeight, bool isFloor, bool wholeFloor, float area)
        {
            Height = height;
            FloorHeight = floorHeight;
            IsFloor = isFloor;
            WholeFloor = wholeFloor;
            Area = area;
        }

        /// <summary>The drawn height of the level.</summary>
        public float Height { get; }

        /// <summary>The drawn height of the floor; null if there is no floor.</summary>
        public float? FloorHeight { get; }

        /// <summary>
        /// True for the floor level even before it is trusted.
        /// </summary>
        public bool IsFloor { get; }

        /// <summary>Whether this is the trusted, usable floor.</summary>
        public bool WholeFloor { get; }

        /// <summary>The shown area of the level, in m².</summary>
        public float Area { get; }
    }
}
