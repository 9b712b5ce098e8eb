/*
 * Keeps parallel per-cell arrays for a rectangular window of cells, all indexed row by row as z *
 * Width + x. Reset must run before any cell is touched, since every array starts empty; it sets
 * the window and either grows all arrays together or clears the first CellCount entries of each.
 * SetCell is the only writer of log-odds and prior, and it caches the cell's state from
 * SurfaceEvidence using the grid's own prior weight. The kept, blocked, covered, wall and shown
 * flags are plain storage that callers set and read.
 */
using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How a cell counts toward a surface.
    /// </summary>
    public enum CellState : byte
    {
        /// <summary>
        /// Nothing decided about the cell yet.
        /// </summary>
        Unknown,
        /// <summary>
        /// Negative log-odds whose score, prior included, still does not exceed the occupied
        /// threshold.
        /// </summary>
        Carved,
        /// <summary>
        /// Score above SurfaceEvidence.OccupiedThreshold, whatever the sign of the log-odds.
        /// </summary>
        Occupied,
    }

    /// <summary>
    /// The per-cell evidence of a surface on a fixed window of cells: log-odds, prior, classification
    /// and display flags. The arrays are reused when a reset needs no more cells than before.
    /// </summary>
    public sealed class SurfaceGrid
    {
        private float[] logOdds = Array.Empty<float>();
        private bool[] prior = Array.Empty<bool>();
        private bool[] shown = Array.Empty<bool>();
        private bool[] kept = Array.Empty<bool>();
        private bool[] blocked = Array.Empty<bool>();
        private bool[] covered = Array.Empty<bool>();
        private bool[] wall = Array.Empty<bool>();
        private CellState[] states = Array.Empty<CellState>();
        private float priorWeight = SurfaceEvidence.PriorWeight;
        public SurfaceGrid() { }

        public int OriginX { get; private set; }
        public int OriginZ { get; private set; }
        public int Width { get; private set; }
        public int Depth { get; private set; }
        public int CellCount => Width * Depth;

        public void Reset(int originX, int originZ, int width, int depth,
            float cellPriorWeight = SurfaceEvidence.PriorWeight)
        {
            if (width <= 0 || depth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "A surface grid needs at least one cell.");
            }

            OriginX = originX;
            OriginZ = originZ;
            Width = width;
            Depth = depth;
            priorWeight = cellPriorWeight;

            int count = width * depth;
            // Only logOdds is checked because all arrays are always replaced together and keep
            // equal lengths; a 10 by 8 grid reset to 5 by 5 keeps its 80-entry arrays and clears
            // only the first 25.
            if (logOdds.Length < count)
            {
                logOdds = new float[count];
                prior = new bool[count];
                shown = new bool[count];
                kept = new bool[count];
                blocked = new bool[count];
                covered = new bool[count];
                wall = new bool[count];
                states = new CellState[count];
            }
            else
            {
                Array.Clear(logOdds, 0, count);
                Array.Clear(prior, 0, count);
                Array.Clear(shown, 0, count);
                Array.Clear(kept, 0, count);
                Array.Clear(blocked, 0, count);
                Array.Clear(covered, 0, count);
                Array.Clear(wall, 0, count);
                Array.Clear(states, 0, count);
            }
        }

        /// <summary>
        /// A state cached by SetCell keeps the weight in force when it was set, while ScoreAt
        /// always uses this value.
        /// </summary>
        public float PriorWeight => priorWeight;

        public bool Contains(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;
        /// <summary>
        /// Has no bounds check; call Contains first. With Width 10, cell (3, 2) is index 23.
        /// </summary>
        public int IndexOf(int x, int z) => z * Width + x;

        public void SetCell(int x, int z, float cellLogOdds, bool cellPrior)
        {
            int i = IndexOf(x, z);
            logOdds[i] = cellLogOdds;
            prior[i] = cellPrior;
            // Cached here so StateAt needs no recomputation.
            states[i] = SurfaceEvidence.Classify(cellLogOdds, cellPrior, priorWeight);
        }

        public CellState StateAt(int index) => states[index];
        public float ScoreAt(int index) => SurfaceEvidence.Score(logOdds[index], prior[index], priorWeight);
        public float LogOddsAt(int index) => logOdds[index];
        public bool HasPriorAt(int index) => prior[index];
        public bool WasKept(int index) => kept[index];
        public void SetKept(int index, bool value) => kept[index] = value;
        public bool IsBlocked(int index) => blocked[index];
        public void SetBlocked(int index, bool value) => blocked[index] = value;
        public bool IsCovered(int index) => covered[index];
        public void SetCovered(int index, bool value) => covered[index] = value;
        public bool IsWall(int index) => wall[index];
        public void SetWall(int index, bool value) => wall[index] = value;
        public bool IsShown(int index) => shown[index];
        public void SetShown(int index, bool value) => shown[index] = value;

        /// <summary>
        /// Cells are 0.05 wide and the origin counts cells, so OriginX -4 and x 1 give (-4 + 1 +
        /// 0.5) * 0.05 = -0.125.
        /// </summary>
        public Vector3 CellCenter(int x, int z, float height) =>
            new Vector3((OriginX + x + 0.5f) * 0.05f, height, (OriginZ + z + 0.5f) * 0.05f);
    }
}
