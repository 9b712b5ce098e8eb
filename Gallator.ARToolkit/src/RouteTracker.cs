using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Treasure-hunt module: follows which stops of the route the visitor has found,
    /// shows the progress and announces once when the last one is reached. The stops
    /// are the image targets of the configuration marked as route stops.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Route Tracker")]
    public sealed class RouteTracker : ToolkitModule
    {
        [SerializeField] private string routeName = "School Route";
        [SerializeField] private string completeMessage = "Route complete! You found every stop.";
        [SerializeField]
        [Tooltip("Show an arrow to the next stop on each stop.")]
        private bool showArrows = true;

        /// <summary>
        /// Keyed by the stop's order number. When two targets share an order, the first one wins.
        /// </summary>
        private readonly Dictionary<int, RouteStop> stops = new Dictionary<int, RouteStop>();
        /// <summary>
        /// An empty route until UseStops runs. A Total of 0 hides the info line.
        /// </summary>
        private RouteProgress progress = new RouteProgress(new int[0]);
        private bool announcedComplete;
        /// <summary>
        /// The hint of the last stop found. It stays on the line until another stop is found.
        /// </summary>
        private string lastHint = string.Empty;

        // ─── Behaviour ──────────────────────────────────────────

        /// <summary>Name of the route shown in the info line.</summary>
        public string RouteName => string.IsNullOrWhiteSpace(routeName) ? "Route" : routeName.Trim();

        public RouteProgress Progress => progress;

        protected override void OnEnable()
        {
            base.OnEnable();
            // A static event, so it must be removed in OnDisable to stop a disabled tracker from
            // reacting.
            ImageTargetEvents.Found += OnFound;
        }

        protected override void OnDisable()
        {
            ImageTargetEvents.Found -= OnFound;
            base.OnDisable();
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            // Only when no stops are set yet, so stops given through UseStops before the mode is
            // ready are kept.
            if (stops.Count == 0 && Manager != null && Manager.Config != null)
                UseStops(Manager.Config.ImageTargets);
            RefreshLine();
        }

        /// <summary>
        /// Replaces the stops taken into account. Until used, the stops of the
        /// configured application are those used.
        /// </summary>
        internal void UseStops(IEnumerable<ImageTargetItem> targets)
        {
            stops.Clear();
            foreach (ImageTargetItem item in targets)
            {
                if (item == null || !item.RouteStop.IsStop) continue;
                if (!stops.ContainsKey(item.RouteStop.Order))
                    stops.Add(item.RouteStop.Order, item.RouteStop);
            }

            // RouteProgress ignores orders of 0 or less. Such a stop still gets its arrow and hint
            // but never counts.
            progress = new RouteProgress(stops.Keys);
            // A new set of stops can be completed, and announced, again.
            announcedComplete = false;
            lastHint = string.Empty;
        }

        private void OnFound(ImageTargetItem item, ToolkitObject content)
        {
            RouteStop stop = item.RouteStop;
            // Targets outside this route are ignored, including route stops left out of the last
            // UseStops call.
            if (!stop.IsStop || !stops.ContainsKey(stop.Order)) return;

            // False for a repeat find. The hint and the arrow still update below.
            bool isNew = progress.Mark(stop.Order);
            lastHint = RouteText.Next(stop);

            // Arrow to the next stop, built once and displayed only while the
            // marker is in view.
            if (showArrows && content != null)
                RouteStopView.Attach(content, stop, item.PhysicalSize,
                    Manager != null ? Manager.Theme : null);

            RefreshLine();

            // On the last stop, the completion toast replaces the found toast, and it shows only
            // once for each set of stops.
            if (progress.IsComplete && !announcedComplete)
            {
                announcedComplete = true;
                Toast(completeMessage);
            }
            else if (isNew)
            {
                Toast(RouteText.Found(stop.Order, progress));
            }
        }

        private void RefreshLine()
        {
            if (progress.Total == 0)
            {
                SetInfoLine(null);
                return;
            }
            SetInfoLine(RouteText.Line(RouteName, progress, lastHint));
        }
    }
}
