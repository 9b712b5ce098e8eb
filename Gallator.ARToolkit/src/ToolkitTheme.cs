using TMPro;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Shared visual materials of the toolkit.
    /// Assign an own instance in the Inspector to restyle all simulated AR content.
    /// </summary>
    [CreateAssetMenu(menuName = "Gallator AR Toolkit/Theme", fileName = "ARToolkitTheme")]
    public sealed class ToolkitTheme : ScriptableObject
    {
        [Header("Colors")]
        [SerializeField] private Color accentColor = new Color(1f, 0.8f, 0f, 1f);
        /// <summary>
        /// The grid colours carry alpha below 1, which only shows through if the ground material
        /// blends transparently.
        /// </summary>
        [SerializeField] private Color gridLineColor = new Color(1f, 1f, 1f, 0.55f);
        [SerializeField] private Color gridFillColor = new Color(0.1f, 0.25f, 0.55f, 0.25f);

        [Header("Materials")]
        [SerializeField, Tooltip("Transparent unlit material for the Desktop virtual ground.")]
        private Material groundMaterial;

        [SerializeField, Tooltip("Unlit material for the selection ring.")]
        private Material highlightMaterial;

        [SerializeField, Tooltip("Unlit textured material used for image targets and the webcam background.")]
        private Material imageTargetMaterial;

        [SerializeField, Tooltip("Transparent unlit material behind info label text.")]
        private Material labelBackgroundMaterial;

        [SerializeField, Tooltip("Depth-only material for scanned tables (room scan): hides what is behind or under them.")]
        private Material occluderMaterial;

        [SerializeField, Tooltip("Depth-only material that steadies noisy real-world depth on scanned surfaces (room scan).")]
        private Material surfaceDepthMaterial;

        [SerializeField, Tooltip("See-through material of the boxes around scanned obstacles and walls (room scan).")]
        private Material obstacleMaterial;

        [SerializeField, Tooltip("Material of the edges of those boxes.")]
        private Material obstacleEdgeMaterial;

        [Header("Shaders")]
        [SerializeField, Tooltip("Referenced here so the room scan shaders are part of every build.")]
        private Shader occluderShader;

        [SerializeField, Tooltip("Referenced here so the room scan shaders are part of every build.")]
        private Shader surfaceDepthShader;

        [SerializeField, Tooltip("Referenced here so the room scan shaders are part of every build.")]
        private Shader obstacleShader;

        [Header("Project Modules")]
        [SerializeField, Tooltip("Full-screen filter of the vision simulator (colour blindness, low vision ...).")]
        private Material visionMaterial;

        [SerializeField, Tooltip("Water and smoke of the room fill.")]
        private Material fillMaterial;

        [SerializeField, Tooltip("Referenced here so the module shaders are part of every build.")]
        private Shader visionShader;

        [SerializeField, Tooltip("Referenced here so the module shaders are part of every build.")]
        private Shader fillShader;

        [SerializeField, Tooltip("Doorway of a portal: forgets the real depth so the world behind the door shows.")]
        private Material depthClearMaterial;

        [SerializeField, Tooltip("Referenced here so the module shaders are part of every build.")]
        private Shader depthClearShader;

        [Header("Info Labels")]
        [SerializeField, Tooltip("TextMeshPro font for info labels. Empty uses the TMP default font.")]
        private TMP_FontAsset labelFont;

        [SerializeField] private Color labelTitleColor = new Color(1f, 0.8f, 0f, 1f);
        [SerializeField] private Color labelTextColor = Color.white;

        /// <summary>Theme accent color, used for selection and highlights.</summary>
        public Color AccentColor => accentColor;

        /// <summary>Line color of the Desktop virtual ground grid.</summary>
        public Color GridLineColor => gridLineColor;

        /// <summary>Fill color of the Desktop virtual ground grid.</summary>
        public Color GridFillColor => gridFillColor;

        /// <summary>
        /// These four may be null. HasAllMaterials reports whether all are set.
        /// </summary>
        public Material GroundMaterial => groundMaterial;
        public Material HighlightMaterial => highlightMaterial;
        public Material ImageTargetMaterial => imageTargetMaterial;
        public Material LabelBackgroundMaterial => labelBackgroundMaterial;

        /// <summary>Depth-only material for scanned tables (room scan).</summary>
        public Material OccluderMaterial => occluderMaterial;

        /// <summary>Depth-only material that steadies noisy real-world depth (room scan).</summary>
        public Material SurfaceDepthMaterial => surfaceDepthMaterial;

        /// <summary>Referenced so the room scan shaders are part of every build.</summary>
        public Shader OccluderShader => occluderShader;

        /// <summary>Referenced so the room scan shaders are part of every build.</summary>
        public Shader SurfaceDepthShader => surfaceDepthShader;

        /// <summary>See-through material of the boxes around scanned obstacles and walls (room scan).</summary>
        public Material ObstacleMaterial => obstacleMaterial;

        /// <summary>Material of the edges of those boxes.</summary>
        public Material ObstacleEdgeMaterial => obstacleEdgeMaterial;

        /// <summary>Referenced so the room scan shaders are part of every build.</summary>
        public Shader ObstacleShader => obstacleShader;

        /// <summary>Full-screen filter of the vision simulator.</summary>
        public Material VisionMaterial => visionMaterial;

        /// <summary>Water and smoke of the room fill.</summary>
        public Material FillMaterial => fillMaterial;

        /// <summary>Referenced so the module shaders are part of every build.</summary>
        public Shader VisionShader => visionShader;

        /// <summary>Referenced so the module shaders are part of every build.</summary>
        public Shader FillShader => fillShader;

        /// <summary>Doorway of a portal: forgets the real depth so the world behind the door shows.</summary>
        public Material DepthClearMaterial => depthClearMaterial;

        /// <summary>Referenced so the module shaders are part of every build.</summary>
        public Shader DepthClearShader => depthClearShader;

        /// <summary>TextMeshPro font for info labels. Empty uses the TMP default font.</summary>
        public TMP_FontAsset LabelFont => labelFont;

        public Color LabelTitleColor => labelTitleColor;
        public Color LabelTextColor => labelTextColor;

        /// <summary>True if all four default materials are assigned.</summary>
        public bool HasAllMaterials
        {
            get
            {
                // Only the four default materials are required here. labelFont may stay empty, and
                // room scan and module assets have their own checks.
                return groundMaterial != null && highlightMaterial != null && imageTargetMaterial != null &&
                       labelBackgroundMaterial != null;
            }
        }

        /// <summary>True if all the room scan assets of this theme are assigned.</summary>
        public bool HasRoomScanAssets
        {
            get
            {
                // Needs all seven room scan assets. Four setters supply them: SetOccluderMaterial,
                // SetSurfaceDepthMaterial, SetRoomScanShaders and SetObstacleAssets.
                return occluderMaterial != null && surfaceDepthMaterial != null &&
                       occluderShader != null && surfaceDepthShader != null &&
                       obstacleMaterial != null && obstacleEdgeMaterial != null &&
                       obstacleShader != null;
            }
        }

        /// <summary>True if all the project module assets of this theme are assigned.</summary>
        public bool HasModuleAssets
        {
            get
            {
                // This includes the portal pair, so SetModuleAssets alone is not enough and
                // SetPortalAssets must run too.
                return visionMaterial != null && fillMaterial != null &&
                       visionShader != null && fillShader != null &&
                       depthClearMaterial != null && depthClearShader != null;
            }
        }

        /// <summary>
        /// Kept apart from SetModuleAssets. Both must be called before HasModuleAssets turns true.
        /// </summary>
        internal void SetPortalAssets(Material depthClear, Shader shader)
        {
            depthClearMaterial = depthClear;
            depthClearShader = shader;
        }

        /// <summary>
        /// The arguments pair each material with its shader, which differs from the field order of
        /// the asset.
        /// </summary>
        internal void SetModuleAssets(Material vision, Shader visionFilter, Material fill, Shader fillSurface)
        {
            visionMaterial = vision;
            visionShader = visionFilter;
            fillMaterial = fill;
            fillShader = fillSurface;
        }

        /// <summary>
        /// Same order as HasAllMaterials checks them. Every setter overwrites, so passing null
        /// clears an assignment.
        /// </summary>
        internal void SetMaterials(Material ground, Material highlight, Material imageTarget, Material labelBackground)
        {
            groundMaterial = ground;
            highlightMaterial = highlight;
            imageTargetMaterial = imageTarget;
            labelBackgroundMaterial = labelBackground;
        }

        internal void SetOccluderMaterial(Material occluder) => occluderMaterial = occluder;

        internal void SetSurfaceDepthMaterial(Material surfaceDepth) => surfaceDepthMaterial = surfaceDepth;

        internal void SetRoomScanShaders(Shader occluder, Shader surfaceDepth)
        {
            occluderShader = occluder;
            surfaceDepthShader = surfaceDepth;
        }

        /// <summary>
        /// Here fill is the obstacle box material, not fillMaterial of the room fill.
        /// </summary>
        internal void SetObstacleAssets(Material fill, Material edge, Shader shader)
        {
            obstacleMaterial = fill;
            obstacleEdgeMaterial = edge;
            obstacleShader = shader;
        }
    }
}
