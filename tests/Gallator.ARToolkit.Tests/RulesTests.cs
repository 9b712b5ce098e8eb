/*
 * Checks the toolkit's pure rule classes through table-driven xUnit theories, each row calling one
 * static method with no scene. The rules cover mode resolution from the override, platform and AR
 * session state, the status line's hint choice, and sizing and turning the camera feed. They also
 * cover picking and cycling camera devices and validating content and limits. The Item and Target
 * helpers build the placeables and image targets that the validator cases vary one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>The rules the start's jobs rest on: mode, status line, camera feed and config checks.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Each row gives the override, the mobile flag and the session state, then the expected
        /// mode, fallback flag and availability check. Under Auto on mobile, None and Unsupported
        /// both fall back to Desktop, CheckingAvailability leaves the mode Undetermined, and
        /// SessionInitializing already counts as AR. ForceAR and ForceDesktop ignore platform and
        /// state. Only the Auto rows on mobile expect the availability check.
        /// </summary>
        [Theory]
        [InlineData(ModeOverride.Auto, false, ARSessionState.SessionTracking, ToolkitMode.Desktop, false, false)]
        [InlineData(ModeOverride.Auto, true, ARSessionState.None, ToolkitMode.Desktop, true, true)]
        [InlineData(ModeOverride.Auto, true, ARSessionState.Unsupported, ToolkitMode.Desktop, true, true)]
        [InlineData(ModeOverride.Auto, true, ARSessionState.CheckingAvailability, ToolkitMode.Undetermined, false, true)]
        [InlineData(ModeOverride.Auto, true, ARSessionState.SessionInitializing, ToolkitMode.AR, false, true)]
        [InlineData(ModeOverride.Auto, true, ARSessionState.Ready, ToolkitMode.AR, false, true)]
        [InlineData(ModeOverride.ForceAR, false, ARSessionState.Unsupported, ToolkitMode.AR, false, false)]
        [InlineData(ModeOverride.ForceDesktop, true, ARSessionState.SessionTracking, ToolkitMode.Desktop, false, false)]
        public void ModeFollowsOverridePlatformAndSession(ModeOverride modeOverride, bool mobile, ARSessionState state,
            ToolkitMode expected, bool fallback, bool waits)
        {
            ToolkitMode mode = PlatformModeResolver.Resolve(modeOverride, mobile, state);
            Assert.Equal(expected, mode);
            Assert.Equal(fallback, PlatformModeResolver.IsFallback(modeOverride, mobile, mode));
            Assert.Equal(waits, PlatformModeResolver.NeedsAvailabilityCheck(modeOverride, mobile));
        }

        /// <summary>
        /// Rows show which hint wins when several could apply. Scanning while tracking gives the
        /// room-scan hint even with an object placed, and scanning without tracking turns "move
        /// slowly" into "lost track". On desktop a placed object outranks the camera feed. With
        /// planes found but no placeables, the image-target hint replaces the tap hint.
        /// </summary>
        [Theory]
        [InlineData(ToolkitMode.Undetermined, false, true, 2, 1, true, false, false, "Checking AR support...")]
        [InlineData(ToolkitMode.AR, false, false, 2, 1, true, false, true, "The phone lost track of the room.")]
        [InlineData(ToolkitMode.AR, false, false, 2, 1, true, false, false, "Move your phone slowly to start tracking.")]
        [InlineData(ToolkitMode.AR, false, true, 0, 1, true, false, true, "Room scan: first point")]
        [InlineData(ToolkitMode.AR, false, true, 3, 0, false, false, false, "Point the camera at one of the image targets.")]
        [InlineData(ToolkitMode.AR, false, true, 0, 2, true, false, false, "Drag to move, pinch to scale")]
        [InlineData(ToolkitMode.AR, false, true, 0, 0, true, false, false, "Point the camera at the floor or a table")]
        [InlineData(ToolkitMode.AR, false, true, 1, 0, true, false, false, "Tap a highlighted surface")]
        [InlineData(ToolkitMode.Desktop, true, false, 0, 3, true, false, false, "AR is not supported on this device. Running in Desktop mode.")]
        [InlineData(ToolkitMode.Desktop, true, false, 0, 0, true, true, false, "AR is not supported on this device. Showing the camera")]
        [InlineData(ToolkitMode.Desktop, false, false, 0, 1, true, true, false, "Drag to move, Q/E to rotate")]
        [InlineData(ToolkitMode.Desktop, false, false, 0, 0, true, false, false, "Desktop mode: click the grid")]
        [InlineData(ToolkitMode.Desktop, false, false, 0, 0, true, true, false, "Camera view: click to place")]
        public void StatusLineTakesTheFirstMatchingHint(ToolkitMode mode, bool fallback, bool tracking, int planes, int placed,
            bool hasPlaceables, bool feed, bool scanning, string expected)
        {
            string status = StatusMessageResolver.Resolve(
                new StatusContext(mode, fallback, tracking, planes, placed, hasPlaceables, feed, scanning));
            // Only the start of the line is compared, so a hint may carry more text after the
            // checked part.
            Assert.StartsWith(expected, status);
        }

        /// <summary>
        /// Row one: a 2-high view at 16:9 is 32/9 wide, and a 1280x720 texture matches it, giving
        /// scale (32/9, 2). Row two: a 4:3 texture stretched to 32/9 wide is 32/9 x 3/4 = 8/3 high,
        /// so it overflows and covers the view. At rotation 90 the texture's width runs along the
        /// 2-high view, so x = 2 and y = 2 x 720/1280 = 1.125, covering the 1-wide view. The turn
        /// is the negative of the rotation, and zero width or view height gives zero scale and no
        /// turn.
        /// </summary>
        [Theory]
        [InlineData(2f, 16f / 9f, 1280, 720, 0, false, 32f / 9f, 2f, 0f)]
        [InlineData(2f, 16f / 9f, 640, 480, 180, false, 32f / 9f, 8f / 3f, -180f)]
        [InlineData(2f, 0.5f, 1280, 720, 90, true, 2f, 1.125f, -90f)]
        [InlineData(2f, 0.5f, 1280, 720, -90, false, 2f, 1.125f, 90f)]
        [InlineData(2f, 0.5f, 1280, 720, 270, false, 2f, 1.125f, -270f)]
        [InlineData(2f, 1f, 0, 720, 90, false, 0f, 0f, 0f)]
        [InlineData(0f, 1f, 1280, 720, 0, false, 0f, 0f, 0f)]
        public void FeedCoversTheViewTurnedBack(float viewHeight, float aspect, int width, int height, int rotation, bool mirrored,
            float scaleX, float scaleY, float degrees)
        {
            CameraFeedPlacement placement = CameraFeedLayout.Compute(viewHeight, aspect, width, height, rotation, mirrored);
            Assert.Equal(scaleX, placement.Scale.x, 4);
            Assert.Equal(scaleY, placement.Scale.y, 4);
            Assert.Equal(degrees, placement.RotationDegrees);
            // A mirrored feed flips vertically only when the texture has a width.
            Assert.Equal(mirrored && width > 0, placement.FlipVertical);
        }

        /// <summary>Devices as "name" or "name*" for a front camera, comma separated.</summary>
        [Theory]
        [InlineData("", "", true, -1)]
        [InlineData("Front*,Back", "", true, 1)]
        [InlineData("Front*,Back", "", false, 0)]
        [InlineData("Front*,Back", "  FRONT ", true, 0)]
        [InlineData("Front*,Back", "USB", true, 1)]
        [InlineData("Left*,Right*", "", true, 0)]
        public void CameraPickPrefersNameThenBackThenFirst(string devices, string preferred, bool back, int expected)
        {
            // An empty string splits into no devices, so the first row expects -1. A wanted back
            // camera with no name picks index 1. The name "  FRONT " still finds "Front" and beats
            // the back preference. An unknown name falls through to the back camera, and with no
            // back camera the first device is used.
            var list = devices.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(d => new CameraDeviceInfo(d.TrimEnd('*'), d.EndsWith("*"))).ToList();
            Assert.Equal(expected, CameraDeviceSelector.Pick(list, preferred, back));
        }

        /// <summary>
        /// Next counts up from -1 and returns -1 after the last device or when there are none,
        /// rather than wrapping to 0.
        /// </summary>
        [Theory]
        [InlineData(-1, 3, 0)]
        [InlineData(0, 3, 1)]
        [InlineData(2, 3, -1)]
        [InlineData(-1, 0, -1)]
        public void CameraCycleEndsAfterTheLastDevice(int current, int count, int expected)
        {
            Assert.Equal(expected, CameraDeviceSelector.Next(current, count));
        }

        /// <summary>
        /// Passing false for prefab gives a placeable with a null prefab instead of a fresh
        /// GameObject.
        /// </summary>
        static PlaceableItem Item(string name, bool prefab = true, float scale = 1f) =>
            new PlaceableItem(name, prefab ? new GameObject(name) : null, scale);

        /// <summary>
        /// Every image is a texture named "Map" whatever the target's name, which the
        /// duplicate-target row relies on.
        /// </summary>
        static ImageTargetItem Target(string name, float width = 0.2f, bool image = true, bool prefab = true, int stop = 0, string hint = null) =>
            new ImageTargetItem(name, image ? new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Map" } : null, width, prefab ? new GameObject("Content") : null,
                routeStop: new RouteStop(stop, hint, RouteArrow.None));

        /// <summary>Expected issues as one letter each (E error, W warning) in order, and a part of one message.</summary>
        [Theory]
        [InlineData("no placeables", "W", "No placeable objects. Add at least one")]
        [InlineData("no prefab", "E", "Placeable #1 has no prefab.")]
        [InlineData("zero scale", "E", "Placeable #2 'Lamp' must have a scale above 0.")]
        [InlineData("same names", "EW", "More than one placeable is called 'Box'.")]
        [InlineData("names differ in case", "", "")]
        [InlineData("target without image", "E", "Image target #1 has no image.")]
        [InlineData("wide target", "W", "Image target #1 'Map' is set to 1.5 m wide.")]
        [InlineData("bare target of no width", "EE", "'Map' needs a prefab, an info label, a video or a sound.")]
        [InlineData("same target names", "E", "More than one image target is called 'Map'.")]
        [InlineData("route", "EW", "Route stop 1 'A' does not say how to get to the next stop")]
        [InlineData("limits", "EE", "Scale limits must be positive and min must not be larger than max.")]
        [InlineData("tight limits", "", "")]
        public void ConfigIssuesComeInOrderWithTheirSeverity(string name, string severities, string message)
        {
            // The "tight limits" row shows that these baseline lists raise nothing, so each other
            // case's issues come from its one change.
            var placeables = new List<PlaceableItem> { Item("Box"), Item("Lamp") };
            var targets = new List<ImageTargetItem>();
            int max = 10;
            var limits = new Vector2(0.2f, 5f);
            switch (name)
            {
                case "no placeables": placeables.Clear(); break;
                case "no prefab": placeables = new List<PlaceableItem> { Item("Box", false) }; break;
                case "zero scale": placeables[1] = Item("Lamp", scale: 0f); break;
                // " Box " clashes with "Box", so names are trimmed before comparing. Having no
                // prefab, it yields the error before the duplicate warning.
                case "same names": placeables[1] = Item(" Box ", false); break;
                // Only the case differs and no issue is expected, so the name comparison is
                // case-sensitive.
                case "names differ in case": placeables[1] = Item("box"); break;
                case "target without image": targets.Add(Target("Map", image: false)); break;
                case "wide target": targets.Add(Target("Map", 1.5f)); break;
                // A zero width and no content give two errors.
                case "bare target of no width": targets.Add(Target("Map", 0f, prefab: false)); break;
                // The second target has an empty name but its image is called "Map", and the case
                // expects a duplicate "Map" error.
                case "same target names": targets.AddRange(new[] { Target("Map"), Target("") }); break;
                // A and B share stop 1 and C is stop 2. Only B has a hint, and the expected
                // message names stop 1 "A" as lacking directions.
                case "route": targets.AddRange(new[] { Target("A", stop: 1), Target("B", stop: 1, hint: "Upstairs"), Target("C", stop: 2) }); break;
                // A zero maximum and a minimum above the maximum are each an error.
                case "limits": max = 0; limits = new Vector2(2f, 0.5f); break;
                // A maximum of 1 and equal minimum and maximum scale limits are both accepted.
                case "tight limits": max = 1; limits = Vector2.one; break;
            }

            IReadOnlyList<ConfigIssue> issues = ConfigValidator.Validate(placeables, targets, max, limits);
            // Severities are joined in the order returned, so the string checks order as well as
            // count.
            Assert.Equal(severities, string.Concat(issues.Select(i => i.Severity == IssueSeverity.Error ? "E" : "W")));
            if (message.Length > 0) Assert.Contains(issues, i => i.Message.Contains(message));
        }
    }
}
