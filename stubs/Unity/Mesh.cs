// Stand-in for the Unity engine (meshes, primitives): not Unity's code. Written from the toolkit's calls; mesh data and bounds are real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Quad }

    public sealed class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal int[] tris = new int[0];

        public Vector3[] vertices => (Vector3[])verts.Clone();
        public int[] triangles => (int[])tris.Clone();
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Here the format is only stored and no vertex limit is applied; in Unity, 16-bit indices
        /// cap a mesh at 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            // The submesh index is ignored and the whole triangle list is replaced; Unity sets the
            // triangles of the given submesh only.
            tris = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear()
        {
            verts = new Vector3[0];
            tris = new int[0];
            bounds = default;
        }

        /// <summary>
        /// Has no effect here; in Unity it also changes no mesh data and only marks the buffers for
        /// frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Does nothing here because this stub keeps no normals, while Unity computes per-vertex
        /// normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        /// <summary>
        /// Only positions and triangles are built; Unity's built-in primitive meshes also carry
        /// normals and UVs.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = n.y != 0f ? Vector3.forward * 0.5f : Vector3.up * 0.5f, w = Vector3.Cross(u, n), c = n * 0.5f;
                        Quad(v, t, c - u - w, c - u + w, c + u + w, c + u - w);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(v, t, new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f));
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, t, 0f, -0.5f, 0.35355f, -0.35355f, 0.5f, 0f, 0.35355f, 0.35355f, 0f, 0.5f);
                    break;
                case PrimitiveType.Capsule:
                    Lathe(v, t, 0f, -1f, 0.35355f, -0.85355f, 0.5f, -0.5f, 0.5f, 0.5f, 0.35355f, 0.85355f, 0f, 1f);
                    break;
                default:
                    Lathe(v, t, 0f, -1f, 0.5f, -1f, 0.5f, 1f, 0f, 1f);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            return mesh;
        }

        /// <summary>Two triangles a-b-c, a-c-d; clockwise seen from the front.</summary>
        static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = v.Count;
            v.AddRange(new[] { a, b, c, d });
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        /// <summary>A coarse solid of revolution about Y from (radius, y) pairs, bottom to top, in 8 segments.</summary>
        static void Lathe(List<Vector3> v, List<int> t, params float[] profile)
        {
            const int Segments = 8;
            int rings = profile.Length / 2;
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < Segments; j++)
                {
                    float a = j * 2f * MathF.PI / Segments, r = profile[2 * i];
                    v.Add(new Vector3(r * MathF.Cos(a), profile[2 * i + 1], r * MathF.Sin(a)));
                }
            for (int i = 0; i + 1 < rings; i++)
                for (int j = 0; j < Segments; j++)
                {
                    int a = i * Segments + j, b = a + Segments, c = i * Segments + (j + 1) % Segments, d = c + Segments;
                    t.AddRange(new[] { a, b, c, c, b, d });
                }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class GameObject
    {
        /// <summary>A named object with MeshFilter, MeshRenderer (default material) and the primitive's collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each call makes its own material; in Unity every primitive shares the one built-in
            // default material, so a change to it shows on all of them.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
