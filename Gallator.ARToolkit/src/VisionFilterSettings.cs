using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The settings of one vision filter: three matrix rows and the amounts of blur, tunnel and haze.
    /// </summary>
    public readonly struct VisionFilterSettings
    {
        /// <summary>
        /// Blur, tunnel and haze default to 0, so a filter given only the three rows has none of
        /// them.
        /// </summary>
        public VisionFilterSettings(Vector3 row0, Vector3 row1, Vector3 row2, float blur = 0f, float tunnel = 0f, float haze = 0f)
        {
            Row0 = row0;
            Row1 = row1;
            Row2 = row2;
            Blur = blur;
            Tunnel = tunnel;
            Haze = haze;
        }

        public Vector3 Row0 { get; }
        public Vector3 Row1 { get; }
        public Vector3 Row2 { get; }
        public float Blur { get; }
        public float Tunnel { get; }
        public float Haze { get; }
    }
}
