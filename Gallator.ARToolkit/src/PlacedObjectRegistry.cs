/*
 * Holds the list of placed objects. It raises Changed when an object is added or removed, or when
 * the list is cleared, and drops entries whose objects were destroyed elsewhere.
 */
using System;
using System.Collections.Generic;

namespace Gallator.ARToolkit
{
    public sealed class PlacedObjectRegistry
    {
        private readonly List<ToolkitObject> objects = new List<ToolkitObject>();

        public PlacedObjectRegistry(int maxObjects)
        {
            // A limit of zero or below becomes 1.
            this.MaxObjects = Math.Max(1, maxObjects);
        }

        public event Action Changed;

        public int MaxObjects { get; }
        public int Count
        {
            get
            {
                this.PruneDestroyed();
                return this.objects.Count;
            }
        }

        /// <summary>
        /// Add does not check this limit. CanPlace is the check that callers read before placing.
        /// </summary>
        public bool CanPlace => this.Count < this.MaxObjects;
        public IReadOnlyList<ToolkitObject> Objects
        {
            get
            {
                this.PruneDestroyed();
                return this.objects;
            }
        }

        public void Add(ToolkitObject item)
        {
            // Null and duplicate items are ignored and do not raise Changed.
            if (item == null || this.objects.Contains(item))
            {
                return;
            }

            this.objects.Add(item);
            this.Changed?.Invoke();
        }

        public void Remove(ToolkitObject item)
        {
            // Only an object that was in the list is destroyed and reported. Unknown items are
            // left alone.
            if (item == null || !this.objects.Remove(item))
            {
                return;
            }

            ObjectUtility.SafeDestroy(item.gameObject);
            this.Changed?.Invoke();
        }

        public void Clear()
        {
            foreach (ToolkitObject item in this.objects)
            {
                if (item != null)
                {
                    ObjectUtility.SafeDestroy(item.gameObject);
                }
            }

            this.objects.Clear();
            // Changed is raised even when the list was already empty.
            this.Changed?.Invoke();
        }

        /// <summary>Tracks the real live-object count for HUD and limits even when an external
        /// caller destroys a placed object directly.</summary>
        private void PruneDestroyed()
        {
            // Unity's overloaded null check also matches destroyed objects. Pruning here does not
            // raise Changed.
            this.objects.RemoveAll(item => item == null);
        }
    }
}
