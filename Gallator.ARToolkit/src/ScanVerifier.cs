using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Decides whether a new scan shows the same place a stored map was made from, by comparing fresh
    /// depth samples with the map's floor and its raised levels.
    ///
    /// Samples near the stored floor give the floor's new height, and the difference from the stored one
    /// is the shift. Samples at the height of a raised level count as agreeing where that level was shown
    /// in the stored map. Samples that fit neither, within the search window above the floor, point to a
    /// floor somewhere else.
    /// </summary>
    internal sealed class ScanVerifier
    {
        /// <summary>The floor and the surface above it count as the same thing within this.</summary>
        public const float Tolerance = 0.02f;

        /// <summary>A floor that moved further than this counts as a different place.</summary>
        public const float MaxShift = 0.06f;

        /// <summary>
        /// How often the raised samples have to land where the stored map showed the level they belong to.
        /// </summary>
        public const float MinAgreement = 0.6f;

        /// <summary>The fewest raised samples in the new cloud that say anything about agreement.</summary>
        public const int MinRaisedPoints = 100;

        /// <summary>The weight a height mode needs before it counts as a floor.</summary>
        public const float MinFloorCells = 120f;

        /// <summary>How close a sample has to be to the floor to count as the floor rather than something above it.</summary>
        private const float FloorWindow = 0.15f;

        /// <summary>Beyond this from the floor a sample is not counted at all.</summary>
        private const float SearchWindow = 0.6f;

        /// <summary>
        /// Heights are binned in 2 cm bands for the once-per-frame count. For example, y = 0.031
        /// and y = 0.039 share bin 1, while y = 0.041 falls into bin 2.
        /// </summary>
        private const float HeightBinSize = 0.02f;

        private readonly HeightHistogram floorHeights = new HeightHistogram();
        private readonly HeightHistogram unknownHeights = new HeightHistogram();
        private readonly FrameCellSet frameCells = new FrameCellSet();

        private RoomSurfaceMap map;
        private int raisedPoints;
        private int raisedAgreeing;

        public int Frames { get; private set; }

        /// <summary>Of the raised samples in the new cloud, the fraction where the stored map showed that level.</summary>
        public float Agreement => raisedPoints > 0 ? (float)raisedAgreeing / raisedPoints : 1f;

        public void Begin(RoomSurfaceMap storedMap)
        {
            map = storedMap;
            floorHeights.Clear();
            unknownHeights.Clear();
            raisedPoints = 0;
            raisedAgreeing = 0;
            Frames = 0;
        }

        /// <summary>
        /// Sorts every confident, upward-facing sample within range into the floor, a raised level, or
        /// an unknown height.
        /// </summary>
        public void Add(ScanFrame frame)
        {
            // Without Begin, or with an empty frame, nothing is counted, not even the frame.
            if (map == null || frame == null || frame.Count == 0)
            {
                return;
            }

            Frames++;
            frameCells.NextFrame();
            var floor = map.Floor.Level;
            var origin = frame.Origin;

            for (int i = 0; i < frame.Count; i++)
            {
                // Samples below confidence 160 are dropped. The facing test applies only when the
                // frame carries normals.
                if (frame.ConfidenceAt(i) < 160 || (frame.HasNormals && !frame.IsUpFacing(i)))
                {
                    continue;
                }

                var p = frame.PointAt(i);
                float range = Vector3.Distance(origin, p);
                // Only samples 0.5 to 3 m from the device are used.
                if (range < 0.5f || range > 3f)
                {
                    continue;
                }

                var c = RoomSurfaceMap.CellOf(p.x, p.z);
                // With no stored floor the gap is MaxValue, so no sample lands in the floor window
                // and every unmatched one fails the search window. Only raised matches are counted
                // then.
                float gap = floor != null ? Mathf.Abs(p.y - floor.Height) : float.MaxValue;

                // One cell and height bin counts once per frame however many samples fall into it.
                if (gap <= FloorWindow)
                {
                    if (frameCells.Add(c.x, c.y, Mathf.FloorToInt(p.y / HeightBinSize)))
                    {
                        floorHeights.Add(p.y, DepthNoise.HeightWeight(range), 1f);
                    }
                    continue;
                }

                // Raised levels are tried before the search-window cut, so a level more than 0.6 m
                // above the floor still counts.
                if (NoteRaised(p, c, DepthNoise.HitTolerance(range), floor))
                {
                    continue;
                }

                if (gap > SearchWindow)
                {
                    continue;
                }

                // Counted once per cell for the same reason.
                if (frameCells.Add(c.x, c.y, Mathf.FloorToInt(p.y / HeightBinSize)))
                {
                    unknownHeights.Add(p.y, DepthNoise.HeightWeight(range), 1f);
                }
            }
        }

        public ScanVerdict Finish(out float floorShift)
        {
            floorShift = 0f;

            var storedFloor = map != null ? map.Floor.Level : null;
            if (storedFloor != null && floorHeights.TryStrongestMode(MinFloorCells, out float floorHeight))
            {
                floorShift = floorHeight - storedFloor.Height;

                // Raised samples only overrule the floor when there are enough of them and they disagree.
                bool raisedAgree = raisedPoints < MinRaisedPoints || Agreement >= MinAgreement;
                float shift = Mathf.Abs(floorShift);
                // A shift above 0.06 m, or enough disagreeing raised samples, means Moved. A shift
                // above 0.02 m means Shifted. For example, a shift of 0.04 m gives Shifted.
                return !raisedAgree || shift > MaxShift ? ScanVerdict.Moved :
                    shift > Tolerance ? ScanVerdict.Shifted : ScanVerdict.Matches;
            }

            // No mode near the stored floor, but a strong one elsewhere in the window, means the
            // floor is somewhere else.
            if (storedFloor != null
                && unknownHeights.TryStrongestMode(MinFloorCells, out _))
            {
                return ScanVerdict.Moved;
            }

            // Without floor evidence, disagreement from enough raised samples alone decides.
            if (raisedPoints >= MinRaisedPoints && Agreement < MinAgreement)
            {
                return ScanVerdict.Moved;
            }

            return ScanVerdict.Unknown;
        }

        /// <summary>
        /// Matches a sample to the nearest usable, shown level other than the floor within the tolerance,
        /// and counts whether that level was shown at the sample's cell.
        /// </summary>
        private bool NoteRaised(Vector3 point, Vector2Int cell, float tolerance, SurfaceLevel floor)
        {
            SurfaceLevel nearest = null;
            // Starting at the tolerance admits only levels within it. Because equal gaps do not
            // skip, a later level with the same gap replaces an earlier one.
            float bestGap = tolerance;
            foreach (var level in map.Levels)
            {
                float gap = Mathf.Abs(level.Height - point.y);
                if (level == floor || !level.IsUsable || level.ShownArea <= 0f || gap > bestGap)
                {
                    continue;
                }
                nearest = level;
                bestGap = gap;
            }

            if (nearest == null)
            {
                return false;
            }

            raisedPoints++;
            if (nearest.IsShown(cell))
            {
                raisedAgreeing++;
            }
            return true;
        }
    }
}
