/*
 * Holds one snapshot of scan state, filled field by field, and ToLine turns it into a single
 * space-separated line of key=value pairs for the diagnostics display.
 */
using System.Globalization;
using System.Text;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A snapshot of the scan's state, written out as one line for the diagnostics
    /// display.
    /// </summary>
    public struct ScanDiagnostics
    {
        public MappingState Mapping;

        /// <summary>How old the depth frame being fused is, in ms.</summary>
        public float DepthLagMs;

        public int DepthWidth;
        public int DepthHeight;

        /// <summary>The share of the frame the sensor was confident about.</summary>
        public float ConfidentRatio;

        public float CaptureMs;
        public float IntegrateMs;
        public float RebuildMs;

        public float CameraHeight;
        public float FloorHeight;
        public float PlaneFloorHeight;
        public FloorState Floor;

        public bool FloorFromPlane;
        public int LevelCount;
        public int DepthSlotsUsed;
        public int DepthSlots;
        public int Reflections;
        public int Implausible;

        /// <summary>How many captures have gone into this scan yet.</summary>
        public int FramesIntegrated;

        public string BackgroundMode;

        public int ThermalStatus;

        /// <summary>
        /// Every number is written with the invariant culture, so decimals always use '.' whatever
        /// the device locale; for example DepthWidth 256 and DepthHeight 192 appear as
        /// "depth=256x192".
        /// </summary>
        public string ToLine()
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            var line = new StringBuilder(200);
            line.Append("map=").Append(Mapping);
            line.Append(" depth=").Append(DepthWidth).Append('x').Append(DepthHeight);
            line.Append(" lag=").Append(Number(DepthLagMs, "0")).Append("ms");
            // Unlike the heights, this and the three timings skip Number, so a NaN here prints as
            // "NaN" rather than "-".
            line.Append(" conf=").Append(ConfidentRatio.ToString("0.00", invariant));
            line.Append(" cam=").Append(Number(CameraHeight, "0.00"));
            // The floor height is followed by its state in parentheses, with ",plane" added inside
            // them when FloorFromPlane is set.
            line.Append(" floor=").Append(Number(FloorHeight, "0.000")).Append('(').Append(Floor);
            line.Append(FloorFromPlane ? ",plane)" : ")");
            line.Append(" plane=").Append(Number(PlaneFloorHeight, "0.000"));
            line.Append(" levels=").Append(LevelCount);
            // Shown as used over total, e.g. 2 of 4 slots as "slots=2/4".
            line.Append(" slots=").Append(DepthSlotsUsed).Append('/').Append(DepthSlots);
            line.Append(" refl=").Append(Reflections);
            line.Append(" deep=").Append(Implausible);
            line.Append(" frames=").Append(FramesIntegrated);
            line.Append(" cap=").Append(CaptureMs.ToString("0.0", invariant));
            line.Append(" int=").Append(IntegrateMs.ToString("0.0", invariant));
            line.Append(" reb=").Append(RebuildMs.ToString("0.0", invariant)).Append("ms");
            // A null or empty mode prints "?" so the key never ends up bare.
            line.Append(" bg=").Append(string.IsNullOrEmpty(BackgroundMode) ? "?" : BackgroundMode);
            line.Append(" heat=").Append(ThermalStatus);
            return line.ToString();
        }

        /// <summary>
        /// NaN marks a value not yet measured and prints as "-"; anything else is formatted
        /// invariantly, so 12.6 with "0" gives "13".
        /// </summary>
        private static string Number(float value, string format)
        {
            return float.IsNaN(value) ? "-" : value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
