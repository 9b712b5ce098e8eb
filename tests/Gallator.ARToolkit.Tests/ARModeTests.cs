/*
 * Drives a phone-mode scene frame by frame through AR mode and checks what the toolkit shows and
 * does. Phone loads the scene, records status and toast text, runs the first frames and sets one
 * camera pose. The helpers add planes, turn world points into screen pixels and play touch
 * gestures. Each test then changes AR state through XR (session state, planes, images, depth
 * support) and checks the mode, the status sequence, placed objects, renderers, screen sleep and
 * occlusion. The three lists belong to one test instance; logs fills only between the
 * constructor's subscription and Dispose.
 */
using System;
using System.Collections.Generic;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>AR mode: the start's scene on a phone, AR data set through the stand-in's host controls.</summary>
    public class ARModeTests : IDisposable
    {
        /// <summary>
        /// Filled in the order Manager.StatusChanged fires, so a test can compare the whole
        /// sequence at once.
        /// </summary>
        readonly List<string> statuses = new List<string>();
        readonly List<string> toasts = new List<string>();
        /// <summary>
        /// Every text sent through Engine.Logged while this instance is subscribed; tests match it
        /// exactly or by prefix.
        /// </summary>
        readonly List<string> logs = new List<string>();

        /// <summary>The scene on a phone with AR, its camera 1.5 m up looking 60° down, past the first frames.</summary>
        DesktopScene Phone(Action<ARToolkitConfig> configure = null)
        {
            DesktopScene scene = DesktopScene.Load(configure, phone: true);
            scene.Manager.StatusChanged += statuses.Add;
            scene.Toast += toasts.Add;
            // Thirty startup frames run before the first camera frame is set.
            scene.Frames(30);
            // Pitched 60° down from 1.5 m, the view's centre ray meets the floor y = 0 at z = 1.5
            // / tan 60° ≈ 0.866 m, which the placement test checks as 0.8 to 0.95.
            XR.SetCameraFrame(1, Matrix4x4.identity, Matrix4x4.identity,
                new Pose(new Vector3(0f, 1.5f, 0f), Quaternion.Euler(60f, 0f, 0f)));
            return scene;
        }

        /// <summary>
        /// Engine.Logged is static, so unsubscribing in Dispose keeps this instance's handler from
        /// collecting the next test's logs.
        /// </summary>
        public ARModeTests() => Engine.Logged += OnLog;

        public void Dispose() => Engine.Logged -= OnLog;

        void OnLog(string text, LogType type) => logs.Add(text);

        /// <summary>
        /// Corners of a square of side 2 × half around the origin, in order around its edge;
        /// Square(2f) is 4 × 4 m.
        /// </summary>
        static Vector2[] Square(float half) => new[]
        {
            new Vector2(-half, -half), new Vector2(-half, half), new Vector2(half, half), new Vector2(half, -half),
        };

        /// <summary>
        /// A 4 × 4 m horizontal floor plane centred on the world origin, added to the scene's plane
        /// manager.
        /// </summary>
        static ARPlane Floor(DesktopScene scene) =>
            XR.AddPlane(scene.Planes, new Pose(Vector3.zero, Quaternion.identity), Square(2f), PlaneAlignment.HorizontalUp);

        /// <summary>
        /// Used as the middle of the screen, where the camera's centre ray lands.
        /// </summary>
        static readonly Vector2 Centre = new Vector2(640f, 360f);

        /// <summary>The screen point (pixels) where the AR camera sees a world point.</summary>
        static Vector2 ScreenPoint(DesktopScene scene, Vector3 world)
        {
            // Projection times view takes the point to clip space, and MultiplyPoint divides by w,
            // giving coordinates from -1 to 1 on screen.
            Vector3 p = (scene.ARCamera.projectionMatrix * scene.ARCamera.worldToCameraMatrix).MultiplyPoint(world);
            // Maps -1..1 to pixels from the bottom left: x = 0 gives pixelWidth / 2.
            return new Vector2((p.x + 1f) * 0.5f * scene.ARCamera.pixelWidth, (p.y + 1f) * 0.5f * scene.ARCamera.pixelHeight);
        }

        /// <summary>Fingers down at <paramref name="from"/>, moved to <paramref name="to"/> over 20 frames, lifted.</summary>
        static void Touch(DesktopScene scene, Vector2[] from, Vector2[] to)
        {
            // Finger ids start at 1 (index f is finger f + 1); from and to must have the same
            // length.
            for (int f = 0; f < from.Length; f++) Devices.BeginTouch(f + 1, from[f]);
            // One frame lets the begin be seen before any move.
            scene.Frames(1);
            for (int step = 1; step <= 20; step++)
            {
                // Linear steps: step 10 puts each finger halfway, step 20 exactly at its target.
                for (int f = 0; f < from.Length; f++) Devices.MoveTouch(f + 1, from[f] + (to[f] - from[f]) * (step / 20f));
                scene.Frames(1);
            }
            for (int f = 0; f < from.Length; f++) Devices.EndTouch(f + 1);
            // Ten frames after the lift run before the caller's checks.
            scene.Frames(10);
        }

        [Fact]
        public void StartsInARAndWalksTheStatusAsPlanesAndTrackingChange()
        {
            DesktopScene scene = Phone();

            Assert.Equal(ToolkitMode.AR, scene.Manager.Mode);
            Assert.True(scene.AROrigin.activeSelf && scene.ARSessionObject.activeSelf);
            Assert.False(scene.DesktopRig.activeSelf);
            // Until a plane exists the status asks for scanning; adding the floor moves it to the
            // placement prompt.
            Floor(scene);
            scene.Frames(20);
            // Losing tracking brings back the tracking prompt, and tracking again restores the
            // placement prompt, as the last two expected entries show.
            XR.SetSessionState(ARSessionState.SessionInitializing, NotTrackingReason.ExcessiveMotion);
            scene.Frames(20);
            XR.SetSessionState(ARSessionState.SessionTracking);
            scene.Frames(20);

            Assert.Equal(new[]
            {
                "Checking AR support...",
                "Move your phone slowly to start tracking.",
                "Point the camera at the floor or a table and move slowly, or tap Scan Room.",
                "Tap a highlighted surface to place the selected object.",
                "Move your phone slowly to start tracking.",
                "Tap a highlighted surface to place the selected object.",
            }, statuses);
        }

        [Theory]
        [InlineData(ARSessionState.Ready, false)]
        [InlineData(ARSessionState.Unsupported, true)]
        public void ForceARRunsTheARRigOnADesktopAndWarnsWithoutAProvider(ARSessionState support, bool warns)
        {
            // Loaded without phone: true, so only the serialized ForceAR override puts the desktop
            // scene in AR mode.
            DesktopScene scene = DesktopScene.Load(c => DesktopScene.SetSerialized(c, "modeOverride", ModeOverride.ForceAR));
            XR.SetSupport(support);
            scene.Frames(10);

            Assert.Equal(ToolkitMode.AR, scene.Manager.Mode);
            Assert.True(scene.AROrigin.activeSelf);
            Assert.False(scene.DesktopRig.activeSelf);
            // The warning is logged only when support is Unsupported; with Ready there is no
            // warning.
            Assert.Equal(warns, logs.Exists(l => l.StartsWith("[Gallator AR Toolkit] Mode is forced to AR but no AR provider is active.")));
        }

        [Fact]
        public void PlacesOnADetectedPlaneUnderAnAnchorAndEditsByTouch()
        {
            DesktopScene scene = Phone();
            // Tapping before any plane exists gives one toast and places nothing.
            scene.Tap(Centre);
            Assert.Equal("No surface there yet. Keep scanning.", Assert.Single(toasts));
            Assert.Equal(0, scene.Manager.Registry.Count);

            Floor(scene);
            // With the floor present, the centre tap hits it about 0.866 m ahead, and the new
            // object is parented under an ARAnchor.
            scene.Tap(Centre);
            ToolkitObject box = Assert.Single(scene.Manager.Registry.Objects);
            Assert.NotNull(box.transform.parent.GetComponent<ARAnchor>());
            Assert.Equal(0f, box.transform.position.y, 3);
            Assert.InRange(box.transform.position.z, 0.8f, 0.95f);

            Vector2 at = ScreenPoint(scene, box.transform.position);
            // A one-finger drag of 200 px to the right from the box's own screen point selects it
            // and moves it past x = 0.2 m.
            Touch(scene, new[] { at }, new[] { at + new Vector2(200f, 0f) });
            Assert.Same(box, scene.Interaction.Selected);
            Assert.True(box.transform.position.x > 0.2f);

            at = ScreenPoint(scene, box.transform.position);
            float yaw = box.transform.eulerAngles.y;
            Vector3 scale = box.transform.localScale;
            // Two fingers 200 px apart side by side end 300 px apart one above the other: the line
            // between them turns 90° and its length grows 1.5×, so yaw must change and scale must
            // pass 1.4×.
            Touch(scene, new[] { at - new Vector2(100f, 0f), at + new Vector2(100f, 0f) },
                new[] { at - new Vector2(0f, 150f), at + new Vector2(0f, 150f) });
            Assert.NotEqual(yaw, box.transform.eulerAngles.y, 0);
            Assert.True(box.transform.localScale.x > scale.x * 1.4f);
        }

        [Fact]
        public void PlacesAWallItemOnAVerticalPlaneOnly()
        {
            DesktopScene scene = Phone();
            // Selects the item behind placeable-2, which the asserts below treat as a wall item.
            scene.ClickButton("placeable-2");
            Floor(scene);
            // Pixel y counts from the bottom, so 650 lies well above the centre row at 360.
            Vector2 wallSpot = new Vector2(640f, 650f);
            scene.Tap(wallSpot);
            Assert.Equal("No wall there yet. Point the phone at the wall for a moment, or scan the room.", Assert.Single(toasts));

            // A vertical plane 1.2 m ahead, turned -90° about x; the same tap now lands on it and
            // the picture sits at z ≈ 1.2.
            XR.AddPlane(scene.Planes, new Pose(new Vector3(0f, 1f, 1.2f), Quaternion.Euler(-90f, 0f, 0f)), Square(2f),
                PlaneAlignment.Vertical);
            scene.Tap(wallSpot);
            ToolkitObject picture = Assert.Single(scene.Manager.Registry.Objects);
            Assert.True(picture.IsOnWall);
            Assert.Equal(1.2f, picture.transform.position.z, 2);
            Assert.NotNull(picture.transform.parent.GetComponent<ARAnchor>());
        }

        [Fact]
        public void PlanesGetTheirFillAndGridAndThePlanesButtonHidesAndShowsThem()
        {
            // The cell size set here is the one the expected _BaseMap_ST tiling of (2, 2) is
            // checked against.
            DesktopScene scene = Phone(c => DesktopScene.SetSerialized(c, "gridCellSize", 0.5f));
            ARPlane floor = Floor(scene);
            ARPlane wall = XR.AddPlane(scene.Planes, new Pose(new Vector3(0f, 1f, 1.2f), Quaternion.Euler(-90f, 0f, 0f)),
                Square(2f), PlaneAlignment.Vertical);
            var fill = floor.GetComponent<MeshRenderer>();
            var block = new MaterialPropertyBlock();
            fill.GetPropertyBlock(block);
            var button = scene.Document.rootVisualElement.Q<Button>("planes-button");

            // Right after the planes are added, the floor's fill and grid draw while the wall's
            // fill is hidden.
            Assert.False(fill.forceRenderingOff || floor.GetComponent<LineRenderer>().forceRenderingOff);
            Assert.True(wall.GetComponent<MeshRenderer>().forceRenderingOff);
            Assert.Equal("Plane Fill (Surface 1)", fill.sharedMaterial.name);
            Assert.Equal(new Vector4(2f, 2f, 0f, 0f), block.GetVector(Shader.PropertyToID("_BaseMap_ST")));
            Assert.Equal(TrackingState.Tracking, floor.GetComponent<ARPlaneMeshVisualizer>().trackingStateVisibilityThreshold);
            Assert.Equal("Hide Planes", button.text);
            // The planes button toggles forceRenderingOff on the fill and swaps its text between
            // Hide Planes and Show Planes.
            scene.ClickButton("planes-button");
            Assert.True(fill.forceRenderingOff);
            Assert.Equal("Show Planes", button.text);
            scene.ClickButton("planes-button");
            Assert.False(fill.forceRenderingOff);
        }

        [Fact]
        public void TrackedImagesGetTheirContentWhileTrackedAndRaiseFound()
        {
            // 64 × 48 pixels, so each picture's height is 0.75 of its width.
            Texture2D Picture(string name) => new Texture2D(64, 48, TextureFormat.RGBA32, false) { name = name };
            DesktopScene scene = Phone(c =>
            {
                var poster = new ImageTargetItem("Poster", Picture("Poster"), 0.4f, null, new InfoLabelData("Poster", "A poster."));
                var card = new ImageTargetItem("Card", Picture("Card"), 0.2f, null, new InfoLabelData("Card", "A card."));
                c.SetContent(c.Placeables, new List<ImageTargetItem> { poster, card });
                c.SetImageLibrary(XR.CreateLibrary(("Poster", poster.Texture), ("Card", card.Texture), ("Stranger", Picture("Stranger"))));
            });
            var found = new List<string>();
            // Found is a static event; found records only item names, in the order raised.
            ImageTargetEvents.Found += (item, content) => found.Add(item.Name);
            var pose = new Pose(new Vector3(0f, 0f, 1f), Quaternion.identity);

            ARTrackedImage image = XR.AddImage(scene.Images, "Poster", pose, new Vector2(0.5f, 0.375f));
            ToolkitObject content = image.GetComponentInChildren<ToolkitObject>(true);
            // The content's collider takes the tracked size 0.5 × 0.375 as x and z, with 0.01 as
            // its thickness.
            Assert.Equal(new Vector3(0.5f, 0.01f, 0.375f), content.GetComponent<BoxCollider>().size);
            // The content is active only while the image is fully Tracking; Limited hides it.
            XR.UpdateImage(image, pose, TrackingState.Limited);
            Assert.False(content.gameObject.activeSelf);
            XR.UpdateImage(image, pose, TrackingState.Tracking);
            Assert.True(content.gameObject.activeSelf);
            XR.RemoveImage(image);
            scene.Frames(1);
            // After removal and one frame, the content compares equal to null, meaning it was
            // destroyed.
            Assert.True(content == null);

            // A zero tracked size falls back to the configured width 0.2, with depth from the
            // texture's aspect: 0.2 × 48 / 64 = 0.15.
            ARTrackedImage unsized = XR.AddImage(scene.Images, "Card", pose, Vector2.zero);
            Vector3 size = unsized.GetComponentInChildren<BoxCollider>(true).size;
            Assert.Equal(0.2f, size.x, 4);
            Assert.Equal(0.15f, size.z, 4);
            XR.AddImage(scene.Images, "Stranger", pose, Vector2.one);
            // Poster appears twice (once when added, once when tracking returns after Limited),
            // Card once, and Stranger never because it is not in the config.
            Assert.Equal(new[] { "Poster", "Poster", "Card" }, found);
            Assert.Contains("[Gallator AR Toolkit] Image 'Stranger' is tracked but not in the config.", logs);
        }

        [Fact]
        public void ImageTrackingIsOffWithoutALibrary()
        {
            DesktopScene scene = Phone(c => c.SetContent(c.Placeables, new List<ImageTargetItem>
            {
                new ImageTargetItem("Poster", new Texture2D(64, 48, TextureFormat.RGBA32, false), 0.4f, null,
                    new InfoLabelData("Poster", "A poster.")),
            }));

            // Placeables include an image target but no library was set, so the tracked-image
            // manager stays disabled.
            Assert.False(scene.Images.enabled);
        }

        /// <summary>A room scan of a floor seen as tracking points, finished by the scan button.</summary>
        static void ScanFloor(DesktopScene scene)
        {
            Floor(scene);
            var points = new List<Vector3>();
            // A grid of floor points about 31 wide (x −1.5..1.5) by 29 deep (z 0.2..3) at y = 0.
            for (float x = -1.5f; x <= 1.5f; x += 0.1f)
                for (float z = 0.2f; z <= 3f; z += 0.1f) points.Add(new Vector3(x, 0f, z));
            scene.ClickButton("scan-button");
            for (int i = 0; i < 300; i++)
            {
                XR.SetPointCloud(scene.PointClouds, points.ToArray());
                // Timestamps advance 16 ms per frame in nanoseconds; yaw sweeps −30° to 29° and
                // repeats every 60 frames.
                XR.SetCameraFrame(1000 + i * 16000000L, Matrix4x4.identity, Matrix4x4.identity,
                    new Pose(new Vector3(0f, 1.5f, 0f), Quaternion.Euler(60f, (i % 60) - 30f, 0f)));
                scene.Frames(1);
            }
            scene.ClickButton("scan-button");
        }

        [Theory]
        [InlineData(1.5f, false)]
        [InlineData(2.5f, true)]
        public void ATrackingLossOfTwoSecondsRechecksTheScannedRoom(float lostSeconds, bool rechecks)
        {
            DesktopScene scene = Phone();
            ScanFloor(scene);
            Assert.True(scene.Manager.RoomScanner.HasModel);

            XR.SetSessionState(ARSessionState.SessionInitializing, NotTrackingReason.InsufficientFeatures);
            // Frames are counted at 60 per second: 1.5 s is 90 frames and 2.5 s is 150; only the
            // longer loss leaves the scanner verifying.
            scene.Frames(Mathf.RoundToInt(lostSeconds * 60f));
            XR.SetSessionState(ARSessionState.SessionTracking);

            Assert.Equal(rechecks, scene.Manager.RoomScanner.IsVerifying);
        }

        [Fact]
        public void KeepsTheScreenAwakeWhileScanningOrShortlyAfterATap()
        {
            DesktopScene scene = Phone();
            Assert.Equal(SleepTimeout.NeverSleep, Screen.sleepTimeout);
            // With one second per frame, 181 frames pass the 180 s after which the screen may
            // sleep again.
            Engine.FrameTime = 1f;
            scene.Frames(181);
            Assert.Equal(SleepTimeout.SystemSetting, Screen.sleepTimeout);
            // A tap restarts the awake period.
            scene.Tap(Centre);
            Assert.Equal(SleepTimeout.NeverSleep, Screen.sleepTimeout);
            scene.Frames(181);
            Assert.Equal(SleepTimeout.SystemSetting, Screen.sleepTimeout);

            scene.ClickButton("scan-button");
            // While scanning, the screen stays awake even after 200 s.
            scene.Frames(200);
            Assert.Equal(SleepTimeout.NeverSleep, Screen.sleepTimeout);
        }

        [Theory]
        [InlineData(true, Supported.Supported, true)]
        [InlineData(true, Supported.Unsupported, false)]
        [InlineData(false, Supported.Supported, false)]
        public void RealWorldOcclusionFollowsTheConfigAndTheDevice(bool configured, Supported depth, bool on)
        {
            DesktopScene scene = Phone(c =>
            {
                DesktopScene.SetSerialized(c, "realWorldOcclusion", configured);
                XR.SetDepthSupport(depth);
            });
            scene.Frames(30);

            // Occlusion is on only when it is configured and depth is Supported.
            Assert.Equal(on, scene.ARCamera.GetComponent<AROcclusionManager>().enabled);
            // The message is logged only in the configured-but-unsupported case.
            Assert.Equal(configured && !on,
                logs.Contains("[Gallator AR Toolkit] This phone has no ARCore Depth, so real-world occlusion is off."));
        }

        [Fact]
        public void TheCameraImageSwitchHidesTheCameraImageAndPausesOcclusion()
        {
            DesktopScene scene = Phone(c => XR.SetDepthSupport(Supported.Supported));
            var occlusion = scene.ARCamera.GetComponent<AROcclusionManager>();
            var background = scene.ARCamera.GetComponent<ARCameraBackground>();

            // Hiding clears to a solid colour and turns off both the camera background and
            // occlusion; Show turns both back on.
            scene.Manager.CameraImage.Hide(Color.white);
            Assert.False(background.enabled || occlusion.enabled);
            Assert.Equal(CameraClearFlags.SolidColor, scene.ARCamera.clearFlags);
            Assert.Equal(Color.white, scene.ARCamera.backgroundColor);
            scene.Manager.CameraImage.Show();
            Assert.True(background.enabled && occlusion.enabled);
        }
    }
}
