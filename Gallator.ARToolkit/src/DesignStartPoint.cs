using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Marks where the desktop simulator's camera starts, and which way it looks.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Design Start Point")]
    public sealed class DesignStartPoint : MonoBehaviour
    {
    }
}
