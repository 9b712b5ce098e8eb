using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One vertical wall piece: a line on the ground plane from A to B (x and z), standing from
    /// Bottom to Top. The same type serves in map space and in world space.
    /// </summary>
    public readonly struct WallSegment
    {
        public WallSegment(Vector2 a, Vector2 b, float bottom, float top, float confidence, bool fromPlane)
        {
            A = a;
            B = b;
            Bottom = bottom;
            Top = top;
            Confidence = confidence;
            FromPlane = fromPlane;
        }

        public Vector2 A { get; }
        public Vector2 B { get; }
        public float Bottom { get; }
        public float Top { get; }
        /// <summary>1 for a wall from a plane; the obstacle's confidence for a wall found in depth.</summary>
        public float Confidence { get; }
        /// <summary>Whether the wall came from a vertical AR plane rather than from scanned depth.</summary>
        public bool FromPlane { get; }

        /// <summary>The unit direction from A to B.</summary>
        public Vector2 Direction => (B - A) / (B - A).magnitude;
    }
}
