/*
 * Draws a ring under an object and shows or hides it. Create measures the object's world-space
 * renderer bounds, converts radius and height into the target's local units, and adds the ring as
 * a hidden child. Build lays out the circle points, and SetVisible toggles the child's active
 * state.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A circle drawn at the base of a selected object. Created once per object and
    /// toggled rather than recreated, to avoid repeated allocations.
    /// </summary>
    public sealed class SelectionIndicator : MonoBehaviour
    {
        private const int Segments = 48;
        private const float LineWidth = 0.008f;

        private LineRenderer line;

        public static SelectionIndicator Create(GameObject target, Material material, Color color)
        {
            Bounds bounds = ObjectUtility.GetRendererBounds(target);
            Transform targetTransform = target.transform;
            // World sizes are divided by the absolute x of lossyScale to get local units; the
            // floor avoids dividing by zero.
            float uniformScale = Mathf.Max(0.0001f, Mathf.Abs(targetTransform.lossyScale.x));
            // 15% wider than the larger horizontal extent: extents 0.5 and 0.3 at scale 1 give
            // radius 0.575.
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.15f / uniformScale;
            // The ring sits 0.005 units above the bounds' lowest point, measured from the pivot.
            float localY = (bounds.min.y - targetTransform.position.y + 0.005f) / uniformScale;

            GameObject child = new GameObject("Selection Ring");
            child.transform.SetParent(targetTransform, false);
            child.transform.localPosition = new Vector3(0f, localY, 0f);
            SelectionIndicator indicator = child.AddComponent<SelectionIndicator>();
            indicator.Build(radius, material, color);
            indicator.SetVisible(false);
            return indicator;
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        private void Build(float radius, Material material, Color color)
        {
            line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = Segments;
            line.widthMultiplier = LineWidth;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null) line.sharedMaterial = material;

            for (int i = 0; i < Segments; i++)
            {
                // 48 points spaced 7.5 degrees apart; loop joins the last back to the first.
                float angle = i * Mathf.PI * 2f / Segments;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }
    }
}
