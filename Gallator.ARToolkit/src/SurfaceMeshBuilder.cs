using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Turns the shown cells of a filtered level grid into its outline loops and meshes, all at
    /// y = 0 in the level's frame: the fill and the outline from the tidied loops, the steady mesh
    /// from the cells, and the occluder below a raised level. Also cuts the floor window.
    /// </summary>
    internal sealed class SurfaceMeshBuilder
    {
        private const float CellSize = 0.05f;

        /// <summary>The width of the outline ribbons, in metres.</summary>
        private const float OutlineWidth = 0.015f;

        /// <summary>
        /// Half the side of the floor window, in metres: wider than the 3 m walk after which the
        /// view cuts a new one.
        /// </summary>
        private const float WindowHalfSize = 5f;

        private readonly ContourTracer tracer = new ContourTracer();
        private readonly PolygonSimplifier simplifier = new PolygonSimplifier();
        private readonly PolygonSnapper snapper = new PolygonSnapper();
        private readonly PolygonFill fill = new PolygonFill();
        private readonly List<List<Vector2>> traced = new List<List<Vector2>>();
        private readonly List<Vector2> simplified = new List<Vector2>();
        private readonly List<Vector2> snapped = new List<Vector2>();
        private bool[] mask = Array.Empty<bool>();

        /// <summary>
        /// Clears <paramref name="data"/>, traces the shown cells into the shape's scanned loops,
        /// snaps them to the room's axes into its loops, and builds the fill and the outline from
        /// those. A changed room yaw is taken on after <see cref="RoomModelBuilder.MaxRedraws"/>
        /// builds, or at once when settling, so the outline does not turn on every small change.
        /// </summary>
        public void BuildClean(SurfaceGrid grid, SurfaceBuildSettings settings, SurfaceShape shape, SurfaceMeshData data)
        {
            data.Clear();
            int count = grid.CellCount;
            if (mask.Length < count)
            {
                mask = new bool[count];
            }

            for (int i = 0; i < count; i++)
            {
                mask[i] = grid.IsShown(i);
            }

            tracer.Trace(mask, grid.Width, grid.Depth, grid.OriginX, grid.OriginZ, traced);

            if (!settings.HasRoomYaw)
            {
                shape.Yaw = float.NaN;
                shape.Pending = 0;
            }
            else if (shape.Yaw == settings.RoomYaw)
            {
                shape.Pending = 0;
            }
            else if (float.IsNaN(shape.Yaw) || settings.Settle || ++shape.Pending >= RoomModelBuilder.MaxRedraws)
            {
                shape.Yaw = settings.RoomYaw;
                shape.Pending = 0;
            }

            int loops = 0;
            for (int l = 0; l < traced.Count; l++)
            {
                simplifier.Simplify(traced[l], settings.Tolerance, simplified);
                // A loop too small to keep three corners is dropped.
                if (simplified.Count < 3)
                {
                    continue;
                }

                Put(shape.Scanned, loops, simplified);
                bool tidy = !float.IsNaN(shape.Yaw) && snapper.Snap(simplified, shape.Yaw, snapped);
                Put(shape.Loops, loops, tidy ? snapped : simplified);
                loops++;
            }

            shape.Scanned.RemoveRange(loops, shape.Scanned.Count - loops);
            shape.Loops.RemoveRange(loops, shape.Loops.Count - loops);
            tracer.Recycle(traced);

            fill.Trapezoids(shape.Loops, float.IsNaN(shape.Yaw) ? 0f : shape.Yaw, data.FillVertices,
                data.FillTriangles);
            foreach (List<Vector2> loop in shape.Loops)
            {
                AddOutline(loop, data.OutlineVertices, data.OutlineTriangles);
            }
        }

        /// <summary>
        /// The shown cells as one quad per run of a row, for the passes that replace noisy real
        /// depth with the surface's own.
        /// </summary>
        public void BuildSteady(SurfaceGrid grid, SurfaceMeshData data)
        {
            AddRuns(grid, data.SteadyVertices, data.SteadyTriangles);
        }

        /// <summary>
        /// A raised level's occluder: the top over its shown cells at y = 0, and the sides round
        /// them from y = 0 down to y = -1. The view scales the unit depth down to the floor.
        /// </summary>
        public void BuildOccluder(SurfaceGrid grid, SurfaceMeshData data)
        {
            List<Vector3> vertices = data.OccluderVertices;
            List<int> triangles = data.OccluderTriangles;
            AddRuns(grid, vertices, triangles);
            for (int z = 1; z < grid.Depth - 1; z++)
            {
                for (int x = 1; x < grid.Width - 1; x++)
                {
                    if (!grid.IsShown(grid.IndexOf(x, z)))
                    {
                        continue;
                    }

                    // Each side faces out of the cell, with the cell on the left of p to q.
                    float x0 = (grid.OriginX + x) * CellSize;
                    float z0 = (grid.OriginZ + z) * CellSize;
                    float x1 = x0 + CellSize;
                    float z1 = z0 + CellSize;
                    if (!grid.IsShown(grid.IndexOf(x, z - 1)))
                    {
                        AddSide(x0, z0, x1, z0, vertices, triangles);
                    }

                    if (!grid.IsShown(grid.IndexOf(x + 1, z)))
                    {
                        AddSide(x1, z0, x1, z1, vertices, triangles);
                    }

                    if (!grid.IsShown(grid.IndexOf(x, z + 1)))
                    {
                        AddSide(x1, z1, x0, z1, vertices, triangles);
                    }

                    if (!grid.IsShown(grid.IndexOf(x - 1, z)))
                    {
                        AddSide(x0, z1, x0, z0, vertices, triangles);
                    }
                }
            }
        }

        /// <summary>The centre of the floor window for a camera position: its x and z on a 1 m grid.</summary>
        public static Vector2 FloorWindowCenter(Vector3 mapPosition)
        {
            return new Vector2(Mathf.RoundToInt(mapPosition.x), Mathf.RoundToInt(mapPosition.z));
        }

        /// <summary>Replaces the lists' contents with one upward square round the centre, at y = 0.</summary>
        public static void BuildFloorWindow(Vector2 center, List<Vector3> vertices, List<int> triangles)
        {
            vertices.Clear();
            triangles.Clear();
            ObstacleMeshBuilder.AddQuad(vertices, triangles,
                new Vector3(center.x - WindowHalfSize, 0f, center.y - WindowHalfSize),
                new Vector3(center.x - WindowHalfSize, 0f, center.y + WindowHalfSize),
                new Vector3(center.x + WindowHalfSize, 0f, center.y + WindowHalfSize),
                new Vector3(center.x + WindowHalfSize, 0f, center.y - WindowHalfSize));
        }

        /// <summary>Copies the points into the list at index, reusing the list already there.</summary>
        private static void Put(List<List<Vector2>> loops, int index, List<Vector2> points)
        {
            if (index == loops.Count)
            {
                loops.Add(new List<Vector2>());
            }

            loops[index].Clear();
            loops[index].AddRange(points);
        }

        /// <summary>
        /// One upward quad per run of shown cells in a row.
        /// </summary>
        private static void AddRuns(SurfaceGrid grid, List<Vector3> vertices, List<int> triangles)
        {
            for (int z = 0; z < grid.Depth; z++)
            {
                int x = 0;
                while (x < grid.Width)
                {
                    if (!grid.IsShown(grid.IndexOf(x, z)))
                    {
                        x++;
                        continue;
                    }

                    int first = x;
                    while (x < grid.Width && grid.IsShown(grid.IndexOf(x, z)))
                    {
                        x++;
                    }

                    float x0 = (grid.OriginX + first) * CellSize;
                    float x1 = (grid.OriginX + x) * CellSize;
                    float z0 = (grid.OriginZ + z) * CellSize;
                    float z1 = z0 + CellSize;
                    ObstacleMeshBuilder.AddQuad(vertices, triangles, new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1),
                        new Vector3(x1, 0f, z1), new Vector3(x1, 0f, z0));
                }
            }
        }

        /// <summary>
        /// A flat ribbon along every edge of a loop, each lengthened by half the width at both ends so
        /// the corners close.
        /// </summary>
        private static void AddOutline(List<Vector2> loop, List<Vector3> vertices, List<int> triangles)
        {
            float half = OutlineWidth * 0.5f;
            for (int i = 0, previous = loop.Count - 1; i < loop.Count; previous = i++)
            {
                Vector2 along = loop[i] - loop[previous];
                float length = along.magnitude;
                if (length < 1e-5f)
                {
                    continue;
                }

                along *= half / length;
                Vector2 side = new Vector2(-along.y, along.x);
                Vector2 p = loop[previous] - along;
                Vector2 q = loop[i] + along;
                ObstacleMeshBuilder.AddQuad(vertices, triangles, Flat(p - side), Flat(p + side), Flat(q + side), Flat(q - side));
            }
        }

        private static Vector3 Flat(Vector2 point) => new Vector3(point.x, 0f, point.y);

        /// <summary>An upright side from p to q, from y = 0 down to y = -1, facing right of p to q.</summary>
        private static void AddSide(float px, float pz, float qx, float qz, List<Vector3> vertices, List<int> triangles)
        {
            ObstacleMeshBuilder.AddQuad(vertices, triangles, new Vector3(px, 0f, pz), new Vector3(qx, 0f, qz), new Vector3(qx, -1f, qz),
                new Vector3(px, -1f, pz));
        }
    }
}
