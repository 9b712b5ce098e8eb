// Stand-in for the Unity engine (physics): not Unity's code. Written from the toolkit's calls; ray casts against colliders in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>
        /// The trigger setting is ignored, so every hit collider is returned.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray, maxDistance, layerMask).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, DefaultRaycastLayers);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>Enabled colliders on active objects in the mask; a ray starting inside a collider misses it.</summary>
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.Live<Collider>())
            {
                // Only the object's active state, the layer and the hit are tested; Unity also
                // skips colliders whose enabled flag is off.
                if (c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && c.Raycast(ray.origin, ray.direction, out float t) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = ray.GetPoint(t), distance = t, collider = c });
                }
            }
            return hits;
        }

        internal static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            t = -b - MathF.Sqrt(Math.Max(disc, 0f));
            return q > 0f && disc >= 0f && t >= 0f;
        }
    }

    public class Collider : Component
    {
        internal virtual bool Raycast(Vector3 o, Vector3 d, out float t) { t = 0f; return false; }

        internal float MaxScale(int skipAxis = -1)
        {
            Vector3 s = transform.lossyScale;
            float m = 0f;
            for (int i = 0; i < 3; i++) if (i != skipAxis) m = Math.Max(m, Math.Abs(s[i]));
            return m;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3? c, s;

        public Vector3 center { get { Fit(); return c.Value; } set { Fit(); c = value; } }
        public Vector3 size { get { Fit(); return s.Value; } set { Fit(); s = value; } }

        /// <summary>As Unity does on adding, the box starts fitted to the MeshFilter's mesh, else a unit cube.</summary>
        void Fit()
        {
            // Fitting happens lazily on the first use of center or size, so a mesh assigned after
            // the collider was added still shapes the box; Unity fits the box once, when the
            // component is added.
            if (s != null) return;
            MeshFilter f = GetComponent<MeshFilter>();
            Bounds b = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            c = b.center;
            s = b.size;
        }

        internal override bool Raycast(Vector3 o, Vector3 d, out float t)
        {
            Matrix4x4 w = transform.worldToLocalMatrix;
            Vector3 lo = w.MultiplyPoint3x4(o) - center, ld = w.MultiplyVector(d), e = size * 0.5f;
            float enter = float.MinValue, exit = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float a = Math.Abs(e[i]);
                if (Math.Abs(ld[i]) < 1e-9f)
                {
                    if (Math.Abs(lo[i]) > a) { t = 0f; return false; }
                    continue;
                }
                float t1 = (-a - lo[i]) / ld[i], t2 = (a - lo[i]) / ld[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            t = enter;
            return enter >= 0f && enter <= exit;
        }
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// The radius is fixed at 0.5 times the largest lossy scale and the centre at the
        /// transform's position, with no radius or center to set; Unity fits a newly added sphere
        /// collider to its MeshFilter's bounds.
        /// </summary>
        internal override bool Raycast(Vector3 o, Vector3 d, out float t) => Physics.Sphere(o, d, transform.position, 0.5f * MaxScale(), out t);
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>Unity's default capsule: radius 0.5, height 2, along local Y.</summary>
        internal override bool Raycast(Vector3 o, Vector3 d, out float t)
        {
            // The size is never fitted to a mesh, unlike Unity, which sizes a newly added capsule
            // collider to its MeshFilter's bounds.
            float r = 0.5f * MaxScale(1);
            float half = Math.Max(Math.Abs(transform.lossyScale.y) - r, 0f);
            Vector3 u = transform.up, a = transform.position - u * half, oc = o - a;
            t = float.MaxValue;
            float s0 = Mathf.Clamp(Vector3.Dot(oc, u), 0f, 2f * half);
            if ((oc - u * s0).sqrMagnitude <= r * r) return false;
            Vector3 dp = d - u * Vector3.Dot(d, u), wp = oc - u * Vector3.Dot(oc, u);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(dp, wp), disc = qb * qb - qa * (wp.sqrMagnitude - r * r);
            if (qa > 1e-12f && disc >= 0f)
            {
                float tc = (-qb - MathF.Sqrt(disc)) / qa, s = Vector3.Dot(oc + d * tc, u);
                if (tc >= 0f && s >= 0f && s <= 2f * half) t = tc;
            }
            foreach (Vector3 end in new[] { a, a + u * (2f * half) })
            {
                if (Physics.Sphere(o, d, end, r, out float ts) && ts < t) t = ts;
            }
            return t != float.MaxValue;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Front faces only (clockwise seen from the front), as Unity's mesh colliders.</summary>
        internal override bool Raycast(Vector3 o, Vector3 d, out float t)
        {
            t = float.MaxValue;
            if (sharedMesh == null) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.verts;
            int[] tri = sharedMesh.tris;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tri[i]]), e1 = m.MultiplyPoint3x4(v[tri[i + 1]]) - a, e2 = m.MultiplyPoint3x4(v[tri[i + 2]]) - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p), inv = 1f / det;
                Vector3 s = o - a;
                float bu = Vector3.Dot(s, p) * inv;
                Vector3 q = Vector3.Cross(s, e1);
                float bv = Vector3.Dot(d, q) * inv, th = Vector3.Dot(e2, q) * inv;
                if (bu >= 0f && bv >= 0f && bu + bv <= 1f && th >= 0f && th < t) t = th;
            }
            return t != float.MaxValue;
        }
    }
}
