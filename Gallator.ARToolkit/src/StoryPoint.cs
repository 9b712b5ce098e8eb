using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A named stop the story's characters walk to. The character walks to the point's plane position (facing is what its step says, e.g. turn to the user).
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Story Point")]
    public sealed class StoryPoint : MonoBehaviour
    {
    }
}
