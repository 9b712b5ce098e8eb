using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A plane boundary: the <see cref="Scanned"/> loops and the aligned
    /// <see cref="Loops"/>, with <see cref="Yaw"/>.
    /// </summary>
    sealed class SurfaceShape
    {
        public readonly List<List<Vector2>> Scanned = new List<List<Vector2>>();
        public readonly List<List<Vector2>> Loops = new List<List<Vector2>>();
        /// <summary>
        /// NaN marks no yaw. Every comparison with NaN is false, so test it with float.IsNaN.
        /// </summary>
        public float Yaw { get; set; } = float.NaN;
        public int Pending { get; set; }

        public int CornerCount
        {
            get
            {
                int count = 0;
                // Counts corners of the aligned Loops only. Scanned loops do not count.
                for (int i = 0; i < Loops.Count; i++) count += Loops[i].Count;
                return count;
            }
        }

        /// <summary>
        /// Drops everything and starts again.
        /// </summary>
        public void Clear()
        {
            Scanned.Clear();
            Loops.Clear();
            Pending = 0;
            Yaw = float.NaN;
        }

    }
}
