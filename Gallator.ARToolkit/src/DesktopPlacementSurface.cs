/*
 * Turns screen positions into placement poses on desktop, using rays from the view camera. Floor
 * poses come from intersecting that ray with the virtual ground's bounded height plane, and wall
 * poses from the wall, once one is set.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    public sealed class DesktopPlacementSurface : MonoBehaviour, IPlacementSurface, IWallPlacementSurface
    {
        [SerializeField] private Camera viewCamera;
        [SerializeField] private VirtualGround ground;

        private VirtualWall wall;

        /// <summary>The wall, or null until one is set.</summary>
        public VirtualWall Wall => this.wall;

        internal void SetWall(VirtualWall virtualWall)
        {
            this.wall = virtualWall;
        }

        public bool TryGetWallPose(Vector2 screenPosition, out Pose pose)
        {
            // Returns false with a default pose when there is no camera or no wall yet.
            pose = default;
            return this.viewCamera != null
                && this.wall != null
                && this.wall.TryGetPose(this.viewCamera.ScreenPointToRay(screenPosition), out pose);
        }

        /// <summary>Wires the camera and ground of the surface.</summary>
        internal void Initialize(Camera camera, VirtualGround virtualGround)
        {
            this.viewCamera = camera;
            this.ground = virtualGround;
        }

        public bool TryGetPose(Vector2 screenPosition, out Pose pose)
        {
            pose = default;
            if (this.viewCamera == null || this.ground == null)
            {
                return false;
            }

            Ray ray = this.viewCamera.ScreenPointToRay(screenPosition);
            if (!PlaneRaycast.TryIntersect(ray, this.ground.Height, this.ground.HalfExtent, out Vector3 point))
            {
                return false;
            }

            // Rotation is always identity, so floor placements keep world-axis orientation no
            // matter where the camera points.
            pose = new Pose(point, Quaternion.identity);
            return true;
        }
    }
}
