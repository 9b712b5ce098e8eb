using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Turns the room model into surface meshes. The device scan draws into it, and a loaded map does too.
    ///
    /// Each level of a <see cref="RoomSurfaceMap"/> is drawn at its own height and filtered with the
    /// settings for the floor or for a raised level. For the floor, higher levels, walls and, once the
    /// floor is trusted, obstacles are marked in its grid. After the levels the builder finds the room's
    /// axes, the obstacle volumes and the walls, and reports everything that changed to a sink.
    /// </summary>
    internal sealed class RoomModelBuilder
    {
        /// <summary>A level below this area (m²) produces no visible surface.</summary>
        public const float MinFloorArea = 0.5f;

        public const int MaxRedraws = 3;

        /// <summary>
        /// The height band within which obstacles on a tier are freed.
        /// </summary>
        private const float TierTolerance = 0.1f;

        /// <summary>
        /// The size limit of the obstacle grid (a bounding box of all scanned parts), in cells. When the
        /// box exceeds it, no obstacles are found in that run.
        /// </summary>
        private const long MaxObstacleCells = 1048576;

        /// <summary>The weight of detected wall edges when the room's axes are collected.</summary>
        public const float WallWeight = 3f;

        /// <summary>
        /// One scratch grid and one mesh buffer serve every level in turn. The same meshData
        /// instance goes to the sink for each level.
        /// </summary>
        private readonly SurfaceGrid grid = new();
        private readonly SurfaceRegionFilter filter = new();
        private readonly SurfaceMeshBuilder builder = new();
        private readonly SurfaceMeshData meshData = new();
        private readonly HashSet<int> levelIds = new();

        private readonly ObstacleGrid obstacleGrid = new();
        private readonly ObstacleClusterer clusterer = new();
        private readonly ObstacleMeshData obstacleMesh = new();
        private readonly ObstacleMeshData wallMesh = new();
        private readonly List<ObstacleVolume> boxes = new();
        /// <summary>
        /// The volumes of the previous pass, kept to tell whether this pass changed them.
        /// </summary>
        private readonly List<ObstacleVolume> before = new();

        // the outline of each drawn level, by level id
        private readonly Dictionary<int, SurfaceShape> shapes = new();
        private readonly List<int> goneShapes = new();

        private readonly RoomAxes axes = new();
        private RoomSurfaceMap current;
        /// <summary>
        /// Holds for one rebuild only; Rebuild clears it at the end.
        /// </summary>
        private bool settle;
        /// <summary>
        /// Starts at -1, so the first rebuild sees the obstacle version as changed unless that
        /// version is itself -1.
        /// </summary>
        private int obstacleVersion = -1;
        private int nextLevel;
        private int lastDrawn;

        /// <summary>
        /// The drawn height of the floor; null if there is no floor.
        /// </summary>
        public float? DrawnFloor { get; private set; }

        /// <summary>The number of visible surfaces (floor and levels above it).</summary>
        public int SurfaceCount { get; private set; }

        /// <summary>The size of all visible surfaces together, in m².</summary>
        public float SurfaceArea { get; private set; }

        /// <summary>How many levels were drawn in the last pass.</summary>
        public int Redrawn { get; private set; }

        /// <summary>
        /// Whether the obstacle volumes of the last pass differ from the ones before it.
        /// </summary>
        public bool ObstaclesChanged { get; private set; }

        /// <summary>Whether the wall segments of the last pass differ from the ones before it.</summary>
        public bool WallsChanged { get; private set; }

        /// <summary>
        /// The stored angle of the room's two axes, in degrees 0..90.
        /// </summary>
        public float RoomYaw => axes.Yaw;

        /// <summary>
        /// The room's two axes from all scanned walls, with the detected walls folded in once they are on.
        /// </summary>
        internal RoomAxes Axes => axes;

        /// <summary>
        /// Extra edges, sent once per rebuild after the scanned walls are in.
        /// </summary>
        internal System.Action<RoomAxes> MoreEdges { get; set; }

        /// <summary>
        /// Takes the current estimate as the room's axes, holds them, and lets the coming rebuild draw the
        /// levels with settled axes.
        /// </summary>
        public void SettleAxes()
        {
            // Settle comes before Freeze because Settle does nothing on frozen axes.
            axes.Settle();
            axes.Freeze();
            settle = true;
        }

        /// <summary>
        /// The outline found for a level; null when this level never had one (or the level is gone).
        /// </summary>
        internal SurfaceShape ShapeOf(int levelId)
        {
            return shapes.TryGetValue(levelId, out SurfaceShape shape) ? shape : null;
        }

        /// <summary>
        /// Clears the values of the last model.
        /// </summary>
        public void Reset()
        {
            DrawnFloor = null;
            SurfaceCount = 0;
            SurfaceArea = 0f;
            Redrawn = 0;
            ObstaclesChanged = false;
            WallsChanged = false;
            // Back to -1, so the next rebuild redraws the floor.
            obstacleVersion = -1;
            clusterer.Reset();
            shapes.Clear();
            axes.Reset();
            nextLevel = 0;
            lastDrawn = 0;
        }

        /// <summary>
        /// How many levels have changed since they were drawn last.
        /// </summary>
        public int Waiting(RoomSurfaceMap map)
        {
            int waiting = 0;
            foreach (SurfaceLevel level in map.Levels)
            {
                // The floor counts here too, although it is not part of the per-run budget.
                waiting += level.IsDirty ? 1 : 0;
            }

            return waiting;
        }

        /// <summary>
        /// Builds the model from a map: redraws the changed levels (or all of them, <paramref name="all"/>),
        /// and reports the floor, the surface count and the area, as well as the obstacle volumes and walls.
        /// The sink is optional: without it the numbers are worked out but nothing is shown.
        /// </summary>
        public void Rebuild(RoomSurfaceMap map, float seconds, bool all, IRoomModelSink sink)
        {
            // Drawn heights are updated first, so drawing, the floor height and the placements in
            // this pass all use the same heights.
            map.UpdateDrawnHeights(seconds);
            current = map;
            SurfaceCount = 0;
            SurfaceArea = 0f;
            Redrawn = 0;
            // Filled with every current level below. The sink's Keep gets it, and shapes of levels
            // missing from it stop voting for the axes.
            levelIds.Clear();

            // a changed obstacle model changes what is cut out of the floor
            MarkFloorDirty(map);

            int count = map.Levels.Count;

            // at most two raised levels per run, so a new surface cannot stall a frame
            int budget = all ? int.MaxValue : 2;

            // onwards from the level after the one drawn last, cyclically, so no level starves
            for (int offset = 0; offset < count && Redrawn < budget; offset++)
            {
                SurfaceLevel level = map.Levels[(nextLevel + offset) % count];
                // The floor is skipped here and drawn after the raised levels, so it takes in the
                // cuts they mark.
                if (level.IsFloor || (!all && !level.IsDirty))
                {
                    continue;
                }

                level.MarkClean();
                DrawLevel(level, sink);
                Redrawn++;
                // Example: 5 levels, starting at 3 and drawing levels 4 and 0 makes the next run
                // start at 1.
                lastDrawn = (nextLevel + offset) % count;

                // the floor under a redrawn level is cut again
                map.Floor.Level?.MarkDirty();
            }

            // The modulo also covers a lastDrawn left beyond a level list that has shrunk.
            nextLevel = count > 0 ? (lastDrawn + 1) % count : 0;

            foreach (SurfaceLevel level in map.Levels)
            {
                levelIds.Add(level.Id);
                // The floor is drawn outside the budget, after the raised levels that marked it
                // dirty in this pass.
                if (level.IsFloor && (all || level.IsDirty))
                {
                    level.MarkClean();
                    DrawLevel(level, sink);
                    Redrawn++;
                }

                // Only levels with a shown area count, so hidden or unusable levels add nothing.
                if (level.ShownArea > 0f)
                {
                    SurfaceCount++;
                    SurfaceArea += level.ShownArea;
                }
            }

            // Axes come first because obstacles and walls use the yaw. Obstacles come before walls
            // because walls take in the obstacle volumes.
            DrawnFloor = map.FloorHeight(MinFloorArea);
            FindRoomAxes();
            FindObstacles(map);
            FindWalls(map);
            // Settled axes apply only to the levels drawn in this rebuild.
            settle = false;
            // Without a sink the model and the numbers are still updated.
            if (sink == null)
            {
                return;
            }

            // A full rebuild resends the meshes even when nothing changed.
            if (ObstaclesChanged || WallsChanged || all)
            {
                // wall volumes are shown as walls while wall detection is on
                boxes.Clear();
                foreach (ObstacleVolume volume in map.Volumes)
                {
                    if (volume.Kind != ObstacleKind.Wall || !map.DetectWalls)
                    {
                        boxes.Add(volume);
                    }
                }

                ObstacleMeshBuilder.Build(boxes, obstacleMesh);
                sink.ShowObstacles(obstacleMesh);
            }

            if (WallsChanged || all)
            {
                WallMeshBuilder.Build(map.Walls.Segments, wallMesh);
                // Without a floor the walls are placed at height 0.
                sink.ShowWalls(wallMesh, DrawnFloor ?? 0f);
            }

            // Every level's placement is sent on every pass, not only for redrawn levels, because
            // drawn heights move over time.
            bool trusted = map.FloorState == FloorState.Trusted;
            foreach (SurfaceLevel level in map.Levels)
            {
                sink.Place(level.Id, new LevelPlacement(level.DrawnHeight, DrawnFloor, level.IsFloor,
                    level.IsFloor && trusted && level.IsUsable, level.ShownArea));
            }

            sink.Keep(levelIds);
        }

        private void FindRoomAxes()
        {
            // shapes of the levels that are gone no longer vote for the axes
            goneShapes.Clear();
            // Ids are collected first and removed afterwards, because a dictionary cannot change
            // while it is enumerated.
            foreach (int id in shapes.Keys)
            {
                if (!levelIds.Contains(id))
                {
                    goneShapes.Add(id);
                }
            }

            foreach (int id in goneShapes)
            {
                shapes.Remove(id);
            }

            // Frozen axes skip collecting altogether; the stale shapes are still dropped above.
            if (axes.IsFrozen)
            {
                return;
            }

            axes.Begin();
            foreach (SurfaceShape shape in shapes.Values)
            {
                for (int loop = 0; loop < shape.Scanned.Count; loop++)
                {
                    axes.AddLoop(shape.Scanned[loop]);
                }
            }

            if (current != null && current.DetectWalls)
            {
                current.Walls.AddEdgesTo(axes, WallWeight);
            }

            // Extra edges come last before Update, so they count in this same pass.
            MoreEdges?.Invoke(axes);

            axes.Update();
        }

        /// <summary>
        /// Rebuilds the walls once the floor is known and usable; otherwise clears them.
        /// </summary>
        private void FindWalls(RoomSurfaceMap map)
        {
            WallModel walls = map.Walls;
            SurfaceLevel floor = map.Floor.Level;
            // Walls need a known floor, not a trusted one; obstacles need it trusted.
            if (!map.DetectWalls || floor == null || map.FloorState == FloorState.Unknown || !floor.IsUsable)
            {
                WallsChanged = walls.Segments.Count > 0;
                if (WallsChanged)
                {
                    walls.ClearObstacleWalls();
                    walls.Rebuild(float.MaxValue, float.NaN);
                }

                return;
            }

            walls.SetObstacleWalls(map.Volumes);
            // NaN stands for axes not known yet.
            WallsChanged = walls.Rebuild(floor.DrawnHeight, axes.HasYaw ? axes.Yaw : float.NaN);
            if (WallsChanged)
            {
                // changed walls change what is cut out of the floor
                floor.MarkDirty();
            }
        }

        /// <summary>
        /// Marks the floor for redrawing when the obstacle model changed since the last run.
        /// </summary>
        private void MarkFloorDirty(RoomSurfaceMap map)
        {
            int version = map.Obstacles.Version;
            if (version != obstacleVersion)
            {
                obstacleVersion = version;
                // Without a floor level there is nothing to mark.
                map.Floor.Level?.MarkDirty();
            }
        }

        /// <summary>
        /// Finds the obstacle volumes once the floor is trusted and usable; otherwise clears them.
        /// </summary>
        private void FindObstacles(RoomSurfaceMap map)
        {
            before.Clear();
            // A copy, because clustering overwrites map.Volumes in place.
            before.AddRange(map.Volumes);

            SurfaceLevel floor = map.Floor.Level;
            if (!map.DetectObstacles || floor == null || map.FloorState != FloorState.Trusted || !floor.IsUsable ||
                !TryGetObstacleBounds(map, out Vector2Int min, out Vector2Int max))
            {
                map.Volumes.Clear();
                // Counts as a change only if there were volumes to clear.
                ObstaclesChanged = before.Count > 0;
                return;
            }

            // one grid with a one cell border around everything: the obstacle cells and the cells of
            // every level that stands clear above the floor
            obstacleGrid.Reset(min.x - 1, min.y - 1, max.x - min.x + 3, max.y - min.y + 3);
            map.Obstacles.CopyTo(obstacleGrid);
            foreach (SurfaceLevel level in map.Levels)
            {
                if (level == floor || !level.IsUsable || level.ShownArea <= 0f ||
                    level.DrawnHeight < floor.DrawnHeight + 0.15f)
                {
                    continue;
                }

                // A tier frees obstacle cells within TierTolerance of its height; other raised
                // levels are blocked as obstacles.
                if (map.IsTier(level))
                {
                    level.FreeObstaclesOn(obstacleGrid, TierTolerance);
                }
                else
                {
                    level.MarkObstacle(obstacleGrid);
                }
            }

            // The delegate is created once, so clustering does not allocate a new one on each
            // pass.
            heightOfLevel ??= HeightOfLevel;
            clusterer.Cluster(obstacleGrid, heightOfLevel, floor.DrawnHeight, axes.Yaw, map.Clock, map.Volumes);
            // Volumes are compared in order, so a mere reordering counts as a change.
            ObstaclesChanged = !Same(before, map.Volumes);
        }

        private System.Func<int, float> heightOfLevel;

        private float HeightOfLevel(int id)
        {
            SurfaceLevel level = current != null ? current.FindLevel(id) : null;
            return level != null ? level.DrawnHeight : float.NaN;
        }

        private static bool TryGetObstacleBounds(RoomSurfaceMap map, out Vector2Int min, out Vector2Int max)
        {
            // When no obstacle bounds exist, the first usable raised level overwrites min and max.
            bool any = map.Obstacles.TryGetBounds(out min, out max);
            foreach (SurfaceLevel level in map.Levels)
            {
                if (level.IsFloor || !level.IsUsable || level.ShownArea <= 0f ||
                    !level.TryGetCellBounds(out Vector2Int cellMin, out Vector2Int cellMax))
                {
                    continue;
                }

                min = any ? Vector2Int.Min(min, cellMin) : cellMin;
                max = any ? Vector2Int.Max(max, cellMax) : cellMax;
                any = true;
            }

            // a box beyond the size limit gets no obstacle grid in this run
            return any && (long)(max.x - min.x + 3) * (max.y - min.y + 3) <= MaxObstacleCells;
        }

        private static bool Same(List<ObstacleVolume> a, List<ObstacleVolume> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Id != b[i].Id || a[i].Kind != b[i].Kind || a[i].Pose != b[i].Pose || a[i].Size != b[i].Size)
                {
                    return false;
                }
            }

            return true;
        }

        private void DrawLevel(SurfaceLevel level, IRoomModelSink sink)
        {
            // Unusable levels and levels without cells are hidden, and their shape is dropped so
            // it no longer votes for the axes.
            if (level.IsUsable && level.CopyTo(grid))
            {
                if (level.IsFloor)
                {
                    // The floor is cut before filtering, so the filter sees the cut floor.
                    MarkFloorCells(level);
                }

                filter.Apply(grid, level.IsFloor ? SurfaceFilterSettings.Floor : SurfaceFilterSettings.Raised);

                if (!shapes.TryGetValue(level.Id, out SurfaceShape shape))
                {
                    shape = new SurfaceShape();
                    shapes.Add(level.Id, shape);
                }

                // The clean outline is built even without a sink, so shapes and the axes stay
                // current.
                builder.BuildClean(grid, new SurfaceBuildSettings(level.IsFloor, axes.Yaw, axes.HasYaw, settle), shape,
                    meshData);
                if (sink != null)
                {
                    builder.BuildSteady(grid, meshData);

                    // occluder faces behind a raised level, only for sinks that want them
                    if (sink.WantsOccluders && !level.IsFloor)
                    {
                        builder.BuildOccluder(grid, meshData);
                    }
                }

                // Stored after filtering, so ShownArea matches what is drawn.
                level.StoreShown(grid);
            }
            else
            {
                level.HideAll();
                meshData.Clear();
                shapes.Remove(level.Id);
            }

            // A hidden level sends cleared mesh data.
            sink?.Show(level.Id, meshData);
        }

        /// <summary>
        /// Marks in the floor's grid what covers it: obstacles (once the floor is trusted), walls, and the
        /// levels above the floor.
        /// </summary>
        private void MarkFloorCells(SurfaceLevel floor)
        {
            if (current == null)
            {
                return;
            }

            // Obstacles are cut only once the floor is trusted; walls are cut whenever wall
            // detection is on.
            bool cut = current.DetectObstacles && current.FloorState == FloorState.Trusted;
            if (cut)
            {
                current.Obstacles.MarkBlocked(grid);
            }

            if (current.DetectWalls)
            {
                current.Walls.MarkBlocked(grid);
            }

            foreach (SurfaceLevel level in current.Levels)
            {
                // Which levels lie above is chosen by Height, while overhangs go by DrawnHeight.
                if (level == floor || !level.IsUsable || level.Height <= floor.Height)
                {
                    continue;
                }

                // Overhangs need obstacle cutting, no tier, and at least 0.15 m of drawn clearance
                // above the floor.
                bool overhang = cut && !current.IsTier(level) &&
                                level.DrawnHeight >= floor.DrawnHeight + 0.15f;
                level.MarkCovered(grid, overhang);
            }
        }
    }
}
