using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The root of the room map: map space is the local space of Root. The root stays upright
    /// and, when the session has an anchor manager, follows an anchor, first a free one and
    /// then one on the floor plane. Without an anchor manager it stays where Begin put it.
    /// </summary>
    internal sealed class MapFrame
    {
        /// <summary>Anchor moves below these are not passed on to the root.</summary>
        const float MinShift = 1e-4f;
        const float MinTurn = 0.01f;

        ARAnchorManager anchorManager;
        Transform parent;
        ARAnchor anchor;
        TrackableId floorPlane;
        /// <summary>
        /// The root's position and yaw relative to the anchor's upright frame, so a tilted
        /// anchor never tilts the root.
        /// </summary>
        Vector3 offset;
        float yawOffset;

        public Transform Root { get; private set; }

        public bool IsBegun => Root != null;

        public bool HasFloorAnchor { get; private set; }

        /// <summary>True without an anchor, since there is then nothing to lose track of.</summary>
        public bool IsTracking => anchor == null || anchor.trackingState == TrackingState.Tracking;

        public Matrix4x4 WorldToMap => Root.worldToLocalMatrix;

        /// <summary>
        /// Puts the upright root at the guess, under the origin's trackables when there is an
        /// origin. Both the origin and the anchor manager may be null.
        /// </summary>
        public void Begin(XROrigin origin, ARAnchorManager anchors, Vector3 guess)
        {
            anchorManager = anchors;
            parent = origin == null ? null : origin.TrackablesParent != null ? origin.TrackablesParent : origin.transform;
            Root = new GameObject("Room Map").transform;
            Root.SetPositionAndRotation(guess, Quaternion.identity);
            Root.SetParent(parent, true);
            if (anchorManager != null)
                Follow(CreateFreeAnchor());
        }

        /// <summary>
        /// Moves the root with its anchor. True when it moved, with the shift in metres and the
        /// turn in degrees; without a tracked anchor it never moves.
        /// </summary>
        public bool Refresh(out float shiftMeters, out float turnDegrees)
        {
            shiftMeters = turnDegrees = 0f;
            if (anchor == null || !IsTracking)
                return false;
            var anchorTransform = anchor.transform;
            var yaw = YawOf(anchorTransform.rotation);
            var position = anchorTransform.position + Quaternion.Euler(0f, yaw, 0f) * offset;
            var rotation = Quaternion.Euler(0f, yaw + yawOffset, 0f);
            shiftMeters = Vector3.Distance(position, Root.position);
            turnDegrees = Quaternion.Angle(rotation, Root.rotation);
            if (shiftMeters < MinShift && turnDegrees < MinTurn)
                return false;
            Root.SetPositionAndRotation(position, rotation);
            return true;
        }

        public Vector3 ToMap(Vector3 world) => Root.InverseTransformPoint(world);

        public Ray ToMap(Ray world) => new Ray(Root.InverseTransformPoint(world.origin), Root.InverseTransformDirection(world.direction));

        public Vector3 ToWorld(Vector3 map) => Root.TransformPoint(map);

        public Pose ToWorld(Pose map) => new Pose(Root.TransformPoint(map.position), Root.rotation * map.rotation);

        public float ToWorldHeight(float mapHeight) => Root.TransformPoint(new Vector3(0f, mapHeight, 0f)).y;

        /// <summary>Raises the root at once; the anchor offset takes the change, so Refresh keeps it.</summary>
        public void AddHeightOffset(float meters)
        {
            Root.position += Vector3.up * meters;
            offset.y += meters;
        }

        /// <summary>
        /// Holds the map by an anchor on the floor plane, where the root is now. False without
        /// an anchor manager or when the anchor cannot be made.
        /// </summary>
        public bool TryAttachFloor(ARPlane plane)
        {
            if (anchorManager == null || plane == null)
                return false;
            var attached = anchorManager.AttachAnchor(plane, new Pose(Root.position, Root.rotation));
            if (attached == null)
                return false;
            Follow(attached);
            floorPlane = plane.trackableId;
            HasFloorAnchor = true;
            return true;
        }

        /// <summary>
        /// When the floor plane goes, the anchor moves to the plane that took it over, or else
        /// to a free anchor.
        /// </summary>
        public void OnPlaneRemoved(TrackableId id, ARPlane subsumedBy)
        {
            if (!HasFloorAnchor || id != floorPlane)
                return;
            HasFloorAnchor = false;
            if (!TryAttachFloor(subsumedBy))
                Follow(CreateFreeAnchor());
        }

        public void Dispose()
        {
            if (anchor != null)
                ObjectUtility.SafeDestroy(anchor.gameObject);
            if (Root != null)
                ObjectUtility.SafeDestroy(Root.gameObject);
            anchor = null;
            Root = null;
            HasFloorAnchor = false;
        }

        ARAnchor CreateFreeAnchor()
        {
            // Same pattern as the toolkit's placement anchors: the world pose is set before
            // parenting, and the anchor is added last.
            var holder = new GameObject("Room Map Anchor");
            holder.transform.SetPositionAndRotation(Root.position, Root.rotation);
            holder.transform.SetParent(parent, true);
            return holder.AddComponent<ARAnchor>();
        }

        /// <summary>Replaces the anchor without moving the root.</summary>
        void Follow(ARAnchor next)
        {
            if (anchor != null)
                ObjectUtility.SafeDestroy(anchor.gameObject);
            anchor = next;
            var yaw = YawOf(anchor.transform.rotation);
            offset = Quaternion.Euler(0f, -yaw, 0f) * (Root.position - anchor.transform.position);
            yawOffset = Root.eulerAngles.y - yaw;
        }

        static float YawOf(Quaternion rotation)
        {
            var forward = rotation * Vector3.forward;
            return RoomAxes.YawOf(new Vector2(forward.x, forward.z));
        }
    }
}
