using System;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Decides which cells of a level grid are shown. A cell is kept by its evidence, with the kept
    /// flag of the last build as hysteresis, and shown unless it is blocked or a wall. Then one-cell
    /// gaps are closed, small enclosed holes are filled and small regions are dropped. The grid's
    /// one-cell padding ring always stays empty, as the contour tracer needs.
    /// </summary>
    internal sealed class SurfaceRegionFilter
    {
        private bool[] shown = Array.Empty<bool>();
        private bool[] seen = Array.Empty<bool>();
        /// <summary>
        /// The queue of a flood fill. After a fill, its first entries are the cells of the region.
        /// </summary>
        private int[] queue = Array.Empty<int>();

        public void Apply(SurfaceGrid grid, SurfaceFilterSettings settings)
        {
            int width = grid.Width;
            int depth = grid.Depth;
            int count = grid.CellCount;
            // The arrays only grow.
            if (shown.Length < count)
            {
                shown = new bool[count];
                seen = new bool[count];
                queue = new int[count];
            }

            for (int z = 0; z < depth; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = grid.IndexOf(x, z);
                    bool keep = SurfaceEvidence.Keeps(grid.LogOddsAt(i), grid.HasPriorAt(i), grid.PriorWeight,
                        grid.WasKept(i));
                    grid.SetKept(i, keep);
                    shown[i] = keep && !IsCut(grid, i) && !OnRing(x, z, width, depth);
                }
            }

            CloseGaps(grid);
            FillHoles(grid, settings);
            DropSmall(grid, settings.MinRegionCells);

            for (int i = 0; i < count; i++)
            {
                grid.SetShown(i, shown[i]);
            }
        }

        private static bool IsCut(SurfaceGrid grid, int i) => grid.IsBlocked(i) || grid.IsWall(i);

        private static bool OnRing(int x, int z, int width, int depth) =>
            x == 0 || z == 0 || x == width - 1 || z == depth - 1;

        /// <summary>
        /// Shows a cell between two shown cells on either side, left and right or front and back.
        /// The test reads the cells as they were before this pass, so closing does not spread.
        /// </summary>
        private void CloseGaps(SurfaceGrid grid)
        {
            int width = grid.Width;
            Array.Clear(seen, 0, grid.CellCount);
            for (int z = 1; z < grid.Depth - 1; z++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int i = grid.IndexOf(x, z);
                    seen[i] = !shown[i] && !IsCut(grid, i) &&
                              ((shown[i - 1] && shown[i + 1]) || (shown[i - width] && shown[i + width]));
                }
            }

            for (int i = 0; i < grid.CellCount; i++)
            {
                shown[i] |= seen[i];
            }
        }

        /// <summary>
        /// Fills the holes: regions of hidden, uncut cells that the outside cannot reach without
        /// crossing a shown or cut cell. Cut cells are never filled, so a hole round an obstacle
        /// stays.
        /// </summary>
        private void FillHoles(SurfaceGrid grid, SurfaceFilterSettings settings)
        {
            int width = grid.Width;
            int depth = grid.Depth;
            Array.Clear(seen, 0, grid.CellCount);

            // Everything reachable from the ring is outside.
            int tail = 0;
            for (int z = 0; z < depth; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = grid.IndexOf(x, z);
                    if (OnRing(x, z, width, depth))
                    {
                        seen[i] = true;
                        queue[tail++] = i;
                    }
                }
            }

            Flood(grid, 0, tail, false);

            for (int i = 0; i < grid.CellCount; i++)
            {
                if (seen[i] || shown[i] || IsCut(grid, i))
                {
                    continue;
                }

                seen[i] = true;
                queue[0] = i;
                int size = Flood(grid, 0, 1, false);
                bool covered = settings.FillCovered;
                for (int k = 0; k < size && covered; k++)
                {
                    covered = grid.IsCovered(queue[k]);
                }

                if (size <= settings.MaxHoleCells || covered)
                {
                    for (int k = 0; k < size; k++)
                    {
                        shown[queue[k]] = true;
                    }
                }
            }
        }

        /// <summary>Hides the shown regions with fewer cells than the minimum.</summary>
        private void DropSmall(SurfaceGrid grid, int minCells)
        {
            Array.Clear(seen, 0, grid.CellCount);
            for (int i = 0; i < grid.CellCount; i++)
            {
                if (seen[i] || !shown[i])
                {
                    continue;
                }

                seen[i] = true;
                queue[0] = i;
                int size = Flood(grid, 0, 1, true);
                if (size < minCells)
                {
                    for (int k = 0; k < size; k++)
                    {
                        shown[queue[k]] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Spreads from the queued cells to their four neighbours: shown cells when
        /// <paramref name="overShown"/>, else hidden cells that are not cut. Returns the queue length,
        /// the number of cells reached.
        /// </summary>
        private int Flood(SurfaceGrid grid, int head, int tail, bool overShown)
        {
            int width = grid.Width;
            int count = grid.CellCount;
            while (head < tail)
            {
                int i = queue[head++];
                int x = i % width;
                for (int side = 0; side < 4; side++)
                {
                    int next = side switch
                    {
                        0 => x > 0 ? i - 1 : -1,
                        1 => x < width - 1 ? i + 1 : -1,
                        2 => i - width,
                        _ => i + width,
                    };
                    if (next < 0 || next >= count || seen[next] ||
                        (overShown ? !shown[next] : shown[next] || IsCut(grid, next)))
                    {
                        continue;
                    }

                    seen[next] = true;
                    queue[tail++] = next;
                }
            }

            return tail;
        }
    }
}
