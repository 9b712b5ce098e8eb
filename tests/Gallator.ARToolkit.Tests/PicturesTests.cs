/*
 * Runs the example's desktop scene through xUnit tests covering the webcam picture, camera
 * failures and the camera button, photos, simulated and webcam-recognised image targets with their
 * content and poster video, and info cards. Each test calls Load, which hooks the shared toasts,
 * logs and found lists to the scene's and the engine's events. The test then advances frames,
 * clicks or holds keys, and asserts on transforms, UI elements and the recorded sequences. xUnit
 * builds a new instance for each test, so the lists start empty every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallator.ARToolkit;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>Webcam, photos, image targets, posters and info cards, run from the example's scene.</summary>
    public sealed class PicturesTests : IDisposable
    {
        /// <summary>
        /// Tests compare whole toast sequences, so one extra or missing toast fails them.
        /// </summary>
        readonly List<string> toasts = new List<string>();
        readonly List<string> logs = new List<string>();
        /// <summary>
        /// Gets one entry per Found event, duplicates included, so its count is the number of
        /// sightings.
        /// </summary>
        readonly List<(string Name, ToolkitObject Content)> found = new List<(string, ToolkitObject)>();

        /// <summary>
        /// The handlers are attached only after DesktopScene.Load returns, so only events raised
        /// during the later Frames and click calls are recorded.
        /// </summary>
        DesktopScene Load(Action<ARToolkitConfig> configure = null, string webcam = null, string image = null)
        {
            DesktopScene scene = DesktopScene.Load(configure, webcam, image: image);
            scene.Toast += toasts.Add;
            // Log is a named method so Dispose can remove the very same delegate.
            Engine.Logged += Log;
            ImageTargetEvents.Found += (item, content) => found.Add((item.ResolvedName, content));
            return scene;
        }

        void Log(string text, LogType type) => logs.Add(text);

        /// <summary>
        /// xUnit calls this after each test, so one test's log lines don't end up in a finished
        /// test's list.
        /// </summary>
        public void Dispose() => Engine.Logged -= Log;

        /// <summary>
        /// Keeps the configured placeables and replaces only the image targets.
        /// </summary>
        static void SetTargets(ARToolkitConfig config, params ImageTargetItem[] targets) =>
            config.SetContent(config.Placeables, targets);

        /// <summary>
        /// Looked up by path: if the path changes, Find returns null and .gameObject throws.
        /// </summary>
        static GameObject Row(DesktopScene scene) =>
            scene.DesktopRig.transform.Find("Image Target Simulator/Simulated Images").gameObject;

        static Material Ground(DesktopScene scene) =>
            scene.DesktopRig.transform.Find("Virtual Ground").GetComponentInChildren<MeshRenderer>().sharedMaterial;

        /// <summary>Where a world point shows on the screen (the stand-in camera is a plain pinhole).</summary>
        static Vector2 ScreenOf(Camera camera, Vector3 world)
        {
            Vector3 p = camera.transform.InverseTransformPoint(world);
            // f is the focal length in pixels for the vertical field of view. For a 720-pixel-high
            // screen at 60°, f = 360 / tan 30° ≈ 623.5.
            float f = Screen.height * 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // This only holds for points in front of the camera (p.z > 0). With a 1280 × 720
            // screen, p = (0.1, 0, 1) lands at x ≈ 640 + 62.4 = 702.4.
            return new Vector2(Screen.width * 0.5f + p.x / p.z * f, Screen.height * 0.5f + p.y / p.z * f);
        }

        [Fact]
        public void WebcamShowsBehindTheScene()
        {
            DesktopScene scene = Load(webcam: "Desk Cam");
            scene.Frames(30);

            Assert.Contains("Camera: Desk Cam", toasts);
            Transform quad = scene.Camera.transform.Find("Camera Image");
            Assert.True(quad.gameObject.activeSelf);
            // The camera picture is expected at 90% of the far clip plane, inside the clip range.
            float distance = scene.Camera.farClipPlane * 0.9f;
            Assert.Equal(distance, quad.localPosition.z, 3);
            // Uses the same layout function as the scene, with a 60° view, a 1280/720 screen and a
            // 640 × 480 feed, so this checks the wiring, not the layout maths.
            Vector3 cover = CameraFeedLayout.Compute(2f * distance * Mathf.Tan(30f * Mathf.Deg2Rad), 1280f / 720f, 640, 480, 0, false).Scale;
            Assert.Equal(cover.x, quad.localScale.x, 2);
            Assert.Equal(cover.y, quad.localScale.y, 2);
            Assert.Same(scene.Manager.CameraFeed.Texture, quad.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            Assert.StartsWith("Camera view:", scene.Document.rootVisualElement.Q<Label>("status").text);
            Assert.Equal(0.45f, Ground(scene).color.a, 3);

            // A phone's camera turned a quarter and mirrored: the picture is turned back and flipped to
            // fill the view, and without a known lens it is not used for recognition.
            Webcams.SetOrientation("Desk Cam", 90, true);
            scene.Frames(1);
            Vector3 turned = CameraFeedLayout.Compute(2f * distance * Mathf.Tan(30f * Mathf.Deg2Rad), 1280f / 720f, 640, 480, 90, true).Scale;
            Assert.Equal(turned.x, quad.localScale.x, 2);
            Assert.Equal(turned.y, quad.localScale.y, 2);
            // Unity reports local Euler angles in 0..360, so turning the picture back by −90°
            // reads as 270.
            Assert.Equal(270f, quad.localEulerAngles.z, 1);
            // The mirroring shows as a negative vertical texture scale.
            Assert.Equal(-1f, quad.GetComponent<MeshRenderer>().sharedMaterial.mainTextureScale.y);
            Assert.False(scene.Manager.CameraFeed.TryGetIntrinsics(out _));
        }

        [Theory]
        [InlineData("denied", "Camera permission was denied. Allow camera access in the device settings.")]
        [InlineData("none", "No camera found. Showing the virtual scene only.")]
        [InlineData("stuck", "Camera 'Stuck Cam' did not start. Is another app using it?")]
        public void WebcamFailuresAreToldAndTheSceneStaysVirtual(string failure, string toast)
        {
            DesktopScene scene = Load();
            // Permission is refused before any device exists, so the denied case never starts a
            // camera.
            if (failure == "denied") Engine.SetAuthorization(false);
            if (failure != "none") Webcams.AddDevice(failure == "stuck" ? "Stuck Cam" : "Desk Cam", false, 640, 480, fails: failure == "stuck");
            scene.Frames(200);
            // For the stuck camera, no toast has come after 200 frames, but the toast checked
            // below has come within 60 more. So the start timeout falls between 200 and 260
            // frames.
            if (failure == "stuck") Assert.Empty(toasts);
            scene.Frames(60);

            // Comparing the whole list also proves that exactly one toast was raised.
            Assert.Equal(new[] { toast }, toasts);
            Assert.False(scene.Manager.CameraFeed.IsRunning);
            Assert.StartsWith("Desktop mode:", scene.Document.rootVisualElement.Q<Label>("status").text);
        }

        [Fact]
        public void CameraButtonCyclesThroughTheCamerasThenOff()
        {
            DesktopScene scene = Load(webcam: "Front");
            Webcams.AddDevice("Back", false, 640, 480);
            scene.Frames(30);
            foreach (string expected in new[] { "Camera: Back", "Camera off.", "Camera: Front" })
            {
                scene.ClickButton("camera-button");
                Assert.Equal(expected, toasts.Last());
            }
            // The first "Camera: Front" comes from startup, before any click.
            Assert.Equal(new[] { "Camera: Front", "Camera: Back", "Camera off.", "Camera: Front" }, toasts);
        }

        [Fact]
        public void CameraButtonLooksAgainAfterNoCameraAndIsIgnoredWhileACameraStarts()
        {
            DesktopScene scene = Load();
            // No device exists yet, so these frames raise the "No camera found" toast.
            scene.Frames(10);
            Webcams.AddDevice("Stuck Cam", false, 640, 480, fails: true);
            Webcams.AddDevice("Late Cam", false, 640, 480);
            // This first click looks for cameras again and picks Stuck Cam. The second click comes
            // while it is starting and adds no toast.
            scene.ClickButton("camera-button");
            scene.ClickButton("camera-button");
            scene.Frames(240);
            // After 240 frames Stuck Cam has failed, and this click moves on to Late Cam.
            scene.ClickButton("camera-button");
            Assert.Equal(new[] { "No camera found. Showing the virtual scene only.",
                "Camera 'Stuck Cam' did not start. Is another app using it?", "Camera: Late Cam" }, toasts);
            Assert.True(scene.Manager.CameraFeed.IsRunning);
        }

        [Fact]
        public void PhotoButtonSavesAPngOfTheScreenWithoutTheHud()
        {
            DesktopScene scene = Load();
            scene.Frames(5);
            VisualElement hud = scene.Document.rootVisualElement;
            string folder = ScreenshotPaths.GetDirectory(false, Application.dataPath, Application.persistentDataPath);
            // Set one second back because the file name has one-second resolution, and the parsed
            // stamp could otherwise fall just before a sub-second `before`.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Ui.Click(hud.Q<Button>("photo-button"));
            // Two clicks before any frame still give exactly one photo toast, so the second is
            // ignored while a capture is pending.
            Ui.Click(hud.Q<Button>("photo-button"));
            Assert.Equal(DisplayStyle.None, hud.style.display.value);
            // The HUD stays hidden until frames pass; two frames are enough for it to return.
            scene.Frames(2);
            Assert.Equal(DisplayStyle.Flex, hud.style.display.value);

            Assert.Single(toasts, t => t.StartsWith("Photo"));
            Assert.Matches(@"^Photo saved: ARToolkit_\d{8}_\d{6}\.png$", toasts.Last());
            string name = toasts.Last().Substring("Photo saved: ".Length);
            // "ARToolkit_" is 10 characters long, so Substring(10, 15) is the "yyyyMMdd_HHmmss"
            // stamp.
            Assert.InRange(DateTime.ParseExact(name.Substring(10, 15), "yyyyMMdd_HHmmss", null), before, DateTime.Now);
            byte[] png = File.ReadAllBytes(Path.Combine(folder, name));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
            // Reads big-endian integers at bytes 16–19 and 20–23, where the PNG header chunk
            // stores width and height; they must match the 1280 × 720 screen.
            Assert.Equal(1280, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(720, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }

        [Fact]
        public void PhotoThatCannotBeWrittenIsToldAndTheHudComesBack()
        {
            DesktopScene scene = Load();
            scene.Frames(5);
            string folder = ScreenshotPaths.GetDirectory(false, Application.dataPath, Application.persistentDataPath);
            // A folder where the file should go makes the write fail.
            var blockers = Enumerable.Range(0, 5).Select(s => Directory.CreateDirectory(
                Path.Combine(folder, ScreenshotPaths.CreateFileName(DateTime.Now.AddSeconds(s))))).ToList();
            try
            {
                scene.ClickButton("photo-button");
            }
            finally
            {
                // Deleted in finally, so leftover directories don't block photos in later runs.
                blockers.ForEach(b => b.Delete());
            }
            Assert.Equal("Could not save the photo.", toasts.Last());
            // The HUD must come back even when the write fails.
            Assert.Equal(DisplayStyle.Flex, scene.Document.rootVisualElement.style.display.value);
        }

        [Fact]
        public void SimulatedImagesLieInARowAndAreFoundOncePerSighting()
        {
            DesktopScene scene = Load(c => SetTargets(c,
                new ImageTargetItem("Map", DesktopScene.Picture("map"), 0.2f, null),
                new ImageTargetItem("Clock", DesktopScene.Picture("clock"), 0.2f, null),
                new ImageTargetItem("Blank", null, 0.2f, null)));
            scene.Frames(60);

            Transform row = Row(scene).transform;
            // Blank has no picture and gets no simulated image, so only two children exist, in
            // configured order.
            Assert.Equal(new[] { "Simulated Image - Map", "Simulated Image - Clock" }, row.Cast<Transform>().Select(t => t.name));
            // The two images are 0.35 m apart along x, both at z 0.6.
            Assert.True(Vector3.Distance(new Vector3(-0.25f, 0.001f, 0.6f), row.GetChild(0).localPosition) < 1e-4f);
            Assert.True(Vector3.Distance(new Vector3(0.1f, 0.001f, 0.6f), row.GetChild(1).localPosition) < 1e-4f);
            Assert.Equal(new[] { "Map", "Clock" }, found.Select(f => f.Name));

            // Holding these keys for four seconds adds no Found event.
            scene.Hold("d", 4f);
            Assert.Equal(2, found.Count);
            // Both images are then found a second time. The names are sorted because the order
            // between the two is not checked.
            scene.Hold("a", 4f);
            Assert.Equal(new[] { "Clock", "Clock", "Map", "Map" }, found.Select(f => f.Name).OrderBy(n => n));
        }

        [DetectorFact]
        public void ImageInTheWebcamIsRecognisedAndGetsItsContent()
        {
            // The example's image target: the webcam shows its picture in the middle of its frames.
            DesktopScene scene = Load(c => SetTargets(c, c.ImageTargets[0],
                new ImageTargetItem("Plain", new Texture2D(320, 240, TextureFormat.RGBA32, false), 0.2f, null)),
                "Desk Cam", "Poster");
            scene.Frames(30);
            var frame = new Color32[640 * 480];
            // The webcam's first frame is copied so it can be fed back after the blank frame
            // below.
            scene.Manager.CameraFeed.Texture.GetPixels32(frame);
            // The floor row is seen until the camera runs; then only the webcam finds the image.
            Func<int> inWebcam = () => found.Count(f => f.Content.transform.IsChildOf(scene.Camera.transform));
            RunUntil(scene, () => inWebcam() == 1);

            // Plain is a new, unfilled 320 × 240 texture, and it is logged as too poor for webcam
            // recognition.
            Assert.Contains("Image 'Plain' has too little detail for webcam recognition.", string.Join("\n", logs));
            Assert.Contains("Webcam image recognition ready for: Poster", string.Join("\n", logs));
            // Poster and Plain are found on the floor row first, then Poster again through the
            // webcam.
            Assert.Equal(new[] { "Poster", "Plain", "Poster" }, found.Select(f => f.Name));
            Assert.Equal(1, toasts.Count(t => t == "Found image: Poster"));
            Assert.False(Row(scene).activeSelf);
            Transform anchor = scene.Camera.transform.Find("Webcam Image - Poster");
            Assert.True(anchor.gameObject.activeSelf);
            Assert.NotNull(anchor.Find("Poster Content").GetComponent<ToolkitObject>());
            Assert.True(scene.Manager.CameraFeed.TryGetIntrinsics(out CameraIntrinsics lens));
            // Expects depth = focal × 0.2 m / 320 px, the pinhole relation; a focal length of 640
            // px would give 0.4 m.
            Assert.Equal(lens.Focal * 0.2f / 320f, anchor.localPosition.z, 2);
            Assert.Equal(0f, anchor.localPosition.x, 2);

            // The poster leaves the picture and comes back: hidden, then found again without a toast.
            Webcams.SetFrame("Desk Cam", new Color32[640 * 480]);
            RunUntil(scene, () => !anchor.gameObject.activeSelf);
            // It comes back while the camera is turned a quarter: not used until the camera is upright.
            Webcams.SetOrientation("Desk Cam", 90, false);
            Webcams.SetFrame("Desk Cam", frame);
            // 120 frames with short sleeps give the detector time; the count must stay at 1 while
            // the camera is turned.
            for (int i = 0; i < 120; i++)
            {
                scene.Frames(1);
                System.Threading.Thread.Sleep(1);
            }
            Assert.Equal(1, inWebcam());
            Webcams.SetOrientation("Desk Cam", 0, false);
            // Upright again, the poster is found a second time, with no second toast.
            RunUntil(scene, () => inWebcam() == 2);
            Assert.Equal(1, toasts.Count(t => t == "Found image: Poster"));
            // Turning the camera off hides the webcam anchor and brings the floor row back.
            scene.ClickButton("camera-button");
            Assert.False(anchor.gameObject.activeSelf);
            Assert.True(Row(scene).activeSelf);
        }

        /// <summary>Runs frames until the condition holds, giving the detector's worker thread time.</summary>
        static void RunUntil(DesktopScene scene, Func<bool> condition)
        {
            // Stops after at most 3000 frames. Each frame sleeps 1 ms so the detector's thread can
            // run, and the final assert fails if the condition never came true.
            for (int i = 0; i < 3000 && !condition(); i++)
            {
                scene.Frames(1);
                System.Threading.Thread.Sleep(1);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ImageContentHasOutlinePrefabOrBoxAndAPosterVideoThatPlaysAndPauses()
        {
            DesktopScene scene = Load(c => SetTargets(c,
                new ImageTargetItem("Film", DesktopScene.Picture("film"), 0.2f, null, null, new PosterMedia(new VideoClip(), null)),
                new ImageTargetItem("Statue", DesktopScene.Picture("statue"), 0.2f, c.Placeables[0].Prefab)));
            scene.Frames(5);

            Transform film = Row(scene).transform.Find("Simulated Image - Film");
            Assert.NotNull(film.Find("Image Outline").GetComponent<LineRenderer>());
            // The content carries a 0.2 × 0.01 × 0.15 collider, which is what the click below
            // hits.
            Assert.Equal(new Vector3(0.2f, 0.01f, 0.15f), film.Find("Film Content").GetComponent<BoxCollider>().size);
            Transform poster = film.Find("Film Content/Poster Video");
            // The video quad sits 2 mm above the image.
            Assert.Equal(0.002f, poster.localPosition.y, 4);
            Assert.Equal(new Vector3(0.2f, 0.15f, 1f), poster.localScale);
            var player = poster.GetComponent<VideoPlayer>();
            Assert.True(player.isPlaying);
            // The video is drawn into the material's _BaseMap property rather than onto a render
            // texture.
            Assert.Equal((VideoRenderMode.MaterialOverride, "_BaseMap"), (player.renderMode, player.targetMaterialProperty));
            Assert.NotNull(poster.GetComponent<AudioSource>());
            Transform statue = Row(scene).transform.Find("Simulated Image - Statue/Statue Content");
            Assert.Equal(Vector3.zero, statue.localPosition);
            Assert.NotNull(statue.GetComponentInChildren<MeshRenderer>());

            // Clicking the film's screen point selects it; the video is playing, so the media
            // button reads Pause.
            scene.Click(ScreenOf(scene.Camera, film.position));
            Button media = scene.Document.rootVisualElement.Q<Button>("edit-media");
            Assert.Equal("Pause", media.text);
            scene.ClickButton("edit-media");
            Assert.Equal("Play", media.text);
            Assert.False(player.isPlaying);
            scene.ClickButton("edit-media");
            Assert.True(player.isPlaying);

            // Pointed at another clip, the surface gives up the old player and its sound.
            VideoSurface surface = poster.GetComponent<VideoSurface>();
            surface.Configure(new VideoClip(), null, true, 1f);
            surface.Play();
            scene.Frames(1);
            // Unity's == reports destroyed objects as null, so the old player is gone after one
            // frame.
            Assert.True(player == null);
            // Exactly one player and one audio source remain, for the new clip.
            Assert.Single(poster.GetComponentsInChildren<VideoPlayer>());
            Assert.Single(poster.GetComponentsInChildren<AudioSource>());
        }

        [Fact]
        public void InfoCardMakesASceneObjectASelectableCardThatCannotBeDeleted()
        {
            DesktopScene scene = Load();
            GameObject statue = GameObject.CreatePrimitive(PrimitiveType.Cube);
            statue.name = "Statue";
            statue.transform.position = new Vector3(0.3f, 0.15f, 0.3f);
            statue.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            statue.AddComponent<InfoCard>().SetInfo("Old Statue", "Carved in 1890.");
            scene.Frames(5);
            // The ToolkitObject is read after the frames; its label starts hidden until the object
            // is selected.
            Transform label = statue.GetComponent<ToolkitObject>().Label.transform;
            Assert.False(label.gameObject.activeSelf);

            scene.Click(ScreenOf(scene.Camera, statue.transform.position));
            VisualElement hud = scene.Document.rootVisualElement;
            Assert.Equal("Old Statue", hud.Q<Label>("edit-title").text);
            Assert.True(label.gameObject.activeSelf);
            Assert.Equal("Info Label - Statue", label.name);
            // The cube's top is at 0.15 + 0.15 = 0.3, so the label hangs 0.05 above it.
            Assert.Equal(0.35f, label.position.y, 3);
            // Only the yaw is compared: the label's forward must match the horizontal direction
            // from the camera to the label.
            Vector3 away = label.position - scene.Camera.transform.position;
            away.y = 0f;
            Assert.True(Vector3.Distance(away.normalized, label.forward) < 1e-3f);
            Assert.True(hud.Q<Button>("edit-delete").ClassListContains("hidden"));
            Assert.Equal("Hide Card", hud.Q<Button>("edit-label").text);
            scene.ClickButton("edit-label");
            Assert.Equal("Show Card", hud.Q<Button>("edit-label").text);
            Assert.False(label.gameObject.activeSelf);

            // The delete key leaves the cube in place, and the registry stays empty, so the card
            // is never counted as a placed object.
            scene.Hold("delete", 0f);
            Assert.True(statue != null);
            Assert.Equal(0, scene.Manager.Registry.Count);
        }
    }
}
