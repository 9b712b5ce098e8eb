/*
 * Sorts planes into groups with a union-find over plane indices: every pair that IsSameSurface
 * accepts is joined, and the sets are then numbered densely in the order their first plane
 * appears. A group takes its height from its largest plane and keeps the summed area of all its
 * planes. Up to eight groups with the largest summed area each get one stencil bit; any other
 * group gets 0. Compute fills every list, so the accessors are only valid after it and only for
 * indices from its last input.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Groups tracked planes into touching same-height surfaces. One group is one drawable
    /// surface with its own stencil bit.
    /// </summary>
    public sealed class PlaneGrouping
    {
        public const float HeightTolerance = 0.05f;
        public const float BoundsMargin = 0.1f;
        public const int StencilBitCount = 8;

        /// <summary>
        /// Union-find links, one per plane: a plane whose entry is its own index is the root of its
        /// set.
        /// </summary>
        readonly List<int> parents = new List<int>();
        readonly List<int> planeGroups = new List<int>();
        readonly List<int> rootGroups = new List<int>();
        readonly List<float> groupHeights = new List<float>();
        readonly List<float> groupLargestAreas = new List<float>();
        readonly List<float> groupAreas = new List<float>();
        readonly List<int> groupBits = new List<int>();

        public int GroupCount => groupHeights.Count;

        public int GroupOf(int planeIndex) => planeGroups[planeIndex];
        public float HeightOf(int group) => groupHeights[group];
        public int StencilBitOf(int group) => groupBits[group];

        /// <summary>True when two planes form one surface: near the same height and touching.</summary>
        public static bool IsSameSurface(PlaneFootprint a, PlaneFootprint b)
        {
            // Example: heights 1.00 and 1.04 pass, 1.00 and 1.06 do not. Joining is transitive, so
            // a chain of planes 4 cm apart can put planes far more than 5 cm apart into one group.
            if (Mathf.Abs(a.Height - b.Height) > HeightTolerance) return false;
            var probe = Rect.MinMaxRect(
                a.Bounds.xMin - BoundsMargin, a.Bounds.yMin - BoundsMargin,
                a.Bounds.xMax + BoundsMargin, a.Bounds.yMax + BoundsMargin);
            return probe.Overlaps(b.Bounds);
        }

        /// <summary>
        /// The order matters: groups need finished unions, and bits need the group areas.
        /// </summary>
        public void Compute(IReadOnlyList<PlaneFootprint> planes)
        {
            JoinTouchingPlanes(planes);
            CollectGroups(planes);
            AssignStencilBits();
        }

        void JoinTouchingPlanes(IReadOnlyList<PlaneFootprint> planes)
        {
            parents.Clear();
            for (var i = 0; i < planes.Count; i++) parents.Add(i);

            for (var i = 0; i < planes.Count; i++)
                for (var j = i + 1; j < planes.Count; j++)
                    if (IsSameSurface(planes[i], planes[j]))
                        parents[FindRoot(j)] = FindRoot(i);
        }

        void CollectGroups(IReadOnlyList<PlaneFootprint> planes)
        {
            planeGroups.Clear();
            rootGroups.Clear();
            groupHeights.Clear();
            groupLargestAreas.Clear();
            groupAreas.Clear();

            // Indexed by root plane index; -1 means that root has no group yet.
            for (var i = 0; i < planes.Count; i++) rootGroups.Add(-1);

            for (var i = 0; i < planes.Count; i++)
            {
                var root = FindRoot(i);
                var group = rootGroups[root];
                if (group < 0)
                {
                    group = groupHeights.Count;
                    rootGroups[root] = group;
                    groupHeights.Add(planes[i].Height);
                    groupLargestAreas.Add(planes[i].Area);
                    groupAreas.Add(0f);
                }
                else if (planes[i].Area > groupLargestAreas[group])
                {
                    // Only a strictly larger plane replaces the group's height, so on equal areas
                    // the earlier plane's height stays.
                    groupHeights[group] = planes[i].Height;
                    groupLargestAreas[group] = planes[i].Area;
                }

                groupAreas[group] += planes[i].Area;
                planeGroups.Add(group);
            }
        }

        /// <summary>
        /// Stencil bits go to the largest groups first, so the drawn surfaces are the big
        /// floors and tables while small loose planes remain highlight-only.
        /// </summary>
        void AssignStencilBits()
        {
            groupBits.Clear();
            for (var i = 0; i < GroupCount; i++) groupBits.Add(0);

            for (var bit = 0; bit < StencilBitCount; bit++)
            {
                var pick = -1;
                for (var g = 0; g < GroupCount; g++)
                {
                    if (groupBits[g] != 0) continue;
                    // Strict comparison, so equal areas go to the lower group index. Example:
                    // areas [2, 5, 1] give bits 2, 1 and 4.
                    if (pick < 0 || groupAreas[g] > groupAreas[pick]) pick = g;
                }

                // Fewer than eight groups: every group already holds a bit.
                if (pick < 0) break;
                groupBits[pick] = 1 << bit;
            }
        }

        int FindRoot(int index)
        {
            while (parents[index] != index)
            {
                // Path halving: each step links the node to its grandparent, which shortens later
                // searches.
                parents[index] = parents[parents[index]];
                index = parents[index];
            }

            return index;
        }
    }
}
