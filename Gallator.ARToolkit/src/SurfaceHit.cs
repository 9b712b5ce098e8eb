using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>The answer to aiming at a surface: where it is, what carries it, and whether it is blocked.</summary>
    public readonly struct SurfaceHit
    {
        /// <summary>
        /// Both flags default to false and are stored exactly as passed.
        /// </summary>
        public SurfaceHit(Pose pose, int levelId, bool blocked = false, bool behindWall = false)
        {
            Pose = pose;
            LevelId = levelId;
            Blocked = blocked;
            BehindWall = behindWall;
        }

        public Pose Pose { get; }

        /// <summary>The surface the aimed-at point lies on, by <see cref="SurfaceLevel.Id"/>, or -1 when it stands on nothing in the map.</summary>
        public int LevelId { get; }

        /// <summary>
        /// The aimed-at point lies where something blocks it.
        /// </summary>
        public bool Blocked { get; }

        /// <summary>The blocking reason, when there is one, is a wall.</summary>
        public bool BehindWall { get; }
    }
}
