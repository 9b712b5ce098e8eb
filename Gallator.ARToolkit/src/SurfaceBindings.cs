using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The objects in this session that the user has pinned to a surface.
    ///
    /// A pin lives in a holder object parented to the map root, so it moves and turns with the map, and
    /// it refers to its surface by level id rather than by a stored height.
    /// </summary>
    internal sealed class SurfaceBindings
    {
        /// <summary>
        /// Every holder object carries this name.
        /// </summary>
        private const string HolderName = "Surface Holder";

        private readonly List<SurfaceHolder> holders = new List<SurfaceHolder>();

        public int Count
        {
            get
            {
                // Destroyed holders compare equal to null in Unity and are dropped before
                // counting.
                Prune();
                return holders.Count;
            }
        }

        public SurfaceHolder Create(Transform root, Pose mapPose, int levelId)
        {
            var go = new GameObject(HolderName);
            // Passing false keeps the given pose in map space rather than world space.
            go.transform.SetParent(root, false);
            go.transform.localPosition = mapPose.position;
            go.transform.localRotation = mapPose.rotation;

            var holder = go.AddComponent<SurfaceHolder>();
            holder.LevelId = levelId;
            holders.Add(holder);
            return holder;
        }

        /// <summary>Moves a pin to a new map position and binds it to the given level, adopting it if it is not tracked yet.</summary>
        public void Move(SurfaceHolder holder, Vector3 mapPosition, int levelId)
        {
            if (holder == null)
            {
                return;
            }
            holder.transform.localPosition = mapPosition;
            holder.LevelId = levelId;
            // The check keeps a holder from being tracked twice.
            if (!holders.Contains(holder))
            {
                holders.Add(holder);
            }
        }

        /// <summary>
        /// Pins on the merged-away level move over to the surviving level.
        /// </summary>
        public void OnLevelMerged(int from, int into)
        {
            foreach (var holder in holders)
            {
                if (holder != null && holder.LevelId == from)
                {
                    holder.LevelId = into;
                }
            }
        }

        public void OnLevelRemoved(int id)
        {
            foreach (var holder in holders)
            {
                if (holder != null && holder.LevelId == id)
                {
                    // With -1 the object stays where it is and no longer follows any height.
                    holder.LevelId = -1;
                }
            }
        }

        /// <summary>Detaches every pin from its surface.</summary>
        public void UnbindAll()
        {
            foreach (var holder in holders)
            {
                if (holder != null)
                {
                    holder.LevelId = -1;
                }
            }
        }

        /// <summary>After every map change: pins follow their surface's height, and one whose surface is gone parts with it.</summary>
        public void FollowHeights(RoomSurfaceMap map)
        {
            // The loop below reads holders without a null check, so destroyed ones must be removed
            // first.
            Prune();
            foreach (var holder in holders)
            {
                if (!holder.HasSurface)
                {
                    continue;
                }

                var level = map.FindLevel(holder.LevelId);
                if (level == null)
                {
                    // The level is gone from the map, so the pin is unbound and keeps its last
                    // height.
                    holder.LevelId = -1;
                    continue;
                }

                var local = holder.transform.localPosition;
                // The position is only written when the height really differs.
                if (!Mathf.Approximately(local.y, level.DrawnHeight))
                {
                    local.y = level.DrawnHeight;
                    holder.transform.localPosition = local;
                }
            }
        }

        private void Prune() => holders.RemoveAll(holder => holder == null);
    }
}
