using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How fast the depth stream is read, so a phone that is already struggling or hot
    /// is not handed more of it.
    ///
    /// It goes slow the moment a capture's cost or the frame time crosses its threshold,
    /// and it has to be SUSTAINED below both lower thresholds for a while before it stops
    /// being slow. It also says, once, when the checked area has stopped growing.
    /// </summary>
    internal sealed class ScanPacing
    {
        public const float NormalInterval = 0.125f;
        public const float SlowInterval = 0.25f;

        /// <summary>Above this cost of a capture, in ms, the scan goes slow.</summary>
        public const float SlowAboveCostMs = 6f;

        /// <summary>Above this smoothed frame time, in ms, the scan goes slow.</summary>
        public const float SlowAboveFrameMs = 40f;

        /// <summary>Below this cost of a capture, in ms, the scan may speed up again.</summary>
        public const float FastBelowCostMs = 3f;

        /// <summary>At or below this smoothed frame time, in ms, the scan may speed up again.</summary>
        public const float FastBelowFrameMs = 36f;

        /// <summary>How long both have to stay low before the scan speeds up again.</summary>
        public const float RecoverySeconds = 5f;

        /// <summary>
        /// These are compared to the status passed in. Unknown, -1, is below both, so an unreadable
        /// state never slows the scan.
        /// </summary>
        public const int WarmStatus = 2;
        public const int HotStatus = 3;

        /// <summary>
        /// How long the checked area has to stay without growing before the space is said
        /// to be checked.
        /// </summary>
        public const float CompleteAfterSeconds = 20f;

        /// <summary>
        /// The growth, in the checked area's units, that counts as new and restarts the wait.
        /// </summary>
        public const float NewArea = 0.25f;

        /// <summary>
        /// Each frame moves the smoothed frame time a tenth of the way to the new one.
        /// </summary>
        private const float Smoothing = 0.1f;

        private float frameMs;
        private float costMs;
        private float areaSeen;
        private bool saidComplete;

        public bool IsSlow
        {
            get;
            private set;
        }

        public bool IsWarm
        {
            get;
            private set;
        }

        public bool IsHot
        {
            get;
            private set;
        }

        /// <summary>
        /// Warm slows the scan as well as cost does. Normal reads 8 times a second, slow 4.
        /// </summary>
        public float Interval => IsSlow || IsWarm ? SlowInterval : NormalInterval;

        public float FrameMs => frameMs;

        public void Reset()
        {
            frameMs = 0f;
            costMs = 0f;
            wellSince = -1f;
            areaSeen = 0f;
            areaSeenAt = -1f;
            saidComplete = false;
            IsSlow = false;
            IsWarm = false;
            IsHot = false;
        }

        public void NoteFrame(float deltaSeconds, float scanCostMs, float now)
        {
            float frame = deltaSeconds * 1000f;
            // The first frame seeds the average. After that, an average of 30 ms with an 80 ms
            // frame becomes 35.
            frameMs = frameMs <= 0f ? frame : Mathf.Lerp(frameMs, frame, Smoothing);
            costMs = scanCostMs;

            if (!IsSlow)
            {
                // Going slow needs the higher thresholds and speeding up needs the lower ones. A
                // cost between 3 and 6 ms does neither.
                IsSlow = costMs > SlowAboveCostMs || frameMs > SlowAboveFrameMs;
                wellSince = -1f;
                return;
            }

            // A cost of exactly 3 ms still blocks recovery, but a frame time of exactly 36 ms does
            // not.
            if (costMs >= FastBelowCostMs || frameMs > FastBelowFrameMs)
            {
                wellSince = -1f;
                return;
            }

            // The first good frame only starts the timer; recovery comes 5 s after it, and any bad
            // frame in between resets it.
            if (wellSince < 0f)
            {
                wellSince = now;
                return;
            }

            if (now - wellSince >= RecoverySeconds)
            {
                IsSlow = false;
                wellSince = -1f;
            }
        }

        /// <summary>
        /// Hot always implies warm.
        /// </summary>
        public void NoteThermalStatus(int status)
        {
            IsWarm = status >= WarmStatus;
            IsHot = status >= HotStatus;
        }

        /// <summary>
        /// True once, when the checked area has held without growing by NewArea for
        /// CompleteAfterSeconds; any new growth, or a shrink, starts the wait again.
        /// </summary>
        public bool LooksComplete(float checkedArea, float now)
        {
            // The first call only seeds. Growth under NewArea leaves the baseline alone, so it
            // adds up: from 10, a reading of 10.2 waits on and 10.25 restarts.
            if (areaSeenAt < 0f || checkedArea >= areaSeen + NewArea || checkedArea < areaSeen)
            {
                areaSeen = checkedArea;
                areaSeenAt = now;
                saidComplete = false;
                return false;
            }

            // An area under NewArea is never reported as checked.
            if (saidComplete || checkedArea < NewArea || now - areaSeenAt < CompleteAfterSeconds)
            {
                return false;
            }

            saidComplete = true;
            return true;
        }

        private float wellSince = -1f;
        private float areaSeenAt = -1f;
    }
}
