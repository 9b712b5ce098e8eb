namespace Gallator.ARToolkit
{
    /// <summary>
    /// The text the route shows, without Unity behind it so that it can be
    /// tested.
    /// </summary>
    public static class RouteText
    {
        /// <summary>
        /// The line kept at the top of the screen: progress and, when there is one,
        /// the way to the next stop.
        /// </summary>
        public static string Line(string routeName, RouteProgress progress, string next)
        {
            // For example, "School Route · 2 / 5".
            string progressText = $"{routeName} · {progress.FoundCount} / {progress.Total}";

            // A complete route drops the next-stop hint.
            if (progress.IsComplete) return progressText + " · complete";

            return string.IsNullOrWhiteSpace(next) ? progressText : progressText + " · " + next;
        }

        /// <summary>The hint of the stop found, with the direction of its arrow.</summary>
        public static string Next(RouteStop stop)
        {
            string direction = RouteArrowMath.Words(stop.Arrow);
            // A hint made only of whitespace counts as none.
            string legend = stop.NextHint.Trim();

            // Returns an empty string rather than null, because callers test Length.
            if (legend.Length == 0 && direction.Length == 0) return string.Empty;
            if (legend.Length == 0) return "Next: " + direction;
            // For example, "Next: library (left)".
            return direction.Length == 0 ? "Next: " + legend : "Next: " + legend + " (" + direction + ")";
        }

        public static string Found(int stopNumber, RouteProgress progress)
        {
            return $"Stop {stopNumber} found ({progress.FoundCount} / {progress.Total}).";
        }
    }
}
