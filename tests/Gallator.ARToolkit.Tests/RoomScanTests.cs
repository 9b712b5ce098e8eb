using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests;

public class RoomScanTests
{
    /// A made-up room seen by a pinhole depth camera: floor at y = 0 (x -2..2, z -1..3), a
    /// 0.6 x 0.45 x 0.6 m box centred at (0.4, 1.6), a back wall at z = 3 and a left wall at x = -2, 2.5 m high.
    sealed class RoomSource : IScanFrameSource
    {
        static readonly Vector3 BoxMin = new Vector3(0.1f, 0f, 1.3f), BoxMax = new Vector3(0.7f, 0.45f, 1.9f);
        readonly Transform camera;
        public RoomSource(Transform camera) { this.camera = camera; }
        public bool IsPrecise => true;
        public bool IsAvailable => true;
        public void Begin() { }
        public void End() { }
        public bool TryReadFrame(ScanFrame frame) { Shoot(frame, camera.position, camera.rotation); return true; }

        /// The camera walks sideways at up to 0.3 m/s, 1.4 m up, pitched down 30° and panning ±25°.
        public static void PoseAt(float t, out Vector3 position, out Quaternion rotation)
        {
            position = new Vector3(0.8f * Mathf.Sin(0.375f * t), 1.4f, -0.5f);
            rotation = Quaternion.Euler(30f, 25f * Mathf.Sin(0.6f * t), 0f);
        }

        /// 80 x 60 rays over a 60° vertical view, as a depth image gives them.
        public static void Shoot(ScanFrame frame, Vector3 origin, Quaternion rotation, float turn = 0f)
        {
            frame.Reset(origin, true);
            frame.Rotation = rotation;
            // The room may be turned about the origin by some degrees: rays are cast in its own frame.
            Quaternion room = Quaternion.Euler(0f, turn, 0f), back = Quaternion.Inverse(room);
            for (int v = 0; v < 60; v++)
            for (int u = 0; u < 80; u++)
            {
                var dir = (back * rotation * new Vector3((u - 39.5f) / 52f, (29.5f - v) / 52f, 1f)).normalized;
                if (Cast(back * origin, dir, out var point, out var up)) frame.Add(room * point, up);
            }
        }

        static bool Cast(Vector3 o, Vector3 d, out Vector3 point, out bool up)
        {
            float best = float.MaxValue, t;
            up = false;
            if (d.y < 0f && Within(o + d * (t = -o.y / d.y), -1f)) { best = t; up = true; }
            if (d.z > 0f && (t = (3f - o.z) / d.z) < best && Within(o + d * t, -9f) && (o + d * t).y <= 2.5f) { best = t; up = false; }
            if (d.x < 0f && (t = (-2f - o.x) / d.x) < best && Mathf.Abs((o + d * t).z - 1f) <= 2f && Mathf.Abs((o + d * t).y - 1.25f) <= 1.25f) { best = t; up = false; }
            float near = 0f, far = float.MaxValue;
            for (int a = 0; a < 3; a++)
            {
                float t0 = (BoxMin[a] - o[a]) / d[a], t1 = (BoxMax[a] - o[a]) / d[a];
                near = Mathf.Max(near, Mathf.Min(t0, t1));
                far = Mathf.Min(far, Mathf.Max(t0, t1));
            }
            if (near <= far && near < best) { best = near; up = Mathf.Abs(o.y + d.y * near - BoxMax.y) < 1e-4f; }
            point = o + d * best;
            return best < float.MaxValue;
        }

        static bool Within(Vector3 p, float minZ) => p.x >= -2f && p.x <= 2f && p.z >= minZ && p.z <= 3f;
    }

    static Material NewMaterial() => new Material(Shader.Find("Test"));

