using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The room's two axes (90° apart, the directions walls run in) as one angle, found from the walls
    /// that were really scanned.
    ///
    /// Every wall edge says which way it runs, but a wall and a wall at right angles to it say the same
    /// thing, so the directions are collected folded into 0..90°. Each edge is weighted by its length, so
    /// short fragments count for little and edges below a minimum length not at all. A smoothed histogram
    /// of 1° bins picks the strongest direction, and a circular mean of the edges inside it refines the
    /// angle.
    ///
    /// The angle is only published when enough edge length was collected, so it stays unknown in an
    /// empty or very small room. It follows later evidence slowly, so a room does not spin.
    ///
    /// Pure maths without the device, so it can be tested on the computer.
    /// </summary>
    internal sealed class RoomAxes
    {
        /// <summary>Edges shorter than this (in metres) count for nothing.</summary>
        public const float MinEdge = 0.3f;

        /// <summary>
        /// The collected edges have to hold at least this much weighted length before an angle is
        /// estimated.
        /// </summary>
        public const float MinTotal = 2f;

        /// <summary>Share of a new estimate that the angle accepts on each update.</summary>
        public const float Follow = 0.2f;

        private const int Bins = 90;

        /// <summary>
        /// How many bins on each side of a bin the histogram smoothing and the refinement take in.
        /// </summary>
        private const int Smooth = 3;

        /// <summary>
        /// Weighted edge length per 1° bin. The sines and cosines hold the same weights as vectors
        /// of four times the angle, for the refinement.
        /// </summary>
        private readonly float[] bins = new float[Bins];
        private readonly float[] sines = new float[Bins];
        private readonly float[] cosines = new float[Bins];
        /// <summary>
        /// Scratch space for TryEstimate, kept so no estimate allocates.
        /// </summary>
        private readonly float[] smoothed = new float[Bins];

        private float total;
        /// <summary>
        /// Begin leaves this alone; only Unfreeze and Reset clear it.
        /// </summary>
        private bool frozen;

        /// <summary>How the room lies, in degrees 0..90. Meaningful only when <see cref="HasYaw"/> is true.</summary>
        public float Yaw { get; private set; }

        public bool HasYaw { get; private set; }

        public bool IsFrozen => frozen;

        public void Reset()
        {
            // Begin clears only the collected edges, so the angle fields are reset here as well.
            Begin();
            Yaw = 0f;
            HasYaw = false;
            frozen = false;
        }

        /// <summary>
        /// Keeps the angle where it is until <see cref="Unfreeze"/> or <see cref="Reset"/>.
        /// </summary>
        public void Freeze()
        {
            frozen = true;
        }

        /// <summary>
        /// Lets the angle follow the collected edges again.
        /// </summary>
        public void Unfreeze()
        {
            frozen = false;
        }

        /// <summary>
        /// Starts one collection. The angle itself does not change.
        /// </summary>
        public void Begin()
        {
            System.Array.Clear(bins, 0, Bins);
            System.Array.Clear(sines, 0, Bins);
            System.Array.Clear(cosines, 0, Bins);
            total = 0f;
        }

        /// <summary>
        /// Adds one wall edge, weighted by its length.
        /// </summary>
        public void AddEdge(Vector2 a, Vector2 b, float weight = 1f)
        {
            Vector2 edge = b - a;
            float length = edge.magnitude;
            // The length test comes before the weight, so no weight makes a short fragment count.
            if (length < MinEdge)
            {
                return;
            }

            float angle = Wrap(YawOf(edge));
            // The modulo keeps the bin within 0..89, should Wrap round up to exactly 90.
            int bin = Mathf.FloorToInt(angle) % Bins;
            bins[bin] += length * weight;

            // Four times the angle maps the 90° period onto a full circle, so 89° and 1° become
            // 356° and 4° and average near 0° rather than 45°.
            float quadrupled = angle * 4f * Mathf.Deg2Rad;
            sines[bin] += Mathf.Sin(quadrupled) * length * weight;
            cosines[bin] += Mathf.Cos(quadrupled) * length * weight;
            total += length * weight;
        }

        /// <summary>
        /// Adds every edge of a closed corner loop in X and Z, like <see cref="AddEdge"/> for each pair of
        /// neighbouring corners.
        /// </summary>
        public void AddLoop(IReadOnlyList<Vector2> loop, float weight = 1f)
        {
            // previous starts at the last corner, so the closing edge from last to first corner is
            // included. An empty loop adds nothing.
            for (int index = 0, previous = loop.Count - 1; index < loop.Count; previous = index++)
            {
                AddEdge(loop[previous], loop[index], weight);
            }
        }

        /// <summary>
        /// The collected edges refine the angle, unless it is frozen.
        /// </summary>
        public bool Update()
        {
            // When frozen or short of evidence the stored angle stays, and the result only says
            // whether one exists.
            if (frozen || !TryEstimate(out float yaw))
            {
                return HasYaw;
            }

            if (!HasYaw)
            {
                // The first estimate is taken whole; later ones are only blended in.
                Yaw = yaw;
                HasYaw = true;
                return true;
            }

            // Example: Yaw 88 and estimate 2 differ by +4 the short way, so Yaw becomes 88.8, not
            // 70.8.
            Yaw = Wrap(Yaw + (Follow * Difference(yaw, Yaw)));
            return true;
        }

        /// <summary>
        /// Takes the current estimate as the angle at once, unless the angle is frozen.
        /// </summary>
        public bool Settle()
        {
            if (!frozen && TryEstimate(out float yaw))
            {
                Yaw = yaw;
                HasYaw = true;
            }

            return HasYaw;
        }

        /// <summary>
        /// The angle the collected edges point to, without changing the stored one.
        /// </summary>
        public bool TryEstimate(out float yawDegrees)
        {
            yawDegrees = 0f;
            if (total < MinTotal)
            {
                return false;
            }

            int best = 0;
            for (int bin = 0; bin < Bins; bin++)
            {
                float sum = 0f;
                for (int offset = -Smooth; offset <= Smooth; offset++)
                {
                    // Neighbours wrap around, since bin 89 and bin 0 are next to each other in
                    // direction.
                    sum += bins[(bin + offset + Bins) % Bins];
                }

                smoothed[bin] = sum;
                // The strict comparison keeps the lowest bin when sums tie.
                if (sum > smoothed[best])
                {
                    best = bin;
                }
            }

            float sinSum = 0f;
            float cosSum = 0f;
            for (int offset = -Smooth; offset <= Smooth; offset++)
            {
                int bin = (best + offset + Bins) % Bins;
                sinSum += sines[bin];
                cosSum += cosines[bin];
            }

            // Opposite directions inside the window can cancel out, and then they give no angle.
            if (smoothed[best] <= 0f || (Mathf.Abs(sinSum) < 1e-6f && Mathf.Abs(cosSum) < 1e-6f))
            {
                return false;
            }

            // the sums hold four times the angle, so the angle is a quarter of theirs
            yawDegrees = Wrap((Mathf.Atan2(sinSum, cosSum) * Mathf.Rad2Deg / 4f) % 90f);
            // Rounding can yield 90, which is the same axis as 0.
            if (yawDegrees > 89.999f)
            {
                yawDegrees = 0f;
            }

            return true;
        }

        /// <summary>
        /// The direction of an edge in degrees, measured from the y axis towards the x axis.
        /// </summary>
        public static float YawOf(Vector2 edge)
        {
            // Edge (0, 1) gives 0°, edge (1, 0) gives 90°, which Wrap folds back to 0.
            return Mathf.Atan2(edge.x, edge.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The angle folded into 0..90 (the axes are 90° apart).
        /// </summary>
        public static float Wrap(float degrees)
        {
            float result = degrees % 90f;
            // C# % keeps the sign of the dividend: -30 % 90 is -30, which becomes 60.
            return result < 0f ? result + 90f : result;
        }

        /// <summary>
        /// From one angle to another (0..90 each), the shorter way, in -45..+45.
        /// </summary>
        public static float Difference(float to, float from)
        {
            // Example: Difference(2, 88) is -86, folded to +4. Exactly ±45 stays as it is.
            float result = (to - from) % 90f;
            if (result > 45f)
            {
                result -= 90f;
            }
            else if (result < -45f)
            {
                result += 90f;
            }

            return result;
        }
    }
}
