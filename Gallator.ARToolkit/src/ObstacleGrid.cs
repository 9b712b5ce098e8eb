using System;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A flat window of cells that says, per cell, whether something stands there, how high
    /// it reaches, how sure that is, and which level put it there (-1 for depth evidence).
    /// The arrays only grow; a reset clears the part in use.
    /// </summary>
    internal sealed class ObstacleGrid
    {
        bool[] blocked = Array.Empty<bool>();
        float[] tops = Array.Empty<float>();
        float[] weights = Array.Empty<float>();
        int[] levels = Array.Empty<int>();

        public int OriginX { get; private set; }
        public int OriginZ { get; private set; }
        public int Width { get; private set; }
        public int Depth { get; private set; }

        public void Reset(int originX, int originZ, int width, int depth)
        {
            OriginX = originX;
            OriginZ = originZ;
            Width = width;
            Depth = depth;
            int count = width * depth;
            if (blocked.Length < count)
            {
                blocked = new bool[count];
                tops = new float[count];
                weights = new float[count];
                levels = new int[count];
            }
            else
            {
                Array.Clear(blocked, 0, count);
                Array.Clear(tops, 0, count);
                Array.Clear(weights, 0, count);
            }
            Array.Fill(levels, -1, 0, count);
        }

        public bool Contains(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;
        /// <summary>Row-major, z as the row. No bounds check, so callers test Contains first.</summary>
        public int IndexOf(int x, int z) => z * Width + x;

        /// <summary>
        /// Blocks a cell. Set twice, the cell keeps the larger top and weight, and a level id
        /// replaces depth evidence.
        /// </summary>
        public void Set(int index, float top, float weight, int levelId)
        {
            if (!blocked[index] || top > tops[index]) tops[index] = top;
            weights[index] = blocked[index] ? Math.Max(weights[index], weight) : weight;
            if (levelId >= 0) levels[index] = levelId;
            blocked[index] = true;
        }

        public bool IsBlocked(int index) => blocked[index];
        public float TopAt(int index) => tops[index];
        public float WeightAt(int index) => weights[index];
        public int LevelAt(int index) => levels[index];
        public void Free(int index) => blocked[index] = false;
    }
}
