using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How much of a container holds the poured material. <c>durationSeconds</c> is
    /// how long the whole container takes to go from empty to full.
    /// </summary>
    public static class FillLevel
    {
        /// <summary>Adds <c>maxLevel / durationSeconds</c> of the container per second.</summary>
        public static float Advance(float level, float maxLevel, float durationSeconds, float deltaSeconds)
        {
            // With no duration or no capacity the level cannot grow; it is only kept in range.
            if (durationSeconds <= 0f || maxLevel <= 0f)
            {
                return Clamp(level, maxLevel);
            }

            // With a maximum of 2, a duration of 10 s and a 0.5 s frame, the level rises by 0.1.
            return Clamp(level + maxLevel * deltaSeconds / durationSeconds, maxLevel);
        }

        /// <summary>The level held in <c>[0, maxLevel]</c>; a negative maximum counts as zero.</summary>
        public static float Clamp(float level, float maxLevel)
        {
            // A negative maximum collapses the range to zero, so the level becomes 0.
            return Mathf.Clamp(level, 0f, Mathf.Max(0f, maxLevel));
        }

        /// <summary>Converts a [0, 1] share of the container into a level.</summary>
        public static float FromFraction(float fraction, float maxLevel)
        {
            return Mathf.Clamp01(fraction) * Mathf.Max(0f, maxLevel);
        }

        /// <summary>The [0, 1] share of the container holding <c>level</c>.</summary>
        public static float Fraction(float level, float maxLevel)
        {
            // A zero or negative maximum gives 0 rather than dividing by it.
            return maxLevel <= 0f ? 0f : Mathf.Clamp01(level / maxLevel);
        }
    }

    /// <summary>
    /// A floor area as loops in the floor's own local space (x along the width,
    /// z along the length, metres around the site's pivot). The first loop is the
    /// outside edge, any others are holes.
    /// </summary>
    public sealed class FillArea
    {
        private readonly List<List<Vector2>> loops;

        private FillArea(List<List<Vector2>> areaLoops)
        {
            loops = areaLoops;
            // These start inverted so the first point sets both corners. With no loops, Rect.zero
            // is used instead.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (List<Vector2> loop in loops)
            {
                foreach (Vector2 point in loop)
                {
                    min = Vector2.Min(min, point);
                    max = Vector2.Max(max, point);
                }
            }

            Bounds = loops.Count > 0 ? Rect.MinMaxRect(min.x, min.y, max.x, max.y) : Rect.zero;
        }

        /// <summary>Every loop, first the outside edge, the rest the holes.</summary>
        public IReadOnlyList<List<Vector2>> Loops => loops;

        /// <summary>The floor's footprint around the site pivot.</summary>
        public Rect Bounds { get; }

        /// <summary>False for the flat rectangle the game builds; true for a walked floor.</summary>
        public bool IsScanned { get; private set; }

        /// <summary>Ground covered once holes are cut out (m²).</summary>
        public float Area => PolygonMath.Area(loops);

        /// <summary>True when the local <c>(x, z)</c> point is on the floor rather than in a hole.</summary>
        public bool Contains(Vector2 point)
        {
            return PolygonMath.Contains(loops, point);
        }

        /// <summary>A flat <c>size.x × size.y</c> metre rectangle centred on the site pivot.</summary>
        public static FillArea Rectangle(Vector2 size)
        {
            // Each side is at least 0.1 m. A size of (3, 0) yields a 3 × 0.1 m rectangle.
            Vector2 half = new Vector2(Mathf.Max(0.1f, size.x), Mathf.Max(0.1f, size.y)) * 0.5f;
            return new FillArea(new List<List<Vector2>>
            {
                new List<Vector2>
                {
                    new Vector2(-half.x, -half.y), new Vector2(half.x, -half.y),
                    new Vector2(half.x, half.y), new Vector2(-half.x, half.y)
                }
            });
        }

        /// <summary>
        /// Converts world <c>(x, z)</c> loops into <paramref name="root"/>'s own space,
        /// taking each point at the root's height.
        /// </summary>
        public static FillArea FromWorld(IReadOnlyList<List<Vector2>> worldLoops, Transform root)
        {
            List<List<Vector2>> local = new List<List<Vector2>>(worldLoops.Count);
            foreach (List<Vector2> loop in worldLoops)
            {
                List<Vector2> converted = new List<Vector2>(loop.Count);
                foreach (Vector2 point in loop)
                {
                    // Points are taken at the root's own height, so only x and z carry meaning.
                    // Without a root, world coordinates are kept as they are.
                    Vector3 inRoot = root != null
                        ? root.InverseTransformPoint(new Vector3(point.x, root.position.y, point.y))
                        : new Vector3(point.x, 0f, point.y);
                    converted.Add(new Vector2(inRoot.x, inRoot.z));
                }

                local.Add(converted);
            }

            return new FillArea(local) { IsScanned = true };
        }
    }

    /// <summary>
    /// The loose boxes a container holds once something is poured in, laid out in
    /// layers over a jittered grid of the area. The same seed always gives the same
    /// pile.
    /// </summary>
    public static class ObjectPile
    {
        /// <summary>The most boxes one container ever shows.</summary>
        public const int MaxCount = 1500;

        /// <summary>
        /// Fills <paramref name="output"/> (and optionally <paramref name="yaws"/>) and
        /// returns how many boxes were placed. <paramref name="level"/> is in metres;
        /// every full layer covers all cells, the top layer only its share of them.
        /// </summary>
        public static int Layout(FillArea area, float spacing, float layerHeight, float level,
            System.Func<Vector2, bool> blocked, int seed, List<Vector3> output,
            List<float> yaws = null, int maxCount = MaxCount)
        {
            output.Clear();
            yaws?.Clear();
            // Output is cleared first, so invalid input leaves the caller an empty pile.
            if (area == null || spacing <= 0f || layerHeight <= 0f || level <= 0f)
            {
                return 0;
            }

            List<Vector2> cells = Cells(area, spacing, blocked, seed);
            if (cells.Count == 0)
            {
                return 0;
            }

            // Every box draws three values in a fixed order. Raising the level only appends boxes,
            // and the ones already placed keep their positions.
            System.Random random = new System.Random(seed);
            float jitter = spacing * 0.2f;
            // With a level of 0.25 and a layer height of 0.1, whole is 2.5: two full layers, and
            // the top layer fills half the cells. With 100 cells that makes 250 boxes.
            float whole = level / layerHeight;
            int fullLayers = Mathf.FloorToInt(whole);
            int partial = Mathf.RoundToInt((whole - fullLayers) * cells.Count);
            // The loop runs to fullLayers inclusive so the partial top layer is placed. At a share
            // of 0 it adds nothing.
            for (int layer = 0; layer <= fullLayers; layer++)
            {
                // The partial layer takes the first cells of the shuffled list, so a rising level
                // scatters boxes instead of sweeping across.
                int onLayer = layer < fullLayers ? cells.Count : partial;
                for (int index = 0; index < onLayer; index++)
                {
                    // Capped boxes are dropped from the top layers, since lower layers are placed
                    // first.
                    if (output.Count >= maxCount)
                    {
                        return output.Count;
                    }

                    Vector2 cell = cells[index];
                    Vector2 offset = new Vector2(
                        ((float)random.NextDouble() * 2f - 1f) * jitter,
                        ((float)random.NextDouble() * 2f - 1f) * jitter);
                    // Y is the centre of the box's layer, so the bottom layer sits half a layer
                    // above the floor.
                    output.Add(new Vector3(cell.x + offset.x, (layer + 0.5f) * layerHeight, cell.y + offset.y));
                    yaws?.Add((float)random.NextDouble() * 360f);
                }
            }

            return output.Count;
        }

        /// <summary>Area cells on the spacing grid, shuffled so the trickle is not a sweep.</summary>
        internal static List<Vector2> Cells(FillArea area, float spacing, System.Func<Vector2, bool> blocked, int seed)
        {
            List<Vector2> cells = new List<Vector2>();
            Rect bounds = area.Bounds;
            // The grid starts half a spacing in, so cell centres sit inside the bounds.
            for (float x = bounds.xMin + spacing * 0.5f; x < bounds.xMax; x += spacing)
            {
                for (float z = bounds.yMin + spacing * 0.5f; z < bounds.yMax; z += spacing)
                {
                    Vector2 cell = new Vector2(x, z);
                    if (!area.Contains(cell))
                    {
                        continue;
                    }

                    if (blocked != null && blocked(cell))
                    {
                        continue;
                    }

                    cells.Add(cell);
                }
            }

            // The shuffle uses a seed derived from the caller's, so its stream differs from the
            // jitter stream in Layout while staying repeatable.
            System.Random random = new System.Random(seed ^ 0x5BD1E995);
            // Fisher–Yates shuffle: every ordering of the cells is equally likely.
            for (int index = cells.Count - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                Vector2 swap = cells[index];
                cells[index] = cells[other];
                cells[other] = swap;
            }

            return cells;
        }
    }

    /// <summary>
    /// The poured surface as one flat mesh covering the area. Y is never set here;
    /// the level component owns it.
    /// </summary>
    public static class FillSurface
    {
        /// <summary>Builds <paramref name="mesh"/> (created when <c>null</c>) for <paramref name="area"/>.</summary>
        public static Mesh Build(FillArea area, Mesh mesh = null)
        {
            // A mesh that is passed in is reused and cleared rather than replaced.
            mesh = mesh != null ? mesh : new Mesh { name = "Fill Surface" };

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Built at height 0, and the level component moves it.
            new PolygonFill().Trapezoids(area.Loops, 0f, vertices, triangles);

            mesh.Clear();
            // 16-bit indices reach only 65535 vertices, so large floors switch to 32-bit.
            mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
