/*
 * Looks up the named elements of the HUD layout once and exposes them as read-only properties.
 * Every lookup except Root must succeed, otherwise `TryBind` logs the missing element and returns
 * null, and ARToolkitHUD disables itself. `SetShown` is the shared way both the HUD and the edit
 * panel show or hide an element through the hidden class.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Finds and caches the UI Toolkit elements of <see cref="ARToolkitHUD"/>.
    /// Names must match ARToolkitHUD.uxml; a missing element disables the HUD
    /// with an error instead of becoming half-working controls.
    /// </summary>
    internal sealed class HudView
    {
        public const string HiddenClass = "hidden";
        public const string VisibleClass = "visible";
        public const string SelectedClass = "selected";
        public const string PlaceableButtonClass = "placeable-button";

        /// <summary>
        /// Private, so the only way in is `TryBind`, which turns a failed lookup into a null
        /// result.
        /// </summary>
        private HudView(VisualElement root)
        {
            Root = root;
            SafeArea = Require<VisualElement>(root, "safe-area");
            Status = Require<Label>(root, "status");
            PlanesButton = Require<Button>(root, "planes-button");
            CameraButton = Require<Button>(root, "camera-button");
            ClearButton = Require<Button>(root, "clear-button");
            PhotoButton = Require<Button>(root, "photo-button");
            HelpButton = Require<Button>(root, "help-button");
            Toast = Require<Label>(root, "toast");
            Placeables = Require<ScrollView>(root, "placeables");
            HelpPanel = Require<VisualElement>(root, "help-panel");
            HelpText = Require<Label>(root, "help-text");
            HelpClose = Require<Button>(root, "help-close");
        }

        public VisualElement Root { get; }
        public VisualElement SafeArea { get; }
        public Label Status { get; }
        public Button PlanesButton { get; }
        public Button CameraButton { get; }
        public Button ClearButton { get; }
        public Button PhotoButton { get; }
        public Button HelpButton { get; }
        public Label Toast { get; }
        public ScrollView Placeables { get; }
        public VisualElement HelpPanel { get; }
        public Label HelpText { get; }
        public Button HelpClose { get; }

        /// <returns>Null when the layout is missing elements.</returns>
        public static HudView TryBind(VisualElement root)
        {
            try
            {
                // A null root gives null straight away without logging.
                return root == null ? null : new HudView(root);
            }
            catch (MissingElementException exception)
            {
                // The message carries the element type and name, for example "Label 'status'".
                Debug.LogError($"[Gallator AR Toolkit] ARToolkitHUD.uxml is missing an element: {exception.Message}");
                return null;
            }
        }

        public static void SetShown(VisualElement element, bool shown)
        {
            // Adds the hidden class when `shown` is false and removes it when true. Repeating the
            // same call leaves the class list unchanged.
            element.EnableInClassList(HiddenClass, !shown);
        }

        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
                throw new MissingElementException($"{typeof(T).Name} '{name}'");
            return element;
        }

        /// <summary>
        /// Private and specific, so `TryBind` catches only lookup failures while any other
        /// exception still propagates.
        /// </summary>
        private sealed class MissingElementException : System.Exception
        {
            public MissingElementException(string message) : base(message)
            {
            }
        }
    }
}