    /// Frames of the made-up room go straight into a map (map space = world space here), rebuilt
    /// as the scanner does; each frame's floor state is recorded.
    static RoomSurfaceMap MapOf(int frames, List<FloorState> states = null, float cameraHeight = 1.4f, float turn = 0f)
    {
        var map = new RoomSurfaceMap { PriorsNeedConfirmation = true };
        var model = new RoomModelBuilder();
        var frame = new ScanFrame();
        for (int i = 0; i < frames; i++)
        {
            RoomSource.PoseAt(i * 0.25f, out var position, out var rotation);
            position.y = cameraHeight;
            RoomSource.Shoot(frame, position, rotation, turn);
            frame.Time = 1 + i * 0.25;
            map.Integrate(frame);
            states?.Add(map.FloorState);
            if (i % 2 == 1) model.Rebuild(map, 0.5f, false, null);
        }
        model.Rebuild(map, 1f, true, null);
        return map;
    }

    [Fact]
    public void ScanOfAMadeUpRoomFindsTheFloorTheBoxAndTheWallsAtACorner()
    {
        Engine.Boot();
        Engine.FrameTime = 1f / 30f;
        var camera = new GameObject("AR Camera").AddComponent<Camera>();
        var scanner = new GameObject("Room Scanner").AddComponent<RoomScanner>();
        var scanning = new List<bool>();
        var notes = new List<string>();
        scanner.ScanningChanged += scanning.Add;
        scanner.Notification += notes.Add;
        scanner.ConfigureForTests(camera, new RoomSource(camera.transform), () => true, NewMaterial(), NewMaterial(), NewMaterial(), NewMaterial());
        scanner.SetObstacleMaterialsForTests(NewMaterial(), NewMaterial());
        RoomSource.PoseAt(0f, out var position, out var rotation);
        camera.transform.SetPositionAndRotation(position, rotation);

        var errors = new List<string>();
        void Log(string text, LogType type) { if (type != LogType.Log) errors.Add(text); }
        Engine.Logged += Log;
        try
        {
            scanner.StartScan();
            for (int i = 1; i <= 300; i++)
            {
                RoomSource.PoseAt(i / 30f, out position, out rotation);
                camera.transform.SetPositionAndRotation(position, rotation);
                Engine.Step();
            }
            scanner.FinishScan();
        }
        finally { Engine.Logged -= Log; }

        Assert.Empty(errors);
        Assert.Equal(new[] { true, false }, scanning);
        Assert.False(scanner.IsScanning);
        Assert.True(scanner.HasModel);
        Assert.Equal(FloorState.Trusted, scanner.Map.FloorState);
        Assert.True(scanner.Progress.FloorFound);
        Assert.InRange(scanner.FloorHeight, -0.02f, 0.02f);
        // The map root sits 1.2 m under the camera, so the map floor is at -0.2: the height is converted.
        Assert.InRange(scanner.Map.Floor.Height, -0.22f, -0.18f);
        Assert.InRange(Mathf.Repeat(scanner.RoomYaw + 45f, 90f) - 45f, -2f, 2f);

        var box = Assert.Single(scanner.Obstacles, o => o.Kind != ObstacleKind.Wall);
        Assert.InRange(Vector3.Distance(box.Pose.position, new Vector3(0.4f, 0f, 1.6f)), 0f, 0.05f);
        var size = box.Size;
        // The box may be turned by the room yaw, a quarter turn swapping its sides.
        Assert.InRange(Mathf.Max(Mathf.Max(Mathf.Abs(size.x - 0.6f), Mathf.Abs(size.y - 0.45f)), Mathf.Abs(size.z - 0.6f)), 0f, 0.1f);
        Assert.Contains(scanner.Walls, w => Mathf.Abs(w.A.y - 3f) < 0.05f && Mathf.Abs(w.B.y - 3f) < 0.05f
            && Vector2.Distance(w.A, w.B) > 3f && Mathf.Abs(w.Bottom) < 0.02f && w.Top > 1f);
        Assert.Contains(scanner.Walls, w => Mathf.Abs(w.A.x + 2f) < 0.05f && Mathf.Abs(w.B.x + 2f) < 0.05f && Vector2.Distance(w.A, w.B) > 1.5f);

        var loops = new List<List<Vector2>>();
        Assert.True(scanner.TryGetFloorOutline(loops));
        // The floor before the camera lies inside the outline, the box does not.
        Assert.Equal(1, Winding(loops, new Vector2(-1f, 1f)));
        Assert.Equal(0, Winding(loops, new Vector2(0.4f, 1.6f)));

        Assert.True(scanner.TryGetPose(new Vector2(Screen.width / 2f, Screen.height / 2f), out var pose));
        Assert.InRange(pose.position.y, -0.02f, 0.02f);
        Assert.Equal(2, scanner.Progress.SurfaceCount);
        Assert.StartsWith("Scan finished: 2 surfaces, ", notes.Last());
    }

