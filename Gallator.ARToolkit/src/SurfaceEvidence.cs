using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The numbers behind the decision of whether a cell counts as surface: hits raise a cell's
    /// log-odds, misses lower it, both within fixed bounds, and a prior adds a fixed weight on top.
    /// </summary>
    public static class SurfaceEvidence
    {
        /// <summary>Log-odds added by one confirming reading.</summary>
        public const float HitWeight = 0.2f;
        /// <summary>
        /// Half the weight of a normal hit.
        /// </summary>
        public const float SparseHitWeight = 0.1f;

        /// <summary>Log-odds removed by one clearing reading at full weight.</summary>
        public const float MissWeight = 0.15f;
        /// <summary>
        /// A prior alone scores 0.5, above the 0.3 threshold, so a prior cell at log-odds 0 is
        /// occupied.
        /// </summary>
        public const float PriorWeight = 0.5f;
        /// <summary>
        /// A prior at this weight alone stays under 0.3. It needs log-odds above 0.05 to become
        /// occupied.
        /// </summary>
        public const float PrecisePriorWeight = 0.25f;
        /// <summary>
        /// Below the occupied threshold, so a kept cell does not flicker. For example, a kept cell
        /// at log-odds 0.1 with no prior scores 0.1 and is dropped.
        /// </summary>
        public const float HideThreshold = 0.12f;

        /// <summary>The log-odds at which a cell counts as confirmed.</summary>
        public const float ConfirmedLogOdds = 0.4f;

        /// <summary>Log-odds added by a hit on a reflective surface.</summary>
        public const float ReflectionHitWeight = 0.1f;

        /// <summary>
        /// From the floor, 8 hits at 0.2 reach 0.4, the confirmed level. From the ceiling, 11
        /// misses at 0.15 turn it negative (1.6 - 1.65 = -0.05).
        /// </summary>
        public const float MinLogOdds = -1.2f;
        public const float MaxLogOdds = 1.6f;

        /// <summary>
        /// The score a cell has to exceed to count as occupied.
        /// </summary>
        public const float OccupiedThreshold = 0.3f;

        /// <summary>How much evidence a cell has, counting its prior at the default weight.</summary>
        public static float Score(float logOdds, bool prior)
        {
            return Score(logOdds, prior, PriorWeight);
        }

        public static float Score(float logOdds, bool prior, float priorWeight)
        {
            return logOdds + (prior ? priorWeight : 0f);
        }

        /// <summary>
        /// Occupied above the threshold; otherwise carved with negative log-odds and unknown without.
        /// </summary>
        public static CellState Classify(float logOdds, bool prior)
        {
            return Classify(logOdds, prior, PriorWeight);
        }

        public static CellState Classify(float logOdds, bool prior, float priorWeight)
        {
            if (Score(logOdds, prior, priorWeight) > OccupiedThreshold)
            {
                return CellState.Occupied;
            }

            // Log-odds of exactly 0 count as Unknown, not Carved.
            return logOdds < 0f ? CellState.Carved : CellState.Unknown;
        }

        /// <summary>
        /// Whether a cell stays: above the occupied threshold, or, for a cell kept before, with positive
        /// log-odds and a score above the hide threshold.
        /// </summary>
        public static bool Keeps(float logOdds, bool prior, float priorWeight, bool wasKept)
        {
            float score = Score(logOdds, prior, priorWeight);
            return score > OccupiedThreshold || (wasKept && logOdds > 0f && score > HideThreshold);
        }

        /// <summary>One confirming reading.</summary>
        public static float AddHit(float logOdds, float weight)
        {
            return Mathf.Min(logOdds + weight, MaxLogOdds);
        }

        /// <summary>One clearing reading at full weight.</summary>
        public static float AddMiss(float logOdds)
        {
            return AddMiss(logOdds, 1f);
        }

        /// <summary>One clearing reading scaled by the frame's weight.</summary>
        public static float AddMiss(float logOdds, float frameWeight)
        {
            return Mathf.Max(logOdds - MissWeight * frameWeight, MinLogOdds);
        }
    }
}
