/*
 * Draws the vision filter as a quad on the camera, whose own copy of the material gets the
 * settings of the chosen filter. Create builds and wires the quad and starts it hidden on Normal.
 * Apply writes every shader property, shows the quad for any other filter and asks URP for the
 * camera's colour texture while it is shown. OnDestroy hands that camera setting back to the
 * pipeline and frees the copied material.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Gallator.ARToolkit
{
    /// <summary>
    ///     A quad in front of the camera that draws the camera image through the vision filter material.
    /// </summary>
    public sealed class VisionFilterView : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once and shared, so Apply does no string lookups.
        /// </summary>
        private static readonly int Row0Id = Shader.PropertyToID("_Row0");
        private static readonly int Row1Id = Shader.PropertyToID("_Row1");
        private static readonly int Row2Id = Shader.PropertyToID("_Row2");
        private static readonly int BlurId = Shader.PropertyToID("_Blur");
        private static readonly int TunnelId = Shader.PropertyToID("_Tunnel");
        private static readonly int HazeId = Shader.PropertyToID("_Haze");

        private Camera target;
        private MeshRenderer quadRenderer;
        private Material material;

        /// <summary>The filter being shown.</summary>
        public VisionFilterKind Kind { get; private set; }

        /// <summary>Whether the image is being changed at all.</summary>
        public bool IsDrawing => quadRenderer != null && quadRenderer.enabled;

        /// <summary>Puts a quad on the camera and gives it a copy of the material.</summary>
        public static VisionFilterView Create(Camera camera, Material source)
        {
            if (camera == null || source == null)
            {
                return null;
            }

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Vision Filter";
            // A primitive quad comes with a collider; removing it keeps physics raycasts from
            // hitting the overlay.
            ObjectUtility.SafeDestroy(quad.GetComponent<Collider>());
            // false keeps the local values, so the position and scale below are relative to the
            // camera.
            quad.transform.SetParent(camera.transform, false);
            // Twice the near clip plane but at least 0.5: a near plane of 0.1 gives 0.5, and 0.4
            // gives 0.8, keeping the quad beyond the near plane.
            quad.transform.localPosition = new Vector3(0f, 0f, Mathf.Max(camera.nearClipPlane * 2f, 0.5f));
            quad.transform.localScale = Vector3.one * 0.2f;

            var view = quad.AddComponent<VisionFilterView>();
            view.target = camera;
            // A copy, so Apply's writes never change the source asset; OnDestroy destroys it.
            view.material = new Material(source) { name = "Vision Filter" };
            view.quadRenderer = quad.GetComponent<MeshRenderer>();
            view.quadRenderer.sharedMaterial = view.material;
            view.quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            view.quadRenderer.receiveShadows = false;
            // Starts hidden on Normal, with the camera left on pipeline settings.
            view.Apply(VisionFilterKind.Normal);
            return view;
        }

        /// <summary>Shows a filter, with none off.</summary>
        public void Apply(VisionFilterKind kind)
        {
            // Needs the material and renderer that Create sets; a view made any other way has
            // neither.
            Kind = kind;
            VisionFilterSettings settings = VisionFilter.Settings(kind);
            // All six properties are written on each call, so nothing is left over from the
            // previous filter.
            material.SetVector(Row0Id, settings.Row0);
            material.SetVector(Row1Id, settings.Row1);
            material.SetVector(Row2Id, settings.Row2);
            material.SetFloat(BlurId, settings.Blur);
            material.SetFloat(TunnelId, settings.Tunnel);
            material.SetFloat(HazeId, settings.Haze);

            bool visible = kind != VisionFilterKind.Normal;
            quadRenderer.enabled = visible;
            RequestCameraPicture(visible);
        }

        private void OnDestroy()
        {
            RequestCameraPicture(false);
            ObjectUtility.SafeDestroy(material);
        }

        private void RequestCameraPicture(bool on)
        {
            // A view not made by Create has no camera to change.
            if (target == null)
            {
                return;
            }

            UniversalAdditionalCameraData data = target.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                // Turning off goes back to UsePipelineSettings rather than forcing Off, so a
                // pipeline that already makes the colour texture keeps it.
                data.requiresColorOption = on ? CameraOverrideOption.On : CameraOverrideOption.UsePipelineSettings;
            }
        }
    }
}
