namespace Gallator.ARToolkit
{
    /// <summary>
    /// Which (cell, height bin) pairs one frame has already seen, so each pair contributes
    /// once per frame. Open addressing with linear probing and a stamp per frame, so the
    /// array is never cleared.
    /// </summary>
    internal sealed class FrameCellSet
    {
        const int Slots = 1 << 14;
        const int Mask = Slots - 1;
        /// <summary>
        /// At most 12288 of the 16384 slots fill, so a probe always reaches a free slot and stops.
        /// </summary>
        const int MaxEntries = (Slots * 3) / 4;

        readonly long[] keys = new long[Slots];
        readonly int[] stamps = new int[Slots];
        int stamp = 1;
        int entries;

        public int Count => entries;

        public void NextFrame()
        {
            // Moving to a new stamp empties every slot at once, with no clearing.
            entries = 0;
            // 32-bit wrap would make an old stamp look like a current frame
            if (++stamp == int.MaxValue)
            {
                System.Array.Clear(stamps, 0, Slots);
                stamp = 1;
            }
        }

        /// <summary>True the first time this frame sees the pair; false for a repeat or a full table.</summary>
        public bool Add(int x, int z, int bin)
        {
            if (entries >= MaxEntries) return false;

            // 20 bits each for the two cell coordinates and the height bin
            long key = ((long)(x & 0xFFFFF) << 40) | ((long)(z & 0xFFFFF) << 20) | (bin & 0xFFFFF);
            // Keeps the top 14 bits of the product, one slot index. Coordinates are kept modulo
            // 2^20, so cells that far apart share a key.
            int index = (int)(unchecked((ulong)(key * -7046029254386353131L)) >> 50) & Mask;

            // A slot with an older stamp counts as empty.
            while (stamps[index] == stamp)
            {
                if (keys[index] == key) return false;
                index = (index + 1) & Mask;
            }

            stamps[index] = stamp;
            keys[index] = key;
            entries++;
            return true;
        }
    }
}
