/*
 * Drives the example desktop scene with simulated clicks, drags, wheel notches and key holds, then
 * checks the placement registry, the selection, the UI Toolkit HUD and the camera transform. Every
 * test starts from Load, which builds the scene with an optional configuration hook and an
 * optional toast list, then runs 30 frames before any input. Place pairs a placeable button click
 * with a screen click and reads back the newest registered object. Later assertions act on those
 * real objects. Ui, Hidden and Near read HUD elements by name and compare vectors within a
 * distance tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>Desktop placement, editing and camera navigation through the start's scene and its input.</summary>
    public class DesktopEditingTests
    {
        /// <summary>
        /// A click here lands at the world origin on the virtual grid, as
        /// ClickOnTheGridPlacesTheChosenObject shows; most placements and selections use it.
        /// </summary>
        static readonly Vector2 Centre = new Vector2(640f, 360f);
        /// <summary>
        /// A click here hits the virtual wall, which
        /// WallPlaceablePlacesFlatOnTheWallAndDragsAlongIt finds at z = 2.
        /// </summary>
        static readonly Vector2 WallPoint = new Vector2(640f, 700f);

        /// <summary>
        /// The toast handler is attached before the settling frames, so messages raised while the
        /// scene starts up are captured too.
        /// </summary>
        static DesktopScene Load(Action<ARToolkitConfig> configure = null, List<string> toasts = null)
        {
            DesktopScene scene = DesktopScene.Load(configure);
            if (toasts != null) scene.Toast += toasts.Add;
            // Thirty frames let the scene finish starting up before any simulated input reaches
            // it.
            scene.Frames(30);
            return scene;
        }

        /// <summary>Chooses a placeable by its button and clicks the screen; returns what the click placed.</summary>
        static ToolkitObject Place(DesktopScene scene, int placeable, Vector2 at)
        {
            scene.ClickButton("placeable-" + placeable);
            scene.Click(at);
            // LastOrDefault gives null on an empty registry. If the click is refused after an
            // earlier placement, it returns that earlier object instead, so refusal tests count
            // the registry rather than trust this result.
            return scene.Manager.Registry.Objects.LastOrDefault();
        }

        /// <summary>
        /// Q searches under the document root by element name and returns null when nothing
        /// matches, which PlaceableButtonSelectsThatItem relies on.
        /// </summary>
        static T Ui<T>(DesktopScene scene, string name) where T : VisualElement => scene.Document.rootVisualElement.Q<T>(name);

        /// <summary>
        /// Visibility is judged only by the "hidden" USS class, not by any resolved style.
        /// </summary>
        static bool Hidden(DesktopScene scene, string name) => Ui<VisualElement>(scene, name).ClassListContains("hidden");

        /// <summary>
        /// Compares by Euclidean distance, so the tolerance bounds the whole error vector rather
        /// than each axis.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {S(expected)}, got {S(actual)}");

        static string S(Vector3 v) => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})";

        /// <summary>
        /// Signed shortest turn between two yaws, in [-180, 180). From 350 to 10: Repeat(10 - 350 +
        /// 180, 360) - 180 = Repeat(-160, 360) - 180 = 200 - 180 = 20, so a wrap past 360 does not
        /// spoil the rotation assertions.
        /// </summary>
        static float Turn(float from, float to) => Mathf.Repeat(to - from + 180f, 360f) - 180f;

        [Fact]
        public void PlaceableButtonSelectsThatItem()
        {
            // A null entry gets no button; the later buttons keep their catalogue index.
            DesktopScene scene = Load(c => c.SetContent(c.Placeables.Take(1).Append(null).Concat(c.Placeables.Skip(1)), c.ImageTargets));
            // The catalogue now reads original 0, null, original 1, original 2 and so on, so
            // "placeable-2" is the original second item and no "placeable-1" button exists.
            scene.ClickButton("placeable-2");

            // The selected index is the catalogue position counting the null slot, not the
            // button's rank in the bar.
            Assert.Equal(2, scene.Interaction.SelectedPlaceableIndex);
            Assert.Null(Ui<Button>(scene, "placeable-1"));
            Assert.True(Ui<Button>(scene, "placeable-2").ClassListContains("selected"));
            Assert.False(Ui<Button>(scene, "placeable-0").ClassListContains("selected"));
            Assert.False(Ui<Button>(scene, "placeable-3").ClassListContains("selected"));
            // The bar stays visible because the catalogue still holds items.
            Assert.False(Hidden(scene, "placeables"));
        }

        [Fact]
        public void EmptyCatalogueHidesPlaceablesAndClickPlacesNothing()
        {
            var toasts = new List<string>();
            DesktopScene scene = Load(c => c.SetContent(new List<PlaceableItem>(), new List<ImageTargetItem>()), toasts);
            // With nothing to choose, the click must neither place nor prompt. The toast check
            // rules out any message starting with "Click", such as the refusal "Click on the
            // grid."
            scene.Click(Centre);

            Assert.True(Hidden(scene, "placeables"));
            Assert.Equal(0, scene.Manager.Registry.Count);
            Assert.DoesNotContain(toasts, t => t.StartsWith("Click"));
        }

        [Fact]
        public void OverTheHudAClickNeitherPlacesNorSelectsAndTheWheelDoesNotZoom()
        {
            DesktopScene scene = Load();
            // The box goes to the origin under Centre before the bar is moved over that point.
            ToolkitObject box = Place(scene, 0, Centre);
            // The placeables bar laid over the middle of the screen (panel pixels from the top left).
            UnityStandIn.Ui.SetRect(Ui<ScrollView>(scene, "placeables"), new Rect(540f, 310f, 200f, 100f));

            // Centre (640, 360) falls inside the bar's 540–740 by 310–410 rectangle, so this click
            // is taken by the HUD: the box under it is not selected and nothing new is placed.
            scene.Click(Centre);
            Assert.Null(scene.Interaction.Selected);
            Assert.Equal(1, scene.Manager.Registry.Count);
            // One notch over the HUD leaves the camera at its 1.6 m start distance; over the scene
            // it would bring it to 1.408 m, as MouseAndKeysNavigateTheCamera shows.
            scene.Scroll(1);
            Assert.Equal(1.6f, scene.Camera.transform.position.magnitude, 3);

            // This point lies outside the bar's rectangle, so the click reaches the grid again and
            // places a second, different object.
            scene.Click(new Vector2(640f, 200f));
            Assert.Equal(2, scene.Manager.Registry.Count);
            Assert.NotSame(box, scene.Manager.Registry.Objects.Last());
        }

        [Fact]
        public void ClickOnTheGridPlacesTheChosenObject()
        {
            DesktopScene scene = Load();
            int changes = 0;
            string status = null;
            // The counters are hooked before placing, so they see only this placement.
            scene.Manager.Registry.Changed += () => changes++;
            scene.Manager.StatusChanged += s => status = s;
            ToolkitObject placed = Place(scene, 0, Centre);

            // One placement raises exactly one Changed event.
            Assert.Equal(1, changes);
            Assert.Equal("Box", placed.name);
            // Placed objects hang under the scene's PlacedObjects transform, which
            // ClearRemovesAllPlacedObjects later expects to be empty.
            Assert.Same(scene.PlacedObjects, placed.transform.parent);
            Assert.True(placed.IsPlaced);
            // The pivot is at the origin while the renderer bounds centre is 0.15 m up, half the
            // 0.3 m height, so the pivot is the box's base.
            Near(Vector3.zero, placed.transform.position);
            // The 0.3 m placeholder Box stands on the grid.
            Bounds bounds = ObjectUtility.GetRendererBounds(placed.gameObject);
            Near(new Vector3(0f, 0.15f, 0f), bounds.center);
            Near(new Vector3(0.3f, 0.3f, 0.3f), bounds.size);
            Assert.NotNull(placed.GetComponentInChildren<BoxCollider>());
            Assert.NotNull(placed.GetComponent<ObjectManipulator>());
            // Placing does not select, so the ring child stays inactive.
            Assert.False(placed.transform.Find("Selection Ring").gameObject.activeSelf);
            Assert.StartsWith("Drag to move, Q/E to rotate", status);
            Assert.Null(scene.Interaction.Selected);

            // Just in front of it the grid is free: a second Box, nothing selected.
            scene.Click(new Vector2(640f, 300f));
            // The click at y 300 hits the grid 0.25 m towards the camera, clear of the first box,
            // so it places rather than selects.
            Assert.Equal(2, scene.Manager.Registry.Count);
            Assert.Equal(-0.25f, scene.Manager.Registry.Objects.Last().transform.position.z, 2);
            Assert.Null(scene.Interaction.Selected);
        }

        [Fact]
        public void PrefabWithoutColliderGetsAFittedBoxAndItsLabel()
        {
            // A sphere primitive loses its collider, is parented beside the first catalogue prefab
            // and scaled to 0.4. The toolkit must then supply a collider itself.
            DesktopScene scene = Load(c =>
            {
                GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.DestroyImmediate(ball.GetComponent<Collider>());
                ball.transform.SetParent(c.Placeables[0].Prefab.transform.parent, false);
                ball.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                c.SetContent(new List<PlaceableItem>
                {
                    new PlaceableItem("Ball", ball, 0.5f, new InfoLabelData("Ball", "Rubber", showOnStart: true)),
                }, new List<ImageTargetItem>());
            });
            ToolkitObject placed = Place(scene, 0, Centre);

            // The placed root ends up scaled 0.2 on each axis.
            Near(new Vector3(0.2f, 0.2f, 0.2f), placed.transform.localScale, 0.001f);
            // A unit BoxCollider matches the 1 m bounds of Unity's sphere primitive in local
            // space, so it follows the object's scale.
            Near(Vector3.one, placed.GetComponent<BoxCollider>().size, 0.001f);
            // showOnStart: true in the label data shows the label as soon as the object is placed.
            Assert.True(placed.IsLabelVisible);
            // Title and body: two lines of 0.022 m on the label's 0.30 m width, backed with a 0.015 m margin.
            Transform label = placed.Label.transform;
            Near(new Vector3(0.3f, 0.044f, 0f), label.Find("Text").GetComponent<TMPro.TextMeshPro>().rectTransform.sizeDelta, 0.001f);
            // The background adds the 0.015 m margin on each side: 0.30 + 2 × 0.015 = 0.33 wide
            // and 0.044 + 2 × 0.015 = 0.074 high, with z left at 1.
            Near(new Vector3(0.33f, 0.074f, 1f), label.Find("Background").localScale, 0.001f);
            // Clicking the placed ball selects it, and the edit panel's info label shows the body
            // text of the label data.
            scene.Click(Centre);
            Assert.Same(placed, scene.Interaction.Selected);
            Assert.Equal("Rubber", Ui<Label>(scene, "edit-info").text);
        }

        [Theory]
        [InlineData("grid", "Click on the grid.")]
        [InlineData("limit", "Limit reached (1 objects). Delete or clear objects first.")]
        [InlineData("prefab", "This object has no prefab. Check the Content tab.")]
        public void RefusedPlacementSaysWhy(string refusal, string message)
        {
            var toasts = new List<string>();
            // Each case configures only what it needs. "limit" caps the registry at one object and
            // keeps the scale limits. "prefab" replaces the catalogue with a single item whose
            // prefab is null.
            DesktopScene scene = Load(c =>
            {
                if (refusal == "limit") c.SetLimits(1, c.ScaleLimits);
                if (refusal == "prefab") c.SetContent(new List<PlaceableItem> { new PlaceableItem("Ghost", null) }, new List<ImageTargetItem>());
            }, toasts);
            // In the limit case a first object goes away from Centre, so the refused second click
            // lands on empty grid rather than on that object.
            if (refusal == "limit") Place(scene, 0, new Vector2(400f, 300f));
            // (640, 715) misses the grid for the "grid" case; the other cases click Centre.
            Place(scene, 0, refusal == "grid" ? new Vector2(640f, 715f) : Centre);

            Assert.Contains(message, toasts);
            // Only the limit case keeps an object, the one placed before the cap was reached.
            Assert.Equal(refusal == "limit" ? 1 : 0, scene.Manager.Registry.Count);
        }

        [Theory]
        [InlineData(20f, 0, 1)]
        [InlineData(30f, 0, 0)]
        [InlineData(0f, 30, 0)]
        public void OnlyAShortStillPressPlaces(float move, int holdFrames, int placed)
        {
            // A 20 px drag still places, a 30 px drag does not, and a press held 30 frames without
            // moving does not. A placing click tolerates only a small movement and a short hold.
            DesktopScene scene = Load();
            // The held press is driven by hand because Drag takes no hold time; the five frames
            // after the release let it be processed.
            if (holdFrames > 0)
            {
                UnityStandIn.Devices.MoveMouse(Centre);
                UnityStandIn.Devices.Press(UnityEngine.InputSystem.Mouse.current.leftButton);
                scene.Frames(holdFrames);
                UnityStandIn.Devices.Release(UnityEngine.InputSystem.Mouse.current.leftButton);
                scene.Frames(5);
            }
            else scene.Drag(Centre, Centre + new Vector2(move, 0f));

            Assert.Equal(placed, scene.Manager.Registry.Count);
        }

        [Fact]
        public void ReticleFollowsTheScreenCentreAndHidesWithoutHit()
        {
            DesktopScene scene = Load();
            PlacementReticle reticle = UnityEngine.Object.FindAnyObjectByType<PlacementReticle>();
            Assert.True(reticle.IsShown);
            // The reticle sits 0.003 m above the grid at the origin, under the screen centre.
            Near(new Vector3(0f, 0.003f, 0f), reticle.transform.position);

            // A second of D moves the camera sideways, carrying the centre ray and the reticle
            // past x = 1.
            scene.Hold("d", 1f);
            Assert.True(reticle.transform.position.x > 1f);

            // Choosing the wall placeable hides the reticle while the screen centre hits no wall.
            scene.ClickButton("placeable-2");
            Assert.False(reticle.IsShown);

            // F returns the camera to its start, then 1.5 s of W moves it forward until the centre
            // ray meets the wall. The reticle then stands 0.003 m in front of the z = 2 wall with
            // its up axis along -z.
            scene.Hold("f", 0f);
            scene.Hold("w", 1.5f);
            Assert.True(reticle.IsShown);
            Assert.Equal(1.997f, reticle.transform.position.z, 3);
            Near(Vector3.back, reticle.transform.up, 0.001f);
        }

        [Fact]
        public void PressSelectsAndEmptyClickOrCloseDeselects()
        {
            DesktopScene scene = Load();
            var selections = new List<ToolkitObject>();
            // Every SelectionChanged argument is recorded, so the order of selections and
            // deselections can be checked at the end.
            scene.Interaction.SelectionChanged += selections.Add;
            ToolkitObject placed = Place(scene, 0, Centre);

            // The object placed by the previous click is under Centre, so this press selects it
            // and opens the edit panel.
            scene.Click(Centre);
            Assert.Same(placed, scene.Interaction.Selected);
            Assert.True(placed.transform.Find("Selection Ring").gameObject.activeSelf);
            Assert.False(Hidden(scene, "edit-panel"));
            Assert.Equal("Box", Ui<Label>(scene, "edit-title").text);
            Assert.False(string.IsNullOrEmpty(Ui<Label>(scene, "edit-values").text));

            // A centre click and then a click on empty grid. The list below holds a single null
            // between the two selections, so this pair ends in exactly one deselection.
            scene.Click(Centre);
            scene.Click(new Vector2(300f, 200f));
            Assert.Null(scene.Interaction.Selected);
            Assert.True(Hidden(scene, "edit-panel"));
            Assert.Equal(1, scene.Manager.Registry.Count);

            // Reselect, then the edit panel's close button deselects.
            scene.Click(Centre);
            scene.ClickButton("edit-close");
            Assert.Null(scene.Interaction.Selected);
            Assert.Equal(new ToolkitObject[] { placed, null, placed, null }, selections);
        }

        [Fact]
        public void DraggingMovesTheObjectOverTheGrid()
        {
            DesktopScene scene = Load();
            ToolkitObject placed = Place(scene, 0, Centre);

            // A drag that starts on the object moves it across the grid, keeping it at y = 0.
            scene.Drag(Centre, new Vector2(800f, 360f));
            Vector3 moved = placed.transform.position;
            Assert.True(moved.x > 0.2f, S(moved));
            Assert.Equal(0f, moved.y, 3);

            // A drag that starts on empty grid leaves the object where the first drag put it.
            scene.Drag(new Vector2(400f, 200f), new Vector2(300f, 200f));
            Near(moved, placed.transform.position, 0.001f);
        }

        [Fact]
        public void KeysAndEditButtonsRotateTheSelection()
        {
            DesktopScene scene = Load();
            ToolkitObject placed = Place(scene, 0, Centre);
            // Keys and edit buttons act on the selection, so the object is selected first.
            scene.Click(Centre);
            float start = placed.Manipulator.YawDegrees;

            // Half a second of E turns the selection 60°, a rate of 120° a second; a quarter
            // second of Q turns it back 30°.
            scene.Hold("e", 0.5f);
            float afterE = placed.Manipulator.YawDegrees;
            Assert.Equal(60f, Turn(start, afterE), 0);
            scene.Hold("q", 0.25f);
            Assert.Equal(-30f, Turn(afterE, placed.Manipulator.YawDegrees), 0);

            float beforeButton = placed.Manipulator.YawDegrees;
            // Each rotate button click turns a fixed 15°, so right once and then left twice nets
            // -15° from beforeButton.
            scene.ClickButton("edit-rotate-right");
            Assert.Equal(15f, Turn(beforeButton, placed.Manipulator.YawDegrees), 1);
            scene.ClickButton("edit-rotate-left");
            scene.ClickButton("edit-rotate-left");
            Assert.Equal(-15f, Turn(beforeButton, placed.Manipulator.YawDegrees), 1);
        }

        [Fact]
        public void ShiftScrollAndSliderScaleWithinTheLimits()
        {
            // Up to ten objects, with the scale multiplier limited to 0.5–1.5.
            DesktopScene scene = Load(c => c.SetLimits(10, new Vector2(0.5f, 1.5f)));
            ToolkitObject placed = Place(scene, 0, Centre);
            scene.Click(Centre);
            float cameraDistance = scene.Camera.transform.position.magnitude;

            // With Shift the wheel scales the selection instead of zooming. Each notch multiplies
            // by 1.1, so two give 1.1 × 1.1 = 1.21, and the camera distance stays put.
            scene.Scroll(2, shift: true);
            Assert.Equal(1.21f, placed.Manipulator.ScaleMultiplier, 3);
            Near(new Vector3(1.21f, 1.21f, 1.21f), placed.transform.localScale, 0.001f);
            Assert.Equal(cameraDistance, scene.Camera.transform.position.magnitude, 3);
            // Five more notches would give 1.21 × 1.1^5 ≈ 1.95, which the 1.5 upper limit clamps.
            scene.Scroll(5, shift: true);
            Assert.Equal(1.5f, placed.Manipulator.ScaleMultiplier, 3);

            var slider = Ui<Slider>(scene, "edit-scale");
            // The slider mirrors the multiplier the wheel set.
            Assert.Equal(1.5f, slider.value, 3);
            slider.value = 0.8f;
            Assert.Equal(0.8f, placed.Manipulator.ScaleMultiplier, 3);
            // A slider value below the limit is clamped up to 0.5.
            slider.value = 0.1f;
            Assert.Equal(0.5f, placed.Manipulator.ScaleMultiplier, 3);
        }

        [Fact]
        public void EditButtonsRaiseLowerAndReset()
        {
            DesktopScene scene = Load();
            ToolkitObject placed = Place(scene, 0, Centre);
            scene.Click(Centre);
            // Moving and rotating first gives the reset something to undo.
            scene.Drag(Centre, new Vector2(800f, 360f));
            scene.Hold("e", 0.5f);

            // Each raise click lifts the object 0.02 m, so two give 0.04 and one lower brings it
            // back to 0.02.
            scene.ClickButton("edit-raise");
            scene.ClickButton("edit-raise");
            Assert.Equal(0.04f, placed.transform.position.y, 3);
            scene.ClickButton("edit-lower");
            Assert.Equal(0.02f, placed.transform.position.y, 3);

            // Reset puts the object back at the origin, with yaw 180° and scale multiplier 1.
            scene.ClickButton("edit-reset");
            Near(Vector3.zero, placed.transform.position, 0.001f);
            Assert.Equal(180f, placed.Manipulator.YawDegrees, 1);
            Assert.Equal(1f, placed.Manipulator.ScaleMultiplier);
        }

        [Theory]
        [InlineData("delete")]
        [InlineData("backspace")]
        [InlineData("edit-delete")]
        public void DeleteRemovesTheSelectedObject(string input)
        {
            DesktopScene scene = Load();
            ToolkitObject placed = Place(scene, 0, Centre);
            // A second object, the Lamp at catalogue index 1, is placed away from Centre, so
            // deletion can be shown to remove only the selected one.
            Place(scene, 1, new Vector2(400f, 300f));
            scene.Click(Centre);
            // Starting non-null means the null assertion proves a SelectionChanged with null
            // really fired.
            ToolkitObject deselected = placed;
            scene.Interaction.SelectionChanged += s => deselected = s;

            if (input.StartsWith("edit")) scene.ClickButton(input);
            else scene.Hold(input, 0f);

            Assert.Null(deselected);
            // == uses Unity's object equality, which reports a destroyed object as null even while
            // the C# reference remains.
            Assert.True(placed == null);
            // Single also asserts that exactly one object is left.
            Assert.Equal("Lamp", scene.Manager.Registry.Objects.Single().name);
            Assert.True(Hidden(scene, "edit-panel"));
        }

        [Fact]
        public void DeleteWithoutSelectionKeepsEverything()
        {
            DesktopScene scene = Load();
            Place(scene, 0, Centre);
            // With nothing selected, the Delete key removes nothing.
            scene.Hold("delete", 0f);
            Assert.Equal(1, scene.Manager.Registry.Count);
        }

        [Fact]
        public void ClearRemovesAllPlacedObjects()
        {
            var toasts = new List<string>();
            DesktopScene scene = Load(toasts: toasts);
            ToolkitObject first = Place(scene, 0, Centre);
            Place(scene, 1, new Vector2(400f, 300f));
            // Selecting the box first lets the test check that clearing also closes the edit
            // panel.
            scene.Click(Centre);
            int changes = 0;
            scene.Manager.Registry.Changed += () => changes++;

            scene.ClickButton("clear-button");
            Assert.Equal(0, scene.Manager.Registry.Count);
            Assert.True(first == null);
            // Clearing everything raises one Changed event, not one per object.
            Assert.Equal(1, changes);
            Assert.Contains("All placed objects removed.", toasts);
            Assert.Equal(0, scene.PlacedObjects.childCount);
            Assert.True(Hidden(scene, "edit-panel"));

            // Placement still works after a clear: the centre click places a new object.
            scene.Click(Centre);
            Assert.Equal(1, scene.Manager.Registry.Count);
        }

        [Theory]
        [InlineData(true, "Hide Grid", "Show Grid")]
        [InlineData(false, "Show Grid", "Hide Grid")]
        public void PlanesButtonTogglesTheGrid(bool showOnStart, string before, string after)
        {
            // The start flag is set on the serialized field before the scene runs. Both cases
            // check the button text and that ground and wall renderers flip together.
            DesktopScene scene = Load(c => DesktopScene.SetSerialized(c, "showPlanesOnStart", showOnStart));
            // GetComponentInChildren(true) includes inactive children, so the renderer is found
            // even when the grid starts hidden.
            Renderer ground = scene.DesktopRig.transform.Find("Virtual Ground").GetComponentInChildren<Renderer>(true);
            Renderer wall = scene.DesktopRig.transform.Find("Virtual Wall").GetComponentInChildren<Renderer>(true);
            Button button = Ui<Button>(scene, "planes-button");
            Assert.Equal(before, button.text);
            Assert.Equal(showOnStart, ground.enabled);
            Assert.Equal(showOnStart, wall.enabled);

            scene.ClickButton("planes-button");
            Assert.Equal(after, button.text);
            Assert.Equal(!showOnStart, ground.enabled);
            Assert.Equal(!showOnStart, wall.enabled);
            // Hiding the grid does not stop placement on it.
            Assert.NotNull(Place(scene, 0, Centre));
        }

        [Fact]
        public void WallPlaceablePlacesFlatOnTheWallAndDragsAlongIt()
        {
            DesktopScene scene = Load();
            // Placeable 2 is the Picture, a wall object.
            ToolkitObject picture = Place(scene, 2, WallPoint);

            Assert.Equal("Picture", picture.name);
            Assert.True(picture.IsOnWall);
            Assert.Equal(2f, picture.transform.position.z, 3);
            Assert.InRange(picture.transform.position.y, 0f, 2.5f);
            // Flat on the wall means forward lies along +z or -z, within a dot product of 0.99.
            Assert.True(Vector3.Dot(picture.transform.forward, Vector3.forward) > 0.99f
                || Vector3.Dot(picture.transform.forward, Vector3.back) > 0.99f, S(picture.transform.forward));
            Vector3 forward = picture.transform.forward;

            // Dragging along the wall moves the picture sideways while z stays at 2 and its facing
            // does not change.
            scene.Drag(WallPoint, new Vector2(900f, 690f));
            Assert.True(picture.transform.position.x > 0.3f, S(picture.transform.position));
            Assert.Equal(2f, picture.transform.position.z, 3);
            Near(forward, picture.transform.forward, 0.001f);

            // Holding E leaves the wall object's facing as it was.
            scene.Hold("e", 0.5f);
            Near(forward, picture.transform.forward, 0.001f);
        }

        [Fact]
        public void WallPlaceableMissSaysClickOnTheWall()
        {
            var toasts = new List<string>();
            DesktopScene scene = Load(toasts: toasts);
            // (640, 100) misses the wall, so the refusal names the wall and nothing is registered.
            Place(scene, 2, new Vector2(640f, 100f));

            Assert.Contains("Click on the wall.", toasts);
            Assert.Equal(0, scene.Manager.Registry.Count);
        }

        [Fact]
        public void NoWallWithoutWallPlaceables()
        {
            // Only the first two placeables are kept, none of them a wall object, so the rig
            // builds no Virtual Wall.
            DesktopScene scene = Load(c => c.SetContent(c.Placeables.Take(2), new List<ImageTargetItem>()));
            Assert.Null(scene.DesktopRig.transform.Find("Virtual Wall"));
        }

        [Fact]
        public void MouseAndKeysNavigateTheCamera()
        {
            DesktopScene scene = Load();
            Transform camera = scene.Camera.transform;
            Vector3 start = camera.position;
            // The camera starts 1.6 m from the origin, pitched down 32°.
            Assert.Equal(1.6f, start.magnitude, 3);
            Assert.Equal(32f, camera.eulerAngles.x, 1);

            // A right-button drag orbits: 100 px across adds 25° of yaw and 40 px up takes 10° of
            // pitch, 0.25° per pixel both ways. The distance stays the same and nothing is placed.
            scene.Drag(Centre, Centre + new Vector2(100f, 40f), "right");
            Assert.Equal(25f, camera.eulerAngles.y, 1);
            Assert.Equal(22f, camera.eulerAngles.x, 1);
            Assert.Equal(1.6f, camera.position.magnitude, 3);
            Assert.Equal(0, scene.Manager.Registry.Count);

            // Each notch scales the distance by 0.88: 1.6 × 0.88 = 1.408.
            scene.Scroll(1);
            Assert.Equal(1.408f, camera.position.magnitude, 3);
            // Forty notches out clamp at 12 m; forty in clamp at 0.4 m.
            scene.Scroll(-40);
            Assert.Equal(12f, camera.position.magnitude, 2);
            scene.Scroll(40);
            Assert.Equal(0.4f, camera.position.magnitude, 3);

            scene.Hold("f", 0f);
            Near(start, camera.position, 0.001f);

            // A middle-button drag pans: 100 px to the right moves the camera 0.32 m along -x at
            // the 1.6 m start distance.
            scene.Drag(Centre, Centre + new Vector2(100f, 0f), "middle");
            Near(start + new Vector3(-0.32f, 0f, 0f), camera.position, 0.01f);

            scene.Hold("f", 0f);
            // W and A move 1.5 m a second over the ground. One second forward adds 1.5 along z,
            // then one second left takes 1.5 off x.
            scene.Hold("w", 1f);
            Near(start + new Vector3(0f, 0f, 1.5f), camera.position, 0.05f);
            scene.Hold("a", 1f);
            Near(start + new Vector3(-1.5f, 0f, 1.5f), camera.position, 0.05f);
        }
    }
}
