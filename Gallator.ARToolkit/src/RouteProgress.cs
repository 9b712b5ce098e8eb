using System.Collections.Generic;
using System.Linq;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Which stops of a route have been found, independent of the AR system so
    /// that it can be tested.
    ///
    /// The count is always in the numbers of the application, never in discovery
    /// order: finding them backwards still accounts for which is missing.
    /// </summary>
    public sealed class RouteProgress
    {
        private readonly SortedSet<int> stops;
        private readonly HashSet<int> found = new HashSet<int>();

        public RouteProgress(IEnumerable<int> stopNumbers)
        {
            // Numbers of 0 or less are dropped, which leaves 0 free to mean "none" in
            // FirstMissing. Duplicate numbers collapse into one.
            stops = new SortedSet<int>(stopNumbers.Where(n => n > 0));
        }

        /// <summary>Number of stops of the route.</summary>
        public int Total => stops.Count;

        /// <summary>Number of different stops found.</summary>
        public int FoundCount => found.Count;

        /// <summary>True once every stop has been reached.</summary>
        public bool IsComplete => Total > 0 && FoundCount == Total;

        /// <summary>
        /// Marks a stop as found.
        /// </summary>
        /// <param name="stopNumber">Number of the stop in the application.</param>
        /// <returns>True if it is new and belongs to the route.</returns>
        public bool Mark(int stopNumber)
        {
            // Checking Contains first means numbers outside the route never enter found, so
            // FoundCount never exceeds Total.
            return stops.Contains(stopNumber) && found.Add(stopNumber);
        }

        /// <summary>
        /// Can only be true for route stops, because Mark adds no others.
        /// </summary>
        public bool IsFound(int stopNumber) => found.Contains(stopNumber);

        /// <summary>The smallest stop not yet found, 0 when all are.</summary>
        public int FirstMissing => stops.FirstOrDefault(n => !found.Contains(n));
    }
}
