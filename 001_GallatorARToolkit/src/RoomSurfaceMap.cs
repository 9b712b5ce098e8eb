using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Feeds tracked, upward-facing horizontal planes into the room surface map as priors.
    /// </summary>
    internal static class ArcorePlanePriors
    {
        public static void Apply(ARPlaneManager planeManager, RoomSurfaceMap map, List<Vector2> polygonBuffer)
        {
            // Identity: map space is world space.
            Apply(planeManager, map, polygonBuffer, Matrix4x4.identity);
        }

        /// <summary>Converts the plane trackables into map priors in map space.</summary>
        public static void Apply(ARPlaneManager planeManager, RoomSurfaceMap map,
            List<Vector2> polygonBuffer, Matrix4x4 worldToMap)
        {
            // BeginPriors and EndPriors bracket every AddPrior of this pass.
            map.BeginPriors();

            foreach (var plane in planeManager.trackables)
            {
                // A subsumed plane is represented by the plane that subsumed it.
                if (plane.subsumedBy != null) continue;
                if (plane.alignment != PlaneAlignment.HorizontalUp) continue;
                if (plane.trackingState != TrackingState.Tracking) continue;

                // The same buffer is refilled for each plane, so each AddPrior receives only that
                // plane's outline.
                polygonBuffer.Clear();
                var localToMap = worldToMap * plane.transform.localToWorldMatrix;
                foreach (var point in plane.boundary)
                {
                    // Boundary points are plane-local (x, y) on the plane's x/z. y = 0 puts them
                    // on the plane itself.
                    var mapped = localToMap.MultiplyPoint3x4(new Vector3(point.x, 0f, point.y));
                    polygonBuffer.Add(new Vector2(mapped.x, mapped.z));
                }

                // One height per plane, taken from its origin in map space, not from its boundary
                // points.
                map.AddPrior(worldToMap.MultiplyPoint3x4(plane.transform.position).y, polygonBuffer);
            }

            map.EndPriors();
        }
    }

    /// <summary>
    /// Feeds tracked vertical planes into the wall model as map-space outlines with their
    /// plane normals.
    /// </summary>
    internal static class ArcoreWallPriors
    {
        public static void Apply(ARPlaneManager planeManager, WallModel walls,
            List<Vector3> outlineBuffer, Matrix4x4 worldToMap)
        {
            walls.BeginPlanes();

            foreach (var plane in planeManager.trackables)
            {
                if (plane.subsumedBy != null) continue;
                if (plane.alignment != PlaneAlignment.Vertical) continue;
                if (plane.trackingState != TrackingState.Tracking) continue;

                outlineBuffer.Clear();
                var localToMap = worldToMap * plane.transform.localToWorldMatrix;
                foreach (var point in plane.boundary)
                    outlineBuffer.Add(localToMap.MultiplyPoint3x4(new Vector3(point.x, 0f, point.y)));

                // Local +Y is the plane normal.
                walls.AddPlane(outlineBuffer, localToMap.MultiplyVector(Vector3.up));
            }

            walls.EndPlanes();
        }
    }

    /// <summary>
    /// Ring of timestamped camera poses, for resolving the pose at a depth frame's capture time.
    /// Sampling outside the stored samples returns false and the caller drops the frame.
    /// </summary>
    internal sealed class CameraPoseBuffer
    {
        /// <summary>
        /// At 60 poses a second, 32 samples hold about 0.53 s of history.
        /// </summary>
        public const int Capacity = 32;

        /// <summary>Samples this close to the requested time copy their stored values.</summary>
        public const double ExactSeconds = 8e-3;

        /// <summary>Largest gap between neighboring samples that is still interpolated.</summary>
        public const double MaxGapSeconds = 0.1;

        readonly double[] times = new double[Capacity];
        readonly Vector3[] positions = new Vector3[Capacity];
        readonly Quaternion[] rotations = new Quaternion[Capacity];
        int next;

        public int Count { get; private set; }

        public void Clear()
        {
            next = 0;
            Count = 0;
        }

        public void Push(double time, Pose pose)
        {
            if (Count > 0)
            {
                // Duplicate stamps and rewinds are not poses in time; keep only strictly
                // increasing samples.
                var latest = times[(next + Capacity - 1) % Capacity];
                // Exact double equality: only an identical stamp counts as a duplicate.
                if (time == latest) return;
                // A rewind drops all history. This sample then becomes the first one.
                if (time < latest) Clear();
            }

            times[next] = time;
            positions[next] = pose.position;
            rotations[next] = pose.rotation;
            next = (next + 1) % Capacity;
            // Count stops at Capacity. After that, each push overwrites the oldest slot.
            Count = Mathf.Min(Count + 1, Capacity);
        }

        /// <summary>
        /// Pose at `time`. Exact hits within 8 ms copy the stored sample; a gap between the
        /// neighboring poses is interpolated up to 100 ms.
        /// </summary>
        public bool TrySample(double time, out Pose pose)
        {
            pose = default;

            // Ring indices walk back from `next` in time order, so one short pass replaces sorting.
            int before = -1, after = -1;
            // The walk goes newest to oldest. `after` ends at the oldest sample at or after
            // `time`, and `before` at the newest sample earlier than it.
            for (var i = 0; i < Count; i++)
            {
                var index = (next + Capacity - 1 - i) % Capacity;
                if (times[index] >= time) after = index;
                else { before = index; break; }
            }

            bool exactAfter = after >= 0 && times[after] - time <= ExactSeconds;
            bool exactBefore = before >= 0 && time - times[before] <= ExactSeconds;

            // When both neighbours are within 8 ms the nearer one wins, and a tie goes to `after`.
            if (exactAfter && (!exactBefore || times[after] - time <= time - times[before]))
            {
                pose = new Pose(positions[after], rotations[after]);
                return true;
            }

            if (exactBefore)
            {
                pose = new Pose(positions[before], rotations[before]);
                return true;
            }

            // Fails when `time` is newer than the newest sample or older than the oldest, unless
            // it was within 8 ms of one of them.
            if (before < 0 || after < 0) return false;
            if (times[after] - times[before] > MaxGapSeconds) return false;

            // Samples at 0.000 s and 0.050 s with `time` 0.020 s give fraction 0.4.
            var fraction = (float)((time - times[before]) / (times[after] - times[before]));
            pose = new Pose(
                Vector3.Lerp(positions[before], positions[after], fraction),
                Quaternion.Slerp(rotations[before], rotations[after], fraction));
            return true;
        }
    }

    /// <summary>
    /// Traces the outlines of a 0.05 m cell mask into loops of boundary edge midpoints, in metres.
    /// Loop lists are pooled and reused across traces.
    /// </summary>
    internal sealed class ContourTracer
    {
        const int Bottom = 0;
        const int Right = 1;
        const int Top = 2;
        const int Left = 3;

        const float CellSize = 0.05f;

        /// <summary>
        /// Indexed by side: the direction the walk travels along that side, giving
        /// counter-clockwise loops in x/z.
        /// </summary>
        static readonly int[] StepX = { 1, 0, -1, 0 };
        static readonly int[] StepZ = { 0, 1, 0, -1 };

        readonly Stack<List<Vector2>> pool = new Stack<List<Vector2>>();
        /// <summary>
        /// One flag per cell side. The array only grows and is reused between traces.
        /// </summary>
        bool[] visited = Array.Empty<bool>();

        /// <summary>
        /// Lists handed out by earlier traces are emptied and pooled, so they must not be kept.
        /// </summary>
        public void Recycle(List<List<Vector2>> loops)
        {
            foreach (var loop in loops)
            {
                loop.Clear();
                pool.Push(loop);
            }

            loops.Clear();
        }

        /// <summary>
        /// Traces every boundary of the mask into `loops`. Cells on the border of the mask are
        /// not traced from.
        /// </summary>
        public void Trace(bool[] mask, int width, int height, int originX, int originZ,
            List<List<Vector2>> loops)
        {
            Recycle(loops);

            var edges = width * height * 4;
            // Only the part in use is cleared when the array is large enough.
            if (visited.Length < edges) visited = new bool[edges];
            else Array.Clear(visited, 0, edges);

            for (var gz = 1; gz < height - 1; gz++)
            for (var gx = 1; gx < width - 1; gx++)
            {
                if (!mask[gz * width + gx]) continue;

                for (var side = 0; side < 4; side++)
                {
                    if (!IsOutline(mask, width, gx, gz, side)) continue;
                    // Each outline side belongs to exactly one loop. A visited side was already
                    // traced by an earlier loop.
                    if (visited[(gz * width + gx) * 4 + side]) continue;

                    loops.Add(Follow(mask, width, gx, gz, side, originX, originZ));
                }
            }
        }

        static bool IsOutline(bool[] mask, int width, int x, int z, int side)
        {
            switch (side)
            {
                case Bottom: return !mask[(z - 1) * width + x];
                case Right: return !mask[z * width + x + 1];
                case Top: return !mask[(z + 1) * width + x];
                default: return !mask[z * width + x - 1];
            }
        }

        List<Vector2> Follow(bool[] mask, int width, int startX, int startZ, int startSide,
            int originX, int originZ)
        {
            var boundary = pool.Count > 0 ? pool.Pop() : new List<Vector2>();
            var x = startX;
            var z = startZ;
            var side = startSide;

            do
            {
                visited[(z * width + x) * 4 + side] = true;
                boundary.Add(MiddleOf(x + originX, z + originZ, side));

                var nextCellX = x + StepX[side];
                var nextCellZ = z + StepZ[side];
                // The side before this one, turning inward. On Bottom, travelling +x, `turned` is
                // Left and the diagonal is the cell below and to the right.
                var turned = (side + 3) % 4;
                var diagonalX = nextCellX + StepX[turned];
                var diagonalZ = nextCellZ + StepZ[turned];

                var nextInside = mask[nextCellZ * width + nextCellX];
                if (nextInside && mask[diagonalZ * width + diagonalX])
                {
                    // Corner the other way: turn to keep the boundary going.
                    x = diagonalX;
                    z = diagonalZ;
                    side = turned;
                }
                else if (nextInside)
                {
                    x = nextCellX;
                    z = nextCellZ;
                    // Side unchanged.
                }
                else
                {
                    // The next cell is empty: a convex corner, so the walk moves to the next side
                    // of this cell, for example Bottom to Right.
                    side = (side + 1) % 4;
                }
            } while (x != startX || z != startZ || side != startSide);

            return boundary;
        }

        static Vector2 MiddleOf(int cellX, int cellZ, int side)
        {
            switch (side)
            {
                // Cell indices are offset by the origin and scaled to metres. The Bottom side of
                // cell (2, 3) gives (0.125, 0.15).
                case Bottom: return new Vector2((cellX + 0.5f) * CellSize,
                    cellZ * CellSize);
                case Right: return new Vector2((cellX + 1f) * CellSize,
                    (cellZ + 0.5f) * CellSize);
                case Top: return new Vector2((cellX + 0.5f) * CellSize,
                    (cellZ + 1f) * CellSize);
                default: return new Vector2(cellX * CellSize,
                    (cellZ + 0.5f) * CellSize);
            }
        }
    }
}
