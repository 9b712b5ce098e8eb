using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Horizontal helper surface of the Desktop runtime: a grid at the reference height
    /// used for placement.
    /// </summary>
    public sealed class VirtualGround : MonoBehaviour
    {
        /// <summary>
        /// With the default halfExtent of 5, the 10 m quad repeats the grid texture 20 times per
        /// side, one cell per 0.5 m.
        /// </summary>
        private const float CellSizeMeters = 0.5f;

        /// <summary>
        /// Alpha of the material colour while over the camera image. Otherwise the alpha is 1.
        /// </summary>
        private const float OverCameraAlpha = 0.45f;

        [SerializeField] private ToolkitTheme theme;
        [SerializeField, Min(1f), Tooltip("Half the width of the ground square, in meters.")]
        private float halfExtent = 5f;

        private Texture2D gridTexture;
        private Material materialInstance;
        private MeshRenderer gridRenderer;
        /// <summary>
        /// These flags are kept so SetVisible and SetOverCamera calls made before Start still apply
        /// once Start builds the visual.
        /// </summary>
        private bool visible = true;
        private bool overCamera;

        /// <summary>Height of the ground plane in runtime world space.</summary>
        public float Height => transform.position.y;

        /// <summary>Half the width of the ground square, in meters.</summary>
        public float HalfExtent => halfExtent;

        internal void Initialize(ToolkitTheme toolkitTheme) => theme = toolkitTheme;

        /// <summary>Shows or hides the ground texture; the reference height stays valid for placement.</summary>
        public void SetVisible(bool isVisible)
        {
            visible = isVisible;
            ApplyStyle();
        }

        /// <summary>
        /// Fades the grid to a lower opacity so it does not cover what is shown on or behind it.
        /// </summary>
        public void SetOverCamera(bool isOverCamera)
        {
            overCamera = isOverCamera;
            ApplyStyle();
        }

        private void Start()
        {
            BuildVisual();
            ApplyStyle();
        }

        private void OnDestroy()
        {
            // BuildVisual creates both objects. Either may be null when no ground material was
            // found.
            ObjectUtility.SafeDestroy(gridTexture);
            ObjectUtility.SafeDestroy(materialInstance);
        }

        private void ApplyStyle()
        {
            if (gridRenderer != null)
            {
                // Only the renderer is switched off. The object and its Height stay available for
                // placement.
                gridRenderer.enabled = visible;
            }

            if (materialInstance != null)
            {
                materialInstance.color = new Color(1f, 1f, 1f, overCamera ? OverCameraAlpha : 1f);
            }
        }

        private void BuildVisual()
        {
            // Without a ground material no visual is built. ApplyStyle then does nothing, and
            // Height still works.
            if (theme == null || theme.GroundMaterial == null)
            {
                Debug.LogWarning(
                    "[Gallator AR Toolkit] VirtualGround has no theme ground material; the grid is hidden.",
                    this);
                return;
            }

            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Quad);
            surface.name = "Grid";
            ObjectUtility.SafeDestroy(surface.GetComponent<Collider>());
            surface.transform.SetParent(transform, false);
            // The quad lies flat facing up, and its x and y scale span the full square.
            surface.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            surface.transform.localScale = new Vector3(halfExtent * 2f, halfExtent * 2f, 1f);

            gridTexture = GridTextureFactory.Create(128, 2, theme.GridLineColor, theme.GridFillColor);
            float tiling = (halfExtent * 2f) / CellSizeMeters;

            materialInstance = new Material(theme.GroundMaterial)
            {
                mainTexture = gridTexture
            };
            materialInstance.mainTextureScale = new Vector2(tiling, tiling);
            // Queue 1985 draws before opaque geometry at 2000.
            materialInstance.renderQueue = RenderOrder.VirtualGround;

            gridRenderer = surface.GetComponent<MeshRenderer>();
            gridRenderer.sharedMaterial = materialInstance;
            gridRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
