using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Creates toolkit-managed contents: prefab placements, library content under an image
    /// anchor, and info cards over real world objects. Every object gets the same manipulator,
    /// selection indicator, and info label, keeping their behavior independent of their size and
    /// the way they were spawned.
    /// </summary>
    public static class ToolkitObjectFactory
    {
        /// <summary>Spawns a user-picked prefab as a free placement.</summary>
        public static ToolkitObject SpawnPlaceable(
            PlaceableItem item, Pose pose, Transform parent, Vector2 scaleLimits, ToolkitTheme theme)
        {
            var instance = Object.Instantiate(item.Prefab, pose.position, pose.rotation, parent);
            instance.name = item.ResolvedName;
            // The prefab's own scale is multiplied, so a prefab at scale 2 with DefaultScale 0.5
            // spawns at 1. The manipulator takes this as its starting scale.
            var scale = item.Prefab.transform.localScale * item.DefaultScale;
            instance.transform.localScale = scale;
            ObjectUtility.EnsureCollider(instance);

            var manipulator = instance.AddComponent<ObjectManipulator>();
            manipulator.Initialize(scale, scaleLimits, canMove: true);

            return Attach(instance, item.ResolvedName, item.Info, manipulator, theme,
                isPlaced: true, alwaysShowLabel: false);
        }

        /// <summary>
        /// Spawns a library entry as content anchored to a detected image. The prefab, or a flat
        /// plane matching the marker, is parented to the anchor so it follows the marker.
        /// </summary>
        public static ToolkitObject SpawnImageContent(
            ImageTargetItem item, Transform anchor, Vector2 imageSize, ToolkitTheme theme,
            Vector2? scaleLimits = null)
        {
            // Outlines the detected physical size on the anchor so it follows the marker.
            ImageTargetOutline.Create(anchor, imageSize, theme);

            GameObject instance;
            if (item.Prefab != null)
            {
                // Not keeping world position makes the prefab's local transform relative to the
                // anchor. Only its position is then reset, so its rotation and scale stay.
                instance = Object.Instantiate(item.Prefab, anchor, false);
                instance.transform.localPosition = Vector3.zero;

                // A prefab can ship without a collider; without one the content is untouchable
                // and its ray selection can never match this object.
                ObjectUtility.EnsureCollider(instance);
            }
            else
            {
                // Without a prefab, a 1 cm thick box the size of the marker stands in, so the
                // content can still be hit by a ray.
                instance = new GameObject();
                instance.transform.SetParent(anchor, false);

                var collider = instance.AddComponent<BoxCollider>();
                // The image width and height lie on the anchor's local x and z, flat against the
                // marker.
                collider.size = new Vector3(imageSize.x, 0.01f, imageSize.y);
            }

            instance.name = item.ResolvedName + " Content";

            var manipulator = instance.AddComponent<ObjectManipulator>();
            // Limits default to 0.2 to 5 when none are given. Moving is off for anchored
            // content.
            manipulator.Initialize(instance.transform.localScale,
                scaleLimits ?? new Vector2(0.2f, 5f), canMove: false);

            // Content with neither a prefab nor a video keeps its label shown at all times.
            var alwaysShowLabel = item.Prefab == null && !item.Media.HasVideo;
            var toolkitObject = Attach(instance, item.ResolvedName, item.Info, manipulator, theme,
                isPlaced: false, alwaysShowLabel: alwaysShowLabel);

            if (item.Media.HasAny)
                PosterPlayer.Attach(instance, item.Media, imageSize, theme);

            return toolkitObject;
        }

        /// <summary>Attaches an info card to an object that already exists in the world.</summary>
        public static ToolkitObject AttachInfoCard(
            GameObject target, string displayName, InfoLabelData info, ToolkitTheme theme)
        {
            ObjectUtility.EnsureCollider(target);
            // A null info becomes empty data, because Attach reads HasContent on it. No
            // manipulator is passed for objects that already exist.
            var toolkitObject = Attach(target, displayName, info ?? new InfoLabelData(), manipulator: null,
                theme, isPlaced: false, alwaysShowLabel: false);

            toolkitObject.ShowsLabelOnSelect = true;
            return toolkitObject;
        }

        static ToolkitObject Attach(GameObject instance, string displayName, InfoLabelData info,
            ObjectManipulator manipulator, ToolkitTheme theme, bool isPlaced, bool alwaysShowLabel)
        {
            InfoLabel label = null;
            // A label exists only when the info has content. With no label, alwaysShowLabel has no
            // effect.
            if (info.HasContent) label = InfoLabel.Create(instance.transform, info, theme);
            if (label != null && alwaysShowLabel) label.SetVisible(true);

            // A null theme falls back to a yellow accent and a null highlight material.
            var accent = theme != null ? theme.AccentColor : Color.yellow;
            var indicator = SelectionIndicator.Create(
                instance, theme != null ? theme.HighlightMaterial : null, accent);

            var toolkitObject = instance.AddComponent<ToolkitObject>();
            toolkitObject.Initialize(displayName, info, manipulator, label, indicator, isPlaced);
            return toolkitObject;
        }
    }
}
