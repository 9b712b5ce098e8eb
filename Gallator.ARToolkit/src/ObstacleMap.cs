using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Per-cell evidence of things standing on the floor: a weight that sightings raise and
    /// rays passing through lower, and the highest point seen. A cell blocks once its weight
    /// reaches <see cref="BlockWeight"/>. Kept in the same 32 by 32 chunks as the levels.
    /// </summary>
    internal sealed class ObstacleMap
    {
        /// <summary>About two frames of sightings make a cell block.</summary>
        const float BlockWeight = 2f;
        public const float MaxWeight = 5f;
        /// <summary>What a weak cell loses on each decay pass.</summary>
        const float DecayStep = 0.5f;

        sealed class Chunk
        {
            public readonly float[] Weight = new float[SurfaceChunk.CellCount];
            public readonly float[] Top = new float[SurfaceChunk.CellCount];
        }

        readonly Dictionary<Vector2Int, Chunk> chunks = new Dictionary<Vector2Int, Chunk>();
        readonly List<Vector2Int> emptied = new List<Vector2Int>();

        /// <summary>Goes up whenever the set of blocking cells changes.</summary>
        public int Version { get; private set; }

        public void Clear()
        {
            chunks.Clear();
            Version++;
        }

        /// <summary>
        /// A sighting at the given height. A zero weight only raises the top, for repeat
        /// sightings within one frame.
        /// </summary>
        public void Add(Vector2Int cell, float top, float weight)
        {
            Vector2Int key = SurfaceChunk.ChunkOf(cell);
            if (!chunks.TryGetValue(key, out Chunk chunk))
            {
                chunk = new Chunk();
                chunks.Add(key, chunk);
            }
            int i = SurfaceChunk.LocalIndex(cell, key);
            float before = chunk.Weight[i];
            chunk.Top[i] = before > 0f ? Mathf.Max(chunk.Top[i], top) : top;
            chunk.Weight[i] = Mathf.Min(before + weight, MaxWeight);
            if (before < BlockWeight && chunk.Weight[i] >= BlockWeight) Version++;
        }

        /// <summary>A ray passed through the cell at this height; lowers it when its top stands higher.</summary>
        public void Carve(Vector2Int cell, float height, float weight)
        {
            Vector2Int key = SurfaceChunk.ChunkOf(cell);
            if (!chunks.TryGetValue(key, out Chunk chunk)) return;
            int i = SurfaceChunk.LocalIndex(cell, key);
            float before = chunk.Weight[i];
            if (before <= 0f || chunk.Top[i] <= height) return;
            chunk.Weight[i] = Mathf.Max(before - weight, 0f);
            if (before >= BlockWeight && chunk.Weight[i] < BlockWeight) Version++;
        }

        /// <summary>Lowers the cells that do not block yet, and drops chunks left empty.</summary>
        public void DecayWeak()
        {
            emptied.Clear();
            foreach (KeyValuePair<Vector2Int, Chunk> pair in chunks)
            {
                float[] weight = pair.Value.Weight;
                bool any = false;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (weight[i] < BlockWeight) weight[i] = Mathf.Max(weight[i] - DecayStep, 0f);
                    any |= weight[i] > 0f;
                }
                if (!any) emptied.Add(pair.Key);
            }
            foreach (Vector2Int key in emptied) chunks.Remove(key);
        }

        /// <summary>The rectangle of blocking cells, in absolute cells, both ends included.</summary>
        public bool TryGetBounds(out Vector2Int min, out Vector2Int max)
        {
            min = new Vector2Int(int.MaxValue, int.MaxValue);
            max = new Vector2Int(int.MinValue, int.MinValue);
            bool any = false;
            foreach (KeyValuePair<Vector2Int, Chunk> pair in chunks)
            {
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (pair.Value.Weight[i] < BlockWeight) continue;
                    Vector2Int cell = CellAt(pair.Key, i);
                    min = Vector2Int.Min(min, cell);
                    max = Vector2Int.Max(max, cell);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>Writes every blocking cell inside the grid, as depth evidence.</summary>
        public void CopyTo(ObstacleGrid grid)
        {
            foreach (KeyValuePair<Vector2Int, Chunk> pair in chunks)
            {
                Chunk chunk = pair.Value;
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (chunk.Weight[i] < BlockWeight) continue;
                    Vector2Int cell = CellAt(pair.Key, i);
                    int x = cell.x - grid.OriginX;
                    int z = cell.y - grid.OriginZ;
                    if (grid.Contains(x, z)) grid.Set(grid.IndexOf(x, z), chunk.Top[i], chunk.Weight[i], -1);
                }
            }
        }

        /// <summary>Cuts the blocking cells out of a surface grid.</summary>
        public void MarkBlocked(SurfaceGrid grid)
        {
            foreach (KeyValuePair<Vector2Int, Chunk> pair in chunks)
            {
                for (int i = 0; i < SurfaceChunk.CellCount; i++)
                {
                    if (pair.Value.Weight[i] < BlockWeight) continue;
                    Vector2Int cell = CellAt(pair.Key, i);
                    int x = cell.x - grid.OriginX;
                    int z = cell.y - grid.OriginZ;
                    if (grid.Contains(x, z)) grid.SetBlocked(grid.IndexOf(x, z), true);
                }
            }
        }

        static Vector2Int CellAt(Vector2Int key, int index)
        {
            return new Vector2Int(key.x * SurfaceChunk.Size + index % SurfaceChunk.Size,
                key.y * SurfaceChunk.Size + index / SurfaceChunk.Size);
        }
    }
}
