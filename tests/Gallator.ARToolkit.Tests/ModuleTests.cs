/*
 * Tests each example module by building it in a simulated scene, the way a scene file holds it,
 * and then driving the scene the way a user does: advancing frames, holding movement keys,
 * clicking points on screen and pressing HUD buttons. It then checks module state, camera
 * settings, HUD text and the meshes the modules generate. Load subscribes the test instance's
 * lists to the scene's toasts and to engine log output, and Dispose removes the log handler again.
 * Private state is read through reflection wherever no public member exposes it.
 */
using System.Collections.Generic;
using System.Linq;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;
using Xunit;
using static Gallator.ARToolkit.Tests.ModuleScene;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the two lists start
    /// empty in every test.
    /// </summary>
    public sealed class ModuleTests : System.IDisposable
    {
        /// <summary>
        /// Collects toasts raised by the scene loaded in this test, in order, so toasts[^1] is the
        /// latest one.
        /// </summary>
        readonly List<string> toasts = new List<string>();
        /// <summary>
        /// Collects every logged line. Toasted and the skipped-step checks in the story test search
        /// this list.
        /// </summary>
        readonly List<string> logs = new List<string>();

        /// <summary>
        /// Every test that loads through this method gets both subscriptions. The logs must be
        /// hooked here because Engine.Logged is reached through its type and not through the scene.
        /// </summary>
        DesktopScene Load(System.Action<ARToolkitConfig> configure = null, bool phone = false)
        {
            DesktopScene scene = DesktopScene.Load(configure, phone: phone);
            scene.Toast += toasts.Add;
            Engine.Logged += Log;
            return scene;
        }

        void Log(string text, LogType type) => logs.Add(text);

        /// <summary>
        /// Removes only the log handler. The Toast handler is attached to this test's own scene,
        /// which is not used again.
        /// </summary>
        public void Dispose() => Engine.Logged -= Log;

        /// <summary>
        /// Counts toasts from the log lines rather than from the toasts list. Substring(22) removes
        /// the 22-character "[Gallator AR Toolkit] " prefix, so "[Gallator AR Toolkit] Stop 1 found
        /// (1 / 3)." yields "Stop 1 found (1 / 3).".
        /// </summary>
        IEnumerable<string> Toasted(string start) =>
            logs.Where(l => l.StartsWith("[Gallator AR Toolkit] " + start)).Select(l => l.Substring(22));

        static string Info(DesktopScene scene) => scene.Hud.Modules.InfoText;

        /// <summary>
        /// Finds a button the same way ClickModuleButton does but does not click it, so a test can
        /// press, hold or inspect it. First throws when no button text matches.
        /// </summary>
        static Button ModuleButton(DesktopScene scene, string text) =>
            scene.Hud.Modules.Items.OfType<Button>().First(b => b.text.StartsWith(text));

        [Fact]
        public void DesignSpaceSwitchesViewsPeeksWhileHeldAndWalksFromTheStart()
        {
            // On the desktop, the module starts in the AR view, where the virtual-only shell is
            // hidden.
            DesktopScene scene = Load();
            GameObject shell = null;
            DesignStartPoint start = null;
            // The start point is rotated 90° about y, so walking forward from it should move along
            // +x. The walk at the end of this test checks that.
            DesignSpace design = Add<DesignSpace>(scene, d =>
            {
                shell = Part<Transform>(d, "Room Shell", Vector3.zero).gameObject;
                start = Part<DesignStartPoint>(d, "Start", new Vector3(1f, 1.6f, -2f));
                start.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                DesktopScene.SetSerialized(d, "virtualOnly", shell);
                DesktopScene.SetSerialized(d, "startPoint", start);
            });
            var views = new List<DesignView>();
            design.ViewChanged += views.Add;
            // Two frames let the module move the walking camera to the start point before the
            // position check.
            scene.Frames(2);
            Assert.True(scene.CameraController.IsWalking);
            Assert.Equal(new Vector3(1f, 1.6f, -2f), scene.Camera.transform.position);
            Assert.False(shell.activeSelf);
            CameraClearFlags realFlags = scene.Camera.clearFlags;

            // The button is labelled with the current view, so clicking "View: AR" switches to
            // Virtual. The real camera image then gives way to a sky-coloured solid background and
            // the shell appears.
            ClickModuleButton(scene, "View: AR");
            Assert.Equal(DesignView.Virtual, design.View);
            Assert.True(shell.activeSelf);
            Assert.Equal(CameraClearFlags.SolidColor, scene.Camera.clearFlags);
            Assert.Equal(design.SkyColor, scene.Camera.backgroundColor);
            Assert.True(scene.Manager.CameraImage.IsOcclusionPaused);
            // No warning toast is shown on the desktop. The phone test below shows one.
            Assert.DoesNotContain(DesignText.VirtualWarning, toasts);

            Button view = ModuleButton(scene, "View: Virtual");
            // Pressing and holding the button peeks at the real room. At 15 frames the peek has
            // not started, while at 25 it has. During the peek the real clear flags come back and
            // the button reads "Showing the room".
            Ui.Press(view);
            scene.Frames(15);
            Assert.False(design.IsPeeking);
            scene.Frames(10);
            Assert.True(design.IsPeeking);
            Assert.Equal("Showing the room", view.text);
            Assert.Equal(realFlags, scene.Camera.clearFlags);
            // Releasing after a peek returns to the virtual view and does not toggle the view, so
            // the solid background comes back.
            Ui.Release(view);
            scene.Frames(2);
            Assert.False(design.IsPeeking);
            Assert.Equal(DesignView.Virtual, design.View);
            Assert.Equal(CameraClearFlags.SolidColor, scene.Camera.clearFlags);

            // A press of only 5 frames counts as a click and toggles the view back to AR.
            Ui.Press(view);
            scene.Frames(5);
            Ui.Release(view);
            scene.Frames(30);
            Assert.Equal(DesignView.AR, design.View);
            Assert.False(design.IsPeeking);
            Assert.False(shell.activeSelf);
            Assert.Equal(realFlags, scene.Camera.clearFlags);
            // A peek never fires ViewChanged. Only the two real switches are recorded, and the
            // initial AR view recorded none.
            Assert.Equal(new[] { DesignView.Virtual, DesignView.AR }, views);

            // Holding w for one second moves the camera along the start point's turned forward
            // axis, +x. Height and z stay within 0.01 m, so the walk is level.
            scene.Hold("w", 1f);
            Vector3 walked = scene.Camera.transform.position - new Vector3(1f, 1.6f, -2f);
            Assert.True(walked.x > 1.2f && Mathf.Abs(walked.z) < 0.01f && Mathf.Abs(walked.y) < 0.01f);

            // Switches to Virtual first, so disabling the module must also undo the solid
            // background, stop walking and remove the view button from the top bar.
            ClickModuleButton(scene, "View: AR");
            design.enabled = false;
            Assert.Equal(realFlags, scene.Camera.clearFlags);
            Assert.False(scene.CameraController.IsWalking);
            Assert.DoesNotContain(scene.Hud.Modules.Items, e => e is Button b && b.text.StartsWith("View"));
        }

        [Fact]
        public void DesignSpaceWarnsOnceWhenTheRoomIsHiddenInAR()
        {
            // Loaded as a phone, the manager runs in AR mode, where a real camera image can
            // actually be hidden.
            DesktopScene scene = Load(phone: true);
            DesignSpace design = Add<DesignSpace>(scene);
            scene.Frames(10);
            Assert.Equal(ToolkitMode.AR, scene.Manager.Mode);
            // Three clicks go AR → Virtual → AR → Virtual. The warning appears only once even
            // though Virtual is entered twice, and the camera image stays hidden.
            ClickModuleButton(scene, "View: AR");
            ClickModuleButton(scene, "View: Virtual");
            ClickModuleButton(scene, "View: AR");
            Assert.Equal(DesignView.Virtual, design.View);
            Assert.Single(toasts, DesignText.VirtualWarning);
            Assert.True(scene.Manager.CameraImage.IsHidden);
        }

        [Fact]
        public void PortalTracksTheCameraWalkingThroughAndAroundTheDoor()
        {
            DesktopScene scene = Load();
            // The portal sits 4 m along +z. The position is set inside content, so it is in place
            // before the object is activated.
            PortalController portal = Add<PortalController>(scene, p => p.transform.position = new Vector3(0f, 0f, 4f));
            scene.Frames(2);
            // The camera starts at 1.5 m height, 3 m beyond the portal on z. From there, holding w
            // heads straight through the door.
            Assert.Equal(new Vector3(0f, 1.5f, 7f), scene.Camera.transform.position);
            Assert.Equal(PortalState.Outside, portal.State);
            Assert.True(portal.Shell.activeSelf);

            // Walking through the door turns the state to Inside. The shell is hidden, the door
            // occluder is shown and the camera image's occlusion pauses.
            scene.Hold("w", 3f);
            Assert.Equal(PortalState.Inside, portal.State);
            Assert.False(portal.Shell.activeSelf);
            Assert.True(portal.DoorOccluder.activeSelf);
            Assert.True(scene.Manager.CameraImage.IsOcclusionPaused);
            Assert.Equal("Portal: inside. Turn around to see the room through the door.", Info(scene));
            // From inside, every face of the sky faces the camera.
            Mesh sky = portal.transform.Find("Portal Sky").GetComponent<MeshFilter>().sharedMesh;
            // The eye is moved into the portal's local space because the sky mesh vertices are
            // local.
            Vector3 eye = portal.transform.InverseTransformPoint(scene.Camera.transform.position);
            Vector3[] v = sky.vertices;
            int[] t = sky.triangles;
            // For each triangle, the edge cross product is its front normal. A positive dot
            // product with the vector to the eye means that face is wound toward the eye.
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), eye - v[t[i]]) > 0f);

            // Walking back out restores the shell and occlusion and clears the info text.
            scene.Hold("s", 3f);
            Assert.Equal(PortalState.Outside, portal.State);
            Assert.True(portal.Shell.activeSelf);
            Assert.False(scene.Manager.CameraImage.IsOcclusionPaused);
            Assert.Equal(string.Empty, Info(scene));

            // Stepping sideways for 1.5 s and then walking forward passes beside the door instead
            // of through it. That ends in the Behind state, with the shell shown and no door
            // occluder.
            scene.Hold("d", 1.5f);
            scene.Hold("w", 3f);
            Assert.Equal(PortalState.Behind, portal.State);
            Assert.True(portal.Shell.activeSelf);
            Assert.False(portal.DoorOccluder.activeSelf);
            Assert.Equal("Portal: go around to the front and walk through the door.", Info(scene));
            scene.Hold("s", 3f);
            Assert.Equal(PortalState.Outside, portal.State);
        }
        /// <summary>
        /// Builds an image target carrying a route stop. The 64×64 texture is named after the stop,
        /// so the simulator names its image objects after it. The width defaults to 0.2 m.
        /// </summary>
        static ImageTargetItem Stop(string name, int order, string hint, RouteArrow arrow, float width = 0.2f) =>
            new ImageTargetItem(name, new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name }, width, null,
                routeStop: new RouteStop(order, hint, arrow));

        /// <summary>
        /// Finds the stop view under the simulated image's content object. Inactive children are
        /// included, so a null result means no RouteStopView exists there at all.
        /// </summary>
        static RouteStopView StopView(DesktopScene scene, string name) => scene.DesktopRig.transform
            .Find($"Image Target Simulator/Simulated Images/Simulated Image - {name}/{name} Content")
            .GetComponentInChildren<RouteStopView>(true);

        [Fact]
        public void RouteCountsEachFoundStopOnceAndMarksItWithAnArrow()
        {
            // A row on the floor: two stops at the left end, a wide poster that is no stop, the last stop at the right end.
            DesktopScene scene = Load(c => c.SetContent(c.Placeables, new[]
            {
                Stop("Gate", 1, "hall", RouteArrow.Straight), Stop("Hall", 2, " library ", RouteArrow.Left),
                Stop("Poster", 0, "", RouteArrow.None, 5f), Stop("Library", 3, "", RouteArrow.None),
            }));
            // The route counts only three stops. The poster's order 0 keeps it out of the "0 / 3"
            // total.
            Add<RouteTracker>(scene);
            scene.Frames(30);
            Assert.Equal("School Route · 0 / 3", Info(scene));

            // Walking left passes the two stops at that end, and each is toasted once in order.
            scene.Hold("a", 2f);
            Assert.Equal(new[] { "Stop 1 found (1 / 3).", "Stop 2 found (2 / 3)." }, Toasted("Stop"));
            // The "Next" part uses the last found stop's hint with its surrounding spaces trimmed
            // (" library " becomes "library") and names that stop's Left arrow.
            Assert.Equal("School Route · 2 / 3 · Next: library (left)", Info(scene));
            Transform arrow = StopView(scene, "Hall").transform.Find("Arrow");
            Assert.Equal(RouteArrowMath.Rotation(RouteArrow.Left), arrow.localRotation);
            Assert.Equal(Vector3.one * 0.1f, arrow.localScale);
            // Faces wound outward enclose the arrow: 0.3052 m² of outline, 0.08 m thick.
            Mesh arrowMesh = arrow.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = arrowMesh.vertices;
            int[] t = arrowMesh.triangles;
            float volume = 0f;
            // Sums signed tetrahedra from the origin, v0·(v1×v2)/6. For a closed mesh wound
            // outward, the sum equals the enclosed volume, here outline area times thickness.
            for (int i = 0; i < t.Length; i += 3) volume += Vector3.Dot(v[t[i]], Vector3.Cross(v[t[i + 1]], v[t[i + 2]])) / 6f;
            Assert.Equal(0.3052f * 0.08f, volume, 4);
            // The label is a private field of the stop view, so it is read through reflection.
            var label = (InfoLabel)typeof(RouteStopView).GetField("label", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance).GetValue(StopView(scene, "Hall"));
            Assert.True(label.IsVisible);
            Assert.EndsWith("Stop 2</size></color></b>\nNext: library (left)", label.GetComponentInChildren<TMPro.TextMeshPro>().text);
            // The last stop's view does not exist until that stop is found.
            Assert.Null(StopView(scene, "Library"));

            // Walking right for 4 s reaches the final stop. Its toast is the completion message
            // and not a "Stop 3 found" line.
            scene.Hold("d", 4f);
            Assert.Equal("Route complete! You found every stop.", toasts[^1]);
            Assert.Equal("School Route · 3 / 3 · complete", Info(scene));
            // The final stop's view carries no arrow or label children, since no stop follows it.
            Assert.Equal(0, StopView(scene, "Library").transform.childCount);
            scene.Hold("a", 4f);
            // Walking back over the found stops logs nothing new: still two stop lines and one
            // completion line.
            Assert.Equal(2, Toasted("Stop").Count());
            Assert.Single(Toasted("Route complete"));
        }

        /// <summary>
        /// Reads a private instance field through reflection. GetField returns null for a missing
        /// name, so the chained GetValue then throws.
        /// </summary>
        static T Field<T>(object owner, string name) => (T)owner.GetType()
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);

        [Fact]
        public void StoryPlaysItsStepsInOrderAndWaitsForTapsAndTheUser()
        {
            DesktopScene scene = Load();
            StoryCharacter robo = null;
            Animator animator = null;
            GameObject gift = null;
            var clip = new AudioClip();
            // Step list, zero-based: 0 Say (with audio), 1 WalkTo, 2 TurnToUser, 3 PlayAnimation,
            // 4 Show, 5 Wait, 6 Hide, 7 Say on tap, 8 Wait until the user is near, then two broken
            // steps.
            StoryStage stage = Add<StoryStage>(scene, s =>
            {
                robo = Part<StoryCharacter>(s, "Robo", new Vector3(0f, 0f, 2f));
                DesktopScene.SetSerialized(robo, "displayName", "Robo");
                animator = Animated(robo);
                StoryPoint point = Part<StoryPoint>(s, "Table", new Vector3(1f, 0f, 2f));
                gift = Part<Transform>(s, "Gift", Vector3.zero).gameObject;
                gift.SetActive(false);
                var hello = new StoryStep(robo, StoryAction.Say, "Hello, I am Robo.");
                DesktopScene.SetSerialized(hello, "audio", clip);
                DesktopScene.SetSerialized(s, "steps", new List<StoryStep>
                {
                    hello, new StoryStep(robo, StoryAction.WalkTo, point: point), new StoryStep(robo, StoryAction.TurnToUser),
                    new StoryStep(robo, StoryAction.PlayAnimation, animationTrigger: "Wave", seconds: 1f),
                    new StoryStep(null, StoryAction.Show, target: gift), new StoryStep(null, StoryAction.Wait, seconds: 1f),
                    new StoryStep(null, StoryAction.Hide, target: gift),
                    new StoryStep(robo, StoryAction.Say, "Tap to go on.", StoryAdvance.Tap),
                    new StoryStep(robo, StoryAction.Wait, advance: StoryAdvance.UserNear),
                    new StoryStep(null, StoryAction.Say, "Nobody says this."), new StoryStep(robo, StoryAction.WalkTo),
                });
            });
            // The handler is added after step 0 has already started, so index 0 never appears in
            // started.
            scene.Frames(2);
            var started = new List<string>();
            // A "+" records that the gift is active when the step's start is reported. Show (4) is
            // already applied at that point, and Hide (6) is too.
            stage.Runner.StepStarted += (index, step) => started.Add(index + (gift.activeSelf ? "+" : ""));
            Assert.Equal("Robo: Hello, I am Robo.", scene.Hud.Modules.SubtitleText);
            Assert.True(robo.GetComponent<AudioSource>().isPlaying);
            Assert.Same(clip, robo.GetComponent<AudioSource>().clip);
            Assert.NotNull(Field<InfoLabel>(stage, "bubble"));
            Assert.Equal(true, Animators.Value(animator, "Talk"));
            // Step 10 (one-based) is a Say without a character and step 11 is a WalkTo without a
            // point. Both are logged and skipped, so the story ends after step 8.
            Assert.Contains("[Gallator AR Toolkit] Story step 10 of 'StoryStage' misses its character, point or target and is left out.", logs);
            Assert.Contains("[Gallator AR Toolkit] Story step 11 of 'StoryStage' misses its character, point or target and is left out.", logs);

            scene.Frames(600);
            // The runner stops at step 7 and waits for a tap. Nothing past 7 has started yet.
            Assert.Equal(new[] { "1", "2", "3", "4+", "5+", "6", "7" }, started);
            Assert.Equal(StoryPhase.WaitingForTap, stage.Runner.Phase);
            Assert.Equal(true, Animators.Value(animator, "Wave"));
            // WalkTo leaves Robo within 0.16 m of the point, and TurnToUser leaves it within 2° of
            // facing the camera. The y component is zeroed because the turn is compared only on
            // the ground plane.
            Assert.True((robo.transform.position - new Vector3(1f, 0f, 2f)).magnitude < 0.16f);
            Vector3 toUser = scene.Camera.transform.position - robo.transform.position;
            toUser.y = 0f;
            Assert.True(Quaternion.Angle(robo.transform.rotation, Quaternion.LookRotation(toUser, Vector3.up)) < 2f);
            Assert.True(ModuleButton(scene, "Next").enabledSelf);

            // Clicking Next ends the tap step and moves on to step 8. Talking stops, the speech
            // bubble is removed and Next is disabled while the runner waits for the user.
            ClickModuleButton(scene, "Next");
            scene.Frames(60);
            Assert.Equal(StoryPhase.WaitingForUser, stage.Runner.Phase);
            Assert.Equal(false, Animators.Value(animator, "Talk"));
            Assert.Null(Field<InfoLabel>(stage, "bubble"));
            Assert.False(ModuleButton(scene, "Next").enabledSelf);
            // Walking toward Robo for 2 s satisfies the UserNear wait. The skipped steps then
            // leave nothing, so the story finishes with "The end.".
            scene.Hold("w", 2f);
            Assert.Equal(StoryPhase.Finished, stage.Runner.Phase);
            Assert.Equal("The end.", toasts[^1]);
        }

        /// <summary>
        /// Gives the character an Animator whose controller has a Talk bool and a Speed float,
        /// which the story tests read back through Animators.Value.
        /// </summary>
        static Animator Animated(StoryCharacter character)
        {
            var animator = character.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = Animators.Controller(
                new AnimatorControllerParameter { name = "Talk", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float });
            return animator;
        }

        /// <summary>
        /// Runs twice: with a built NavMesh the character gets a NavMeshAgent, and without one it
        /// walks straight.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoryCharacterWalksOnTheNavMeshOrStraightAndBobs(bool navMesh)
        {
            DesktopScene scene = Load();
            StoryCharacter robo = null;
            Animator animator = null;
            Transform body = null;
            Add<StoryStage>(scene, s =>
            {
                robo = Part<StoryCharacter>(s, "Robo", new Vector3(0f, 0f, 2f));
                animator = Animated(robo);
                body = Part<Transform>(robo, "Body", Vector3.up);
                // Only the stage's buildNavMesh field changes between the two runs.
                DesktopScene.SetSerialized(s, "buildNavMesh", navMesh);
                DesktopScene.SetSerialized(s, "steps", new List<StoryStep>
                {
                    new StoryStep(robo, StoryAction.WalkTo, point: Part<StoryPoint>(s, "Door", new Vector3(2f, 0f, 2f))),
                });
            });
            scene.Frames(30);
            Assert.Equal(navMesh, robo.GetComponent<UnityEngine.AI.NavMeshAgent>() != null);
            // In both cases the Speed parameter reads 1.1 while walking.
            Assert.Equal(1.1f, (float)Animators.Value(animator, "Speed"), 3);
            // The body starts at local y 1 because Part placed it at Vector3.up. Mid-walk it bobs
            // above that height.
            Assert.True(robo.transform.position.x > 0.4f && body.localPosition.y > 1f);
            scene.Frames(120);
            Assert.True((robo.transform.position - new Vector3(2f, 0f, 2f)).magnitude < 0.16f);
            Assert.Equal(0f, (float)Animators.Value(animator, "Speed"));
            // On arrival the bob resets exactly to the rest position and Speed drops to 0.
            Assert.Equal(Vector3.up, body.localPosition);
            Assert.Equal("The end.", toasts[^1]);
        }

        [Fact]
        public void StoryPausesRestartsAndLoops()
        {
            DesktopScene scene = Load();
            StoryStage stage = Add<StoryStage>(scene, s =>
            {
                StoryCharacter robo = Part<StoryCharacter>(s, "Robo", new Vector3(0f, 0f, 2f));
                // With loop on, finishing the last step starts again at step 0 and does not toast
                // "The end.".
                DesktopScene.SetSerialized(s, "loop", true);
                DesktopScene.SetSerialized(s, "steps", new List<StoryStep>
                {
                    new StoryStep(robo, StoryAction.Say, "One", StoryAdvance.Tap), new StoryStep(null, StoryAction.Wait, seconds: 1f),
                });
            });
            scene.Frames(2);
            // The tap lands at the screen point (640, 360).
            var center = new Vector2(640f, 360f);
            ClickModuleButton(scene, "Pause");
            Assert.False(ModuleButton(scene, "Next").enabledSelf);
            // While paused, Elapsed stays at this value and a tap does not advance the tap step.
            float elapsed = stage.Runner.Elapsed;
            scene.Click(center);
            scene.Frames(200);
            Assert.Equal(0, stage.Runner.Index);
            Assert.Equal(elapsed, stage.Runner.Elapsed);

            // After resuming, the tap advances at once to the 1 s Wait, which has no subtitle.
            ClickModuleButton(scene, "Resume");
            scene.Click(center);
            Assert.Equal(1, stage.Runner.Index);
            Assert.Equal(string.Empty, scene.Hud.Modules.SubtitleText);
            // Within 60 frames the Wait ends and the loop restarts step 0. With no displayName
            // set, the speaker is shown as "Character".
            scene.Frames(60);
            Assert.Equal(0, stage.Runner.Index);
            Assert.Equal("Character: One", scene.Hud.Modules.SubtitleText);

            ClickModuleButton(scene, "Next");
            // Restart returns to step 0 without ever reaching the end, so no "The end." toast
            // appears.
            ClickModuleButton(scene, "Restart");
            Assert.Equal(0, stage.Runner.Index);
            Assert.DoesNotContain("The end.", toasts);

            // Placed again mid-line: the old line's bubble goes, the line that starts again has its own.
            InfoLabel line = Field<InfoLabel>(stage, "bubble");
            // Placing the stage again, even at the same pose, restarts the current line.
            stage.Placement.Place(stage.Placement.PlacedPose);
            scene.Frames(1);
            // Unity's overloaded == reports a destroyed InfoLabel as null, whereas Assert.Null
            // checks the C# reference. That is why == is used here.
            Assert.True(line == null);
            Assert.NotNull(Field<InfoLabel>(stage, "bubble"));
        }

        [Fact]
        public void VisionCyclesFiltersAndEyeHeightsMoveTheVirtualDesign()
        {
            DesktopScene scene = Load();
            DesignSpace design = Add<DesignSpace>(scene);
            Add<VisionSimulator>(scene);
            scene.Frames(2);
            // The filter is a quad under the camera. It stays disabled while the vision is Normal.
            MeshRenderer quad = scene.Camera.transform.Find("Vision Filter").GetComponent<MeshRenderer>();
            Material Filter() => quad.sharedMaterial;
            Assert.False(quad.enabled);

            // Each click steps to the next filter. The button then shows the new short name, while
            // the info text gives the full one.
            ClickModuleButton(scene, "Vision: Normal");
            Assert.True(quad.enabled);
            Assert.Equal((Vector4)new Vector3(0.152286f, 1.052583f, -0.204868f), Filter().GetVector(Shader.PropertyToID("_Row0")));
            Assert.Equal("Protanopia: red looks dark and like green. About 1 in 100 men.", Info(scene));
            // Every ClickModuleButton throws unless a button starts with the expected label, so
            // this loop checks the cycle order. Tunnel vision is followed by Cataract.
            foreach (string name in new[] { "Red-blind", "Green-blind", "Blue-blind", "No colour", "Low vision", "Tunnel vision" })
                ClickModuleButton(scene, "Vision: " + name);
            Assert.Equal("Vision: Cataract", ModuleButton(scene, "Vision").text);
            Assert.Equal(0.45f, Filter().GetFloat(Shader.PropertyToID("_Haze")));
            Assert.Equal(0.004f, Filter().GetFloat(Shader.PropertyToID("_Blur")));
            Assert.Equal("Cataract: the view is hazy, pale and a little blurred.", Info(scene));
            ClickModuleButton(scene, "Vision: Cataract");
            Assert.False(quad.enabled);
            Assert.Equal(string.Empty, Info(scene));

            // In the AR view the eye height cannot apply, so a toast asks for the virtual view and
            // the design stays at y 0.
            ClickModuleButton(scene, "Eye: Standing");
            Assert.Equal(VisionText.EyeNeedsVirtual, toasts[^1]);
            Assert.Equal(0f, design.transform.position.y);
            // Switching to Virtual raises the design to suit the chosen eye height. Returning to
            // AR puts it back at y 0.
            ClickModuleButton(scene, "View: AR");
            Assert.Equal(0.3f, design.transform.position.y, 4);
            ClickModuleButton(scene, "Eye: Wheelchair");
            Assert.Equal(0.5f, design.transform.position.y, 4);
            ClickModuleButton(scene, "View: Virtual");
            Assert.Equal(0f, design.transform.position.y);
        }

        /// <summary>
        /// Single throws unless the top bar holds exactly one slider.
        /// </summary>
        Slider FillSlider(DesktopScene scene) => scene.Hud.Modules.Items.OfType<Slider>().Single();

        [Fact]
        public void RoomFillRisesOverItsDurationAndSaysWhenFullOncePerFilling()
        {
            DesktopScene scene = Load();
            RoomFill fill = Add<RoomFill>(scene, f =>
            {
                // Serialized fields are set inside content, so the module reads them when it is
                // activated.
                DesktopScene.SetSerialized(f, "durationSeconds", 2f);
                DesktopScene.SetSerialized(f, "fullMessage", " A year of rain. ");
            });
            scene.Frames(2);
            Assert.Equal("Water · 0 cm", Info(scene));
            // While filling, the button reads "Pause" and carries the "active" class. The level
            // maps to centimetres, with 1 meaning 100 cm, and the surface rises to the level in
            // metres.
            ClickModuleButton(scene, "Start");
            scene.Frames(50);
            Assert.Equal("Water · 50 cm", Info(scene));
            Transform water = fill.transform.Find("Water Surface");
            Assert.True(water.gameObject.activeSelf);
            Assert.Equal(0.5f, water.localPosition.y, 3);
            Assert.True(ModuleButton(scene, "Pause").ClassListContains("active"));

            scene.Frames(70);
            Assert.Equal("Water · 100 cm", Info(scene));
            Assert.Equal("Start", ModuleButton(scene, "Start").text);
            // The full message is toasted with its surrounding spaces trimmed.
            Assert.Equal("A year of rain.", toasts[^1]);
            FillSlider(scene).value = 0.25f;
            Assert.Equal("Water · 25 cm", Info(scene));
            // Start and the Pause click run ten frames each. Only the first ten fill, adding about
            // 0.083 to the level, so 25 cm becomes 33 cm.
            ClickModuleButton(scene, "Start");
            ClickModuleButton(scene, "Pause");
            Assert.Equal("Water · 33 cm", Info(scene));
            ClickModuleButton(scene, "Start");
            // Filling up again toasts the full message a second time, once per filling.
            scene.Frames(120);
            Assert.Equal(2, Toasted("A year of rain.").Count());
            // Start at full begins again from empty. After its ten frames the level is about
            // 0.083.
            ClickModuleButton(scene, "Start");
            Assert.Equal(0.083f, fill.Level, 3);
        }

        [Fact]
        public void RoomFillStacksSmokeLayersUpToTheLevel()
        {
            DesktopScene scene = Load();
            RoomFill fill = Add<RoomFill>(scene, f => DesktopScene.SetSerialized(f, "kind", FillKind.Smoke));
            scene.Frames(2);
            FillSlider(scene).value = 0.6f;
            // One smoke layer is active per 0.2 of level, at the layer's own height. Positions are
            // rounded to 3 decimals before being compared.
            Assert.Equal(new[] { 0.2f, 0.4f, 0.6f }, Layers().Select(l => (float)System.Math.Round(l.localPosition.y, 3)));
            Assert.Equal(1f, Layers().First().GetComponent<MeshRenderer>().sharedMaterial.GetFloat(Shader.PropertyToID("_Smoke")));
            // Lowering the level leaves fewer active layers. Inactive layers are not counted by
            // Layers.
            FillSlider(scene).value = 0.3f;
            Assert.Equal(2, Layers().Count());
            // A local function may be called above its declaration. It counts only active children
            // whose names start with "Smoke".
            IEnumerable<Transform> Layers() => fill.transform.Cast<Transform>().Where(t => t.name.StartsWith("Smoke") && t.gameObject.activeSelf);
        }

        [Fact]
        public void RoomFillPilesMoreObjectsAsTheLevelRises()
        {
            DesktopScene scene = Load();
            RoomFill fill = Add<RoomFill>(scene, f => DesktopScene.SetSerialized(f, "kind", FillKind.Objects));
            scene.Frames(2);
            FillSlider(scene).value = 0.1f;
            int low = fill.ObjectCount;
            FillSlider(scene).value = 0.5f;
            // Raising the level from 0.1 to 0.5 piles more than three times as many objects, and
            // the pile renderer draws exactly that count.
            Assert.True(low > 0 && fill.ObjectCount > 3 * low);
            Assert.Equal(fill.ObjectCount, fill.GetComponentInChildren<ObjectPileRenderer>().Count);
        }

        [Fact]
        public void RoomFillInARFillsTheScannedFloorButNotTheBox()
        {
            // The scene comes already scanned, so the fill uses the scanned floor area.
            DesktopScene scene = ARScanTests.Scanned();
            RoomFill fill = Add<RoomFill>(scene);
            scene.Frames(2);
            FillSlider(scene).value = 0.5f;
            Assert.Equal("Water · 50 cm", Info(scene));
            Transform water = fill.transform.Find("Water Surface");
            Mesh mesh = water.GetComponent<MeshFilter>().sharedMesh;
            // The vertices are moved to world space, so they compare directly with the scanned
            // room's coordinates.
            Vector3[] v = mesh.vertices.Select(water.TransformPoint).ToArray();
            int[] t = mesh.triangles;
            // A point is inside a triangle when the signed side values for its three edges all
            // share a sign. Either winding is accepted, and a point on an edge (value 0) counts.
            bool Covers(float x, float z) => Enumerable.Range(0, t.Length / 3).Any(i =>
            {
                float Side(Vector3 a, Vector3 b) => (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x);
                float s0 = Side(v[t[3 * i]], v[t[3 * i + 1]]), s1 = Side(v[t[3 * i + 1]], v[t[3 * i + 2]]), s2 = Side(v[t[3 * i + 2]], v[t[3 * i]]);
                return (s0 >= 0 && s1 >= 0 && s2 >= 0) || (s0 <= 0 && s1 <= 0 && s2 <= 0);
            });
            // The scanned floor (walls at x = -2 and z = 3, seen from z = -0.4 on), not the 4 x 4 m rectangle, less the box.
            Assert.True(fill.Area.IsScanned);
            Assert.InRange(fill.Area.Area, 8.5f, 10f);
            // Every vertex lies at the 0.5 m level, so the surface is flat.
            Assert.All(v, p => Assert.Equal(0.5f, p.y, 3));
            Assert.InRange(v.Min(p => p.x), -2.05f, -1.85f);
            Assert.InRange(v.Max(p => p.x), 1.85f, 2.05f);
            Assert.InRange(v.Max(p => p.z), 2.85f, 3.05f);
            Assert.True(Covers(-1f, 2.5f) && Covers(1.5f, 0.5f));
            // This point falls within the box, which the surface must leave uncovered.
            Assert.False(Covers(0.4f, 1.6f));
        }
    }
}
