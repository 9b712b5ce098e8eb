using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The walls of the room, in map space. Vertical AR planes and wall-kind obstacle volumes are kept
    /// as candidates; <see cref="Rebuild"/> turns the candidates that stand on the floor into
    /// <see cref="Segments"/>, turned onto the room's axes and with pieces of one wall joined.
    /// The candidates stay when the segments are cleared, so the walls come back with the floor.
    /// </summary>
    internal sealed class WallModel
    {
        /// <summary>How far a wall's bottom may lie from the floor, in metres, and still stand on it.</summary>
        private const float StandTolerance = 0.5f;

        /// <summary>Walls shorter than this, in metres, are dropped.</summary>
        private const float MinLength = 0.3f;

        /// <summary>Pieces this close across their line, in metres, belong to one wall.</summary>
        private const float JoinDistance = 0.1f;

        /// <summary>Pieces of one wall with at most this gap between them, in metres, are joined.</summary>
        private const float JoinGap = 0.2f;

        /// <summary>A rebuild that moves no wall end or height further than this, in metres, changes nothing.</summary>
        private const float SameDistance = 0.03f;

        private List<WallSegment> planes = new List<WallSegment>();
        private List<WallSegment> incoming = new List<WallSegment>();
        private readonly List<WallSegment> obstacleWalls = new List<WallSegment>();
        private List<WallSegment> segments = new List<WallSegment>();
        private List<WallSegment> built = new List<WallSegment>();

        /// <summary>The walls of the last rebuild that changed them.</summary>
        public IReadOnlyList<WallSegment> Segments => segments;

        /// <summary>Starts a new set of plane walls, which replaces the old set at <see cref="EndPlanes"/>.</summary>
        public void BeginPlanes()
        {
            incoming.Clear();
        }

        /// <summary>
        /// Adds a vertical plane from its map-space outline and normal. The outline is projected on the
        /// plane's horizontal direction for the ends, and its heights give bottom and top. The buffer
        /// is not kept.
        /// </summary>
        public void AddPlane(List<Vector3> outline, Vector3 normal)
        {
            Vector2 across = new Vector2(normal.x, normal.z);
            float size = across.magnitude;
            if (outline.Count == 0 || size < 1e-3f)
            {
                return;
            }

            across /= size;
            Vector2 along = new Vector2(-across.y, across.x);
            float first = float.MaxValue;
            float last = float.MinValue;
            float bottom = float.MaxValue;
            float top = float.MinValue;
            float offset = 0f;
            foreach (Vector3 point in outline)
            {
                Vector2 flat = new Vector2(point.x, point.z);
                float at = Vector2.Dot(flat, along);
                first = Mathf.Min(first, at);
                last = Mathf.Max(last, at);
                bottom = Mathf.Min(bottom, point.y);
                top = Mathf.Max(top, point.y);
                offset += Vector2.Dot(flat, across);
            }

            Vector2 line = across * (offset / outline.Count);
            incoming.Add(new WallSegment(line + along * first, line + along * last, bottom, top, 1f, true));
        }

        public void EndPlanes()
        {
            (planes, incoming) = (incoming, planes);
        }

        /// <summary>
        /// Takes the wall-kind volumes as wall candidates, each along its longer side.
        /// </summary>
        public void SetObstacleWalls(List<ObstacleVolume> volumes)
        {
            obstacleWalls.Clear();
            foreach (ObstacleVolume volume in volumes)
            {
                if (volume.Kind != ObstacleKind.Wall)
                {
                    continue;
                }

                bool alongX = volume.Size.x >= volume.Size.z;
                Vector3 axis = volume.Pose.rotation * (alongX ? Vector3.right : Vector3.forward);
                Vector2 half = new Vector2(axis.x, axis.z) * ((alongX ? volume.Size.x : volume.Size.z) * 0.5f);
                Vector2 center = new Vector2(volume.Pose.position.x, volume.Pose.position.z);
                obstacleWalls.Add(new WallSegment(center - half, center + half, volume.Pose.position.y, volume.Top,
                    volume.Confidence, false));
            }
        }

        public void ClearObstacleWalls()
        {
            obstacleWalls.Clear();
        }

        /// <summary>
        /// Builds the segments from the candidates that stand on the floor, turned onto the axes of
        /// <paramref name="yaw"/> (NaN when not known) and joined, all with the floor as their bottom.
        /// Returns whether they changed. A floor of float.MaxValue leaves no segment.
        /// </summary>
        public bool Rebuild(float floorHeight, float yaw)
        {
            built.Clear();
            Collect(planes, floorHeight, yaw);
            Collect(obstacleWalls, floorHeight, yaw);
            Join();

            if (Same(built, segments))
            {
                return false;
            }

            (segments, built) = (built, segments);
            return true;
        }

        /// <summary>Adds the plane walls to the room's axes; they are measured, not turned onto the axes.</summary>
        public void AddEdgesTo(RoomAxes axes, float weight)
        {
            foreach (WallSegment plane in planes)
            {
                axes.AddEdge(plane.A, plane.B, weight);
            }
        }

        /// <summary>Marks the cells along every wall as wall cells of the grid.</summary>
        public void MarkBlocked(SurfaceGrid grid)
        {
            foreach (WallSegment wall in segments)
            {
                GridRay ray = default;
                ray.Start(wall.A, wall.B);
                while (ray.Next(out Vector2Int cell, out _, out _))
                {
                    int x = cell.x - grid.OriginX;
                    int z = cell.y - grid.OriginZ;
                    if (grid.Contains(x, z))
                    {
                        grid.SetWall(grid.IndexOf(x, z), true);
                    }
                }
            }
        }

        /// <summary>Drops the planes, the obstacle walls and the segments.</summary>
        public void Clear()
        {
            planes.Clear();
            incoming.Clear();
            obstacleWalls.Clear();
            segments.Clear();
        }

        private void Collect(List<WallSegment> candidates, float floorHeight, float yaw)
        {
            foreach (WallSegment wall in candidates)
            {
                Vector2 along = wall.B - wall.A;
                float length = along.magnitude;
                if (!(Mathf.Abs(wall.Bottom - floorHeight) <= StandTolerance) || length < MinLength)
                {
                    continue;
                }

                along /= length;
                if (!float.IsNaN(yaw) &&
                    Mathf.Abs(RoomAxes.Difference(RoomAxes.YawOf(along), yaw)) <= PolygonSnapper.SnapDegrees)
                {
                    // Turned about its middle onto the nearer axis, keeping its sense.
                    MinAreaRectangle.AxesOf(yaw, out Vector2 axisX, out Vector2 axisZ);
                    Vector2 axis = Mathf.Abs(Vector2.Dot(along, axisZ)) >= Mathf.Abs(Vector2.Dot(along, axisX)) ? axisZ : axisX;
                    along = Vector2.Dot(along, axis) < 0f ? -axis : axis;
                }

                Vector2 middle = (wall.A + wall.B) * 0.5f;
                Vector2 half = along * (length * 0.5f);
                built.Add(new WallSegment(middle - half, middle + half, floorHeight, wall.Top, wall.Confidence,
                    wall.FromPlane));
            }
        }

        /// <summary>
        /// Joins pairs of parallel pieces on one line that overlap or nearly meet, until none is left.
        /// The joined wall runs along the longer piece's line and spans both.
        /// </summary>
        private void Join()
        {
            bool joined = true;
            while (joined)
            {
                joined = false;
                for (int i = 0; i < built.Count && !joined; i++)
                {
                    for (int j = i + 1; j < built.Count && !joined; j++)
                    {
                        if (TryJoin(built[i], built[j], out WallSegment wall))
                        {
                            built[i] = wall;
                            built.RemoveAt(j);
                            joined = true;
                        }
                    }
                }
            }
        }

        private static bool TryJoin(WallSegment a, WallSegment b, out WallSegment wall)
        {
            wall = default;
            if ((b.B - b.A).sqrMagnitude > (a.B - a.A).sqrMagnitude)
            {
                (a, b) = (b, a);
            }

            Vector2 along = a.Direction;
            Vector2 across = new Vector2(-along.y, along.x);
            // About 3° off parallel at most.
            if (Mathf.Abs(Vector2.Dot(along, b.Direction)) < 0.9986f ||
                Mathf.Abs(Vector2.Dot(b.A - a.A, across)) > JoinDistance ||
                Mathf.Abs(Vector2.Dot(b.B - a.A, across)) > JoinDistance)
            {
                return false;
            }

            float aEnd = Vector2.Dot(a.B - a.A, along);
            float b0 = Vector2.Dot(b.A - a.A, along);
            float b1 = Vector2.Dot(b.B - a.A, along);
            float first = Mathf.Min(b0, b1);
            float last = Mathf.Max(b0, b1);
            if (first > aEnd + JoinGap || last < -JoinGap)
            {
                return false;
            }

            wall = new WallSegment(a.A + along * Mathf.Min(0f, first), a.A + along * Mathf.Max(aEnd, last), a.Bottom,
                Mathf.Max(a.Top, b.Top), Mathf.Max(a.Confidence, b.Confidence), a.FromPlane || b.FromPlane);
            return true;
        }

        private static bool Same(List<WallSegment> a, List<WallSegment> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].FromPlane != b[i].FromPlane || Vector2.Distance(a[i].A, b[i].A) > SameDistance ||
                    Vector2.Distance(a[i].B, b[i].B) > SameDistance ||
                    Mathf.Abs(a[i].Bottom - b[i].Bottom) > SameDistance || Mathf.Abs(a[i].Top - b[i].Top) > SameDistance)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
