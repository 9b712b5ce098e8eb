using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Decides which side of a door the visitor is on. Positions are in the door's space: the door
    /// stands at z = 0, its front faces positive z. Stepping from the front to the back through the
    /// opening goes inside; stepping past the frame does not.
    /// </summary>
    public sealed class PortalCrossing
    {
        /// <summary>
        /// The crossing point may be up to 0.4 m below the floor or above the door and still count
        /// as through the opening.
        /// </summary>
        private const float HeightMargin = 0.4f;
        private readonly float halfWidth;
        private readonly float height;
        private Vector3? last;

        /// <summary>A crossing for a door of the given size, in meters.</summary>
        public PortalCrossing(float doorWidth, float doorHeight)
        {
            // The door is at least 0.1 m wide and 0.5 m tall.
            halfWidth = Mathf.Max(0.1f, doorWidth) * 0.5f;
            height = Mathf.Max(0.5f, doorHeight);
        }

        /// <summary>The side the visitor is on.</summary>
        public PortalState State { get; private set; }

        /// <summary>Takes the next position; true when the state changed.</summary>
        public bool Update(Vector3 local)
        {
            PortalState before = State;
            if (!last.HasValue)
            {
                // The first position has no crossing to judge. Starting behind the door counts as
                // Behind, since the visitor was not seen going through.
                State = local.z >= 0f ? PortalState.Outside : PortalState.Behind;
                last = local;
                return State != before;
            }
            Vector3 previous = last.Value;
            last = local;
            bool wasInFront = previous.z >= 0f;
            bool isInFront = local.z >= 0f;
            // The state changes only when the visitor changes side of z = 0.
            if (wasInFront == isInFront)
            {
                return false;
            }
            // Any return to the front is Outside, whether or not it passed through the opening.
            if (isInFront)
            {
                State = PortalState.Outside;
            }
            else if (State == PortalState.Outside)
            {
                State = ThroughDoor(previous, local) ? PortalState.Inside : PortalState.Behind;
            }
            return State != before;
        }

        /// <summary>Forgets the last position and goes back outside.</summary>
        public void Reset()
        {
            last = null;
            State = PortalState.Outside;
        }

        private bool ThroughDoor(Vector3 from, Vector3 to)
        {
            // This is the fraction of the step where z reaches 0; from.z 0.3 and to.z -0.1 give t
            // = 0.75. The sides differ, so the divisor is never zero.
            float t = from.z / (from.z - to.z);
            Vector3 crossing = Vector3.Lerp(from, to, t);
            return Mathf.Abs(crossing.x) <= halfWidth && crossing.y >= -HeightMargin && crossing.y <= height + HeightMargin;
        }
    }

    /// <summary>The meshes of a portal: the shell around the room, the doorway and the sky.</summary>
    public static class PortalMeshes
    {
        /// <summary>The walls and ceiling behind the door, with the door opening left out.</summary>
        public static Mesh Shell(float doorWidth, float doorHeight, Vector3 worldSize, Mesh mesh = null)
        {
            // The shell is at least 0.1 m wider than the door on each side and 0.2 m taller.
            float halfWidth = Mathf.Max(worldSize.x, doorWidth + 0.2f) * 0.5f;
            float height = Mathf.Max(worldSize.y, doorHeight + 0.2f);
            float depth = Mathf.Max(0.5f, worldSize.z);
            float halfDoor = doorWidth * 0.5f;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Left of the door, right of it, above it, then the back wall, the two sides and the
            // ceiling. The door rectangle itself stays open.
            Quad(vertices, triangles, new Vector3(-halfWidth, 0f, 0f), new Vector3(-halfDoor, 0f, 0f),
                new Vector3(-halfDoor, height, 0f), new Vector3(-halfWidth, height, 0f));
            Quad(vertices, triangles, new Vector3(halfDoor, 0f, 0f), new Vector3(halfWidth, 0f, 0f),
                new Vector3(halfWidth, height, 0f), new Vector3(halfDoor, height, 0f));
            Quad(vertices, triangles, new Vector3(-halfDoor, doorHeight, 0f), new Vector3(halfDoor, doorHeight, 0f),
                new Vector3(halfDoor, height, 0f), new Vector3(-halfDoor, height, 0f));
            Quad(vertices, triangles, new Vector3(-halfWidth, 0f, -depth), new Vector3(halfWidth, 0f, -depth),
                new Vector3(halfWidth, height, -depth), new Vector3(-halfWidth, height, -depth));
            Quad(vertices, triangles, new Vector3(-halfWidth, 0f, 0f), new Vector3(-halfWidth, 0f, -depth),
                new Vector3(-halfWidth, height, -depth), new Vector3(-halfWidth, height, 0f));
            Quad(vertices, triangles, new Vector3(halfWidth, 0f, -depth), new Vector3(halfWidth, 0f, 0f),
                new Vector3(halfWidth, height, 0f), new Vector3(halfWidth, height, -depth));
            Quad(vertices, triangles, new Vector3(-halfWidth, height, 0f), new Vector3(halfWidth, height, 0f),
                new Vector3(halfWidth, height, -depth), new Vector3(-halfWidth, height, -depth));
            return Fill(mesh, "Portal Shell", vertices, triangles);
        }

        /// <summary>The door opening.</summary>
        public static Mesh Doorway(float doorWidth, float doorHeight, Mesh mesh = null)
        {
            float halfDoor = doorWidth * 0.5f;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            Quad(vertices, triangles, new Vector3(-halfDoor, 0f, 0f), new Vector3(halfDoor, 0f, 0f),
                new Vector3(halfDoor, doorHeight, 0f), new Vector3(-halfDoor, doorHeight, 0f));
            return Fill(mesh, "Portal Doorway", vertices, triangles);
        }

        /// <summary>The back, sides and top just inside the shell.</summary>
        public static Mesh Sky(Vector3 worldSize, Mesh mesh = null)
        {
            // The sky sits 2 cm inside the shell on every side so the two surfaces do not overlap,
            // and reaches 5 cm below the floor.
            float halfWidth = worldSize.x * 0.5f - 0.02f;
            float height = worldSize.y - 0.02f;
            float depth = worldSize.z - 0.02f;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Like the top, the back and the sides face into the room, where they are seen from.
            Quad(vertices, triangles, new Vector3(-halfWidth, -0.05f, -depth), new Vector3(-halfWidth, height, -depth),
                new Vector3(halfWidth, height, -depth), new Vector3(halfWidth, -0.05f, -depth));
            Quad(vertices, triangles, new Vector3(-halfWidth, -0.05f, -0.02f), new Vector3(-halfWidth, height, -0.02f),
                new Vector3(-halfWidth, height, -depth), new Vector3(-halfWidth, -0.05f, -depth));
            Quad(vertices, triangles, new Vector3(halfWidth, -0.05f, -depth), new Vector3(halfWidth, height, -depth),
                new Vector3(halfWidth, height, -0.02f), new Vector3(halfWidth, -0.05f, -0.02f));
            Quad(vertices, triangles, new Vector3(-halfWidth, height, -0.02f), new Vector3(halfWidth, height, -0.02f),
                new Vector3(halfWidth, height, -depth), new Vector3(-halfWidth, height, -depth));
            return Fill(mesh, "Portal Sky", vertices, triangles);
        }

        private static void Quad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            // Both triangles take the order a-c-b, a-d-c. That winding sets which side of each
            // quad faces the front, so each quad's vertex order matters.
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 1);
            triangles.Add(start);
            triangles.Add(start + 3);
            triangles.Add(start + 2);
        }

        private static Mesh Fill(Mesh mesh, string name, List<Vector3> vertices, List<int> triangles)
        {
            if (mesh == null)
            {
                mesh = new Mesh { name = name };
            }
            // The mesh is cleared first, so a reused mesh accepts new data of any size.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
