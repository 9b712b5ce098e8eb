using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The mesh buffers of one surface level, in the level's own frame with the surface at y = 0:
    /// fill, outline, occluder and the steady mesh for the depth passes.
    /// </summary>
    internal sealed class SurfaceMeshData
    {
        public List<Vector3> FillVertices { get; } = new List<Vector3>();
        public List<int> FillTriangles { get; } = new List<int>();
        public List<Vector3> OutlineVertices { get; } = new List<Vector3>();
        public List<int> OutlineTriangles { get; } = new List<int>();
        public List<Vector3> OccluderVertices { get; } = new List<Vector3>();
        public List<int> OccluderTriangles { get; } = new List<int>();
        public List<Vector3> SteadyVertices { get; } = new List<Vector3>();
        public List<int> SteadyTriangles { get; } = new List<int>();

        /// <summary>Empties all eight lists, because one instance serves every level in turn.</summary>
        public void Clear()
        {
            FillVertices.Clear();
            FillTriangles.Clear();
            OutlineVertices.Clear();
            OutlineTriangles.Clear();
            OccluderVertices.Clear();
            OccluderTriangles.Clear();
            SteadyVertices.Clear();
            SteadyTriangles.Clear();
        }
    }
}
