using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Draws a thin line around a recognised image showing where the toolkit
    /// thinks that image is and how big it believes it to be.
    ///
    /// <para>It is a child of the given anchor, so it moves and disappears with
    /// it.  The line uses the theme's highlight material.</para>
    /// </summary>
    public static class ImageTargetOutline
    {
        const float LineWidth = 0.004f;          // 4mm — visible, not heavy
        const float HeightAboveImage = 0.002f;   // clear of the coplanar image

        /// <summary>
        /// A closed rectangle of the given size in the anchor's local X/Z plane.
        /// </summary>
        public static LineRenderer Create(Transform anchor, Vector2 size, ToolkitTheme theme)
        {
            var go = new GameObject("Image Outline");
            go.transform.SetParent(anchor, false);

            var line = go.AddComponent<LineRenderer>();
            // The points are local, so the outline follows the anchor's position and rotation.
            line.useWorldSpace = false;
            line.loop = true;
            line.widthMultiplier = LineWidth;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (theme != null && theme.HighlightMaterial != null)
            {
                line.sharedMaterial = theme.HighlightMaterial;
            }

            var halfWidth = size.x * 0.5f;
            var halfHeight = size.y * 0.5f;
            line.positionCount = 4;
            // The corners run around the rectangle in order, and loop joins the last back to the
            // first. A 0.2 by 0.3 size puts the corners at ±0.1 on X and ±0.15 on Z.
            line.SetPosition(0, new Vector3(-halfWidth, HeightAboveImage, -halfHeight));
            line.SetPosition(1, new Vector3(-halfWidth, HeightAboveImage,  halfHeight));
            line.SetPosition(2, new Vector3( halfWidth, HeightAboveImage,  halfHeight));
            line.SetPosition(3, new Vector3( halfWidth, HeightAboveImage, -halfHeight));

            return line;
        }
    }
}
