using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// An object pinned to a surface by the user, so that it can follow the surface's height.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SurfaceHolder : MonoBehaviour
    {
        /// <summary>
        /// Which surface this object is pinned to, by <see cref="SurfaceLevel.Id"/>; -1 when it is bound
        /// to none, after which the object rests wherever it was last put.
        /// </summary>
        public int LevelId { get; internal set; } = -1;

        /// <summary>
        /// Any negative id counts as unbound, not only -1.
        /// </summary>
        public bool HasSurface => LevelId >= 0;
    }
}
