using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Keeps the floor's height still. Every quantity fed in here drifts as more is seen,
    /// and a floor quad that answers every nudge is a bumpy board: a small dead band so
    /// that noise does no work at all, a change that has to repeat before it is believed,
    /// a bounded slew, and a settle distance so the last millimetres never creep.
    /// </summary>
    internal struct HeightLock
    {
        public const float DeadBand = 0.015f;
        public const int PendingRedraws = 3;
        public const float Slew = 0.02f;
        public const float Settle = 0.005f;
        // how far below an agreed plane the value may sink when limited
        public const float DownLimit = 0.03f;
        // the agreement window: how close a plane has to be to count as agreeing
        public const float PlaneAgreement = 0.02f;
        // After Hurry, this many redraws move after a single request instead of waiting for
        // the change to repeat.
        public const int HurriedRedraws = 8;
        float agreedPlane;
        bool hasAgreed;

        int pending;
        int hurried;
        bool moving;

        public bool HasValue { get; private set; }
        public float Value { get; private set; }

        /// <summary>
        /// Feed the height that would draw now. Returns whether the value should be redrawn.
        /// </summary>
        public bool Update(float target, float seconds, float? plane, bool limitDown)
        {
            // The first call snaps to the target and always redraws.
            bool first = !HasValue;
            if (first)
            {
                Value = target;
                HasValue = true;
            }

            // The last plane we agreed with is remembered until Reset.
            if (plane.HasValue && Mathf.Abs(Value - plane.Value) <= PlaneAgreement)
            {
                agreedPlane = plane.Value;
                hasAgreed = true;
            }

            // the target may not sink more than DownLimit below the lower of the
            // agreed plane and the current one
            if (limitDown && !first && hasAgreed)
            {
                // With the agreed plane at 0.00 and the current one at -0.01, the target may sink
                // no lower than -0.04.
                float limit = (plane.HasValue ? Mathf.Min(plane.Value, agreedPlane) : agreedPlane) - DownLimit;
                target = Mathf.Max(target, limit);
            }

            if (first) return true;

            float gap = target - Value;
            int needed = hurried > 0 ? 1 : PendingRedraws;
            // The hurry count drains on every call, whether or not it was needed.
            hurried = Mathf.Max(hurried - 1, 0);

            if (!moving)
            {
                // The dead band applies only at rest; a move under way runs on until within 5 mm,
                // even inside the band.
                if (Mathf.Abs(gap) <= DeadBand)
                {
                    pending = 0;
                    return false;
                }

                // A change must be reported on 3 calls in a row, or 1 while hurried; one call
                // inside the dead band restarts the count.
                if (++pending < needed) return false;
                moving = true;
            }

            // Slew is in metres per second, so 0.1 s allows at most 2 mm. Negative time moves
            // nothing but still redraws.
            float step = Slew * Mathf.Max(seconds, 0f);
            Value += Mathf.Clamp(gap, -step, step);

            if (Mathf.Abs(target - Value) <= Settle)
            {
                moving = false;
                pending = 0;
            }

            return true;
        }

        /// <summary>
        /// A bound has moved to somewhere worth going to, so the next few redraws move
        /// without waiting for the change to repeat.
        /// </summary>
        public void Hurry()
        {
            hurried = HurriedRedraws;
        }

        public void Reset()
        {
            // Clears the agreed plane too, so the next Update snaps straight to its target.
            this = default;
        }
    }
}
