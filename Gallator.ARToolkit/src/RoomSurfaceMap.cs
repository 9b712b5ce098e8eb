using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The scanned room in map space: one <see cref="SurfaceLevel"/> per surface height, the
    /// floor decision, the walls and the evidence of obstacles. Frames and plane priors go in,
    /// and the <see cref="RoomModelBuilder"/> draws what comes out.
    /// </summary>
    internal sealed class RoomSurfaceMap
    {
        const float CellSize = 0.05f;
        /// <summary>Points below this confidence, on 0-255, are left out.</summary>
        const byte MinConfidence = 160;
        /// <summary>Points nearer than this are left out, and farther ones count as implausible.</summary>
        const float MinRange = 0.3f;
        const float MaxRange = 5f;
        /// <summary>Height samples count once per frame per cell and 2 cm bin.</summary>
        const float HeightBin = 0.02f;
        /// <summary>
        /// A new level needs this many recent samples at one height that no level explains, each
        /// counted by its precision, so the noise of far points seeds nothing.
        /// </summary>
        const float SeedCells = 30f;
        const float SeedDecay = 0.8f;
        const float HeightDecay = 0.97f;
        const float MinHeightCount = 10f;
        /// <summary>Levels whose heights come this close are merged, in metres.</summary>
        const float MergeGap = 0.05f;
        /// <summary>A plane this close to a level's height adds to that level.</summary>
        const float PlaneNear = 0.05f;
        /// <summary>
        /// A level this many frames old, with less confirmed area than this and no plane, is dropped.
        /// </summary>
        const int StaleFrames = 40;
        const float MinConfirmedArea = 0.05f;
        /// <summary>Obstacle evidence lies between these heights above the floor.</summary>
        const float ObstacleLow = 0.05f;
        const float ObstacleHigh = 2.5f;
        /// <summary>A ray to the floor clears the obstacle cells along its last stretch this long.</summary>
        const float CarveReach = 0.5f;
        const float CarveWeight = 0.6f;
        /// <summary>A tier rises at most this far above the floor.</summary>
        const float TierRise = 0.45f;
        /// <summary>An obstacle must be hit this much before the surface to block it.</summary>
        const float BlockMargin = 0.05f;
        /// <summary>Once-per-frame keys of a cell: seen, obstacle sighting, floor ray.</summary>
        const int SeenKey = 0;
        const int ObstacleKey = 1;
        const int CarveKey = 2;

        readonly List<SurfaceLevel> levels = new List<SurfaceLevel>();
        /// <summary>The height samples of each level, in the order of the levels.</summary>
        readonly List<HeightHistogram> heights = new List<HeightHistogram>();
        readonly HeightHistogram seeds = new HeightHistogram();
        readonly FrameCellSet heightCells = new FrameCellSet();
        readonly FrameCellSet votes = new FrameCellSet();
        readonly FrameCellSet cells = new FrameCellSet();
        readonly HashSet<Vector2Int> checkedCells = new HashSet<Vector2Int>();
        readonly List<float> crossings = new List<float>();
        bool priorsNeedConfirmation;
        bool inPriors;
        /// <summary>Not reset by Clear, so an id is never given twice.</summary>
        int nextId;

        /// <summary>A level was merged into another: (from, into) ids.</summary>
        public event Action<int, int> LevelMerged;
        public event Action<int> LevelRemoved;

        public IReadOnlyList<SurfaceLevel> Levels => levels;
        public FloorModel Floor { get; } = new FloorModel();
        public FloorState FloorState => Floor.State;
        public WallModel Walls { get; } = new WallModel();
        public ObstacleMap Obstacles { get; } = new ObstacleMap();
        /// <summary>The obstacle boxes in map space, written by the builder.</summary>
        public List<ObstacleVolume> Volumes { get; } = new List<ObstacleVolume>();
        /// <summary>The time of the last frame, in seconds.</summary>
        public float Clock { get; private set; }
        public bool DetectObstacles { get; set; } = true;
        public bool DetectWalls { get; set; } = true;
        public int FramesIntegrated { get; private set; }
        /// <summary>The ground area the scan has looked at, in m².</summary>
        public float CheckedArea => checkedCells.Count * CellSize * CellSize;
        /// <summary>Points seen through the trusted floor.</summary>
        public int Reflections { get; private set; }
        /// <summary>Points too far from the camera to use.</summary>
        public int Implausible { get; private set; }

        /// <summary>
        /// Whether planes need depth to confirm them: passed to the floor and to the prior
        /// weight of every level.
        /// </summary>
        public bool PriorsNeedConfirmation
        {
            get => priorsNeedConfirmation;
            set
            {
                priorsNeedConfirmation = value;
                Floor.PlanesNeedDepth = value;
                foreach (SurfaceLevel level in levels) level.SetPriorWeight(PriorWeight);
            }
        }

        float PriorWeight => PriorsNeedConfirmation ? SurfaceEvidence.PrecisePriorWeight : SurfaceEvidence.PriorWeight;

        public static Vector2Int CellOf(float x, float z)
        {
            return new Vector2Int(Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));
        }

        /// <summary>Forgets the scan. Handlers and the detection flags stay.</summary>
        public void Clear()
        {
            levels.Clear();
            heights.Clear();
            seeds.Clear();
            checkedCells.Clear();
            Floor.Reset();
            Walls.Clear();
            Obstacles.Clear();
            Volumes.Clear();
            Clock = 0f;
            FramesIntegrated = 0;
            Reflections = 0;
            Implausible = 0;
        }

        public SurfaceLevel FindLevel(int id)
        {
            foreach (SurfaceLevel level in levels)
                if (level.Id == id) return level;
            return null;
        }

        #region Priors

        public void BeginPriors()
        {
            inPriors = true;
            foreach (SurfaceLevel level in levels) level.BeginPriors();
        }

        /// <summary>
        /// Rasterises one plane outline into the level at its height, made if there is none. The
        /// outline buffer belongs to the caller.
        /// </summary>
        public void AddPrior(float height, List<Vector2> polygon)
        {
            int index = NearestIndex(height, PlaneNear);
            SurfaceLevel level = index >= 0 ? levels[index] : AddLevel(height);
            var rows = new PriorRows { Level = level };
            PolygonRaster.FillRows(polygon, CellSize, ref rows, crossings);
            level.AddPlaneSample(height, PolygonMath.Area(polygon));
        }

        public void EndPriors()
        {
            inPriors = false;
            foreach (SurfaceLevel level in levels) level.EndPriors();
        }

        struct PriorRows : IRowSink
        {
            public SurfaceLevel Level;
            public void AddRun(int row, int first, int last) { Level.SetPriorRun(row, first, last); }
        }
        #endregion

        #region Integration

        /// <summary>Folds one frame, already in map space, into the levels, the obstacles and the floor.</summary>
        public void Integrate(ScanFrame frame)
        {
            FramesIntegrated++;
            Clock = (float)frame.Time;
            Floor.NoteCamera(frame.Origin.y, frame.Time);
            heightCells.NextFrame();
            votes.NextFrame();
            cells.NextFrame();
            seeds.Decay(SeedDecay);
            foreach (HeightHistogram histogram in heights) histogram.Decay(HeightDecay);

            SurfaceLevel floor = Floor.Level;
            // Frames without normals are sparse: weaker hits, and they carve nothing.
            bool carve = frame.AllowCarving && frame.HasNormals;
            float hitWeight = (frame.HasNormals ? SurfaceEvidence.HitWeight : SurfaceEvidence.SparseHitWeight) * frame.Weight;
            for (int i = 0; i < frame.Count; i++)
            {
                if (frame.ConfidenceAt(i) < MinConfidence) continue;
                Vector3 point = frame.PointAt(i);
                float range = Vector3.Distance(frame.Origin, point);
                if (range > MaxRange) { Implausible++; continue; }
                if (range < MinRange) continue;

                Vector2Int cell = CellOf(point.x, point.z);
                if (cells.Add(cell.x, cell.y, SeenKey)) checkedCells.Add(cell);
                if (carve) CarveLevels(frame, point, range);
                // Without normals nothing is known about facing, so every point may be a surface.
                if (!frame.HasNormals || frame.IsUpFacing(i))
                    AddSurfacePoint(frame, point, cell, range, hitWeight, carve);
                else if (floor != null && point.y >= floor.Height + ObstacleLow && point.y <= floor.Height + ObstacleHigh)
                    Obstacles.Add(cell, point.y, cells.Add(cell.x, cell.y, ObstacleKey) ? frame.Weight : 0f);
            }

            SeedLevel();
            UpdateHeights();
            MergeLevels();
            RemoveStale();
            // A contradicted floor names the height of the lower one, which needs a level.
            float? found = Floor.Update(levels);
            if (found.HasValue)
            {
                int index = NearestIndex(found.Value, MergeGap);
                (index >= 0 ? levels[index] : AddLevel(found.Value)).HurryDrawnHeight();
            }
        }

        /// <summary>
        /// An upward point votes for the nearest level within its hit tolerance and adds to that
        /// level's heights; one no level is near seeds a new one.
        /// </summary>
        void AddSurfacePoint(ScanFrame frame, Vector3 point, Vector2Int cell, float range, float hitWeight, bool carve)
        {
            bool newSample = heightCells.Add(cell.x, cell.y, Mathf.FloorToInt(point.y / HeightBin));
            float precision = DepthNoise.HeightWeight(range);
            // Only what lies below the floor by more than its noise, weighted by its precision.
            if (newSample && Floor.IsTrusted
                && point.y < Floor.Height - Mathf.Max(FloorModel.SuppressBelow, DepthNoise.MissMargin(range)))
                Floor.NoteBelow(point.y, precision * frame.Weight);

            int index = NearestIndex(point.y, SurfaceLevel.HeightWindow);
            if (index < 0)
            {
                if (newSample) seeds.Add(point.y, precision, precision);
                return;
            }

            SurfaceLevel level = levels[index];
            if (newSample) heights[index].Add(point.y, precision, 1f);
            if (Mathf.Abs(point.y - level.Height) > DepthNoise.HitTolerance(range)) return;
            // The hit weight is a log-odds step.
            if (votes.Add(cell.x, cell.y, level.Id * 2))
            {
                level.ApplyVote(cell, true, level.IsGhost ? SurfaceEvidence.ReflectionHitWeight * frame.Weight : hitWeight);
                level.NoteSeen(false, frame.Weight);
            }
            if (carve && level == Floor.Level && cells.Add(cell.x, cell.y, CarveKey))
                CarveObstacles(frame.Origin, point, frame.Weight);
        }

        /// <summary>
        /// Every level whose plane the ray crosses a noise margin before the point gets a miss
        /// where it crossed.
        /// </summary>
        void CarveLevels(ScanFrame frame, Vector3 point, float range)
        {
            Vector3 origin = frame.Origin;
            float margin = DepthNoise.MissMargin(range);
            foreach (SurfaceLevel level in levels)
            {
                float height = level.Height;
                if ((origin.y - height) * (point.y - height) >= 0f) continue;
                float along = (height - origin.y) / (point.y - origin.y);
                if ((1f - along) * range < margin) continue;
                Vector3 through = Vector3.Lerp(origin, point, along);
                Vector2Int cell = CellOf(through.x, through.z);
                if (!votes.Add(cell.x, cell.y, level.Id * 2 + 1)) continue;
                bool solid = level.GetState(cell) == CellState.Occupied;
                if (solid && level == Floor.Level && Floor.IsTrusted) Reflections++;
                level.NoteSeen(solid, frame.Weight);
                // The miss weight is the frame's weight; the evidence scales its own miss step.
                level.ApplyVote(cell, false, frame.Weight);
            }
        }

        /// <summary>A ray that reached the floor lowers the obstacle cells it passed below their tops.</summary>
        void CarveObstacles(Vector3 origin, Vector3 point, float weight)
        {
            var from = new Vector2(origin.x, origin.z);
            var to = new Vector2(point.x, point.z);
            float length = Vector2.Distance(from, to);
            float start = length > CarveReach ? 1f - CarveReach / length : 0f;
            var ray = new GridRay();
            ray.Start(from + (to - from) * start, to);
            while (ray.Next(out Vector2Int cell, out float enter, out _))
            {
                // The ray descends, so it is highest where it enters the cell.
                float along = start + (1f - start) * enter;
                Obstacles.Carve(cell, origin.y + along * (point.y - origin.y), CarveWeight * weight);
            }
        }

        void SeedLevel()
        {
            if (!seeds.TryStrongestMode(SeedCells, out float height)) return;
            if (NearestIndex(height, SurfaceLevel.HeightWindow) < 0) AddLevel(height);
            seeds.Clear();
        }

        void UpdateHeights()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                SurfaceLevel level = levels[i];
                if (!heights[i].TryNearestMode(level.Height, SurfaceLevel.HeightWindow, MinHeightCount,
                        out float height, out bool sharp)) continue;
                level.SetHeight(height);
                if (sharp && level.SampleCount >= SurfaceLevel.ConfirmSamples) level.ConfirmHeight();
            }
        }

        /// <summary>Merges one pair of levels that have come together, into the better supported one.</summary>
        void MergeLevels()
        {
            for (int a = 0; a < levels.Count; a++)
            for (int b = a + 1; b < levels.Count; b++)
            {
                if (Mathf.Abs(levels[a].Height - levels[b].Height) > MergeGap) continue;
                int keep = levels[b].SampleCount > levels[a].SampleCount ? b : a;
                SurfaceLevel into = levels[keep];
                SurfaceLevel from = levels[a + b - keep];
                into.Absorb(from);
                Floor.OnMerged(from, into);
                RemoveAt(a + b - keep);
                LevelMerged?.Invoke(from.Id, into.Id);
                return;
            }
        }

        void RemoveStale()
        {
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                SurfaceLevel level = levels[i];
                if (level.IsFloor || FramesIntegrated - level.CreatedFrame < StaleFrames
                    || level.ConfirmedArea >= MinConfirmedArea || level.PlaneArea > 0f) continue;
                Floor.OnRemoved(level);
                RemoveAt(i);
                LevelRemoved?.Invoke(level.Id);
            }
        }

        SurfaceLevel AddLevel(float height)
        {
            var level = new SurfaceLevel(nextId++, height, FramesIntegrated);
            level.SetPriorWeight(PriorWeight);
            if (inPriors) level.BeginPriors();
            levels.Add(level);
            heights.Add(new HeightHistogram());
            return level;
        }

        void RemoveAt(int index)
        {
            levels.RemoveAt(index);
            heights.RemoveAt(index);
        }

        /// <summary>The index of the level nearest the height within the distance, or -1.</summary>
        int NearestIndex(float height, float within)
        {
            int best = -1;
            for (int i = 0; i < levels.Count; i++)
            {
                float gap = Mathf.Abs(levels[i].Height - height);
                if (gap > within) continue;
                within = gap;
                best = i;
            }
            return best;
        }
        #endregion

        #region Queries

        /// <summary>Meet pending height changes at once, because the map has moved.</summary>
        public void NoteMapMoved()
        {
            foreach (SurfaceLevel level in levels) level.HurryDrawnHeight();
        }

        /// <summary>Moves the drawn heights on; a moved height redraws the floor, whose cuts depend on it.</summary>
        public void UpdateDrawnHeights(float seconds)
        {
            bool moved = false;
            foreach (SurfaceLevel level in levels) moved |= level.UpdateDrawnHeight(seconds);
            if (moved) Floor.Level?.MarkDirty();
        }

        /// <summary>The drawn height of the level the floor is drawn on, or null while it shows less than the area.</summary>
        public float? FloorHeight(float minArea)
        {
            SurfaceLevel level = Floor.Reference;
            return level != null && level.IsUsable && level.ShownArea >= minArea ? level.DrawnHeight : (float?)null;
        }

        /// <summary>A raised level people stand on, like a step or a stage, rather than furniture.</summary>
        public bool IsTier(SurfaceLevel level)
        {
            SurfaceLevel floor = Floor.Level;
            return floor != null && level != floor && level.ShownArea >= FloorModel.MinArea
                   && level.DrawnHeight - floor.DrawnHeight <= TierRise;
        }

        /// <summary>Trusts the level as the floor; false when there is no such level or it is a ghost.</summary>
        public bool SetFloor(int levelId)
        {
            SurfaceLevel level = FindLevel(levelId);
            if (level == null || level.IsGhost) return false;
            Floor.ForceTrust(level);
            return true;
        }

        /// <summary>The nearest shown cell of a usable level the ray comes down on. Blocking is ignored.</summary>
        public bool Raycast(Ray ray, float maxDistance, out Pose pose, out int levelId)
        {
            float distance = maxDistance;
            levelId = -1;
            if (ray.direction.y < 0f)
            {
                foreach (SurfaceLevel level in levels)
                {
                    float along = (level.DrawnHeight - ray.origin.y) / ray.direction.y;
                    if (!level.IsUsable || along < 0f || along > distance) continue;
                    Vector3 point = ray.GetPoint(along);
                    if (!level.IsShown(CellOf(point.x, point.z))) continue;
                    distance = along;
                    levelId = level.Id;
                }
            }
            pose = new Pose(ray.GetPoint(distance), Quaternion.identity);
            return levelId >= 0;
        }

        /// <summary>
        /// As the other overload, and also whether a wall (occluded) or an obstacle stands
        /// before the surface, or before the maximum distance when there is none. Then the pose
        /// is where the ray is stopped.
        /// </summary>
        public bool Raycast(Ray ray, float maxDistance, out Pose pose, out int levelId, out bool blocked, out bool occluded)
        {
            bool found = Raycast(ray, maxDistance, out pose, out levelId);
            float reach = found ? Vector3.Distance(ray.origin, pose.position) : maxDistance;
            occluded = WallRaycast.TryHit(ray, Walls.Segments, out Pose wall)
                       && Vector3.Distance(ray.origin, wall.position) < reach;
            if (occluded)
            {
                reach = Vector3.Distance(ray.origin, wall.position);
                pose = wall;
            }
            blocked = occluded;
            foreach (ObstacleVolume volume in Volumes)
            {
                // Wall boxes are walls while walls are detected. A table top is both a level and
                // a box, so only a hit clearly before the surface blocks.
                if ((DetectWalls && volume.Kind == ObstacleKind.Wall) || !volume.Raycast(ray, out float distance)
                    || distance >= reach - BlockMargin) continue;
                reach = distance;
                pose = new Pose(ray.GetPoint(distance), Quaternion.identity);
                blocked = true;
                occluded = false;
            }
            return found;
        }
        #endregion
    }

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
