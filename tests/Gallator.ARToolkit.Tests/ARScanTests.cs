/*
 * Runs room scans as a user would, against a room defined by geometry rather than by data. Depth
 * casts camera rays at a floor, a box and two walls; Walk moves the camera along PoseAt, and every
 * other frame feeds a depth image and tracking points built from those rays. Phone loads the scene
 * with a floor plane, Scan wraps start, walk and finish, and Look and ScreenOf aim the camera and
 * find tap points. The fields lift, walked and depthScale carry state across Walk calls, so tests
 * can change them between walks to move the room or spoil the depth. Scanned hands a finished scan
 * to other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>
    /// The room scan as a user runs it: the start's scene on a phone, the HUD's scan buttons, and a
    /// made-up room whose depth images come through the stand-in's occlusion and camera managers.
    /// </summary>
    public class ARScanTests : IDisposable
    {
        /// <summary>
        /// Depth image size: 160 × 120 = 19,200 pixels per image.
        /// </summary>
        const int Width = 160, Height = 120;
        /// <summary>
        /// Opposite corners of the box: 0.6 × 0.45 × 0.6 m, standing on the floor centred at x 0.4,
        /// z 1.6.
        /// </summary>
        static readonly Vector3 BoxMin = new Vector3(0.1f, 0f, 1.3f), BoxMax = new Vector3(0.7f, 0.45f, 1.9f);
        readonly List<string> toasts = new List<string>();
        readonly List<string> logs = new List<string>();
        DesktopScene scene;
        /// <summary>How far the room lies above where the scan saw it, as drift after a tracking loss shows it.</summary>
        float lift;
        /// <summary>
        /// Seconds walked so far; each Walk continues the path from here instead of restarting it.
        /// </summary>
        float walked;
        /// <summary>Depth images read farther than the room is, which no way of reading the image fits.</summary>
        float depthScale = 1f;

        public ARScanTests() { Engine.Logged += OnLog; }

        public void Dispose() => Engine.Logged -= OnLog;

        void OnLog(string text, LogType type) => logs.Add(text);

        RoomScanner Scanner => scene.Manager.RoomScanner;
        VisualElement Hud => scene.Document.rootVisualElement;

        /// <summary>
        /// Axial depth along a camera ray (x, y, 1) to the made-up room, 0 where it meets nothing:
        /// floor at y = 0 over x -2..2, z -1..3, a 0.6 x 0.45 x 0.6 m box and 2.5 m walls at z = 3 and x = -2.
        /// </summary>
        float Depth(Vector3 o, Vector3 d)
        {
            // Lowering the ray origin by lift is the same as raising the whole room by lift.
            o.y -= lift;
            float best = float.MaxValue, t;
            // z may reach 3.001 so points on the far wall still count despite rounding.
            bool In(Vector3 p) => p.x >= -2f && p.x <= 2f && p.z >= -1f && p.z <= 3.001f && p.y <= 2.5f;
            // Only downward rays meet the floor, at t = −o.y / d.y. The ray's camera-space z is 1,
            // so t is the axial depth a depth image holds, not a distance along the ray: from 1.4
            // m with d.y = −0.5, t = 2.8.
            if (d.y < 0f && In(o + d * (t = -o.y / d.y))) best = t;
            // The far wall at z = 3 is kept only for forward rays, and only if it is nearer than
            // the floor.
            if (d.z > 0f && (t = (3f - o.z) / d.z) < best && In(o + d * t)) best = t;
            // The hit is nudged 0.001 in x so it passes In's x ≥ −2 check, and it must lie above
            // the floor.
            if (d.x < 0f && (t = (-2f - o.x) / d.x) < best && In(o + d * t + new Vector3(0.001f, 0f, 0f)) && o.y + d.y * t >= 0f) best = t;
            float near = 0f, far = float.MaxValue;
            // Slab test: each axis gives an entry and exit t; the box is hit where the latest
            // entry is before the earliest exit. near starts at 0 so hits behind the camera are
            // ignored.
            for (int a = 0; a < 3; a++)
            {
                float t0 = (BoxMin[a] - o[a]) / d[a], t1 = (BoxMax[a] - o[a]) / d[a];
                near = Mathf.Max(near, Mathf.Min(t0, t1));
                far = Mathf.Min(far, Mathf.Max(t0, t1));
            }
            if (near <= far && near < best) best = near;
            // 0 marks a ray that meets nothing, which Walk gives zero confidence.
            return best < float.MaxValue ? best : 0f;
        }

        /// <summary>The phone walks to and fro at up to 0.3 m/s, 1.4 m up, pitched 30° down, panning ±30°.</summary>
        static Pose PoseAt(float t) => new Pose(new Vector3(0.8f * Mathf.Sin(0.375f * t), 1.4f, 0.2f - 0.6f * Mathf.Cos(0.25f * t)),
            Quaternion.Euler(30f, 30f * Mathf.Sin(0.5f * t), 0f));

        /// <summary>The scene on a phone (with or without environment depth) that has found the floor beside and before the box as a plane.</summary>
        void Phone(Supported depth = Supported.Supported, Action<ARToolkitConfig> configure = null)
        {
            scene = DesktopScene.Load(configure, phone: true);
            scene.Toast += toasts.Add;
            XR.SetDepthSupport(depth);
            scene.Frames(30);
            // The six-point outline cuts out the corner from 0..2 in x and 0.2..2 in plane y,
            // which around the centre at z = 1 is where the box stands.
            XR.AddPlane(scene.Planes, new Pose(new Vector3(0f, 0f, 1f), Quaternion.identity), new[]
            {
                new Vector2(-2f, -2f), new Vector2(2f, -2f), new Vector2(2f, 0.2f), new Vector2(0f, 0.2f), new Vector2(0f, 2f), new Vector2(-2f, 2f),
            }, PlaneAlignment.HorizontalUp);
        }

        /// <summary>
        /// Walks the phone through the room: a camera frame each frame and, every other frame, the
        /// depth image from its pose (identity display matrix: rows from the bottom) and the
        /// tracking points it sees.
        /// </summary>
        void Walk(float seconds)
        {
            // Read once; m00 and m11 turn pixel positions into the camera-space slopes x/z and
            // y/z.
            Matrix4x4 projection = scene.ARCamera.projectionMatrix;
            var meters = new float[Width * Height];
            var confidence = new byte[Width * Height];
            var points = new List<Vector3>();
            // seconds × 60 frames, each adding 1/60 s to walked: 15 s is 900 frames.
            for (int frame = 0; frame < seconds * 60f; frame++)
            {
                walked += 1f / 60f;
                Pose pose = PoseAt(walked);
                // The time of the frame about to run, given to SetCameraFrame in nanoseconds and
                // to the depth image as is.
                double time = Time.time + Engine.FrameTime;
                XR.SetCameraFrame((long)(time * 1e9), projection, Matrix4x4.identity, pose);
                // Depth and points come only on even frames, half the camera rate.
                if (frame % 2 == 0)
                {
                    points.Clear();
                    for (int y = 0, i = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++, i++)
                    {
                        // Pixel centre to −1..1, divided by the projection scale, gives a ray with
                        // camera z = 1; y = 0 is the bottom row.
                        var ray = pose.rotation * new Vector3(((x + 0.5f) / Width * 2f - 1f) / projection.m00,
                            ((y + 0.5f) / Height * 2f - 1f) / projection.m11, 1f);
                        float d = Depth(pose.position, ray);
                        meters[i] = d * depthScale;
                        confidence[i] = d > 0f ? (byte)255 : (byte)0;
                        // Tracking points sample every 8th row and column; only even frames reach
                        // here, so the columns taken cycle through 0, 2, 4, 6 modulo 8, at most 20
                        // × 15 = 300 points per depth image.
                        if (d > 0f && x % 8 == frame % 8 && y % 8 == 0) points.Add(pose.position + ray * d);
                    }
                    XR.SetDepthImage(Width, Height, meters, confidence, time);
                    XR.SetPointCloud(scene.PointClouds, points.ToArray());
                }
                scene.Frames(1);
            }
        }

        /// <summary>Holds the phone still at one spot, looking at another.</summary>
        void Look(Vector3 from, Vector3 at)
        {
            // One camera frame at the next frame's time, then two frames for the scene to use it.
            XR.SetCameraFrame((long)((Time.time + Engine.FrameTime) * 1e9), scene.ARCamera.projectionMatrix, Matrix4x4.identity,
                new Pose(from, Quaternion.LookRotation(at - from, Vector3.up)));
            scene.Frames(2);
        }

        /// <summary>Where a world point shows on the screen.</summary>
        Vector2 ScreenOf(Vector3 world)
        {
            // World to camera space using the camera transform; valid only for points in front of
            // it, where local.z > 0.
            Vector3 local = Quaternion.Inverse(scene.ARCamera.transform.rotation) * (world - scene.ARCamera.transform.position);
            Matrix4x4 p = scene.ARCamera.projectionMatrix;
            // Perspective divide and projection scale, then -1..1 to screen pixels from the bottom
            // left.
            return new Vector2((local.x / local.z * p.m00 + 1f) * 0.5f * Screen.width, (local.y / local.z * p.m11 + 1f) * 0.5f * Screen.height);
        }

        void Scan(float seconds)
        {
            Phone();
            scene.ClickButton("scan-button");
            Walk(seconds);
            scene.ClickButton("scan-button");
        }

        /// <summary>The phone scene after a 15 s scan of the made-up room from the HUD, for other tests.</summary>
        internal static DesktopScene Scanned()
        {
            // A fresh instance unsubscribes its logging once the scan is done, and only its scene
            // is handed on.
            var test = new ARScanTests();
            test.Scan(15f);
            test.Dispose();
            return test.scene;
        }

        [Fact]
        public void ScanRoomFromTheHudFindsTheFloorTheBoxAndTheWallsAtACorner()
        {
            // Planes start hidden, so the check that starting a scan shows them means something.
            Phone(configure: c => DesktopScene.SetSerialized(c, "showPlanesOnStart", false));
            var button = Hud.Q<Button>("scan-button");
            var progress = Hud.Q<Label>("scan-progress");
            var shown = new List<string>();
            // Records the label text at each ProgressChanged, so an earlier one-surface stage can
            // be checked later.
            Scanner.ProgressChanged += p => shown.Add(progress.text);
            Assert.False(scene.Manager.PlanesVisible);

            scene.ClickButton("scan-button");
            Assert.Equal("Finish Scan", button.text);
            Assert.False(Hud.Q("scan-panel").ClassListContains("hidden"));
            Assert.True(scene.Manager.PlanesVisible);
            Walk(15f);
            Assert.Equal(RoomScanText.Progress(Scanner.Progress), progress.text);
            Assert.Contains("Scanning · 2 surfaces · ", progress.text);
            Assert.EndsWith(" · 2 walls", progress.text);
            Assert.Contains(shown, s => s.StartsWith("Scanning · 1 surface · ") && s.EndsWith("m² checked"));
            Assert.Equal(MappingState.Verified, Scanner.Diagnostics.Mapping);

            scene.ClickButton("scan-button");
            Assert.Equal("Scan Room", button.text);
            Assert.True(Hud.Q("scan-panel").ClassListContains("hidden"));
            // The toast gives the surface count and the area to one decimal place.
            Assert.Matches(@"^Scan finished: 2 surfaces, \d+\.\d m²\.$", toasts.Last());
            Assert.InRange(Scanner.FloorHeight, -0.02f, 0.02f);
            var box = Assert.Single(Scanner.Obstacles, o => o.Kind != ObstacleKind.Wall);
            Assert.InRange(Vector3.Distance(box.Pose.position, new Vector3(0.4f, 0f, 1.6f)), 0f, 0.06f);
            Assert.InRange(Vector3.Distance(box.Size, new Vector3(0.6f, 0.45f, 0.6f)), 0f, 0.1f);
            Assert.Equal(2, Scanner.Walls.Count);
            // Wall ends are 2D points with y holding world z: this wall lies along z = 3 and spans
            // about 4 m in x.
            var wall = Assert.Single(Scanner.Walls, w => Mathf.Abs(w.A.y - 3f) + Mathf.Abs(w.B.y - 3f) < 0.1f);
            Assert.Single(Scanner.Walls, w => Mathf.Abs(w.A.x + 2f) + Mathf.Abs(w.B.x + 2f) < 0.1f && Mathf.Abs(w.B.y - w.A.y) > 1.5f);
            Assert.InRange(Mathf.Abs(wall.B.x - wall.A.x), 3.8f, 4.2f);
            Assert.InRange(wall.Bottom, -0.02f, 0.02f);
            var loops = new List<List<Vector2>>();
            Assert.True(Scanner.TryGetFloorOutline(loops));
            // A point on the open floor is inside the outline once; the box centre is outside it,
            // because the box is cut out.
            Assert.Equal(1, RoomScanTests.Winding(loops, new Vector2(-1f, 1f)));
            Assert.Equal(0, RoomScanTests.Winding(loops, new Vector2(0.4f, 1.6f)));

            // A reset after the scan clears the box and the walls too, and says so.
            int changes = 0;
            Scanner.ObstaclesChanged += () => changes++;
            Scanner.WallsChanged += () => changes++;
            Scanner.ResetScan();
            // Reset clears both lists and raises each change event once.
            Assert.Equal((0, 0, 2), (Scanner.Obstacles.Count, Scanner.Walls.Count, changes));
        }

        [Theory]
        [InlineData(false, "This phone has no depth sensing, so the scan uses tracking points and is less exact.")]
        [InlineData(true, "The depth image of this phone cannot be used, so the scan uses tracking points and is less exact.")]
        public void WithoutUsableDepthTheScanUsesTrackingPointsAndSaysSo(bool depth, string said)
        {
            Phone(depth ? Supported.Supported : Supported.Unsupported);
            // Scaled depth fits no reading of the room, so the scanner falls back to tracking
            // points as with no depth.
            if (depth) depthScale = 1.5f;
            scene.ClickButton("scan-button");
            Walk(12f);

            Assert.Contains(said, toasts);
            Assert.False(Scanner.Progress.IsPrecise);
            Assert.EndsWith(" (tracking points)", Hud.Q<Label>("scan-progress").text);
            scene.ClickButton("scan-button");
            Assert.InRange(Scanner.FloorHeight, -0.03f, 0.03f);
        }

        [Fact]
        public void ResetClearsTheScanAndSetFloorTakesTheSurfaceInTheMiddle()
        {
            Phone();
            scene.ClickButton("scan-button");
            Walk(12f);
            Assert.True(Scanner.HasModel);
            scene.ClickButton("scan-reset");
            Assert.Equal("Scan cleared. Look around again.", toasts.Last());
            Assert.False(Scanner.HasModel);
            Assert.StartsWith("Scanning · 0 surfaces · ", Hud.Q<Label>("scan-progress").text);

            Walk(12f);
            // Looking down at the box top; set-floor takes the scanned surface in the middle of
            // the view, 0.45 m up.
            Look(new Vector3(0.4f, 1.4f, 0.6f), new Vector3(0.4f, 0.45f, 1.6f));
            scene.ClickButton("scan-set-floor");
            Assert.Equal("This surface is the floor now.", toasts.Last());
            // The box top is the floor level now (too small to be drawn as one).
            Assert.InRange(Scanner.Map.Floor.Height, 0.43f, 0.47f);
            // Looking up at the far wall, where no scanned surface lies in the middle of the view.
            Look(new Vector3(-1f, 1.4f, 0f), new Vector3(-1f, 2f, 3f));
            scene.ClickButton("scan-set-floor");
            Assert.Equal("No scanned surface there. Tap Scan Room to add more.", toasts.Last());
        }

        [Fact]
        public void TapsPlaceOnTheScannedModelButNotInTheBoxOrBehindTheWall()
        {
            Scan(15f);
            Look(new Vector3(-0.3f, 1.4f, 0f), new Vector3(0f, 0f, 1.5f));

            // A point on the box's front face at z = 1.3.
            scene.Tap(ScreenOf(new Vector3(0.4f, 0.2f, 1.3f)));
            Assert.Equal("Something stands there. Pick a free spot.", toasts.Last());
            // A point beyond the wall at z = 3.
            scene.Tap(ScreenOf(new Vector3(-1f, 0f, 3.5f)));
            Assert.Equal("That is behind a wall. Pick a spot in the room.", toasts.Last());
            scene.ClickButton("placeable-0");
            scene.Tap(ScreenOf(new Vector3(-0.8f, 0f, 1.2f)));
            ToolkitObject box = Assert.Single(scene.Manager.Registry.Objects);
            Assert.InRange(Vector3.Distance(box.transform.position, new Vector3(-0.8f, 0f, 1.2f)), 0f, 0.05f);
            Assert.True(box.HasSurface);

            scene.ClickButton("placeable-2");
            // A wall item tapped on the far wall is placed on it near z = 3.
            scene.Tap(ScreenOf(new Vector3(-1f, 1f, 3f)));
            ToolkitObject picture = scene.Manager.Registry.Objects.Last();
            Assert.True(picture.IsOnWall);
            Assert.InRange(picture.transform.position.z, 2.95f, 3.05f);
        }

        [Theory]
        [InlineData(0.04f, "Scan check: the model was 4.0 cm off in height and was moved.")]
        [InlineData(0.2f, "Scan check: the model does not match the room.")]
        public void AfterATrackingLossTheScanChecksItselfAgainstTheRoom(float drift, string logged)
        {
            Scan(15f);
            Look(new Vector3(-0.3f, 1.4f, 0f), new Vector3(-0.8f, 0f, 1.2f));
            scene.Tap(ScreenOf(new Vector3(-0.8f, 0f, 1.2f)));
            // Set after placing, so the room raised by drift is seen only in the depth after the
            // loss.
            lift = drift;
            XR.SetSessionState(ARSessionState.SessionInitializing, NotTrackingReason.Relocalizing);
            // 150 frames of lost tracking, which is enough for the scanner to be verifying once
            // tracking returns.
            scene.Frames(150);
            XR.SetSessionState(ARSessionState.SessionTracking);
            Assert.True(Scanner.IsVerifying);
            // Four seconds of depth from the raised room feed the check.
            Walk(4f);

            Assert.False(Scanner.IsVerifying);
            Assert.Contains("[Gallator AR Toolkit] " + logged, logs);
            // A 4 cm drift is corrected by moving the model and what stands on it; 20 cm is
            // reported as a mismatch.
            if (drift < 0.1f)
            {
                Assert.InRange(Scanner.FloorHeight, drift - 0.01f, drift + 0.01f);
                // What stands on the scanned floor moves with it.
                Assert.InRange(scene.Manager.Registry.Objects.Single().transform.position.y, drift - 0.01f, drift + 0.01f);
            }
            else Assert.Equal("The scan no longer matches the room. Tap Scan Room, then Reset, and scan again.", toasts.Last());
        }

        [Fact]
        public void AHotPhoneFinishesTheScanByItself()
        {
            Phone();
            scene.ClickButton("scan-button");
            Walk(8f);
            // A thermal status of 3 is read as hot; a short walk of 6 frames lets the scanner
            // react and finish.
            Scanner.SetThermalStatusForTests(() => 3);
            Walk(0.1f);

            Assert.False(Scanner.IsScanning);
            Assert.Equal("Scan Room", Hud.Q<Button>("scan-button").text);
            Assert.Equal("The phone is hot. The scan was finished to let it cool down.", toasts.Last());
        }
    }
}
