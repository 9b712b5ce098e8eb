/*
 * Plays the host's part for the desktop scene. It reads the leading options, loads the scene,
 * subscribes printers to the toolkit's events and runs 30 frames. It then hands the remaining
 * words to Run one command at a time, each call returning the index after the words it used. After
 * 30 more frames it prints the placed objects, the reticle, the grid button's text and the active
 * camera. Unreadable commands print the usage and give exit code 1.
 */
using System;
using System.Globalization;
using UnityEngine;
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
            "  click X Y             left click at a screen point (1280 x 720; 0,0 is the bottom left)\n" +
            "  tap X Y               one-finger tap at a screen point\n" +
            "  drag X1 Y1 X2 Y2 [left|right|middle]\n" +
            "  scroll N [shift]      mouse wheel notches\n" +
            "  key NAME              press and release a key (q, e, delete, f ...)\n" +
            "  hold NAME SECONDS     hold a key\n" +
            "  button NAME           click a HUD button by its name (clear-button, placeable-0 ...)\n" +
            "  slide NAME VALUE      move a HUD slider by its name (edit-scale) to a value\n" +
            "Options before the commands: --webcam NAME (a camera that delivers frames), --phone (a phone with AR: touch only, use tap),\n" +
            "  --image NAME (an image target of that name; the webcam's frames show its picture).";

        static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "-h" || args[0] == "--help"))
            {
                Console.WriteLine(Usage);
                return 0;
            }
            int next = 0;
            string webcam = null, image = null;
            bool phone = false;
            // --webcam and --image count as options only when a value follows them. A trailing
            // "--webcam" therefore ends the loop and reaches Run, which rejects it as an unknown
            // command.
            while (next < args.Length && (args[next] == "--phone" || ((args[next] == "--webcam" || args[next] == "--image") && next + 1 < args.Length)))
            {
                phone |= args[next] == "--phone";
                // The pre-increment moves onto the value, and the next++ below steps past it.
                if (args[next] == "--webcam") webcam = args[++next];
                else if (args[next] == "--image") image = args[++next];
                next++;
            }

            DesktopScene scene = DesktopScene.Load(webcam: webcam, phone: phone, image: image);
            // These handlers are attached before the first frames run, so whatever those 30 frames
            // report is printed.
            ImageTargetEvents.Found += (item, content) => Console.WriteLine($"found: {item.ResolvedName} in {content?.transform.parent.name}");
            scene.Toast += text => Console.WriteLine("toast: " + text);
            scene.Manager.ModeChanged += mode => Console.WriteLine("mode: " + mode);
            scene.Manager.StatusChanged += status => Console.WriteLine("status: " + status);
            scene.Interaction.SelectionChanged += selected =>
                Console.WriteLine("selected: " + (selected == null ? "nothing" : selected.name));
            // At 60 frames a second this is half a second of running before the first command.
            scene.Frames(30);

            // A bad number (FormatException) or an unknown command, key, button or slider
            // (ArgumentException) stops the run here. Commands that came before it have already
            // taken effect.
            try
            {
                while (next < args.Length) next = Run(scene, args, next);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Console.WriteLine("Could not read the commands: " + e.Message);
                Console.WriteLine(Usage);
                return 1;
            }
            scene.Frames(30);
            Console.WriteLine("placed objects: " + scene.Manager.Registry.Count);
            foreach (ToolkitObject placed in scene.Manager.Registry.Objects)
                Console.WriteLine($"  {placed.name} at {Show(placed.transform.position)}, rotation {Show(placed.transform.eulerAngles)}, scale {Show(placed.transform.localScale)}");
            var reticle = UnityEngine.Object.FindAnyObjectByType<PlacementReticle>();
            // "hidden" is printed both when no reticle exists and when one exists but is not
            // shown.
            Console.WriteLine("reticle: " + (reticle != null && reticle.IsShown ? "at " + Show(reticle.transform.position) : "hidden"));
            Console.WriteLine("grid: " + scene.Document.rootVisualElement.Q<Button>("planes-button").text);
            Transform camera = scene.Manager.ActiveCamera.transform;
            Console.WriteLine($"camera: {camera.name} at {Show(camera.position)}, rotation {Show(camera.eulerAngles)}");
            return 0;
        }

        static string Show(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        static int Run(DesktopScene scene, string[] args, int i)
        {
            string command = args[i];
            // The button word of drag is optional and is taken only when it is left, right or
            // middle. So "drag 10 10 50 50 frames 5" uses five words and leaves "frames 5" as the
            // next command.
            bool named = command == "drag" && i + 5 < args.Length && (args[i + 5] == "left" || args[i + 5] == "right" || args[i + 5] == "middle");
            bool shift = command == "scroll" && i + 2 < args.Length && args[i + 2] == "shift";
            // The count includes the command word itself; for example, click uses three words:
            // click, X and Y.
            int count = command switch
            {
                "frames" or "key" or "button" => 2,
                "click" or "tap" or "hold" or "slide" => 3,
                "drag" => named ? 6 : 5,
                "scroll" => shift ? 3 : 2,
                _ => throw new ArgumentException("unknown command " + command),
            };
            // This checks that every value is present before anything runs or is echoed.
            if (i + count > args.Length) throw new ArgumentException(command + " needs " + (count - 1) + " values");
            Console.WriteLine("> " + string.Join(" ", args, i, count));
            switch (command)
            {
                case "frames": scene.Frames(int.Parse(args[i + 1], CultureInfo.InvariantCulture)); break;
                case "click": scene.Click(Point(args, i + 1)); break;
                case "tap": scene.Tap(Point(args, i + 1)); break;
                case "drag": scene.Drag(Point(args, i + 1), Point(args, i + 3), named ? args[i + 5] : "left"); break;
                case "scroll": scene.Scroll(int.Parse(args[i + 1], CultureInfo.InvariantCulture), shift); break;
                // Zero seconds becomes one frame of pressing in Hold, because Math.Max(1, round(0
                // * 60)) = 1. By the same rule, "hold q 0.5" presses for 30 frames.
                case "key": scene.Hold(args[i + 1], 0f); break;
                case "hold": scene.Hold(args[i + 1], float.Parse(args[i + 2], CultureInfo.InvariantCulture)); break;
                case "button": scene.ClickButton(args[i + 1]); break;
                case "slide": scene.Slide(args[i + 1], float.Parse(args[i + 2], CultureInfo.InvariantCulture)); break;
            }
            // The returned index is where the next command starts.
            return i + count;
        }

        /// <summary>
        /// InvariantCulture makes "0.5" parse with a dot whatever the machine's locale is.
        /// </summary>
        static Vector2 Point(string[] args, int i) => new Vector2(
            float.Parse(args[i], CultureInfo.InvariantCulture), float.Parse(args[i + 1], CultureInfo.InvariantCulture));
    }
}
