using System.Globalization;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How far the measured floor points lie from the floor height, for the log: the mean,
    /// the spread and the number of points since the last Clear.
    /// </summary>
    internal sealed class DepthResiduals
    {
        /// <summary>Points farther than this from the floor belong to something else.</summary>
        const float Window = 0.1f;
        /// <summary>The confidence ScanVerifier asks of a point too.</summary>
        const byte MinConfidence = 160;

        double sum;
        double sumOfSquares;
        int count;

        public void Clear()
        {
            sum = sumOfSquares = 0.0;
            count = 0;
        }

        /// <summary>
        /// The frame and the floor height are both in world space. Without normals every
        /// point may be floor, so only the window picks them.
        /// </summary>
        public void Add(ScanFrame frame, float floorHeight)
        {
            for (int i = 0; i < frame.Count; i++)
            {
                if (frame.ConfidenceAt(i) < MinConfidence || (frame.HasNormals && !frame.IsUpFacing(i)))
                    continue;
                var residual = frame.PointAt(i).y - floorHeight;
                if (Mathf.Abs(residual) > Window)
                    continue;
                sum += residual;
                sumOfSquares += residual * residual;
                count++;
            }
        }

        /// <summary>For example "+0.4±1.1 cm, 2345", or "-" with no points.</summary>
        public string ToLine()
        {
            if (count == 0)
                return "-";
            var mean = sum / count;
            var spread = System.Math.Sqrt(System.Math.Max(0.0, sumOfSquares / count - mean * mean));
            var culture = CultureInfo.InvariantCulture;
            return (mean * 100.0).ToString("+0.0;-0.0;+0.0", culture) + "±" + (spread * 100.0).ToString("0.0", culture)
                + " cm, " + count.ToString(culture);
        }
    }
}
