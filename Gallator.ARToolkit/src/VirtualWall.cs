using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// An invisible vertical wall in front of the camera that carries the
    /// stage's grid and can be hit by screen touches.
    ///
    /// Its bottom edge sits at the ground level and it rises by its height
    /// from there.
    /// </summary>
    public sealed class VirtualWall : MonoBehaviour
    {
        /// <summary>
        /// Edge length of one grid cell in metres. Build divides the wall size by it to set the
        /// texture tiling.
        /// </summary>
        const float CellSizeMeters = 0.5f;

        // A vertical grid wall facing the camera, five metres wide by default.
        float halfWidth = 2.5f;
        float height    = 2.5f;

        Texture2D gridTexture;
        Material  materialInstance;
        MeshRenderer gridRenderer;

        /// <summary>Surface normal, pointing back at the camera.</summary>
        public Vector3 Normal   => -transform.forward;
        public Vector3 Center   => transform.position;
        public float   HalfWidth => halfWidth;
        /// <summary>
        /// Bottom and Top depend on Create putting the centre half a height above the ground. With
        /// ground 0 and height 2.5, the centre is at 1.25, Bottom is 0 and Top is 2.5.
        /// </summary>
        public float   Bottom   => transform.position.y - height * 0.5f;
        public float   Top      => transform.position.y + height * 0.5f;

        /// <summary>
        /// Builds the grid wall with the ground material and grid colours of
        /// <paramref name="theme"/>.
        /// </summary>
        public static VirtualWall Create(Transform parent, ToolkitTheme theme,
            float groundHeight, float distance = 2f, float width = 5f,
            float wallHeight = 2.5f)
        {
            var go = new GameObject("Virtual Wall");
            go.transform.SetParent(parent, false);
            // This is a world position set after parenting, so the parent's placement does not
            // shift the wall. The distance is measured along world Z.
            go.transform.position = new Vector3(0f, groundHeight + wallHeight * 0.5f, distance);

            var wall = go.AddComponent<VirtualWall>();
            wall.halfWidth = width * 0.5f;
            // halfWidth and height must match the size handed to Build, or touch hits and the
            // drawn grid would disagree.
            wall.height = wallHeight;
            wall.Build(theme, width, wallHeight);
            return wall;
        }

        /// <summary>
        /// Where a screen touch lands on the wall, or <c>false</c> when it misses
        /// the drawn rectangle.
        /// </summary>
        public bool TryGetPose(Ray ray, out Pose pose)
        {
            pose = default;
            if (!WallRaycast.TryIntersectRectangle(ray, Center, Normal, halfWidth,
                    Bottom, Top, out var point))
            {
                return false;
            }
            pose = WallRaycast.WallPose(point, Normal, ray.origin);
            return true;
        }

        public void SetVisible(bool visible)
        {
            if (gridRenderer != null) gridRenderer.enabled = visible;
        }

        void OnDestroy()
        {
            ObjectUtility.SafeDestroy(gridTexture);
            ObjectUtility.SafeDestroy(materialInstance);
        }

        void Build(ToolkitTheme theme, float width, float wallHeight)
        {
            // Without a theme the wall gets no grid and gridRenderer stays null. TryGetPose still
            // works because it uses only the stored size.
            if (theme == null || theme.GroundMaterial == null) return;

            var grid = GameObject.CreatePrimitive(PrimitiveType.Quad);
            grid.name = "Grid";
            // Touches are found by ray arithmetic in TryGetPose, not by physics, so the quad's
            // collider is removed.
            ObjectUtility.SafeDestroy(grid.GetComponent<Collider>());
            grid.transform.SetParent(transform, false);
            grid.transform.localScale = new Vector3(width, wallHeight, 1f);

            // One cell per CellSizeMeters along each edge, so the grid reads at
            // the same scale whatever the wall's proportions are.
            gridTexture = GridTextureFactory.Create(128, 2, theme.GridLineColor, theme.GridFillColor);
            // This is a copy, so changing its texture and tiling leaves the theme's shared
            // material untouched. OnDestroy releases it.
            materialInstance = new Material(theme.GroundMaterial);
            materialInstance.mainTexture = gridTexture;
            // A 5 by 2.5 metre wall tiles the texture 10 by 5 times.
            materialInstance.mainTextureScale = new Vector2(
                width / CellSizeMeters, wallHeight / CellSizeMeters);
            materialInstance.renderQueue = RenderOrder.VirtualGround;

            gridRenderer = grid.GetComponent<MeshRenderer>();
            gridRenderer.sharedMaterial = materialInstance;
            gridRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
