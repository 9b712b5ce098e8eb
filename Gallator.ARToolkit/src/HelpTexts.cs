/*
 * Holds three fixed help texts and returns one of them for a given mode and platform. The HUD
 * calls For on each mode change, passing Application.isMobilePlatform, and writes the result into
 * its help panel, so the help follows the current mode.
 */
namespace Gallator.ARToolkit
{
    /// <summary>
    /// Help screen texts, chosen by mode and platform.
    /// </summary>
    public static class HelpTexts
    {
        /// <summary>
        /// Shown on mobile platforms whenever the mode is not AR.
        /// </summary>
        public const string TouchFallback =
            "• This phone has no ARCore, so objects stand on a virtual floor over the camera image.\n" +
            "• Pick an object in the bottom bar and tap the floor to place it.\n" +
            "• Drag to move, pinch to scale, twist to rotate.\n" +
            "• Tap an object to open its panel: info, scale, rotate, raise, delete.\n" +
            "• Camera switches between the phone cameras or turns the camera off.\n" +
            "• Photo saves a picture without the buttons.";

        /// <summary>
        /// This is the only text that mentions Scan Room, which matches the HUD making its scan
        /// panel available only in AR mode.
        /// </summary>
        public const string Touch =
            "• Pick an object in the bottom bar.\n" +
            "• Move the phone until the floor shows a grid; the ring shows where objects can go.\n" +
            "• Tap the grid to place the object. It stays there when you look away.\n" +
            "• Surfaces spill past table edges? Tap Scan Room, walk slowly and look at the floor and\n" +
            "  every table top, then tap Finish Scan. The grid then follows the real edges.\n" +
            "• Drag an object to move it. Pinch to scale, twist to rotate.\n" +
            "• Tap an object to open its panel: info, scale, rotate, raise, delete.\n" +
            "• Point the camera at an image target to see its content (a frame shows it was found).\n" +
            "• Photo saves a picture without the buttons.";

        /// <summary>
        /// Used for every non-AR mode off mobile, including Undetermined, so it can appear before
        /// any mode has been decided.
        /// </summary>
        public const string Desktop =
            "• Pick an object in the bottom bar.\n" +
            "• Left-click the grid to place it.\n" +
            "• Left-drag an object to move it.\n" +
            "• Q / E rotate, Shift + scroll scales, Delete removes.\n" +
            "• Click an object to open its panel: info, scale, rotate, raise, delete.\n" +
            "• Right-drag orbits, middle-drag pans, scroll zooms.\n" +
            "• W A S D moves the view, F resets it.\n" +
            "• Camera switches between webcams or turns the webcam off.\n" +
            "• Hold a printed image target up to the webcam to see its content on it\n" +
            "  (with the webcam off, image targets lie on the grid instead).";

        /// <summary>
        /// AR always gets the touch text, even off mobile. Every other mode is chosen
        /// by platform alone.
        /// </summary>
        public static string For(ToolkitMode mode, bool isMobile)
        {
            // AR is checked before the platform flag, so For(AR, false) still returns Touch.
            if (mode == ToolkitMode.AR) return Touch;
            // Undetermined also ends up here: For(Undetermined, true) gives TouchFallback and
            // For(Undetermined, false) gives Desktop.
            return isMobile ? TouchFallback : Desktop;
        }
    }
}
