using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How one level is analysed.
    /// </summary>
    public readonly struct SurfaceBuildSettings
    {
        /// <summary>
        /// hasRoomYaw defaults to true, so a caller passing only isFloor and roomYaw declares the
        /// yaw known. Pass false to mark RoomYaw as not set.
        /// </summary>
        public SurfaceBuildSettings(bool isFloor, float roomYaw,
            bool hasRoomYaw = true, bool settle = false)
        {
            IsFloor = isFloor;
            RoomYaw = roomYaw;
            HasRoomYaw = hasRoomYaw;
            Settle = settle;
        }

        /// <summary>
        /// Whether the level being built is the floor.
        /// </summary>
        public bool IsFloor { get; }
        public float RoomYaw { get; }
        public bool HasRoomYaw { get; }

        public bool Settle { get; }
        public float Tolerance
        {
            // Wider on the floor than on other levels.
            get { return IsFloor ? 0.04f : 0.03f; }
        }
    }
}
