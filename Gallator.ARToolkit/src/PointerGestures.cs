using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Tap-versus-drag discrimination by pointer movement and press duration.
    /// </summary>
    public static class TapClassifier
    {
        public static bool IsTap(Vector2 start, Vector2 end, float durationSeconds, float maxMovePixels, float maxDurationSeconds)
        {
            // Both limits are inclusive and distance is compared squared. Example: limit 10 px, a
            // move of (6, 8) is exactly 10 and still counts as a tap.
            return (end - start).sqrMagnitude <= maxMovePixels * maxMovePixels && durationSeconds <= maxDurationSeconds;
        }
    }

    /// <summary>
    /// Sees whether a screen point is over any toolkit UI. For UI Toolkit the point is
    /// flipped to top-left origin and picked in each registered document's panel;
    /// UGUI falls back to graphic raycasting.
    /// </summary>
    public static class UIPointerGuard
    {
        /// <summary>
        /// Static and shared by every caller; Results is reused between calls, so use is limited to
        /// the main thread.
        /// </summary>
        private static readonly List<UIDocument> Documents = new List<UIDocument>();
        private static readonly List<RaycastResult> Results = new List<RaycastResult>();

        public static void Register(UIDocument document)
        {
            // Registering the same document twice has no effect.
            if (document != null && !Documents.Contains(document))
            {
                Documents.Add(document);
            }
        }

        public static void Unregister(UIDocument document)
        {
            Documents.Remove(document);
        }

        public static bool IsOverUI(Vector2 screenPosition)
        {
            // UI Toolkit is checked first; UGUI is raycast only when no panel picks the point.
            return IsOverUIToolkit(screenPosition) || IsOverUGui(screenPosition);
        }

        /// <summary>
        /// Flips a bottom-left screen position into a top-left one.
        /// </summary>
        public static Vector2 ToPanelScreenPosition(Vector2 screenPosition, float screenHeight)
        {
            // Example: screen height 1920 and y 100 give y 1820.
            return new Vector2(screenPosition.x, screenHeight - screenPosition.y);
        }

        private static bool IsOverUIToolkit(Vector2 screenPosition)
        {
            // Destroyed documents compare equal to null under Unity's overloaded == and are pruned
            // here.
            Documents.RemoveAll(document => document == null);
            foreach (UIDocument document in Documents)
            {
                // Inactive or disabled documents, and those without a panel, are skipped.
                IPanel panel = document.isActiveAndEnabled ? document.rootVisualElement?.panel : null;
                if (panel == null)
                {
                    continue;
                }

                if (panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, ToPanelScreenPosition(
                        screenPosition,
                        Screen.height))) != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsOverUGui(Vector2 screenPosition)
        {
            EventSystem current = EventSystem.current;
            if (current == null)
            {
                return false;
            }

            PointerEventData eventData = new PointerEventData(current)
            {
                position = screenPosition
            };
            Results.Clear();
            current.RaycastAll(eventData, Results);
            foreach (RaycastResult result in Results)
            {
                // Only hits from a GraphicRaycaster count; hits on scene objects from other
                // raycasters are ignored.
                if (result.module is GraphicRaycaster)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Ordered list of tap handlers. The topmost handler that reports WantsTap captures
    /// the tap.
    /// </summary>
    internal sealed class TapHandlerStack
    {
        private readonly List<ITapHandler> handlers = new List<ITapHandler>();

        public int Count => handlers.Count;

        public void Push(ITapHandler handler)
        {
            if (handler == null)
            {
                return;
            }

            // Removing first moves an existing handler to the top instead of listing it twice.
            handlers.Remove(handler);
            handlers.Add(handler);
        }

        public void Remove(ITapHandler handler)
        {
            handlers.Remove(handler);
        }

        /// <summary>
        /// Returns the most recently pushed handler that wants a tap, dropping
        /// destroyed handlers on the way.
        /// </summary>
        public ITapHandler TopWanting()
        {
            // Walking backwards lets RemoveAt drop entries without skipping any.
            for (int i = handlers.Count - 1; i >= 0; i--)
            {
                ITapHandler handler = handlers[i];
                if (IsGone(handler))
                {
                    handlers.RemoveAt(i);
                    continue;
                }

                // Handlers that do not want the tap are passed over but kept, so a lower one can
                // take it.
                if (handler.WantsTap)
                {
                    return handler;
                }
            }
            return null;
        }

        private static bool IsGone(ITapHandler handler)
        {
            // A destroyed Unity object is still a non-null reference and is caught only by Unity's
            // overloaded ==.
            return handler == null || (handler is Object unityObject && unityObject == null);
        }
    }
}
