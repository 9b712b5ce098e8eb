/*
 * Turns a screen point into a placement pose on a floor-like surface or on a wall. Each query
 * first asks a RoomScanner on the same object when it has a model, and otherwise raycasts AR plane
 * polygons through the required ARRaycastManager. Floor hits get the plane height known to
 * ARPlaneSurfaces, and wall hits are handed to WallRaycast to build the pose. The optional
 * components are looked up in Awake and again on use while still missing.
 */
using System.Collections.Generic;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Unity.XR.CoreUtils;
using UnityEngine;

namespace Gallator.ARToolkit
{
    [RequireComponent(typeof(ARRaycastManager))]
    public sealed class ARPlacementSurface : MonoBehaviour, IPlacementSurface, IWallPlacementSurface
    {
        /// <summary>
        /// Shared by every instance; each Raycast call refills it, so the hits are read before the
        /// next raycast.
        /// </summary>
        private static readonly List<ARRaycastHit> Hits = new List<ARRaycastHit>();

        private ARRaycastManager raycastManager;
        private ARPlaneSurfaces surfaces;
        private RoomScanner scanner;

        private void Awake()
        {
            raycastManager = GetComponent<ARRaycastManager>();
            surfaces = GetComponent<ARPlaneSurfaces>();
            scanner = GetComponent<RoomScanner>();
        }

        public bool TryGetPose(Vector2 screenPosition, out Pose pose)
        {
            // Looked up again so a RoomScanner added after Awake is still found.
            if (scanner == null)
            {
                scanner = GetComponent<RoomScanner>();
            }

            // With a model, the scanner's answer is final: a miss returns false without trying AR
            // planes.
            if (scanner != null && scanner.HasModel)
            {
                return scanner.TryGetPose(screenPosition, out pose);
            }

            if (raycastManager != null && raycastManager.enabled &&
                raycastManager.Raycast(screenPosition, Hits, TrackableType.PlaneWithinPolygon))
            {
                // Hits are taken in the raycast's order, so the first horizontal one wins and
                // vertical planes are skipped.
                int index = FirstHorizontal(Hits, IsHorizontal);
                if (index >= 0)
                {
                    pose = SnapToSurface(Hits[index]);
                    return true;
                }
            }

            pose = default;
            return false;
        }

        /// <summary>The first hit the predicate takes, or -1 when none does.</summary>
        internal static int FirstHorizontal<T>(IReadOnlyList<T> hits, System.Func<T, bool> isHorizontal)
        {
            for (int i = 0; i < hits.Count; i++)
            {
                if (isHorizontal(hits[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool IsHorizontal(ARRaycastHit hit)
        {
            // Trackables that are not ARPlanes, including a null trackable, count as horizontal.
            return hit.trackable is not ARPlane plane || plane.alignment.IsHorizontal();
        }

        /// <summary>
        ///     The raycast's pose, with the surface height of the plane swapped in when one is known.
        /// </summary>
        private Pose SnapToSurface(ARRaycastHit hit)
        {
            if (surfaces == null)
            {
                surfaces = GetComponent<ARPlaneSurfaces>();
            }

            Pose pose = hit.pose;
            // Only the height changes: a hit at (1, 0.03, 2) on a plane with known height 0
            // becomes (1, 0, 2) with the same rotation.
            return surfaces != null && surfaces.TryGetSurfaceHeight(hit.trackableId, out float height)
                ? new Pose(new Vector3(pose.position.x, height, pose.position.z), pose.rotation)
                : pose;
        }

        public bool TryGetWallPose(Vector2 screenPosition, out Pose pose)
        {
            pose = default;
            XROrigin origin = GetComponent<XROrigin>();
            Camera camera = origin != null ? origin.Camera : null;
            // Without an XROrigin camera no ray can be built, so not even the AR plane raycast is
            // tried.
            if (camera == null)
            {
                return false;
            }

            Ray ray = camera.ScreenPointToRay(screenPosition);

            if (scanner == null)
            {
                scanner = GetComponent<RoomScanner>();
            }

            if (scanner != null && scanner.HasModel && WallRaycast.TryHit(ray, scanner.Walls, out pose))
            {
                return true;
            }

            if (raycastManager == null || !raycastManager.enabled ||
                !raycastManager.Raycast(screenPosition, Hits, TrackableType.PlaneWithinPolygon))
            {
                return false;
            }

            // The first vertical plane in hit order is used; other planes and trackables are
            // passed over, and finding none gives false.
            foreach (ARRaycastHit hit in Hits)
            {
                if (hit.trackable is ARPlane plane && plane.alignment == PlaneAlignment.Vertical)
                {
                    pose = WallRaycast.WallPose(hit.pose.position, plane.normal, ray.origin);
                    return true;
                }
            }

            return false;
        }
    }
}
