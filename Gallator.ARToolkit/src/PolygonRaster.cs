/*
 * Turns polygons into grid cells of size cellSize. For each row it intersects the row's centre
 * line z = (row + 0.5) × cellSize with every edge, sorts the crossings, and pairs them into runs
 * of the cells whose centres fall between each pair. Each run goes to sink.AddRun(row, first,
 * last). The sink is a struct passed by ref, so whatever it records stays with the caller's copy.
 * The crossings list is caller-supplied scratch, cleared for every row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    // Fills polygons into a row sink: crossings that alternate in and out of
    // the polygon, once per cell row.
    internal static class PolygonRaster
    {
        // Scan-line fill for a polygon in the X/Z plane: once per cell row, the
        // crossings of the row's middle line alternate in and out.
        public static void FillRows<T>(
            IReadOnlyList<Vector2> polygon,
            float cellSize,
            ref T sink,
            List<float> crossings) where T : struct, IRowSink
        {
            // Null or fewer than three corners returns without calling the sink.
            if (polygon is null || polygon.Count < 3) return;
            GetRows(polygon, cellSize, out var first, out var last);
            for (var row = first; row <= last; row++)
            {
                crossings.Clear();
                AddCrossings(polygon, (row + 0.5f) * cellSize, crossings);
                AddRuns(row, cellSize, crossings, ref sink);
            }
        }

        // Every loop of one footprint at once, so a hole comes out empty rather than filled.
        public static void FillRows<T>(
            IReadOnlyList<List<Vector2>> loops,
            float cellSize,
            ref T sink,
            List<float> crossings) where T : struct, IRowSink
        {
            // If no loop has three corners, lowestRow stays above highestRow and no row is
            // visited.
            var lowestRow = int.MaxValue;
            var highestRow = int.MinValue;
            for (var l = 0; l < loops.Count; l++)
            {
                if (loops[l].Count < 3) continue;
                GetRows(loops[l], cellSize, out var first, out var last);
                lowestRow = Mathf.Min(lowestRow, first);
                highestRow = Mathf.Max(highestRow, last);
            }

            for (var row = lowestRow; row <= highestRow; row++)
            {
                crossings.Clear();
                var z = (row + 0.5f) * cellSize;
                for (var l = 0; l < loops.Count; l++)
                {
                    if (loops[l].Count >= 3) AddCrossings(loops[l], z, crossings);
                }

                AddRuns(row, cellSize, crossings, ref sink);
            }
        }

        private static void GetRows(IReadOnlyList<Vector2> polygon, float cellSize, out int firstRow, out int lastRow)
        {
            var lowZ = polygon[0].y;
            var highZ = polygon[0].y;
            for (var i = 1; i < polygon.Count; i++)
            {
                lowZ = Mathf.Min(lowZ, polygon[i].y);
                highZ = Mathf.Max(highZ, polygon[i].y);
            }

            // With cellSize 0.5 and z from 0.2 to 1.3, rows run 0 to 2. The centre of row 2 is
            // 1.25, inside the range.
            firstRow = Mathf.FloorToInt(lowZ / cellSize);
            lastRow = Mathf.FloorToInt(highZ / cellSize);
        }

        private static void AddCrossings(IReadOnlyList<Vector2> polygon, float z, List<float> crossings)
        {
            for (int i = 0, previous = polygon.Count - 1; i < polygon.Count; previous = i++)
            {
                var a = polygon[i];
                var b = polygon[previous];
                // Half-open test: a corner exactly on the line is counted once, and a level edge
                // never is.
                if ((a.y > z) == (b.y > z)) continue;
                crossings.Add(a.x + ((z - a.y) * (b.x - a.x) / (b.y - a.y)));
            }
        }

        private static void AddRuns<T>(int row, float cellSize, List<float> crossings, ref T sink)
            where T : struct, IRowSink
        {
            crossings.Sort();
            // With an odd count, the last crossing is left unpaired.
            for (var i = 0; i + 1 < crossings.Count; i += 2)
            {
                // Cell c has its centre at (c + 0.5) × cellSize. With cellSize 1 and crossings 0.3
                // and 2.6, first = ceil(−0.2) = 0 and last = floor(2.1) = 2, so cells 0 to 2 are
                // filled.
                var first = Mathf.CeilToInt((crossings[i] / cellSize) - 0.5f);
                var last = Mathf.FloorToInt((crossings[i + 1] / cellSize) - 0.5f);
                // A pair too close together to hold a cell centre gives first > last and no run.
                if (first <= last) sink.AddRun(row, first, last);
            }
        }
    }
}
