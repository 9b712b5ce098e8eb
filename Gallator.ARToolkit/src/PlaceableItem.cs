/*
 * Holds one tap-to-place object as serializable data: its prefab, HUD icon and name, placement
 * surface, default scale and info label. ResolvedName gives the name used for the HUD button, and
 * ConfigValidator checks it together with Prefab and DefaultScale.
 */
using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One object in the tap-to-place HUD. The Prefab is the only required field.
    /// </summary>
    [Serializable]
    public sealed class PlaceableItem
    {
        [SerializeField]
        GameObject prefab = null;

        [SerializeField]
        [Tooltip("Optional icon for the HUD button.")]
        Sprite icon = null;

        [SerializeField]
        [Tooltip("Floor: on floors and tables. Wall: hangs on walls, its front (+Z) facing the room.")]
        PlaceOn placeOn = PlaceOn.Floor;

        [SerializeField]
        [Tooltip("Name shown on the HUD button. Leave empty to use the prefab name.")]
        string displayName = string.Empty;

        /// <summary>
        /// [Min] applies only in the Inspector. The constructor keeps any value, and
        /// ConfigValidator reports scales at or below 0.
        /// </summary>
        [SerializeField]
        [Min(0.001f)]
        [Tooltip("Uniform scale applied when the object is placed.")]
        float defaultScale = 1f;

        [SerializeField]
        InfoLabelData info = new InfoLabelData();

        public PlaceableItem()
        {
        }

        public PlaceableItem(string displayName, GameObject prefab, float defaultScale = 1f,
            InfoLabelData info = null, Sprite icon = null, PlaceOn placeOn = PlaceOn.Floor)
        {
            this.displayName = displayName ?? string.Empty;
            this.prefab = prefab;
            this.defaultScale = defaultScale;
            this.info = info ?? new InfoLabelData();
            this.icon = icon;
            this.placeOn = placeOn;
        }

        public string DisplayName => displayName ?? string.Empty;
        public GameObject Prefab => prefab;
        public Sprite Icon => icon;
        public float DefaultScale => defaultScale;
        /// <summary>
        /// A null field yields a new empty label on each read, which is not stored back.
        /// </summary>
        public InfoLabelData Info => info ?? new InfoLabelData();
        public PlaceOn PlaceOn => placeOn;

        internal void SetPlaceOn(PlaceOn value)
        {
            placeOn = value;
        }

        public string ResolvedName
        {
            get
            {
                // A blank or whitespace display name falls back to the prefab name; otherwise it
                // is trimmed. With neither, the result is empty and is left out of duplicate
                // checks.
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName.Trim();
                }

                return prefab != null ? prefab.name : string.Empty;
            }
        }
    }
}
