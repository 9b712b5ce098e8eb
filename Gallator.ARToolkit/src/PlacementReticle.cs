/*
 * Draws a flat ring of 40 points where the next placement would land and updates it every
 * LateUpdate from a screen-centre hit. The ring is hidden whenever there are no placeables,
 * surface or camera, or when the surface gives no hit. A selected wall item asks the active
 * surface for a wall pose and tilts the ring into the wall. It never falls back to the floor.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>A plain ring drawn on the hit surface at the screen centre, wherever the next
    /// placement would land.</summary>
    public sealed class PlacementReticle : MonoBehaviour
    {
        private const int Segments = 40;
        private const float Radius = 0.06f;
        private const float LineWidth = 0.006f;

        /// <summary>Lift of the ring above the hit surface.</summary>
        private const float HeightAboveSurface = 0.003f;

        private ARToolkitManager manager;
        private LineRenderer line;

        public bool IsShown => this.line != null && this.line.enabled;

        public static PlacementReticle Create(ARToolkitManager toolkitManager)
        {
            GameObject holder = new GameObject("Placement Reticle");
            PlacementReticle reticle = holder.AddComponent<PlacementReticle>();
            // The manager is set before Build, and LateUpdate reads it on every frame from then
            // on.
            reticle.manager = toolkitManager;
            reticle.Build(toolkitManager.Theme);
            return reticle;
        }

        private void Build(ToolkitTheme theme)
        {
            this.line = this.gameObject.AddComponent<LineRenderer>();
            this.line.useWorldSpace = false;
            this.line.loop = true;
            this.line.positionCount = Segments;
            this.line.widthMultiplier = LineWidth;
            this.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            this.line.receiveShadows = false;
            if (theme != null && theme.HighlightMaterial != null)
            {
                this.line.sharedMaterial = theme.HighlightMaterial;
            }

            // Points lie on a circle in the local XZ plane. For example, i = 10 gives angle π/2
            // and point (0, 0, 0.06). With loop set, the last point joins back to the first.
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                this.line.SetPosition(i, new Vector3(Mathf.Cos(angle) * Radius, 0f, Mathf.Sin(angle) * Radius));
            }

            // The ring starts hidden until LateUpdate finds a pose.
            this.line.enabled = false;
        }

        private void LateUpdate()
        {
            // This runs in LateUpdate, after the frame's Update calls, so the ring reads camera
            // and selection state that has already changed this frame.
            bool drawn = this.TryGetCenterPose(out Pose pose);
            this.line.enabled = drawn;
            if (drawn)
            {
                // The ring is lifted along the pose's up axis. For a tilted wall pose, that axis
                // is the wall pose's forward axis.
                this.transform.SetPositionAndRotation(
                    pose.position + pose.up * HeightAboveSurface,
                    pose.rotation
                );
            }
        }

        /// <summary>The pose of the next placement: the screen-centre hit on the wall for a
        /// selected wall item, else on the active surface.</summary>
        private bool TryGetCenterPose(out Pose pose)
        {
            pose = default;
            if (this.manager == null
                || this.manager.Config == null
                || this.manager.Config.Placeables.Count == 0
                || this.manager.ActiveSurface == null
                || this.manager.ActiveCamera == null)
            {
                return false;
            }

            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            InteractionController interaction = this.manager.Interaction;
            PlaceableItem selected = interaction != null ? interaction.SelectedPlaceable : null;
            // Wall items never use the floor hit. Without a wall surface or a wall hit, the ring
            // is hidden.
            if (selected != null && selected.PlaceOn == PlaceOn.Wall)
            {
                if (this.manager.ActiveSurface is IWallPlacementSurface wallSurface
                    && wallSurface.TryGetWallPose(center, out Pose wallPose))
                {
                    // Tilt the ring into the wall's plane.
                    pose = new Pose(wallPose.position, wallPose.rotation * Quaternion.Euler(90f, 0f, 0f));
                    // A 90° turn about X carries the ring from the pose's XZ plane into its XY
                    // plane.
                    return true;
                }

                return false;
            }

            return this.manager.ActiveSurface.TryGetPose(center, out pose);
        }
    }
}