    /// How often the loops wind round the point: 1 inside an outline, 0 outside or in a hole.
    internal static int Winding(List<List<Vector2>> loops, Vector2 p)
    {
        int winding = 0;
        foreach (var loop in loops)
            for (int i = 0; i < loop.Count; i++)
            {
                Vector2 a = loop[i], b = loop[(i + 1) % loop.Count];
                float cross = (b.x - a.x) * (p.y - a.y) - (p.x - a.x) * (b.y - a.y);
                if (a.y <= p.y && b.y > p.y && cross > 0f) winding++;
                else if (a.y > p.y && b.y <= p.y && cross < 0f) winding--;
            }
        return winding;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RegionFilterDropsSmallRegionsFillsHolesAndKeepsCutsOpen(bool floor)
    {
        var grid = new SurfaceGrid();
        grid.Reset(-20, -10, 40, 30);
        void Fill(int x0, int z0, int x1, int z1, float logOdds)
        {
            for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++) grid.SetCell(x, z, logOdds, false);
        }
        Fill(1, 1, 25, 28, 1f);
        Fill(4, 4, 10, 11, 0f);     // a 56-cell hole
        Fill(13, 13, 23, 23, 0f);   // a 121-cell hole under a level above
        for (int z = 13; z <= 23; z++)
        for (int x = 13; x <= 23; x++) grid.SetCovered(grid.IndexOf(x, z), true);
        Fill(30, 5, 36, 11, 1f);    // a 49-cell region apart
        grid.SetCell(15, 3, 0f, false); // a one-cell gap
        grid.SetBlocked(grid.IndexOf(4, 20), true);
        grid.SetBlocked(grid.IndexOf(18, 18), true); // under the level above, standing on the floor
        grid.SetWall(grid.IndexOf(20, 2), true);

        new SurfaceRegionFilter().Apply(grid, floor ? SurfaceFilterSettings.Floor : SurfaceFilterSettings.Raised);

        bool Shown(int x, int z) => grid.IsShown(grid.IndexOf(x, z));
        Assert.True(Shown(1, 1) && Shown(15, 3));
        Assert.False(Shown(0, 1) || Shown(4, 20) || Shown(20, 2) || Shown(18, 18));
        Assert.Equal(floor, Shown(7, 7));      // floor holes up to 100 cells fill, raised ones up to 40
        Assert.Equal(floor, Shown(16, 16));    // covered floor holes fill at any size, round what is cut
        Assert.Equal(!floor, Shown(33, 8));    // floor regions under 80 cells go, raised ones under 40
        Assert.True(grid.WasKept(grid.IndexOf(4, 20)));
    }

    [Fact]
    public void ClustererMakesOneBoxPerGroupOfBlockedCellsWithKindAndSteadyIds()
    {
        var grid = new ObstacleGrid();
        var clusterer = new ObstacleClusterer();
        var boxes = new List<ObstacleVolume>();
        void Block(int x0, int z0, int x1, int z1, float top, int level = -1)
        {
            for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++) grid.Set(grid.IndexOf(x - grid.OriginX, z - grid.OriginZ), top, 1f, level);
        }
        void Fill(int shift)
        {
            grid.Reset(-40, -10, 100, 60);
            Block(2 + shift, 26, 13 + shift, 37, 0.45f);   // 0.6 x 0.6 m seat at (0.4, 1.6)
            Block(-30, 40, 29, 41, 2.2f);                  // 3 m long, 0.1 m thick: a wall
            Block(-30, 10, -19, 21, 0.3f, 7);              // a table level, its top from the level
            Block(40, 0, 41, 0, 1f);                       // two cells: too small
        }

