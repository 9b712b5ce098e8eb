using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One surface of a scan: a floor, a counter, a shelf. Each keeps its own
    /// view of the world (<see cref="SurfaceChunk"/>) and is shown separately,
    /// so any of them can be hidden on its own.
    /// </summary>
    public sealed class SurfaceLevel
    {
        public const int ConfirmSamples = 30;
        /// <summary>
        /// How far from the seed height a measurement can sit and still count,
        /// in metres.
        /// </summary>
        public const float HeightWindow = 0.15f;
        /// <summary>
        /// How far a plane sample's height can sit off the level's height and
        /// still give the level its height, in metres.
        /// </summary>
        const float PlaneNear = 0.05f;
        /// <summary>The most cells a grid copy may cover.</summary>
        const int MaxGridCells = 1048576;
        /// <summary>Area of one cell, in square metres.</summary>
        const float CellArea = 0.05f * 0.05f;

        /// <summary>
        /// Passed to the classifier and to the grid on every copy. Changing it marks the level
        /// dirty.
        /// </summary>
        internal float PriorWeight { get; private set; } = SurfaceEvidence.PriorWeight;

        readonly Dictionary<Vector2Int, SurfaceChunk> chunks
            = new Dictionary<Vector2Int, SurfaceChunk>();

        /// <summary>
        /// Whether the grid read for this level is out of date.
        /// </summary>
        internal bool IsDirty { get; private set; } = true;

        /// <summary>Plane samples seen on this level, as (height, area).</summary>
        readonly List<Vector2> planeSamples = new List<Vector2>();

        /// <summary>Whether <see cref="priorCells"/> is up to date, see PlaneArea.</summary>
        bool priorCellsCounted = true;

        /// <summary>
        /// Set while several chunks are being computed, so their prior runs are
        /// rasterised into a scratch buffer rather than written into the prior
        /// the evidence counting is in the middle of reading. See
        /// <see cref="BeginPriors"/>.
        /// </summary>
        bool inPriorBatch;

        internal SurfaceLevel(int id, float seedHeight, int createdFrame = 0)
        {
            Id = id;
            SeedHeight = seedHeight;
            Height = seedHeight;
            CreatedFrame = createdFrame;
        }

        public int Id { get; }
        public float SeedHeight { get; }

        /// <summary>The surface height.</summary>
        public float Height { get; private set; }

        /// <summary>Area of the confirmed cells, in square metres.</summary>
        internal float ConfirmedArea { get { return confirmedCells * CellArea; } }
        /// <summary>
        /// Counts confirmed cells, not depth samples.
        /// </summary>
        public float SampleCount { get { return confirmedCells; } }

        /// <summary>Whether depth has confirmed this level's height.</summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// The smoothed height the level is drawn at, or <see cref="Height"/>
        /// while the lock holds none.
        /// </summary>
        internal float DrawnHeight
        {
            // Falls back to Height whenever the lock holds no value, so before the first lock the
            // drawn height follows Height exactly.
            get { return heightLock.HasValue ? heightLock.Value : Height; }
        }

        /// <summary>Area covered by prior cells, in square metres.</summary>
        internal float PlaneArea
        {
            get
            {
                // Counted lazily. Any change to Prior clears priorCellsCounted, and the next read
                // rescans every chunk.
                if (!priorCellsCounted)
                {
                    priorCells = CountPriorCells();
                    priorCellsCounted = true;
                }
                return priorCells * CellArea;
            }
        }

        /// <summary>
        /// The surface's own height, from the planes that cover it: the height
        /// of the largest plane sample within <see cref="PlaneNear"/> of the
        /// level's height, or null when there is none.
        /// </summary>
        internal float? PlaneHeight
        {
            get
            {
                float? height = null;
                float area = 0f;
                // The tolerance is tight, so a plane at another height does
                // not drag the level's height along.
                for (int i = 0; i < planeSamples.Count; i++)
                {
                    Vector2 sample = planeSamples[i];
                    // Strictly greater, so the first of two equal-area samples wins and a
                    // zero-area sample is never picked.
                    if (sample.y > area && Mathf.Abs(sample.x - Height) <= PlaneNear)
                    {
                        area = sample.y;
                        height = sample.x;
                    }
                }
                return height;
            }
        }

        /// <summary>
        /// Classifies a cell from its evidence and whether a prior covers it.
        /// </summary>
        public CellState GetState(Vector2Int cell)
        {
            // No chunk means no evidence and no prior, so the cell is Unknown rather than free.
            if (!TryGetCell(cell, out SurfaceChunk chunk, out int index)) return CellState.Unknown;
            return SurfaceEvidence.Classify(chunk.LogOdds[index], chunk.Prior[index], PriorWeight);
        }

        /// <summary>
        /// Raw evidence for a cell.
        /// </summary>
        public float GetLogOdds(Vector2Int cell)
        {
            // Returns 0 both for a cell with no chunk and for an untouched cell, so 0 does not
            // show whether the cell was ever voted on.
            return TryGetCell(cell, out SurfaceChunk chunk, out int index) ? chunk.LogOdds[index] : 0f;
        }

        /// <summary>
        /// Whether a prior covers this cell, however the vote went.
        /// </summary>
        public bool HasPrior(Vector2Int cell)
        {
            return TryGetCell(cell, out SurfaceChunk chunk, out int index) && chunk.Prior[index];
        }

        /// <summary>What the empty-surface overlay draws.</summary>
        public bool IsShown(Vector2Int cell)
        {
            return TryGetCell(cell, out SurfaceChunk chunk, out int index) && chunk.Shown[index];
        }

        #region Update from the session

        internal void MarkDirty() { IsDirty = true; }
        internal void MarkClean() { IsDirty = false; }

        /// <summary>Smooths the drawn height, see <see cref="DrawnHeight"/>.</summary>
        HeightLock heightLock;

        internal void SetHeight(float height) { Height = height; }

        /// <summary>
        /// Marks the height as confirmed by depth.
        /// </summary>
        internal void ConfirmHeight()
        {
            HasDepthHeight = true;
            IsConfirmed = true;
        }

        /// <summary>
        /// Keeps the drawn height steady across fusion jitter. See
        /// <see cref="HeightLock"/>.
        /// </summary>
        internal bool UpdateDrawnHeight(float seconds)
        {
            // Uses PlaneHeight, which rescans every plane sample on each call.
            return heightLock.Update(Height, seconds, PlaneHeight, IsFloor);
        }

        /// <summary>Meet a pending height change now.</summary>
        internal void HurryDrawnHeight() { heightLock.Hurry(); }

        /// <summary>
        /// Whether this level is the floor.
        /// </summary>
        internal bool IsFloor { get; set; }

        /// <summary>
        /// Weight given to prior cells when a cell is classified.
        /// </summary>
        internal void SetPriorWeight(float weight)
        {
            // Approximately keeps tiny float changes from marking the level dirty and forcing a
            // rebuild.
            if (!Mathf.Approximately(PriorWeight, weight))
            {
                PriorWeight = weight;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Whether this level is held back from use, see <see cref="IsUsable"/>.
        /// </summary>
        internal bool IsSuppressed { get; private set; }
        internal void SetSuppressed(bool value)
        {
            if (IsSuppressed != value)
            {
                IsSuppressed = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Whether this level is a ghost surface that cannot be solid.
        /// Kept apart from <see cref="IsSuppressed"/>.
        /// </summary>
        internal bool IsGhost { get; private set; }
        internal bool IsUsable { get { return !IsSuppressed && !IsGhost; } }
        internal void SetGhost(bool value)
        {
            if (IsGhost != value)
            {
                IsGhost = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Whether depth has confirmed this level's height, see
        /// <see cref="ConfirmHeight"/>.
        /// </summary>
        internal bool HasDepthHeight { get; private set; }
        internal int PlaneDisagreement { get; set; }
        /// <summary>Weighted sightings of this level, decayed by DecaySeen.</summary>
        internal float SeenCells { get; private set; }
        /// <summary>The part of the sightings that went through a solid cell.</summary>
        internal float ThroughCells { get; private set; }
        /// <summary>The frame this level was created in.</summary>
        internal int CreatedFrame { get; }

        /// <summary>
        /// Counts one weighted sighting of this level.
        /// </summary>
        internal void NoteSeen(bool throughSolidCell, float weight)
        {
            // With non-negative weights ThroughCells never exceeds SeenCells, and DecaySeen scales
            // both alike, so their ratio survives decay.
            SeenCells += weight;
            if (throughSolidCell) ThroughCells += weight;
        }

        internal void DecaySeen(float factor)
        {
            SeenCells *= factor;
            ThroughCells *= factor;
        }

        /// <summary>
        /// Adds a hit or a miss to a cell's evidence.
        /// </summary>
        internal void ApplyVote(Vector2Int cell, bool hit, float weight)
        {
            // Any vote, a miss included, creates the chunk. So misses widen the chunk bounds that
            // CopyTo sizes the grid from.
            Vector2Int key = SurfaceChunk.ChunkOf(cell);
            SurfaceChunk chunk = GetOrCreateChunk(key);
            int index = SurfaceChunk.LocalIndex(cell, key);

            float before = chunk.LogOdds[index];
            float after = hit
                ? SurfaceEvidence.AddHit(before, weight)
                : SurfaceEvidence.AddMiss(before, weight);
            chunk.LogOdds[index] = after;
            // Keeps confirmedCells current on every vote so ConfirmedArea and SampleCount need no
            // scan.
            CountConfirmed(before, after);
            IsDirty = true;
        }

        /// <summary>
        /// Resets the evidence of prior cells that were voted below zero, so
        /// the carving does not outlast the prior.
        /// </summary>
        internal void ForgiveCarvedPriors()
        {
            foreach (SurfaceChunk chunk in chunks.Values)
            {
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    // Prior cells only get a reset to zero. confirmedCells needs no update,
                    // because both the old negative value and 0 are below the 0.4 threshold.
                    if (chunk.Prior[i] && chunk.LogOdds[i] < 0f)
                    {
                        chunk.LogOdds[i] = 0f;
                        IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Counts one confirmed cell going in or coming out, whichever this is.
        /// </summary>
        void CountConfirmed(float before, float after)
        {
            // 0.4 is the confirmation threshold. It must match CountConfirmedCells and
            // MarkCovered, or the incremental count drifts from a full recount.
            bool was = before >= SurfaceEvidence.ConfirmedLogOdds;
            bool now = after >= SurfaceEvidence.ConfirmedLogOdds;
            if (was != now) confirmedCells += now ? 1 : -1;
        }

        /// <summary>The count CountConfirmed keeps to date.</summary>
        int confirmedCells;

        int CountConfirmedCells()
        {
            int count = 0;
            foreach (SurfaceChunk chunk in chunks.Values)
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                    if (chunk.LogOdds[i] >= SurfaceEvidence.ConfirmedLogOdds) count++;
            return count;
        }

        /// <summary>The number last counted, held while the level is unchanged.</summary>
        int priorCells;

        /// <summary>Counts the prior cells.</summary>
        int CountPriorCells()
        {
            int count = 0;
            foreach (SurfaceChunk chunk in chunks.Values)
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                    if (chunk.Prior[i]) count++;
            return count;
        }

        internal void AddPlaneSample(float height, float area)
        {
            planeSamples.Add(new Vector2(height, area));
        }

        /// <summary>
        /// Finds the rectangle of cells the level's chunks cover.
        /// </summary>
        internal bool TryGetCellBounds(out Vector2Int min, out Vector2Int max)
        {
            if (!TryGetChunkBounds(out min, out max)) return false;
            // Chunk keys scale to cells, and max is widened to the chunk's last cell. Keys (-1,0)
            // to (2,1) give cells (-32,0) to (95,63).
            min *= SurfaceChunk.Size;
            max = max * SurfaceChunk.Size + Vector2Int.one * (SurfaceChunk.Size - 1);
            return true;
        }

        /// <summary>
        /// Resets the grid to the level's chunk bounds and copies every cell
        /// onto it. False when there is nothing to copy or the area is too
        /// large.
        /// </summary>
        internal bool CopyTo(SurfaceGrid grid)
        {
            if (!TryGetChunkBounds(out Vector2Int min, out Vector2Int max)) return false;

            // One cell of padding on each side.
            int width = (max.x - min.x + 1) * SurfaceChunk.Size + 2;
            int depth = (max.y - min.y + 1) * SurfaceChunk.Size + 2;
            long cells = (long)width * depth;
            if (cells > MaxGridCells)
            {
                // Warns once per level. The flag is never cleared, so later refusals are silent.
                if (!warnedTooLarge)
                {
                    warnedTooLarge = true;
                    Debug.LogWarning(
                        "[Gallator AR Toolkit] A scanned surface is too spread out to draw. " +
                        "Reset the scan.");
                }
                return false;
            }

            // The origin sits one cell before the first chunk cell, so chunk cells start at grid
            // index 1 and the padding ring stays empty.
            grid.Reset(
                min.x * SurfaceChunk.Size - 1,
                min.y * SurfaceChunk.Size - 1,
                width,
                depth,
                PriorWeight);

            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in chunks)
            {
                SurfaceChunk chunk = pair.Value;
                int originX = pair.Key.x * SurfaceChunk.Size - grid.OriginX;
                int originZ = pair.Key.y * SurfaceChunk.Size - grid.OriginZ;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    int x = originX + i % SurfaceChunk.Size;
                    int z = originZ + i / SurfaceChunk.Size;
                    // The index is taken once and used for the shown and kept flags. Padding
                    // guarantees every chunk cell lies inside the grid.
                    int flat = grid.IndexOf(x, z);
                    grid.SetCell(x, z, chunk.LogOdds[i], chunk.Prior[i]);
                    grid.SetShown(flat, chunk.Shown[i]);
                    grid.SetKept(flat, chunk.Kept[i]);
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the overlay's last decision, per cell, and the area it shows.
        /// </summary>
        internal void StoreShown(SurfaceGrid grid)
        {
            int count = 0;
            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in chunks)
            {
                SurfaceChunk chunk = pair.Value;
                int originX = pair.Key.x * SurfaceChunk.Size - grid.OriginX;
                int originZ = pair.Key.y * SurfaceChunk.Size - grid.OriginZ;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    int x = originX + i % SurfaceChunk.Size;
                    int z = originZ + i / SurfaceChunk.Size;
                    // The grid may not cover every chunk, for example one created after the grid
                    // was built. Cells outside it are stored as not shown and not kept, and the 0
                    // index is never read for them.
                    bool inside = grid.Contains(x, z);
                    int flat = inside ? grid.IndexOf(x, z) : 0;
                    bool shown = inside && grid.IsShown(flat);
                    chunk.Shown[i] = shown;
                    chunk.Kept[i] = inside && grid.WasKept(flat);
                    if (shown) count++;
                }
            }
            // Each cell is 0.0025 m², so 400 shown cells make 1 m².
            ShownArea = count * CellArea;
        }

        /// <summary>
        /// Area the overlay is drawing, in square metres.
        /// </summary>
        public float ShownArea { get; private set; }

        /// <summary>
        /// Marks the floor grid's cells this level shows or has confirmed as
        /// covered, and, when it blocks, the shown ones as blocked.
        /// </summary>
        internal void MarkCovered(SurfaceGrid floorGrid, bool blocks)
        {
            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in chunks)
            {
                SurfaceChunk chunk = pair.Value;
                int originX = pair.Key.x * SurfaceChunk.Size - floorGrid.OriginX;
                int originZ = pair.Key.y * SurfaceChunk.Size - floorGrid.OriginZ;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    // A cell counts if it is shown or confirmed (log-odds at or above 0.4). Only
                    // shown cells can block.
                    if (!chunk.Shown[i] && chunk.LogOdds[i] < SurfaceEvidence.ConfirmedLogOdds) continue;
                    int x = originX + i % SurfaceChunk.Size;
                    int z = originZ + i / SurfaceChunk.Size;
                    if (!floorGrid.Contains(x, z)) continue;
                    int flat = floorGrid.IndexOf(x, z);
                    floorGrid.SetCovered(flat, true);
                    if (blocks && chunk.Shown[i]) floorGrid.SetBlocked(flat, true);
                }
            }
        }

        /// <summary>
        /// Marks the shown cells as obstacles at the drawn height.
        /// </summary>
        internal void MarkObstacle(ObstacleGrid grid)
        {
            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in chunks)
            {
                SurfaceChunk chunk = pair.Value;
                int originX = pair.Key.x * SurfaceChunk.Size - grid.OriginX;
                int originZ = pair.Key.y * SurfaceChunk.Size - grid.OriginZ;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (!chunk.Shown[i]) continue;
                    int x = originX + i % SurfaceChunk.Size;
                    int z = originZ + i / SurfaceChunk.Size;
                    if (grid.Contains(x, z))
                        grid.Set(grid.IndexOf(x, z), DrawnHeight, 1f, Id);
                }
            }
        }

        /// <summary>
        /// Frees blocked obstacle cells under the shown cells whose top does
        /// not rise more than the tolerance above the drawn height.
        /// </summary>
        internal void FreeObstaclesOn(ObstacleGrid grid, float tolerance)
        {
            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in chunks)
            {
                SurfaceChunk chunk = pair.Value;
                int originX = pair.Key.x * SurfaceChunk.Size - grid.OriginX;
                int originZ = pair.Key.y * SurfaceChunk.Size - grid.OriginZ;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (!chunk.Shown[i]) continue;
                    int x = originX + i % SurfaceChunk.Size;
                    int z = originZ + i / SurfaceChunk.Size;
                    if (!grid.Contains(x, z)) continue;
                    int flat = grid.IndexOf(x, z);
                    // Written as !(top > limit) rather than top <= limit so that a NaN top also
                    // counts as not rising and the cell is freed.
                    if (grid.IsBlocked(flat) && !(grid.TopAt(flat) > DrawnHeight + tolerance))
                        grid.Free(flat);
                }
            }
        }

        /// <summary>Hides every cell of this level.</summary>
        internal void HideAll()
        {
            foreach (SurfaceChunk chunk in chunks.Values) Array.Clear(chunk.Shown, 0, chunk.Shown.Length);
            ShownArea = 0f;
        }
        #endregion

        #region Chunk storage

        /// <summary>
        /// Starts a batch of prior runs, see <see cref="SetPriorRun"/>.
        /// </summary>
        internal void BeginPriors()
        {
            // Plane samples are cleared too, so the batch re-supplies them along with the runs.
            // Chunks created during the batch start with an all-false PriorNext, so only runs from
            // this batch end up in the prior.
            inPriorBatch = true;
            planeSamples.Clear();
            foreach (SurfaceChunk chunk in chunks.Values) Array.Clear(chunk.PriorNext, 0, SurfaceChunk.CellCount);
        }

        /// <summary>Publishes the rows rasterised since <see cref="BeginPriors"/>.</summary>
        internal void EndPriors()
        {
            if (!inPriorBatch) return;
            inPriorBatch = false;

            // Only a change is published, so an unchanged prior does not mark
            // the surface dirty.
            foreach (SurfaceChunk chunk in chunks.Values)
            {
                bool changed = false;
                // Stops at the first differing cell. Unchanged chunks keep their Prior, stay clean
                // and leave the cached prior count valid.
                for (int i = 0; i < SurfaceChunk.CellCount && !changed; i++)
                    changed = chunk.Prior[i] != chunk.PriorNext[i];
                if (!changed) continue;
                Array.Copy(chunk.PriorNext, chunk.Prior, SurfaceChunk.CellCount);
                IsDirty = true;
                priorCellsCounted = false;
            }
        }

        /// <summary>
        /// Writes one row's prior cells to the chunks that row crosses, from the
        /// first cell to the last.
        /// </summary>
        /// <returns>The number of cells written.</returns>
        internal int SetPriorRun(int row, int firstX, int lastX)
        {
            // The shift floors toward negative infinity, so negative rows land in the right chunk.
            // Row -1 gives key -1 and localRow (-1 + 32) * 32 = 992, the start of that chunk's
            // last row.
            int key = row >> SurfaceChunk.Shift;
            int localRow = (row - (key << SurfaceChunk.Shift)) * SurfaceChunk.Size;
            // Visits every chunk column the run touches. firstX -3 and lastX 40 visit chunks -1, 0
            // and 1. A chunk is created even if the run only grazes it.
            for (int chunkX = firstX >> SurfaceChunk.Shift; chunkX <= lastX >> SurfaceChunk.Shift; chunkX++)
            {
                SurfaceChunk chunk = GetOrCreateChunk(new Vector2Int(chunkX, key));
                bool[] priors = inPriorBatch ? chunk.PriorNext : chunk.Prior;
                int origin = chunkX << SurfaceChunk.Shift;
                // Clamps the run to this chunk's 32 columns, in local coordinates. In chunk 1
                // (origin 32) the run above writes local 0 to 8.
                int from = Mathf.Max(firstX, origin) - origin;
                int to = Mathf.Min(lastX, origin + SurfaceChunk.Size - 1) - origin;
                for (int x = from; x <= to; x++) priors[localRow + x] = true;
            }
            // Outside a batch the run goes straight into Prior, so the grid and the prior count
            // are stale at once. Inside a batch EndPriors handles both.
            if (!inPriorBatch) { IsDirty = true; priorCellsCounted = false; }

            // The run length over all chunks, not per chunk. Expects firstX <= lastX.
            return lastX - firstX + 1;
        }

        bool warnedTooLarge;

        /// <summary>Wipes the level's priors.</summary>
        internal void ClearPriors()
        {
            planeSamples.Clear();
            foreach (SurfaceChunk chunk in chunks.Values) Array.Clear(chunk.Prior, 0, chunk.Prior.Length);
            // Clearing sets the count to zero directly, so no rescan is needed. The level is dirty
            // only if there were chunks to clear.
            priorCells = 0;
            priorCellsCounted = true;
            IsDirty |= chunks.Count > 0;
        }

        /// <summary>
        /// Merges another surface's evidence into this one. Where both vote on a
        /// cell, the stronger count wins.
        /// </summary>
        internal void Absorb(SurfaceLevel other)
        {
            foreach (KeyValuePair<Vector2Int, SurfaceChunk> pair in other.chunks)
            {
                SurfaceChunk chunk = GetOrCreateChunk(pair.Key);
                SurfaceChunk theirs = pair.Value;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    // Takes the larger log-odds rather than the sum, so merging the same evidence
                    // twice does not double it.
                    chunk.LogOdds[i] = Mathf.Max(chunk.LogOdds[i], theirs.LogOdds[i]);
                    chunk.Prior[i] |= theirs.Prior[i];
                    chunk.PriorNext[i] |= theirs.PriorNext[i];
                    chunk.Shown[i] |= theirs.Shown[i];
                    chunk.Kept[i] |= theirs.Kept[i];
                }
            }
            // Samples are appended, so PlaneHeight picks the largest nearby plane across both
            // levels.
            planeSamples.AddRange(other.planeSamples);
            // After a max-merge the count cannot be adjusted per cell, so it is recounted in full.
            confirmedCells = CountConfirmedCells();
            priorCellsCounted = false;
            IsConfirmed |= other.IsConfirmed;
            HasDepthHeight |= other.HasDepthHeight;
            SeenCells += other.SeenCells;
            ThroughCells += other.ThroughCells;
            IsDirty = true;
        }

        /// <summary>
        /// With no chunks the outputs stay at int.MaxValue and int.MinValue and must not be used.
        /// Callers check the result first.
        /// </summary>
        bool TryGetChunkBounds(out Vector2Int min, out Vector2Int max)
        {
            min = new Vector2Int(int.MaxValue, int.MaxValue);
            max = new Vector2Int(int.MinValue, int.MinValue);
            foreach (Vector2Int key in chunks.Keys)
            {
                min = Vector2Int.Min(min, key);
                max = Vector2Int.Max(max, key);
            }
            return chunks.Count > 0;
        }

        bool TryGetCell(Vector2Int cell, out SurfaceChunk chunk, out int index)
        {
            Vector2Int key = SurfaceChunk.ChunkOf(cell);
            index = SurfaceChunk.LocalIndex(cell, key);
            return chunks.TryGetValue(key, out chunk);
        }

        SurfaceChunk GetOrCreateChunk(Vector2Int key)
        {
            if (!chunks.TryGetValue(key, out SurfaceChunk chunk))
            {
                chunk = new SurfaceChunk();
                chunks.Add(key, chunk);
            }
            return chunk;
        }
        #endregion
    }

    /// <summary>
    /// One 32 by 32 block of a surface's evidence. A level keeps its chunks in
    /// a dictionary rather than a fixed rectangle.
    /// </summary>
    sealed class SurfaceChunk
    {
        public const int Shift = 5;
        /// <summary>
        /// 32 cells a side, 1024 per chunk. Shift and Size must change together.
        /// </summary>
        public const int Size = 1 << Shift;
        public const int CellCount = Size * Size;

        public static Vector2Int ChunkOf(Vector2Int cell)
        {
            // Arithmetic shift floors, so cell -1 is in chunk -1 and cell 31 in chunk 0.
            return new Vector2Int(cell.x >> Shift, cell.y >> Shift);
        }

        public static int LocalIndex(Vector2Int cell, Vector2Int chunk)
        {
            // Row-major with y as the row. Cell (-1,5) in chunk (-1,0) gives 5 * 32 + 31 = 191,
            // always within 0 to 1023 when chunk is ChunkOf(cell).
            return (cell.y - (chunk.y << Shift)) * Size + (cell.x - (chunk.x << Shift));
        }

        public readonly float[] LogOdds = new float[CellCount];
        public readonly bool[] Prior = new bool[CellCount];
        /// <summary>
        /// The same prior, written by the build that is forming. A level has
        /// more than one chunk and a row's prior run crosses them, so the run
        /// is rasterised into this buffer and published in one go.
        /// </summary>
        public readonly bool[] PriorNext = new bool[CellCount];
        public readonly bool[] Shown = new bool[CellCount];
        /// <summary>
        /// Whether the overlay's rule kept this cell on the last build, held
        /// per cell.
        /// </summary>
        public readonly bool[] Kept = new bool[CellCount];
    }
}
