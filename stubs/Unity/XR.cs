// Stand-in for the Unity engine (xr): not Unity's code. Written from the toolkit's calls; the XR origin and the host's AR device.
using System;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        Transform trackablesParent;

        public Camera Camera { get; set; }
        public float CameraYOffset { get; set; } = 1.1176f;

        /// A "Trackables" child, made on first use.
        public Transform TrackablesParent
        {
            get
            {
                if (trackablesParent == null)
                {
                    trackablesParent = new GameObject("Trackables").transform;
                    trackablesParent.SetParent(transform, false);
                }
                return trackablesParent;
            }
        }
    }
}

namespace UnityStandIn
{
    /// The AR device: support, session tracking, and what it detects. Poses are in session space (local to the
    /// origin's trackables parent; for the camera, local to its parent). Trackables are only reported to active,
    /// enabled managers; each call raises the manager's trackablesChanged at once.
    public static class XR
    {
        internal static ARSessionState support = ARSessionState.Unsupported;
        internal static XROcclusionSubsystemDescriptor depthDescriptor;
        internal static XRCpuImage depth, confidence;
        static ulong lastId;

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => Engine.Resetting += Reset;

        static void Reset()
        {
            ARSession.Clear();
            support = ARSessionState.Unsupported;
            depthDescriptor = null;
            depth = confidence = default;
            lastId = 0;
            UnityEngine.AI.NavMesh.Clear();
        }

        internal static TrackableId NextId() => new TrackableId(++lastId, 0);

        /// What ARSession.CheckAvailability finds: Unsupported (the default) or Ready.
        public static void SetSupport(ARSessionState stateAfterCheck) => support = stateAfterCheck;

        /// Tracking lost or regained, raising ARSession.stateChanged.
        public static void SetSessionState(ARSessionState state, NotTrackingReason reason = NotTrackingReason.None)
        {
            ARSession.notTrackingReason = reason;
            ARSession.SetState(state);
        }

        /// A plane centred on the pose; boundary points are in its local XZ. Null if the manager is off or
        /// does not detect planes of this alignment.
        public static ARPlane AddPlane(ARPlaneManager manager, Pose pose, Vector2[] boundary, PlaneAlignment alignment)
        {
            PlaneDetectionMode mode = alignment == PlaneAlignment.Vertical ? PlaneDetectionMode.Vertical : PlaneDetectionMode.Horizontal;
            if (!manager.isActiveAndEnabled || (manager.requestedDetectionMode & mode) == 0) return null;
            return manager.Create(manager.planePrefab, "ARPlane", pose, p =>
            {
                p.alignment = alignment;
                p.boundary = new NativeArray<Vector2>(boundary, Allocator.Persistent);
            });
        }

        public static XRReferenceImageLibrary CreateLibrary(params (string name, Texture2D texture)[] images)
        {
            var library = ScriptableObject.CreateInstance<XRReferenceImageLibrary>();
            library.images.AddRange(images.Select(i => new XRReferenceImage(i.name)));
            return library;
        }

        /// An image of the manager's reference library, found by name; null if the manager is off or the name unknown.
        public static ARTrackedImage AddImage(ARTrackedImageManager manager, string name, Pose pose, Vector2 size)
        {
            var library = manager.referenceLibrary as XRReferenceImageLibrary;
            int index = library?.images.FindIndex(i => i.name == name) ?? -1;
            if (!manager.isActiveAndEnabled || index < 0) return null;
            return manager.Create(null, "ARTrackedImage", pose, t => { t.referenceImage = library.images[index]; t.size = size; });
        }

        public static void UpdateImage(ARTrackedImage image, Pose pose, TrackingState state) =>
            Update(Manager<ARTrackedImageManager, ARTrackedImage>(image), image, pose, state);

        public static void RemoveImage(ARTrackedImage image) => Manager<ARTrackedImageManager, ARTrackedImage>(image).Remove(image);

        /// The manager's one point cloud (positions in session space), added on the first call, updated after.
        public static ARPointCloud SetPointCloud(ARPointCloudManager manager, Vector3[] positions)
        {
            if (!manager.isActiveAndEnabled) return null;
            ARPointCloud cloud = manager.items.Values.FirstOrDefault();
            Action<ARPointCloud> fill = c => c.positions = new NativeSlice<Vector3>(new NativeArray<Vector3>(positions, Allocator.Persistent));
            if (cloud == null) return manager.Create(null, "ARPointCloud", new Pose(Vector3.zero, Quaternion.identity), fill);
            fill(cloud);
            manager.Raise(null, cloud, null);
            return cloud;
        }

        /// A camera frame: moves each enabled ARCameraManager's camera to the pose, then raises frameReceived.
        public static void SetCameraFrame(long timestampNs, Matrix4x4 projection, Matrix4x4 display, Pose pose)
        {
            foreach (ARCameraManager m in UnityEngine.Object.Live<ARCameraManager>().Where(m => m.isActiveAndEnabled).ToList())
            {
                m.transform.localPosition = pose.position;
                m.transform.localRotation = pose.rotation;
                m.Raise(new ARCameraFrameEventArgs { timestampNs = timestampNs, projectionMatrix = projection, displayMatrix = display });
            }
        }

        /// Whether the device has environment depth; until called, occlusion managers have no descriptor.
        public static void SetDepthSupport(Supported supported) => depthDescriptor = new XROcclusionSubsystemDescriptor(supported);

        /// The latest environment depth (metres, row-major) and confidence, read by AROcclusionManager.
        public static void SetDepthImage(int width, int height, float[] depthMeters, byte[] confidences, double timestamp)
        {
            var bytes = new byte[depthMeters.Length * 4];
            Buffer.BlockCopy(depthMeters, 0, bytes, 0, bytes.Length);
            depth = new XRCpuImage(width, height, XRCpuImage.Format.DepthFloat32, timestamp, bytes);
            confidence = new XRCpuImage(width, height, XRCpuImage.Format.OneComponent8, timestamp, (byte[])confidences.Clone());
        }

        static TManager Manager<TManager, T>(T trackable) where TManager : ARTrackableManager<T> where T : ARTrackable =>
            UnityEngine.Object.Live<TManager>().First(m => m.items.TryGetValue(trackable.trackableId, out T t) && t == trackable);

        static void Update<T>(ARTrackableManager<T> manager, T trackable, Pose pose, TrackingState state) where T : ARTrackable
        {
            ARTrackableManager<T>.SetPose(trackable, pose);
            trackable.trackingState = state;
            manager.Raise(null, trackable, null);
        }
    }
}