        Fill(0);
        clusterer.Cluster(grid, id => id == 7 ? 0.75f : float.NaN, 0f, 0f, 1f, boxes);
        Assert.Equal(new[] { ObstacleKind.Seat, ObstacleKind.Table, ObstacleKind.Wall }, boxes.Select(b => b.Kind).OrderBy(k => k.ToString()));
        var seat = boxes.Single(b => b.Kind == ObstacleKind.Seat);
        Assert.InRange(Vector3.Distance(seat.Pose.position, new Vector3(0.4f, 0f, 1.6f)), 0f, 0.001f);
        Assert.InRange(Vector3.Distance(seat.Size, new Vector3(0.6f, 0.45f, 0.6f)), 0f, 0.001f);
        Assert.InRange(boxes.Single(b => b.Kind == ObstacleKind.Table).Size.y, 0.749f, 0.751f);

        // Clustered again, a box that moved a cell keeps its id and ages; the order stays by id.
        var ids = boxes.Select(b => b.Id).ToList();
        Fill(1);
        clusterer.Cluster(grid, id => 0.75f, 0f, 0f, 3f, boxes);
        Assert.Equal(ids, boxes.Select(b => b.Id));
        Assert.Equal(ids.OrderBy(i => i), ids);
        Assert.Equal(2f, boxes.Single(b => b.Kind == ObstacleKind.Seat).Age, 3);

        // In a room turned by 90°, the box turns with it: its sides swap.
        grid.Reset(0, 0, 20, 20);
        Block(2, 2, 13, 7, 0.45f);
        clusterer.Cluster(grid, id => 0f, 0f, 90f, 4f, boxes);
        var turned = Assert.Single(boxes);
        Assert.InRange(Vector3.Distance(turned.Size, new Vector3(0.3f, 0.45f, 0.6f)), 0f, 0.001f);
        Assert.InRange(Quaternion.Angle(turned.Pose.rotation, Quaternion.Euler(0f, 90f, 0f)), 0f, 0.1f);

