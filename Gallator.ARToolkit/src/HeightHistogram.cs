using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Where height has landed, in weighted 1cm bins that also keep their own mean height,
    /// to find where the main body of it lies: the nearest peak to a height, or the
    /// strongest one, refined with a Gaussian kernel.
    /// </summary>
    internal sealed class HeightHistogram
    {
        public const float BinSize = 0.01f;
        public const int BinCount = 512;
        /// <summary>
        /// A window is 5 bins, 5 cm, centred on its bin.
        /// </summary>
        public const int PeakHalfWidth = 2;       // the strongest window of this many bins either side is the level
        public const float Bandwidth = 0.015f;    // kernel for the centroid refinement
        const int RefineSteps = 3;

        // A peak is sharp when at least this share of its mass within SharpOuter
        // lies within SharpInner.
        const float SharpInner = 0.015f;
        const float SharpOuter = 0.05f;
        const float SharpShare = 0.6f;

        const float Forget = 0.001f;              // bins this empty are dropped on a decay pass

        // The first sample sets the origin of the bins; samples outside their span are dropped.
        float origin;
        bool hasOrigin;

        // per bin: weight, weight times height (for the bin's mean height), and count
        readonly float[] mass = new float[BinCount];
        readonly float[] moment = new float[BinCount];
        readonly float[] cells = new float[BinCount];

        public bool IsEmpty => !hasOrigin;

        public void Clear()
        {
            Array.Clear(mass, 0, BinCount);
            Array.Clear(moment, 0, BinCount);
            Array.Clear(cells, 0, BinCount);
            hasOrigin = false;
        }

        public void Add(float y, float weight, float count)
        {
            if (!hasOrigin)
            {
                // the first sample sits in the middle of the span
                origin = y - 2.56f;
                hasOrigin = true;
            }

            // 2.56 m is 256 bins, half of 512, so the span reaches about 2.56 m either side of the
            // first sample. A zero or negative weight still sets the origin but adds nothing.
            int bin = Mathf.FloorToInt((y - origin) / BinSize);
            if (bin < 0 || bin >= BinCount || weight <= 0f) return;

            mass[bin] += weight;
            moment[bin] += weight * y;
            cells[bin] += count;
        }

        public void Decay(float factor)
        {
            if (!hasOrigin) return;

            for (int i = 0; i < BinCount; i++)
            {
                // Bins with no count are skipped, whatever mass they hold.
                if (cells[i] <= 0f) continue;

                mass[i] *= factor;
                moment[i] *= factor;
                cells[i] *= factor;

                // A bin is dropped once its count falls below 0.001; its mass and moment go with
                // it.
                if (cells[i] < Forget) mass[i] = moment[i] = cells[i] = 0f;
            }
        }

        public float CountAround(float y, float radius)
        {
            return Sum(cells, y, radius);
        }

        /// <summary>
        /// The local maximum of the window mass nearest <paramref name="center"/> within
        /// <paramref name="radius"/>, among windows with at least the threshold count.
        /// Returns false and leaves height at the center when none qualifies.
        /// </summary>
        public bool TryNearestMode(float center, float radius, float minCount, out float height, out bool sharp)
        {
            height = center;
            sharp = false;
            if (!hasOrigin) return false;

            int from = Mathf.Max(BinOf(center - radius), 0);
            int to = Mathf.Min(BinOf(center + radius), BinCount - 1);

            int best = -1;
            float bestDistance = float.MaxValue;

            for (int bin = from; bin <= to; bin++)
            {
                // A window under the count threshold is no candidate, even where its mass peaks.
                if (Window(cells, bin) < minCount) continue;

                float here = Window(mass, bin);
                // Ties with a neighbour are not skipped, so every bin on a plateau counts as a
                // peak; at equal distance the lower bin wins.
                if (here < Window(mass, bin - 1) || here < Window(mass, bin + 1)) continue;

                float distance = Mathf.Abs(CenterOf(bin) - center);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = bin;
                }
            }

            if (best < 0) return false;

            height = Refine(CenterOf(best));
            float near = Sum(mass, height, SharpOuter);
            // Sharp when the mass within 1.5 cm of the refined height is at least 60% of the mass
            // within 5 cm.
            sharp = near > 0f && Sum(mass, height, SharpInner) >= SharpShare * near;
            return true;
        }

        /// <summary>The strongest window of bins at or above the threshold, anywhere.</summary>
        public bool TryStrongestMode(float minCount, out float height)
        {
            height = 0f;
            if (!hasOrigin) return false;

            int best = -1;
            // Starting at the threshold with >= means a window must reach it, and among equal
            // windows the higher bin wins.
            float bestCells = minCount;

            for (int bin = 0; bin < BinCount; bin++)
            {
                float window = Window(cells, bin);
                if (window >= bestCells)
                {
                    bestCells = window;
                    best = bin;
                }
            }

            if (best < 0) return false;
            height = Refine(CenterOf(best));
            return true;
        }

        float Refine(float height)
        {
            // ceil(3 * 0.015 / 0.01) = 5 bins each side, three kernel widths.
            int reach = Mathf.CeilToInt(3f * Bandwidth / BinSize);
            for (int step = 0; step < RefineSteps; step++)
            {
                int center = BinOf(height);
                float sum = 0f, effective = 0f;

                for (int bin = Mathf.Max(center - reach, 0); bin <= Mathf.Min(center + reach, BinCount - 1); bin++)
                {
                    if (mass[bin] <= 0f) continue;

                    // Each bin weighs in at its own mean height, not its centre, so detail finer
                    // than a bin survives.
                    float binHeight = moment[bin] / mass[bin];
                    float offset = (binHeight - height) / Bandwidth;
                    float weight = mass[bin] * Mathf.Exp(-0.5f * offset * offset);
                    sum += weight * binHeight;
                    effective += weight;
                }

                // No mass within reach leaves the height where it was.
                if (effective <= 0f) break;
                height = sum / effective;
            }
            return height;
        }

        float Window(float[] values, int center)
        {
            float sum = 0f;
            for (int bin = Mathf.Max(center - PeakHalfWidth, 0); bin <= Mathf.Min(center + PeakHalfWidth, BinCount - 1); bin++)
            {
                sum += values[bin];
            }
            return sum;
        }

        float Sum(float[] values, float y, float radius)
        {
            if (!hasOrigin) return 0f;

            int from = Mathf.Max(BinOf(y - radius), 0);
            int to = Mathf.Min(BinOf(y + radius), BinCount - 1);
            float sum = 0f;
            for (int bin = from; bin <= to; bin++) sum += values[bin];
            return sum;
        }

        int BinOf(float y) { return Mathf.FloorToInt((y - origin) / BinSize); }
        float CenterOf(int bin) { return origin + (bin + 0.5f) * BinSize; }
    }
}
