using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Mesh buffers for obstacle and wall boxes: the filled faces and the thin edge bars.
    /// </summary>
    internal sealed class ObstacleMeshData
    {
        public readonly List<Vector3> FillVertices = new List<Vector3>();
        public readonly List<int> FillTriangles = new List<int>();
        public readonly List<Vector3> OutlineVertices = new List<Vector3>();
        public readonly List<int> OutlineTriangles = new List<int>();

        public void Clear()
        {
            FillVertices.Clear();
            FillTriangles.Clear();
            OutlineVertices.Clear();
            OutlineTriangles.Clear();
        }
    }
}
