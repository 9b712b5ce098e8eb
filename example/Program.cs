using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using UnityStandIn;

namespace Gallator.ARToolkit.Example
{
    /// <summary>
    /// The start: plays the host's part. It loads the desktop scene, delivers the input given on the
    /// command line through the stand-in's devices and prints what the toolkit reports.
    /// </summary>
    internal static class Program
    {
        const string Usage =
            "Commands, run in order:\n" +
            "  frames N              run N frames (60 a second)\n" +
            "  click X Y             left click at a screen point (0,0 is the bottom left)\n" +
            "  drag X1 Y1 X2 Y2 [left|right|middle]\n" +
            "  scroll N [shift]      mouse wheel notches\n" +
            "  key NAME              press and release a key (q, e, delete, f ...)\n" +
            "  hold NAME SECONDS     hold a key\n" +
            "  button NAME           click a HUD button by its name (clear-button, placeable-0 ...)\n" +
            "Options before the commands: --webcam NAME (a camera that delivers frames).";

        static DesktopScene scene;
        static string lastToast = string.Empty;

        static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "-h" || args[0] == "--help"))
            {
                Console.WriteLine(Usage);
                return 0;
            }
            int next = 0;
            string webcam = null;
            if (args.Length > 1 && args[0] == "--webcam")
            {
                webcam = args[1];
                next = 2;
            }

            scene = DesktopScene.Load();
            if (webcam != null) AddWebcam(webcam);
            scene.Manager.ModeChanged += mode => Console.WriteLine("mode: " + mode);
            scene.Manager.StatusChanged += status => Console.WriteLine("status: " + status);
            scene.Interaction.SelectionChanged += selected =>
                Console.WriteLine("selected: " + (selected == null ? "nothing" : selected.name));
            Frames(30);

            try
            {
                while (next < args.Length) next = Run(args, next);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Console.WriteLine("Could not read the commands: " + e.Message);
                Console.WriteLine(Usage);
                return 1;
            }
            Frames(30);
            Console.WriteLine("placed objects: " + scene.Manager.Registry.Count);
            return 0;
        }

        static void AddWebcam(string name)
        {
            // The frames are a plain grey picture: the program has no real camera to read.
            Webcams.AddDevice(name, false, 640, 480);
            var frame = new Color32[640 * 480];
            Array.Fill(frame, new Color32(128, 128, 128, 255));
            Webcams.SetFrame(name, frame);
        }

        static int Run(string[] args, int i)
        {
            string command = args[i];
            Console.WriteLine("> " + command);
            switch (command)
            {
                case "frames":
                    Frames(int.Parse(args[i + 1], CultureInfo.InvariantCulture));
                    return i + 2;
                case "click":
                    Click(Point(args, i + 1));
                    return i + 3;
                case "drag":
                    bool hasButton = i + 5 < args.Length && char.IsLetter(args[i + 5][0]) && args[i + 5] != "frames";
                    Drag(Point(args, i + 1), Point(args, i + 3), hasButton ? args[i + 5] : "left");
                    return i + (hasButton ? 6 : 5);
                case "scroll":
                    bool shift = i + 2 < args.Length && args[i + 2] == "shift";
                    Scroll(float.Parse(args[i + 1], CultureInfo.InvariantCulture), shift);
                    return i + (shift ? 3 : 2);
                case "key":
                    Hold(Key(args[i + 1]), 1);
                    return i + 2;
                case "hold":
                    Hold(Key(args[i + 1]), Mathf.RoundToInt(float.Parse(args[i + 2], CultureInfo.InvariantCulture) * 60f));
                    return i + 3;
                case "button":
                    var button = scene.Document.rootVisualElement.Q<Button>(args[i + 1]);
                    if (button == null) throw new ArgumentException("the HUD has no button " + args[i + 1]);
                    Ui.Click(button);
                    Frames(10);
                    return i + 2;
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }

        static Vector2 Point(string[] args, int i) => new Vector2(
            float.Parse(args[i], CultureInfo.InvariantCulture), float.Parse(args[i + 1], CultureInfo.InvariantCulture));

        static ButtonControl Key(string name)
        {
            PropertyInfo key = typeof(Keyboard).GetProperty(name.ToLowerInvariant() + "Key");
            FieldInfo field = typeof(Keyboard).GetField(name.ToLowerInvariant() + "Key");
            object control = key != null ? key.GetValue(Keyboard.current) : field?.GetValue(Keyboard.current);
            return control as ButtonControl ?? throw new ArgumentException("unknown key " + name);
        }

        static ButtonControl MouseButton(string name) => name switch
        {
            "right" => Mouse.current.rightButton,
            "middle" => Mouse.current.middleButton,
            _ => Mouse.current.leftButton,
        };

        static void Click(Vector2 at)
        {
            Devices.MoveMouse(at);
            Frames(1);
            Hold(Mouse.current.leftButton, 2);
            Frames(10);
        }

        static void Drag(Vector2 from, Vector2 to, string buttonName)
        {
            ButtonControl button = MouseButton(buttonName);
            Devices.MoveMouse(from);
            Frames(1);
            Devices.Press(button);
            Frames(1);
            for (int step = 1; step <= 20; step++)
            {
                Devices.MoveMouse(from + (to - from) * (step / 20f));
                Frames(1);
            }
            Devices.Release(button);
            Frames(10);
        }

        static void Scroll(float notches, bool shift)
        {
            if (shift) Devices.Press(Keyboard.current.leftShiftKey);
            // The toolkit takes each frame with wheel input as one notch.
            for (int i = 0; i < Mathf.Abs(notches); i++)
            {
                Devices.Scroll(Mathf.Sign(notches) * 120f);
                Frames(1);
            }
            if (shift) Devices.Release(Keyboard.current.leftShiftKey);
            Frames(5);
        }

        static void Hold(ButtonControl button, int frames)
        {
            Devices.Press(button);
            Frames(frames);
            Devices.Release(button);
            Frames(1);
        }

        /// <summary>Runs frames and prints each new toast the HUD shows.</summary>
        static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Step();
                var toast = scene.Document.rootVisualElement.Q<Label>("toast");
                bool shown = toast != null && toast.ClassListContains("visible");
                if (shown && toast.text != lastToast) Console.WriteLine("toast: " + toast.text);
                lastToast = shown ? toast.text : string.Empty;
            }
        }
    }
}
