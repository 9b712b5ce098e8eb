/*
 * Drives the example's desktop scene end to end. Each test loads it through Start, which records
 * logs and mode changes and runs 30 frames, then clicks buttons or screen points and reads UI
 * Toolkit elements by name. The log and mode lists are per instance, so each xUnit test begins
 * with them empty. Display and XR set the screen and AR support the scene sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.XR.ARFoundation;
using UnityStandIn;
using Xunit;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>The start's jobs through the example's scene, as the program runs it.</summary>
    public class StartTests
    {
        readonly List<string> logs = new List<string>();
        readonly List<ToolkitMode> modes = new List<ToolkitMode>();
        DesktopScene scene;

        /// <summary>Loads the scene and logs what it reports; <paramref name="host"/> sets up the device before the first frame.</summary>
        DesktopScene Start(Action<ARToolkitConfig> configure = null, bool phone = false, string webcam = null, Action host = null)
        {
            // Removing the handler before adding it keeps one subscription when a test calls Start
            // twice, so each log line is recorded once.
            Engine.Logged -= OnLog;
            Engine.Logged += OnLog;
            scene = DesktopScene.Load(configure, webcam, phone);
            // Each mode change is appended, so a test can check the mode was set once and never
            // changed afterwards.
            scene.Manager.ModeChanged += modes.Add;
            host?.Invoke();
            scene.Frames(30);
            return scene;
        }

        void OnLog(string text, LogType type) => logs.Add(type + " " + text);

        T Q<T>(string name) where T : VisualElement => scene.Document.rootVisualElement.Q<T>(name);

        string Status => Q<Label>("status").text;

        /// <summary>
        /// Rows give the override, phone flag and AR support, then the expected mode, fallback
        /// flag, log line and status prefix. Only Auto on a phone without AR is a fallback.
        /// ForceDesktop wins over a phone with AR, and ForceAR on desktop still gives AR.
        /// </summary>
        [Theory]
        [InlineData(ModeOverride.Auto, false, false, ToolkitMode.Desktop, false, "Running in Desktop mode.", "Desktop mode: click the grid")]
        [InlineData(ModeOverride.ForceDesktop, true, true, ToolkitMode.Desktop, false, "Running in Desktop mode.", "Desktop mode: click the grid")]
        [InlineData(ModeOverride.Auto, true, false, ToolkitMode.Desktop, true, "Running in Desktop mode (AR not supported on this device).",
            "AR is not supported on this device. Running in Desktop mode.")]
        [InlineData(ModeOverride.ForceAR, false, false, ToolkitMode.AR, false, "Running in AR mode.", "Move your phone slowly")]
        public void ChoosesTheMode(ModeOverride modeOverride, bool phone, bool arSupported, ToolkitMode expected, bool fallback,
            string logLine, string status)
        {
            Start(c => DesktopScene.SetSerialized(c, "modeOverride", modeOverride), phone,
                host: () => XR.SetSupport(arSupported ? ARSessionState.Ready : ARSessionState.Unsupported));

            Assert.Equal(new[] { expected }, modes);
            Assert.Equal(fallback, scene.Manager.IsFallback);
            Assert.Contains("Log [Gallator AR Toolkit] " + logLine, logs);
            Assert.StartsWith(status, Status);
            // In AR both the AR origin and the session object must be active, and the desktop rig
            // only in Desktop.
            Assert.Equal(expected == ToolkitMode.AR, scene.AROrigin.activeSelf && scene.ARSessionObject.activeSelf);
            Assert.Equal(expected == ToolkitMode.Desktop, scene.DesktopRig.activeSelf);
            // The forced-AR warning is expected only for AR mode when not on a phone.
            Assert.Equal(expected == ToolkitMode.AR && !phone,
                logs.Any(l => l.StartsWith("Warning [Gallator AR Toolkit] Mode is forced to AR but no AR provider is active.")));
            // Help shows the touch fallback text on a phone in Desktop, the touch text in AR, and
            // the desktop text otherwise.
            Assert.Equal(phone && expected == ToolkitMode.Desktop ? HelpTexts.TouchFallback : expected == ToolkitMode.AR ? HelpTexts.Touch : HelpTexts.Desktop,
                Q<Label>("help-text").text);
        }

        [Fact]
        public void StatusLineFollowsPlacedObjectsAndTheFeed()
        {
            // With a webcam the feed is on at start, so the camera hint shows. The camera button
            // turns it off and the grid hint returns.
            Start(webcam: "Desk Cam");
            Assert.StartsWith("Camera view: click to place", Status);
            scene.ClickButton("camera-button");
            Assert.StartsWith("Desktop mode: click the grid", Status);
            // A click at screen centre places one object named "Box", and the status becomes the
            // full drag hint.
            scene.Click(new Vector2(640f, 360f));
            Assert.Equal("Box", Assert.Single(scene.Manager.Registry.Objects).name);
            Assert.Equal("Drag to move, Q/E to rotate, Shift+scroll to scale, Delete to remove.", Status);
            // Clearing removes the placed object, which brings back the grid hint.
            scene.ClickButton("clear-button");
            Assert.StartsWith("Desktop mode: click the grid", Status);
        }

        [Fact]
        public void LogsEveryConfigIssueAndReplacesAMissingConfig()
        {
            Start(c =>
            {
                var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Map" };
                c.SetContent(new[] { new PlaceableItem("Box", null), new PlaceableItem("Box", new GameObject("Box")) },
                    new[] { new ImageTargetItem("Map", texture, 0.2f, new GameObject("A")), new ImageTargetItem("", texture, 0.2f, new GameObject("B")) });
            });
            // Plain log lines and the warnings about the 8x8 textures having too little detail are
            // filtered out. The second target's empty name with the same "Map" image clashes with
            // the first target.
            Assert.Equal(new[]
            {
                "Error [Gallator AR Toolkit] Placeable #1 has no prefab.",
                "Warning [Gallator AR Toolkit] More than one placeable is called 'Box'. HUD buttons will look the same.",
                "Error [Gallator AR Toolkit] More than one image target is called 'Map'. Names must be unique.",
            }, logs.Where(l => !l.StartsWith("Log") && !l.Contains("has too little detail for webcam recognition")));

            logs.Clear();
            // Destroying the config inside configure leaves the manager without one. The empty
            // replacement has no placeables, which raises the warning, and the mode still resolves
            // to Desktop.
            Start(c => UnityEngine.Object.DestroyImmediate(c));
            Assert.Equal(new[]
            {
                "Error [Gallator AR Toolkit] No config assigned to ARToolkitManager. Using an empty config.",
                "Warning [Gallator AR Toolkit] No placeable objects. Add at least one in the Content tab to use tap-to-place.",
            }, logs.Where(l => !l.StartsWith("Log")));
            Assert.Equal(ToolkitMode.Desktop, scene.Manager.Mode);
        }

        [Fact]
        public void HelpButtonShowsAndClosesTheHelp()
        {
            Start();
            var panel = Q<VisualElement>("help-panel");
            // Visibility is the "hidden" class: the help button removes it and the close button
            // adds it back.
            Assert.True(panel.ClassListContains("hidden"));
            scene.ClickButton("help-button");
            Assert.False(panel.ClassListContains("hidden"));
            Assert.Equal(HelpTexts.Desktop, Q<Label>("help-text").text);
            scene.ClickButton("help-close");
            Assert.True(panel.ClassListContains("hidden"));
        }

        [Fact]
        public void ToastShowsForTwoAndAHalfSeconds()
        {
            Start();
            // These frames leave the toast hidden before the click, as the next assertion checks.
            scene.Frames(150);
            var toast = Q<Label>("toast");
            Assert.False(toast.ClassListContains("visible"));
            scene.Click(new Vector2(100f, 700f));
            Assert.True(toast.ClassListContains("visible"));
            Assert.Equal("Click on the grid.", toast.text);
            scene.Frames(120); // 2.2 s after the click
            Assert.True(toast.ClassListContains("visible"));
            scene.Frames(30); // 2.7 s
            // The toast therefore hides between 120 and 150 frames after the click.
            Assert.False(toast.ClassListContains("visible"));
        }

        [Fact]
        public void SafeAreaPaddingsFollowTheScreen()
        {
            Start();
            Display.SetScreen(2400, 1080);
            Display.SetSafeArea(new Rect(100f, 50f, 2200f, 1000f));
            // Two frames let the new safe area reach the paddings.
            scene.Frames(2);
            IStyle style = Q<VisualElement>("safe-area").style;
            // Screen y runs up from the bottom. Left 100 and bottom 50 come from the rect's
            // origin, right is 2400 - (100 + 2200) = 100, and top is 1080 - (50 + 1000) = 30.
            Assert.Equal(new[] { 100f, 30f, 100f, 50f },
                new[] { style.paddingLeft, style.paddingTop, style.paddingRight, style.paddingBottom }.Select(p => p.value.value));
        }
    }
}
