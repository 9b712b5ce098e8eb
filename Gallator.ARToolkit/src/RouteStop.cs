using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// School route data for an image target: this image is stop number Order on
    /// the route, and NextHint tells a pupil standing here how to get to the next
    /// stop. Order 0 means the image is not a route stop at all.
    /// </summary>
    [Serializable]
    public sealed class RouteStop
    {
        /// <summary>
        /// Min only limits Inspector input. The constructor clamps instead, so -3 becomes 0, which
        /// means not a stop.
        /// </summary>
        [SerializeField]
        [Min(0)]
        [Tooltip("Number of the stop on the route (1, 2, 3 ...). 0: not a route stop.")]
        int order = 0;

        [SerializeField]
        [Tooltip("Which way the next stop is, for someone looking at this image.")]
        RouteArrow arrow = RouteArrow.None;

        [SerializeField]
        [Tooltip("How to get to the next stop, for example 'Library, upstairs'.")]
        string nextHint = string.Empty;

        public RouteStop()
        {
        }

        public RouteStop(int order, string nextHint, RouteArrow arrow)
        {
            // Negative numbers become 0, so a stop cannot have a number below 1.
            this.order = Mathf.Max(0, order);
            this.nextHint = nextHint ?? string.Empty;
            this.arrow = arrow;
        }

        public int Order => order;
        public string NextHint => nextHint ?? string.Empty;
        public RouteArrow Arrow => arrow;
        /// <summary>
        /// Only stops take part in the route checks in ConfigValidator.
        /// </summary>
        public bool IsStop => order > 0;

        public bool HasDirections
        {
            // A hint or an arrow is enough. A whitespace-only hint does not count.
            get { return !string.IsNullOrWhiteSpace(nextHint) || arrow != RouteArrow.None; }
        }
    }
}
