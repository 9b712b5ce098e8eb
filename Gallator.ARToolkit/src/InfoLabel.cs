/*
 * Builds and keeps up a floating text label for one target object. Create makes a root object
 * holding an InfoLabel and a TextMeshPro child sized to its wrapped text. When the theme has a
 * material, it also adds a background quad sized from that text, so CreateText must run before
 * CreateBackground. Each LateUpdate moves the label above the target's renderer bounds and turns
 * it toward Camera.main, and the label destroys itself once the target is gone.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A text-only label anchored above an object: optional bold title plus a
    /// description, turned to face the main camera.
    /// </summary>
    public sealed class InfoLabel : MonoBehaviour
    {
        /// <summary>
        /// Label geometry in meters: a fixed text width, a minimum text height, padding around the
        /// text and a gap above the target.
        /// </summary>
        private const float WidthMeters = 0.30f;
        private const float MinTextHeight = 0.022f;
        private const float PaddingMeters = 0.015f;
        private const float VerticalGap = 0.05f;

        private Transform target;

        public bool IsVisible => gameObject.activeSelf;

        /// <summary>Builds a label above the target, visible when the data asks to show it on start.</summary>
        public static InfoLabel Create(Transform target, InfoLabelData data, ToolkitTheme theme)
        {
            GameObject obj = new GameObject("Info Label - " + target.name);
            InfoLabel label = obj.AddComponent<InfoLabel>();
            label.target = target;

            TextMeshPro text = CreateText(obj.transform, data, theme);
            CreateBackground(obj.transform, text, theme);

            // Positioned before visibility is applied, so a label created hidden already sits at
            // its target.
            label.FollowTarget();
            label.SetVisible(data.ShowOnStart);
            return label;
        }

        /// <summary>The mesh text: a title tag followed by the body.</summary>
        public static string FormatText(InfoLabelData data, Color titleColor)
        {
            // Example: a Title of " Hello " with a yellow title color gives
            // <b><color=#FFFF00><size=125%>Hello</size></color></b>, and a Body adds a newline and
            // the trimmed body; when both are blank the result is empty.
            string title = string.IsNullOrWhiteSpace(data.Title)
                ? string.Empty
                : "<b><color=#" + ColorUtility.ToHtmlStringRGB(titleColor) + "><size=125%>" +
                  data.Title.Trim() + "</size></color></b>";
            string body = string.IsNullOrWhiteSpace(data.Body) ? string.Empty : data.Body.Trim();

            if (title.Length == 0)
            {
                return body;
            }
            return body.Length == 0 ? title : title + "\n" + body;
        }

        public void SetVisible(bool visible)
        {
            // An inactive object gets no LateUpdate, so the position is refreshed at the moment
            // the label is shown.
            gameObject.SetActive(visible);
            if (visible)
            {
                FollowTarget();
            }
        }

        private void LateUpdate()
        {
            // The label is not parented to its target, so it removes itself here once the target
            // is destroyed.
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }
            FollowTarget();
        }

        private void FollowTarget()
        {
            if (target == null)
            {
                return;
            }

            Bounds bounds = ObjectUtility.GetRendererBounds(target.gameObject);
            // Centered on the target in x and z, and VerticalGap above its top; bounds that top
            // out at y 1.2 put the label origin at y 1.25.
            transform.position = new Vector3(
                bounds.center.x,
                bounds.max.y + VerticalGap,
                bounds.center.z);

            Camera camera = Camera.main;
            if (camera != null)
            {
                transform.rotation = ManipulationMath.YawTowards(camera.transform.position, transform.position);
            }
        }

        private static TextMeshPro CreateText(Transform parent, InfoLabelData data, ToolkitTheme theme)
        {
            GameObject obj = new GameObject("Text");
            obj.transform.SetParent(parent, false);

            TextMeshPro text = obj.AddComponent<TextMeshPro>();
            if (theme != null && theme.LabelFont != null)
            {
                text.font = theme.LabelFont;
            }

            text.richText = true;
            text.text = FormatText(data, theme != null ? theme.LabelTitleColor : Color.yellow);
            text.fontSize = 0.22f;
            text.color = theme != null ? theme.LabelTextColor : Color.white;
            text.alignment = TextAlignmentOptions.BottomLeft;
            text.textWrappingMode = TextWrappingModes.Normal;

            RectTransform rect = text.rectTransform;
            // A bottom-center pivot makes the text grow upward from the label origin.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(WidthMeters, 0f);
            // The width is fixed first and the mesh rebuilt, so preferredHeight reflects the lines
            // wrapped at 0.30 m; very short text is raised to MinTextHeight.
            text.ForceMeshUpdate();
            float height = Mathf.Max(text.preferredHeight, MinTextHeight);
            rect.sizeDelta = new Vector2(WidthMeters, height);
            rect.localPosition = new Vector3(0f, PaddingMeters, 0f);
            return text;
        }

        /// <summary>Backing quad behind the text; skipped when the theme has no label material.</summary>
        private static void CreateBackground(Transform parent, TextMeshPro text, ToolkitTheme theme)
        {
            Material material = theme != null ? theme.LabelBackgroundMaterial : null;
            if (material == null)
            {
                return;
            }

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Background";
            // The collider from CreatePrimitive is removed, so the label takes no physics raycast
            // hits.
            ObjectUtility.SafeDestroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(parent, false);

            Vector2 size = text.rectTransform.sizeDelta;
            float height = size.y + PaddingMeters * 2f;
            quad.transform.localScale = new Vector3(size.x + PaddingMeters * 2f, height, 1f);
            // Example: text 0.30 by 0.10 gives a 0.33 by 0.13 quad centered at y 0.065, framing
            // text that spans 0.015 to 0.115; the 0.002 z offset keeps the quad and text off the
            // same plane.
            quad.transform.localPosition = new Vector3(0f, height * 0.5f, 0.002f);

            MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }
}
