// Stand-in for the Unity engine (ui): not Unity's code. Written from the toolkit's calls; uGUI event system: nothing drawn, so nothing hit.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; }
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public BaseRaycaster module;
    }

    public abstract class BaseRaycaster : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster { }
}
