using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Arrow to the next stop, placed over a stop once it is found, with a label
    /// that names the next stop.
    ///
    /// The arrow is built in code so that the toolkit holds no asset for it.
    /// </summary>
    public sealed class RouteStopView : MonoBehaviour
    {
        /// <summary>Name of the arrow's GameObject.</summary>
        public const string ObjectName = "Route Arrow";

        /// <summary>Arrow length as a share of the width of the image.</summary>
        private const float ArrowLengthOfImage = 0.5f;

        /// <summary>Hovering just above the image, against z-fighting.</summary>
        private const float HeightAboveImage = 0.05f;

        private InfoLabel label;
        /// <summary>
        /// Static, so one material is shared by every arrow. It is coloured with the theme passed
        /// on the first call, and later themes do not change it.
        /// </summary>
        private static Material arrowMaterial;

        /// <summary>
        /// Puts the arrow and the label of a stop on its content.
        ///
        /// Idempotent: with content already set up, nothing is built again.
        /// Content without an arrow nor a legend gets neither arrow nor label.
        /// </summary>
        public static RouteStopView Attach(
            ToolkitObject content, RouteStop stop, Vector2 imageSize, ToolkitTheme theme)
        {
            // Includes inactive children, so a view hidden with its marker is still found and not
            // built twice.
            RouteStopView existing = content.GetComponentInChildren<RouteStopView>(true);
            if (existing != null) return existing;

            var root = new GameObject(ObjectName);
            Transform parent = content.transform;

            // The arrow undoes the content's scale so that it keeps its size in meters.
            Vector3 parentScale = parent.localScale;
            root.transform.SetParent(parent, false);
            // Cancels the content's scale. For example, a content scale of 2 gives a root scale of
            // 0.5, so the arrow keeps its size in meters.
            root.transform.localScale = new Vector3(
                Inverse(parentScale.x), Inverse(parentScale.y), Inverse(parentScale.z));
            // 5 cm in world terms. For example, a parent y scale of 0.5 gives a local 0.1.
            root.transform.localPosition = new Vector3(0f, HeightAboveImage * Inverse(parentScale.y), 0f);

            var view = root.AddComponent<RouteStopView>();

            // Half the image width, with a floor of 8 cm. A 0.1 m image gives 0.08, and a 0.4 m
            // image gives 0.2.
            float length = Mathf.Max(0.08f, imageSize.x * ArrowLengthOfImage);

            if (stop.Arrow != RouteArrow.None)
            {
                var arrow = new GameObject("Arrow", typeof(MeshFilter), typeof(MeshRenderer));
                arrow.transform.SetParent(root.transform, false);
                arrow.transform.localRotation = RouteArrowMath.Rotation(stop.Arrow);
                // The mesh is 1 m long, so a uniform scale equal to the length gives that length
                // in meters.
                arrow.transform.localScale = Vector3.one * length;
                // The shared mesh is used by every arrow, and no view destroys it.
                arrow.GetComponent<MeshFilter>().sharedMesh = RouteArrowMesh.Shared;

                arrow.GetComponent<MeshRenderer>().sharedMaterial = ArrowMaterial(theme);
            }

            string legend = RouteText.Next(stop);
            if (legend.Length > 0)
            {
                // With an arrow, the label goes on it (at this point the arrow is the root's only
                // child) so that it turns with it. Without one, the label goes on the root.
                Transform labelParent = stop.Arrow != RouteArrow.None ? root.transform.GetChild(0) : root.transform;
                view.label = InfoLabel.Create(labelParent,
                    new InfoLabelData($"Stop {stop.Order}", legend, true), theme);
            }

            return view;
        }

        private void OnEnable()
        {
            // The label is shown and hidden together with this view, which follows the marker's
            // content.
            if (label != null) label.SetVisible(true);
        }

        private void OnDisable()
        {
            if (label != null) label.SetVisible(false);
        }

        private void OnDestroy()
        {
            // The label is removed together with the view.
            if (label != null) ObjectUtility.SafeDestroy(label.gameObject);
        }

        private static Material ArrowMaterial(ToolkitTheme theme)
        {
            // Built once and reused for the rest of the run.
            if (arrowMaterial != null) return arrowMaterial;

            // Reuse the image target material and paint it in the theme's accent,
            // with both faces drawn.
            Material source = theme != null ? theme.ImageTargetMaterial : null;
            arrowMaterial = source != null ? new Material(source)
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            arrowMaterial.name = ObjectName;
            arrowMaterial.mainTexture = null;
            arrowMaterial.color = theme != null ? theme.AccentColor : new Color(1f, 0.8f, 0f);
            if (arrowMaterial.HasProperty("_Cull"))
                arrowMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            arrowMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            return arrowMaterial;
        }

        private static float Inverse(float value)
        {
            // A near-zero scale is treated as 1 to avoid an infinite inverse.
            return Mathf.Abs(value) < 0.0001f ? 1f : 1f / value;
        }
    }
}
