using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Tells the embedding scene which image target has just been recognised
    /// and which content was placed on it.
    /// </summary>
    public static class ImageTargetEvents
    {
        /// <summary>
        /// Raised each time a recognised target becomes visible again after
        /// having been hidden or never shown.
        /// </summary>
        public static event Action<ImageTargetItem, ToolkitObject> Found;

        internal static void RaiseFound(ImageTargetItem item, ToolkitObject content)
        {
            // A null item raises nothing. The content may be null when the anchor holds no
            // ToolkitObject.
            if (item != null) Found?.Invoke(item, content);
        }

        /// <summary>
        /// Clears subscribers left from a previous play session, which would otherwise remain when
        /// the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => Found = null;
    }

    /// <summary>
    /// Case-sensitive lookup over the image targets, keyed by
    /// <see cref="ImageTargetItem.ResolvedName" />.  Two entries with the same
    /// name collapse to the first.
    /// </summary>
    public sealed class ImageTargetLookup
    {
        readonly Dictionary<string, ImageTargetItem> itemsByName;

        public ImageTargetLookup(IEnumerable<ImageTargetItem> items)
        {
            itemsByName = new Dictionary<string, ImageTargetItem>(StringComparer.Ordinal);
            foreach (var item in items ?? Array.Empty<ImageTargetItem>())
            {
                if (item == null) continue;
                var name = item.ResolvedName;
                // Null or empty names are skipped, and a repeated name keeps the first item.
                if (string.IsNullOrEmpty(name) || itemsByName.ContainsKey(name)) continue;
                itemsByName.Add(name, item);
            }
        }

        public int Count => itemsByName.Count;

        public bool TryGet(string name, out ImageTargetItem item)
        {
            // Null or empty names return false before reaching the dictionary, which would throw
            // on a null key.
            if (string.IsNullOrEmpty(name))
            {
                item = null;
                return false;
            }
            return itemsByName.TryGetValue(name, out item);
        }
    }
}
