// Stand-in for the Unity engine (xr): not Unity's code. Written from the toolkit's calls; walkable boxes flattened to XZ, straight walking.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Box = 2 }

    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    /// Walkable areas (the tops of walkable boxes, clipped to the build bounds) and blocking boxes grown by the agent radius.
    public sealed class NavMeshData : Object
    {
        internal readonly List<Bounds> walkable = new List<Bounds>(), blocked = new List<Bounds>();
        internal NavMeshBuildSettings settings;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.added.Contains(data);
    }

    public static class NavMeshBuilder
    {
        const int NotWalkable = 1;

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { settings = buildSettings };
            Bounds limit = Aabb(Matrix4x4.TRS(position + rotation * localBounds.center, rotation, Vector3.one), localBounds.size);
            float r = buildSettings.agentRadius;
            foreach (NavMeshBuildSource s in sources)
            {
                Bounds b = Aabb(s.transform, s.size);
                if (s.area == NotWalkable)
                {
                    // Unlike Unity, which voxelizes the sources and applies agentClimb and
                    // agentSlope while building, this stub only keeps each box's axis-aligned
                    // bounds: a box whose area is 1 becomes a blocker grown by the agent radius in
                    // X and Z, and any other area makes its top face walkable if that face lies
                    // within the build bounds.
                    b.min -= new Vector3(r, 0f, r);
                    b.max += new Vector3(r, 0f, r);
                    data.blocked.Add(b);
                }
                else if (b.max.y >= limit.min.y && b.max.y <= limit.max.y)
                {
                    Vector3 min = Vector3.Max(b.min, limit.min), max = Vector3.Min(b.max, limit.max);
                    if (min.x <= max.x && min.z <= max.z) data.walkable.Add(new Bounds { min = new Vector3(min.x, b.max.y, min.z), max = new Vector3(max.x, b.max.y, max.z) });
                }
            }
            return data;
        }

        static Bounds Aabb(Matrix4x4 m, Vector3 size)
        {
            Vector3 c = m.MultiplyPoint3x4(Vector3.zero), e = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = m.MultiplyVector(new Vector3(i == 0 ? size.x : 0f, i == 1 ? size.y : 0f, i == 2 ? size.z : 0f) * 0.5f);
                e += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            }
            return new Bounds(c, e * 2f);
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> added = new List<NavMeshData>();

        internal static void Clear() => added.Clear();

        /// <summary>
        /// The agent type ID is ignored here, so every ID gets the same fixed settings, whereas
        /// Unity returns the settings stored for that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.4f, agentSlope = 45f };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            added.Add(data);
            return new NavMeshDataInstance { data = data };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => added.Remove(handle.data);

        /// The nearest walkable point within maxDistance: the point clamped onto a walkable area, pushed out of a
        /// blocking box it falls in.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Unlike Unity, which filters by areaMask, this stub ignores the mask and samples
            // every added area.
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (NavMeshData data in added)
            {
                foreach (Bounds w in data.walkable)
                {
                    Vector3 p = Vector3.Min(Vector3.Max(sourcePosition, w.min), w.max);
                    foreach (Bounds b in data.blocked)
                        if (Blocks(b, p, data.settings)) p = PushOut(b, p);
                    if (p.x < w.min.x || p.x > w.max.x || p.z < w.min.z || p.z > w.max.z || data.blocked.Exists(b => Blocks(b, p, data.settings))) continue;
                    float d = Vector3.Distance(p, sourcePosition);
                    if (d <= best)
                    {
                        best = d;
                        hit.position = p;
                        found = true;
                    }
                }
            }
            return found;
        }

        static bool Blocks(Bounds b, Vector3 p, NavMeshBuildSettings s) =>
            p.x > b.min.x && p.x < b.max.x && p.z > b.min.z && p.z < b.max.z && b.max.y > p.y + s.agentClimb && b.min.y < p.y + s.agentHeight;

        static Vector3 PushOut(Bounds b, Vector3 p)
        {
            float left = p.x - b.min.x, right = b.max.x - p.x, back = p.z - b.min.z, front = b.max.z - p.z;
            float m = Mathf.Min(Mathf.Min(left, right), Mathf.Min(back, front));
            return m == left ? new Vector3(b.min.x, p.y, p.z) : m == right ? new Vector3(b.max.x, p.y, p.z)
                : m == back ? new Vector3(p.x, p.y, b.min.z) : new Vector3(p.x, p.y, b.max.z);
        }
    }

    /// Walks straight to its destination at its speed each Update, turning toward it at angularSpeed.
    public sealed class NavMeshAgent : MonoBehaviour
    {
        Vector3? destination;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool isStopped { get; set; }
        /// <summary>
        /// Always false here, whereas Unity plans paths asynchronously and can report a pending
        /// path right after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 0.1f, NavMesh.AllAreas);
        /// <summary>
        /// Straight-line distance to the destination here, whereas Unity measures along the path's
        /// corners.
        /// </summary>
        public float remainingDistance => destination.HasValue ? Vector3.Distance(transform.position, destination.Value) : 0f;

        public bool SetDestination(Vector3 target)
        {
            // Always accepted here, with no path computed, whereas Unity returns false when the
            // request fails, for example when the agent is not on a NavMesh.
            destination = target;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            destination = null;
            velocity = Vector3.zero;
            return isOnNavMesh;
        }

        void Update()
        {
            velocity = Vector3.zero;
            if (isStopped || !destination.HasValue || remainingDistance <= stoppingDistance) return;
            Vector3 from = transform.position, to = destination.Value;
            // Unlike Unity's agent, this stub moves in a straight line at full speed, ignoring the
            // NavMesh, blockers, acceleration and autoBraking.
            transform.position = Vector3.MoveTowards(from, to, speed * Time.deltaTime);
            velocity = Time.deltaTime > 0f ? (transform.position - from) / Time.deltaTime : Vector3.zero;
            Vector3 flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            if (flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), angularSpeed * Time.deltaTime);
        }
    }
}
