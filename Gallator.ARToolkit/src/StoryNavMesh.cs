using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Builds the characters' NavMesh at runtime from boxes: a thin walkable floor slab, plus not-walkable boxes for the obstacles and the walls.
    /// </summary>
    public static class StoryNavMesh
    {
        /// <summary>
        /// Unity's built-in area indexes: 0 is Walkable, 1 is Not Walkable.
        /// </summary>
        public const int Walkable = 0;
        public const int NotWalkable = 1;
        private const float WallThickness = 0.15f;

        /// <summary>The build sources: the floor, every obstacle standing on its pose, and every wall as a thin upright box.</summary>
        public static List<NavMeshBuildSource> Sources(Bounds floor, IEnumerable<ObstacleVolume> obstacles, IEnumerable<WallSegment> walls)
        {
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>
            {
                Box(Matrix4x4.TRS(floor.center + Vector3.down * 0.01f, Quaternion.identity, Vector3.one),
                    new Vector3(floor.size.x, 0.02f, floor.size.z), Walkable)
            };
            if (obstacles != null)
            {
                foreach (ObstacleVolume obstacle in obstacles)
                {
                    Pose pose = obstacle.Pose;
                    // The pose is taken as the obstacle's base. Lifting by half the height makes
                    // the box stand on it.
                    sources.Add(Box(Matrix4x4.TRS(pose.position + Vector3.up * (obstacle.Size.y * 0.5f), pose.rotation, Vector3.one),
                        obstacle.Size, NotWalkable));
                }
            }
            if (walls != null)
            {
                foreach (WallSegment wall in walls)
                {
                    Vector2 along = wall.B - wall.A;
                    // Under 1 cm of length (0.0001 squared) the direction is unusable for
                    // LookRotation.
                    if (along.sqrMagnitude < 0.0001f)
                    {
                        continue; // a wall without length
                    }
                    Vector2 middle = (wall.A + wall.B) * 0.5f;
                    // Walls are at least 0.5 m high, even when Top minus Bottom is less.
                    float height = Mathf.Max(0.5f, wall.Top - wall.Bottom);
                    // The 2D y maps to world z. The box's local z runs along the wall, so its z
                    // size is the length and x is the 15 cm thickness.
                    Quaternion rotation = Quaternion.LookRotation(new Vector3(along.x, 0f, along.y).normalized, Vector3.up);
                    sources.Add(Box(Matrix4x4.TRS(new Vector3(middle.x, wall.Bottom + height * 0.5f, middle.y), rotation, Vector3.one),
                        new Vector3(WallThickness, height, along.magnitude), NotWalkable));
                }
            }
            return sources;
        }

        /// <summary>Bakes the sources for a person-sized agent and adds the result to the scene.</summary>
        public static NavMeshDataInstance Build(List<NavMeshBuildSource> sources, Bounds floor)
        {
            // Agent type 0, set to the same radius and height as the characters' NavMeshAgent.
            NavMeshBuildSettings settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.25f;
            settings.agentHeight = 1.7f;
            settings.agentClimb = 0.2f;
            settings.agentSlope = 30f;
            // 0.5 m extra on every side and 2 m above and below the floor. A 10 m area gives 11 ×
            // 4 × 11 m.
            Bounds bounds = new Bounds(floor.center, new Vector3(floor.size.x + 1f, 4f, floor.size.z + 1f));
            return NavMesh.AddNavMeshData(NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity));
        }

        private static NavMeshBuildSource Box(Matrix4x4 transform, Vector3 size, int area)
        {
            return new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Box,
                transform = transform,
                size = size,
                area = area
            };
        }
    }
}