        // Two walls meeting at a corner, an L of cells, come apart: one wall box each.
        grid.Reset(0, 0, 100, 100);
        Block(0, 60, 79, 61, 2.2f);
        Block(0, 0, 1, 59, 2.2f);
        clusterer.Cluster(grid, id => 0f, 0f, 0f, 5f, boxes);
        Assert.Equal(new[] { ObstacleKind.Wall, ObstacleKind.Wall }, boxes.Select(b => b.Kind));
        Assert.Contains(boxes, b => Vector3.Distance(b.Size, new Vector3(4f, 2.2f, 0.1f)) < 0.001f);
        Assert.Contains(boxes, b => Vector3.Distance(b.Size, new Vector3(0.1f, 2.2f, 3f)) < 0.001f);
    }

    [Fact]
    public void WallsComeFromStandingPlanesAndWallBoxesAndClearWithoutAFloor()
    {
        var walls = new WallModel();
        var outline = new List<Vector3>();
        void Plane(float x0, float x1, float z, float bottom, float top)
        {
            outline.Clear();
            outline.AddRange(new[] { new Vector3(x0, bottom, z), new Vector3(x1, bottom, z), new Vector3(x1, top, z), new Vector3(x0, top, z) });
            walls.AddPlane(outline, Vector3.back);
        }
        walls.BeginPlanes();
        Plane(-2f, 0f, 3.01f, 0.05f, 2.4f);
        Plane(0.1f, 2f, 3.03f, 0f, 2.4f);   // the same wall, a gap on: joined
        Plane(-1f, 1f, 1f, 1.2f, 2f);       // hangs over the floor: no wall
        Plane(1f, 1.2f, 0f, 0f, 2f);        // too short
        walls.EndPlanes();

        Assert.True(walls.Rebuild(0f, float.NaN));
        var wall = Assert.Single(walls.Segments);
        Assert.True(wall.FromPlane);
        Assert.Equal(0f, wall.Bottom);
        Assert.InRange(Vector2.Distance(wall.A, new Vector2(-2f, 3.01f)) + Vector2.Distance(wall.B, new Vector2(2f, 3.01f)), 0f, 0.001f);
        Assert.False(walls.Rebuild(0f, float.NaN));

        // Without a floor there are no walls, but the planes stay for later.
        Assert.True(walls.Rebuild(float.MaxValue, float.NaN));
        Assert.Empty(walls.Segments);
        Assert.True(walls.Rebuild(0f, 0f));
        Assert.Single(walls.Segments);

        // A wall box from depth, 4° off the room axes, is turned onto them.
        walls.SetObstacleWalls(new List<ObstacleVolume>
        {
            new ObstacleVolume(0, new Pose(new Vector3(-2f, 0f, 1f), Quaternion.Euler(0f, 4f, 0f)), new Vector3(0.1f, 2f, 3f), ObstacleKind.Wall, 0.7f, 0f),
            new ObstacleVolume(1, new Pose(new Vector3(0f, 0f, 1f), Quaternion.identity), new Vector3(0.6f, 0.45f, 0.6f), ObstacleKind.Seat, 1f, 0f),
        });
        Assert.True(walls.Rebuild(0f, 0f));
        Assert.Equal(2, walls.Segments.Count);
        var side = walls.Segments.Single(s => !s.FromPlane);
        Assert.InRange(Mathf.Abs(side.A.x + 2f) + Mathf.Abs(side.B.x + 2f), 0f, 0.001f);
        Assert.InRange(Mathf.Abs(side.A.y - side.B.y), 2.99f, 3.01f);

        // Walls cut the floor along their line.
        var grid = new SurfaceGrid();
        grid.Reset(-50, 50, 100, 20);
        walls.MarkBlocked(grid);
        Assert.True(grid.IsWall(grid.IndexOf(60, 10)));
        Assert.False(grid.IsWall(grid.IndexOf(60, 12)));

        walls.ClearObstacleWalls();
        Assert.True(walls.Rebuild(0f, 0f));
        Assert.Single(walls.Segments);
    }

    [Fact]
    public void RaycastStopsAtBoxesAndWallsBeforeTheFloor()
    {
        var map = MapOf(40);
        Assert.Equal(FloorState.Trusted, map.FloorState);
        Assert.NotEmpty(map.Walls.Segments);
        int floor = map.Floor.Level.Id;

        // Onto open floor: a hit, nothing in the way.
        Assert.True(map.Raycast(Toward(new Vector3(-1f, 1.4f, 0.5f), new Vector3(-1f, 0f, 1f)), 20f, out var pose, out var id, out var blocked, out var behindWall));
        Assert.Equal((floor, false, false), (id, blocked, behindWall));
        Assert.InRange(pose.position.y, -0.02f, 0.02f);

        // Past the box side onto the floor: the floor is found, but the box blocks first.
        var ray = Toward(new Vector3(-0.2f, 0.3f, 0.5f), new Vector3(1f, 0f, 2.3f));
        Assert.True(map.Raycast(ray, 20f, out pose, out id));
        Assert.Equal(floor, id);
        Assert.True(map.Raycast(ray, 20f, out pose, out id, out blocked, out behindWall));
        Assert.Equal((true, false), (blocked, behindWall));
        Assert.InRange(pose.position.z, 1.22f, 1.32f);

        // Through the back wall onto the floor behind it: blocked, behind a wall.
        ray = Toward(new Vector3(-1f, 1.4f, 0.5f), new Vector3(-1f, 0f, 4f));
        Assert.False(map.Raycast(ray, 20f, out pose, out id, out blocked, out behindWall));
        Assert.Equal((true, true), (blocked, behindWall));
        Assert.InRange(pose.position.z, 2.9f, 3.1f);
    }

    static Ray Toward(Vector3 from, Vector3 to) => new Ray(from, to - from);

    [Fact]
    public void WallsALittleOffTheMeasuredAxesStayOneBoxEachWithNoStrayBox()
    {
        // The room is turned 2° about the origin: the axes measured from the scan miss its walls by a
        // little, so each wall's cells drift across the bands along its length.
        var map = MapOf(40, turn: 2f);
        Assert.Equal(new[] { ObstacleKind.Seat, ObstacleKind.Wall, ObstacleKind.Wall }, map.Volumes.Select(v => v.Kind).OrderBy(k => k.ToString()));
    }

    [Theory]
    [InlineData(1.4f, true)]
    [InlineData(2.6f, false)]
    public void FloorIsTrustedWhenSteadyBelowTheCameraAndCanBeSetByHand(float cameraHeight, bool found)
    {
        var states = new List<FloorState>();
        var map = MapOf(30, states, cameraHeight);
        var top = map.Levels.Single(l => Mathf.Abs(l.Height - 0.45f) < 0.02f);
        if (!found)
        {
            // The camera is too far above the floor for it to be one.
            Assert.DoesNotContain(FloorState.Trusted, states);
            Assert.NotEqual(FloorState.Trusted, map.FloorState);
        }
        else
        {
            int candidate = states.IndexOf(FloorState.Candidate), trusted = states.IndexOf(FloorState.Trusted);
            Assert.InRange(trusted - candidate, FloorModel.TrustFrames, 30);
            Assert.InRange(map.Floor.Height, -0.01f, 0.01f);
            Assert.True(map.Floor.Level.IsFloor && !top.IsFloor);
        }

        Assert.False(map.SetFloor(-5));
        Assert.True(map.SetFloor(top.Id));
        Assert.Equal((FloorState.Trusted, top), (map.FloorState, map.Floor.Level));
        // A floor set by hand stays as more frames come in.
        var frame = new ScanFrame();
        RoomSource.PoseAt(1f, out var position, out var rotation);
        RoomSource.Shoot(frame, position, rotation);
        frame.Time = 20;
        map.Integrate(frame);
        Assert.Same(top, map.Floor.Level);
    }

    [Theory]
    [InlineData(false, 4.5f)]
    [InlineData(true, 0f)]
    public void PlanesBecomeLevelsShownAtOnceOnlyWithoutDepth(bool needConfirmation, float shownFloor)
    {
        var map = new RoomSurfaceMap { PriorsNeedConfirmation = needConfirmation };
        var model = new RoomModelBuilder();
        var square = new List<Vector2>();
        void Prior(float height, float x0, float z0, float x1, float z1)
        {
            square.Clear();
            square.AddRange(new[] { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x1, z1), new Vector2(x0, z1) });
            map.AddPrior(height, square);
        }
        map.BeginPriors();
        Prior(0f, -1f, -1f, 1f, 1f);
        Prior(0.02f, -1f, 1f, 0f, 1.5f);   // the same level, a plane more
        Prior(0.72f, 2f, 0f, 3f, 0.6f);    // a table
        map.EndPriors();
        model.Rebuild(map, 0.5f, true, null);

        Assert.Equal(2, map.Levels.Count);
        var ground = map.Levels.Single(l => l.Height < 0.1f);
        var table = map.Levels.Single(l => l.Height > 0.7f);
        Assert.InRange(ground.PlaneArea, 4.4f, 4.7f);
        Assert.Equal(0.72f, table.PlaneHeight.Value, 3);
        Assert.True(table.HasPrior(RoomSurfaceMap.CellOf(2.5f, 0.3f)));
        Assert.InRange(ground.ShownArea, shownFloor * 0.97f, shownFloor * 1.05f);

        // The next pass of planes replaces the last: the table plane is gone.
        map.BeginPriors();
        Prior(0f, -1f, -1f, 1f, 1f);
        map.EndPriors();
        Assert.False(table.HasPrior(RoomSurfaceMap.CellOf(2.5f, 0.3f)));
        Assert.True(ground.HasPrior(RoomSurfaceMap.CellOf(0f, 0f)));
    }
}
