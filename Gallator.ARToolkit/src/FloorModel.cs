using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Decides which level is the floor. A candidate has to look like one for a few frames,
    /// and once it is trusted, the levels beneath it are suppressed until enough is noted
    /// below it to contradict it.
    /// </summary>
    internal sealed class FloorModel
    {
        /// <summary>
        /// With the camera at 1.5 m, only levels from -0.4 to 0.7 are eligible.
        /// </summary>
        public const float MinCameraAbove = 0.8f;
        public const float MaxCameraAbove = 1.9f;
        public const float MinArea = 1f;
        /// <summary>
        /// With the lowest eligible level at 0.00, one up to 0.20 above it can win, but only with
        /// at least twice its support.
        /// </summary>
        public const float PromoteWithin = 0.2f;   // how far above the lowest eligible level a higher one may win
        public const float PromoteSupport = 2f;    // ...and how much better it has to look
        /// <summary>
        /// Trust needs 12 straight updates choosing the same level, plus 2 m² of plane or confirmed
        /// area.
        /// </summary>
        public const int TrustFrames = 12;
        public const float TrustArea = 2f;
        public const float SuppressBelow = 0.06f;  // everything this much beneath the floor is hidden while one is trusted
        public const float BelowCells = 200f;
        public const float GhostCells = 40f;
        public const float GhostShare = 0.5f;      // seen through this often it is behind a wall
        public const float GhostClearShare = 0.3f; // ...and seen through this rarely again, it is not
        public const float CameraWindowSeconds = 20f;
        const float CameraPercentile = 0.8f;           // near the top, not the single highest sample
        const int CameraSamples = 256;
        const float ConfirmedAreaOfADepthFloor = 0.5f; // less than this of depth confirmation and the floor came from a plane

        // how much earlier evidence still counts for, per update
        const float StatisticsDecay = 0.97f;

        int cameraNext;
        int cameraCount;

        SurfaceLevel lastTrusted;
        int stableFrames;
        bool forced;

        // heights noted below the floor, which can contradict a trusted one
        readonly HeightHistogram below = new HeightHistogram();

        // the camera's recent heights and when they were taken, as a ring
        readonly float[] cameraHeights = new float[CameraSamples];
        readonly double[] cameraTimes = new double[CameraSamples];
        readonly float[] sorted = new float[CameraSamples];

        public event Action<FloorState> StateChanged;

        public FloorState State { get; private set; }
        public SurfaceLevel Level { get; private set; }
        public SurfaceLevel Former { get; private set; }   // one a floor was promoted above

        /// <summary>
        /// The level to draw on: the one the floor was promoted above, if any, else the floor.
        /// <see cref="IsTrusted"/> is what says a room is done.
        /// </summary>
        public SurfaceLevel Reference => Former ?? Level;
        public bool IsTrusted => State == FloorState.Trusted && Level != null;

        public float Height => Level == null ? float.NaN : Level.Height;
        public float DrawnHeight => Level == null ? float.NaN : Level.DrawnHeight;
        public bool FromPlane { get; private set; }
        public float CameraHeight { get; private set; } = float.NaN;
        public bool HasCameraHeight => cameraCount > 0;

        /// <summary>
        /// When set, a level with only plane evidence that lies below the trusted floor is
        /// not eligible; depth confirmation is needed for it.
        /// </summary>
        public bool PlanesNeedDepth { get; set; }

        public void Reset()
        {
            below.Clear();
            cameraNext = 0;
            cameraCount = 0;
            stableFrames = 0;
            forced = false;
            CameraHeight = float.NaN;
            FromPlane = false;
            Former = null;
            lastTrusted = null;
            SetLevel(null);
            SetState(FloorState.Unknown);
        }

        public void NoteCamera(float y, double time)
        {
            cameraHeights[cameraNext] = y;
            cameraTimes[cameraNext] = time;
            cameraNext = (cameraNext + 1) % CameraSamples;
            // A ring of 256: once full, the oldest sample is overwritten, so at 60 notes a second
            // it covers about 4.3 s, not 20.
            cameraCount = Mathf.Min(cameraCount + 1, CameraSamples);

            int n = 0;
            for (int i = 0; i < cameraCount; i++)
            {
                double age = time - cameraTimes[i];
                // Samples timed after now are skipped as well as those older than 20 s.
                if (age <= CameraWindowSeconds && age >= 0d) sorted[n++] = cameraHeights[i];
            }

            if (n == 0)
            {
                CameraHeight = y;
                return;
            }

            // a high percentile of the recent heights rather than the highest one
            System.Array.Sort(sorted, 0, n);
            // With n = 10 this takes sorted[8], the second highest; with n = 1, the only sample.
            CameraHeight = sorted[Mathf.Min(n - 1, Mathf.FloorToInt(CameraPercentile * n))];
        }

        public float CameraAbove(float height)
        {
            return HasCameraHeight ? CameraHeight - height : float.NaN;
        }

        public void NoteBelow(float y, float weight)
        {
            // The weight is also the count that BelowCells is tested against.
            below.Add(y, weight, weight);
        }

        /// <summary>Accept this level as the floor without waiting.</summary>
        public void ForceTrust(SurfaceLevel level)
        {
            if (level == null) return;
            forced = true;
            Former = null;
            SetLevel(level);
            // Counts as already stable. A forced floor stays until it is removed or Reset; Update
            // then only suppresses around it.
            stableFrames = TrustFrames;
            level.SetGhost(false);
            level.SetSuppressed(false);
            Trust();
        }

        public void OnMerged(SurfaceLevel from, SurfaceLevel into)
        {
            // Keeps every reference on the surviving level; a Former that has become the floor
            // itself is dropped.
            if (Level == from)
            {
                Level.IsFloor = false;
                Level = into;
                Level.IsFloor = true;
            }
            if (lastTrusted == from) lastTrusted = into;
            if (Former == from) Former = into;
            if (Former == Level) Former = null;
        }

        public void OnRemoved(SurfaceLevel level)
        {
            if (lastTrusted == level) lastTrusted = null;
            if (Former == level) Former = null;
            if (Level == level)
            {
                forced = false;
                SetLevel(null);
                SetState(FloorState.Unknown);
            }
        }

        public float? Update(IReadOnlyList<SurfaceLevel> levels)
        {
            // Decay and ghost judging run every update, forced or not; at 0.97 a sample's weight
            // halves in about 23 updates.
            below.Decay(StatisticsDecay);
            JudgeGhosts(levels);

            // A forced floor skips picking and contradiction entirely.
            if (forced && Level != null)
            {
                Suppress(levels);
                return null;
            }

            var chosen = Pick(levels);
            if (chosen == null)
            {
                Former = null;
                SetLevel(null);
                SetState(FloorState.Unknown);
                Restore(levels);
                return null;
            }

            if (chosen != Level)
            {
                // When the new choice lies below the last trusted floor, that floor is kept as
                // Former, so drawing stays on it while the lower one earns trust.
                Former = lastTrusted != null && lastTrusted != chosen && lastTrusted.Height > chosen.Height
                    ? lastTrusted : null;
                SetLevel(chosen);
                // Any change of choice restarts the trust count and lifts all suppression.
                stableFrames = 0;
                SetState(FloorState.Candidate);
                Restore(levels);
                return null;
            }

            stableFrames++;

            if (State == FloorState.Trusted)
            {
                if (IsContradicted(out float? found))
                {
                    stableFrames = 0;
                    // Cleared so the same evidence below does not contradict again next update;
                    // the height found goes back to the caller.
                    below.Clear();
                    SetState(FloorState.Candidate);
                    Restore(levels);
                    return found;
                }
            }
            else
            {
                // Plane and confirmed area are not added together; one of them alone must reach 2
                // m².
                if (stableFrames >= TrustFrames && Mathf.Max(chosen.PlaneArea, chosen.ConfirmedArea) >= TrustArea)
                {
                    Trust();
                }
            }

            if (State == FloorState.Trusted) Suppress(levels);
            return null;
        }

        public bool IsEligible(SurfaceLevel level)
        {
            // a level seen through, behind a wall, cannot be the floor
            if (level.IsGhost) return false;
            if (!HasCameraHeight) return false;

            float cameraAbove = CameraHeight - level.Height;
            if (cameraAbove < MinCameraAbove || cameraAbove > MaxCameraAbove) return false;

            // A level up to 6 cm below the trusted floor still counts as at the floor.
            bool aboveFloor = !PlanesNeedDepth || lastTrusted == null || level == lastTrusted
                              || level.Height >= lastTrusted.Height - SuppressBelow;

            // depth-confirmed area always counts; plane area only where it is not below the trusted floor
            return level.ConfirmedArea >= MinArea || (aboveFloor && level.PlaneArea >= MinArea);
        }

        // plane area counts half as much as area confirmed by depth
        static float Support(SurfaceLevel level)
        {
            // With 1 m² confirmed and 2 m² of plane, support is 2.
            return level.ConfirmedArea + 0.5f * level.PlaneArea;
        }

        SurfaceLevel Pick(IReadOnlyList<SurfaceLevel> levels)
        {
            SurfaceLevel best = null;
            for (int i = 0; i < levels.Count; i++)
            {
                var level = levels[i];
                if (!IsEligible(level)) continue;
                // Among levels of equal height, the earlier one in the list is kept.
                if (best == null || level.Height < best.Height) best = level;
            }
            if (best == null) return null;

            // a level a little higher than the lowest only wins when it is clearly the better evidence
            var chosen = best;
            for (int i = 0; i < levels.Count; i++)
            {
                var level = levels[i];
                if (level == best) continue;
                if (!IsEligible(level)) continue;

                float rise = level.Height - best.Height;
                // Only strictly higher levels within 20 cm compete; of those with twice the
                // lowest's support, the best supported wins.
                if (rise <= 0f || rise > PromoteWithin) continue;
                if (Support(level) < PromoteSupport * Support(best)) continue;
                if (Support(level) <= Support(chosen)) continue;

                chosen = level;
            }
            return chosen;
        }

        void Trust()
        {
            lastTrusted = Level;
            // With under 0.5 m² confirmed by depth, the floor is taken as coming from a plane.
            FromPlane = Level.ConfirmedArea < ConfirmedAreaOfADepthFloor;
            Level.ForgiveCarvedPriors();

            // what was noted below before the floor was settled no longer counts against it
            below.Clear();
            SetState(FloorState.Trusted);
        }

        bool IsContradicted(out float? found)
        {
            found = null;
            if (below.TryStrongestMode(BelowCells, out float height) && height < Level.Height - SuppressBelow)
            {
                found = height;
                return true;
            }
            return false;
        }

        void JudgeGhosts(IReadOnlyList<SurfaceLevel> levels)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level = levels[i];

                level.DecaySeen(StatisticsDecay);
                // Nothing is judged before 40 seen cells. Between 30% and 50% seen through, the
                // flag keeps its last value, so it does not flicker.
                if (level.SeenCells < GhostCells) continue;

                float share = level.ThroughCells / level.SeenCells;
                if (share >= GhostShare) level.SetGhost(true);
                else if (share < GhostClearShare) level.SetGhost(false);
            }
        }

        void Suppress(IReadOnlyList<SurfaceLevel> levels)
        {
            float cut = Level.Height - SuppressBelow;
            for (int i = 0; i < levels.Count; i++)
            {
                // Only strictly below the cut; the floor itself is never suppressed, whatever its
                // height.
                levels[i].SetSuppressed(levels[i] != Level && levels[i].Height < cut);
            }
        }

        static void Restore(IReadOnlyList<SurfaceLevel> levels)
        {
            for (int i = 0; i < levels.Count; i++) levels[i].SetSuppressed(false);
        }

        void SetLevel(SurfaceLevel level)
        {
            if (Level == level) return;
            if (Level != null)
            {
                Level.IsFloor = false;
                Level.MarkDirty();
            }
            Level = level;
            if (Level != null)
            {
                Level.IsFloor = true;
                Level.MarkDirty();
            }
        }

        void SetState(FloorState state)
        {
            if (State == state) return;
            State = state;
            // FromPlane only holds meaning while trusted.
            if (state != FloorState.Trusted) FromPlane = false;
            // Fires only on an actual change of state.
            StateChanged?.Invoke(state);
        }
    }
}
