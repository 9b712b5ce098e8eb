// Stand-in for the Unity engine (xr): not Unity's code. Written from the toolkit's calls; session, trackables the host reports, ray casts.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.XR.CoreUtils;
using Unity.XR.CoreUtils.Collections;
using UnityEngine.Events;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState { None, Unsupported, CheckingAvailability, Ready, SessionInitializing, SessionTracking }
    public enum NotTrackingReason { None, Initializing, Relocalizing, InsufficientFeatures, ExcessiveMotion }
    public enum CameraBackgroundRenderingMode { Any, BeforeOpaques, AfterOpaques }

    public struct ARSessionStateChangedEventArgs
    {
        public ARSessionStateChangedEventArgs(ARSessionState state) { this.state = state; }

        public ARSessionState state { get; }
    }

    /// The session: its state follows the host's AR support (UnityStandIn.XR) and it tracks once enabled.
    public sealed class ARSession : MonoBehaviour
    {
        public static ARSessionState state { get; private set; }
        public static NotTrackingReason notTrackingReason { get; internal set; }
        public static event Action<ARSessionStateChangedEventArgs> stateChanged;

        internal static void SetState(ARSessionState value)
        {
            if (state == value) return;
            state = value;
            stateChanged?.Invoke(new ARSessionStateChangedEventArgs(value));
        }

        internal static void Clear()
        {
            state = ARSessionState.None;
            notTrackingReason = NotTrackingReason.None;
            stateChanged = null;
        }

        public static IEnumerator CheckAvailability()
        {
            if (state >= ARSessionState.Ready) yield break;
            SetState(ARSessionState.CheckingAvailability);
            yield return null;
            SetState(UnityStandIn.XR.support);
        }

        /// The device answers the availability question at once; a supported session then tracks from the next frame.
        void OnEnable()
        {
            if (state < ARSessionState.Ready) SetState(UnityStandIn.XR.support);
            if (state == ARSessionState.Ready) StartCoroutine(Track());
        }

        void OnDisable()
        {
            if (state > ARSessionState.Ready) SetState(ARSessionState.Ready);
        }

        IEnumerator Track()
        {
            notTrackingReason = NotTrackingReason.Initializing;
            SetState(ARSessionState.SessionInitializing);
            yield return null;
            notTrackingReason = NotTrackingReason.None;
            SetState(ARSessionState.SessionTracking);
        }
    }

    public abstract class ARTrackable : MonoBehaviour
    {
        public TrackableId trackableId { get; internal set; }
        public TrackingState trackingState { get; internal set; }
    }

    public struct TrackableCollection<TTrackable>
    {
        readonly Dictionary<TrackableId, TTrackable> items;

        internal TrackableCollection(Dictionary<TrackableId, TTrackable> items) { this.items = items; }

        public Dictionary<TrackableId, TTrackable>.ValueCollection.Enumerator GetEnumerator() => items.Values.GetEnumerator();
    }

    public struct ARTrackablesChangedEventArgs<TTrackable>
    {
        internal ARTrackablesChangedEventArgs(List<TTrackable> added, List<TTrackable> updated, List<KeyValuePair<TrackableId, TTrackable>> removed)
        {
            this.added = new ReadOnlyList<TTrackable>(added);
            this.updated = new ReadOnlyList<TTrackable>(updated);
            this.removed = new ReadOnlyList<KeyValuePair<TrackableId, TTrackable>>(removed);
        }

        public ReadOnlyList<TTrackable> added { get; }
        public ReadOnlyList<TTrackable> updated { get; }
        public ReadOnlyList<KeyValuePair<TrackableId, TTrackable>> removed { get; }
    }

    /// Holds the trackables the host reports and raises trackablesChanged for each report.
    public abstract class ARTrackableManager<TTrackable> : MonoBehaviour where TTrackable : ARTrackable
    {
        internal readonly Dictionary<TrackableId, TTrackable> items = new Dictionary<TrackableId, TTrackable>();

        public TrackableCollection<TTrackable> trackables => new TrackableCollection<TTrackable>(items);
        /// <summary>
        /// Unity raises this event once per frame with every change batched together, while this
        /// stub raises it once for each single add, update or removal.
        /// </summary>
        public UnityEvent<ARTrackablesChangedEventArgs<TTrackable>> trackablesChanged { get; } =
            new UnityEvent<ARTrackablesChangedEventArgs<TTrackable>>();

        /// A new trackable's GameObject under the origin's trackables parent, posed in session space.
        internal TTrackable Create(GameObject prefab, string name, Pose pose, Action<TTrackable> fill)
        {
            XROrigin origin = GetComponent<XROrigin>();
            GameObject go = prefab != null ? Instantiate(prefab, null, false) : new GameObject();
            go.name = name;
            go.SetActive(true);
            go.transform.SetParent(origin != null ? origin.TrackablesParent : transform, false);
            TTrackable t = go.GetComponent<TTrackable>() ?? go.AddComponent<TTrackable>();
            t.trackableId = UnityStandIn.XR.NextId();
            t.trackingState = TrackingState.Tracking;
            SetPose(t, pose);
            fill(t);
            items[t.trackableId] = t;
            Raise(t, null, null);
            return t;
        }

        internal static void SetPose(TTrackable t, Pose pose)
        {
            t.transform.localPosition = pose.position;
            t.transform.localRotation = pose.rotation;
        }

        internal void Remove(TTrackable t)
        {
            if (!items.Remove(t.trackableId)) return;
            Raise(null, null, t);
            Destroy(t.gameObject);
        }

        internal void Raise(TTrackable added, TTrackable updated, TTrackable removed)
        {
            var r = new List<KeyValuePair<TrackableId, TTrackable>>();
            if (removed != null) r.Add(new KeyValuePair<TrackableId, TTrackable>(removed.trackableId, removed));
            trackablesChanged.Invoke(new ARTrackablesChangedEventArgs<TTrackable>(One(added), One(updated), r));
        }

        static List<TTrackable> One(TTrackable t) => t != null ? new List<TTrackable> { t } : new List<TTrackable>();
    }

    /// A plane; its pose is its centre, the boundary lies in its local XZ (boundary y is local z), +Y is the normal.
    public sealed class ARPlane : ARTrackable
    {
        public PlaneAlignment alignment { get; internal set; }
        public NativeArray<Vector2> boundary { get; internal set; }
        /// <summary>
        /// Always null here, whereas Unity's ARPlane reports the plane that merged this one.
        /// </summary>
        public ARPlane subsumedBy { get; }
        public Vector3 normal => transform.up;

        public Vector2 size
        {
            get
            {
                Extent(out Vector2 min, out Vector2 max);
                return max - min;
            }
        }

        void Extent(out Vector2 min, out Vector2 max)
        {
            min = boundary.Length > 0 ? new Vector2(float.MaxValue, float.MaxValue) : Vector2.zero;
            max = -min;
            foreach (Vector2 p in boundary) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
        }

        internal bool Contains(Vector2 p)
        {
            int n = boundary.Length;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = boundary[i], b = boundary[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
    }

    public sealed class ARPlaneManager : ARTrackableManager<ARPlane>
    {
        public GameObject planePrefab { get; set; }
        public PlaneDetectionMode requestedDetectionMode { get; set; } = PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
    }

    /// <summary>
    /// Empty here, whereas Unity's visualizer builds a mesh from the plane boundary and shows or
    /// hides it by tracking state.
    /// </summary>
    public sealed class ARPlaneMeshVisualizer : MonoBehaviour
    {
        public TrackingState trackingStateVisibilityThreshold { get; set; } = TrackingState.Limited;
    }

    public sealed class ARTrackedImage : ARTrackable
    {
        public XRReferenceImage referenceImage { get; internal set; }
        public Vector2 size { get; internal set; }
    }

    public sealed class ARTrackedImageManager : ARTrackableManager<ARTrackedImage>
    {
        public IReferenceImageLibrary referenceLibrary { get; set; }
    }

    /// Positions are in the cloud's local space.
    public sealed class ARPointCloud : ARTrackable
    {
        public NativeSlice<Vector3>? positions { get; internal set; }
        /// <summary>
        /// Always null in this stub, whereas Unity fills in confidence values when the platform
        /// provides them.
        /// </summary>
        public NativeArray<float>? confidenceValues { get; }
    }

    public sealed class ARPointCloudManager : ARTrackableManager<ARPointCloud> { }

    public sealed class ARAnchor : ARTrackable
    {
        void Awake()
        {
            if (trackableId == default) trackableId = UnityStandIn.XR.NextId();
            trackingState = TrackingState.Tracking;
        }
    }

    public sealed class ARAnchorManager : ARTrackableManager<ARAnchor>
    {
        /// An anchor as a child of the plane, so it moves with it.
        public ARAnchor AttachAnchor(ARPlane plane, Pose pose)
        {
            var go = new GameObject("Anchor");
            go.transform.SetPositionAndRotation(pose.position, pose.rotation);
            go.transform.SetParent(plane.transform, true);
            ARAnchor anchor = go.AddComponent<ARAnchor>();
            items[anchor.trackableId] = anchor;
            Raise(anchor, null, null);
            return anchor;
        }
    }

    public struct ARRaycastHit
    {
        internal ARRaycastHit(Pose pose, float distance, ARTrackable trackable)
        {
            this.pose = pose;
            this.distance = distance;
            this.trackable = trackable;
        }

        public Pose pose { get; }
        public float distance { get; }
        public ARTrackable trackable { get; }
        public TrackableId trackableId => trackable.trackableId;
    }

    /// Casts the origin camera's screen ray at the tracked planes' polygons, nearest to the camera first.
    public sealed class ARRaycastManager : MonoBehaviour
    {
        /// <summary>
        /// trackableTypes is ignored, and only tracked plane polygons are hit, whereas Unity's
        /// raycast filters by the requested types.
        /// </summary>
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes)
        {
            hitResults.Clear();
            XROrigin origin = GetComponent<XROrigin>();
            Camera camera = origin != null ? origin.Camera : null;
            if (camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screenPoint);
            foreach (ARPlane plane in Object.Live<ARPlane>())
            {
                Vector3 n = plane.normal;
                float d = Vector3.Dot(n, ray.direction);
                if (plane.trackingState == TrackingState.None || Mathf.Abs(d) < 1e-6f) continue;
                float t = Vector3.Dot(plane.transform.position - ray.origin, n) / d;
                if (t < 0f) continue;
                Vector3 p = ray.origin + ray.direction * t;
                Vector3 local = plane.transform.InverseTransformPoint(p);
                if (plane.Contains(new Vector2(local.x, local.z)))
                    hitResults.Add(new ARRaycastHit(new Pose(p, plane.transform.rotation), Vector3.Distance(camera.transform.position, p), plane));
            }
            hitResults.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hitResults.Count > 0;
        }
    }

    public struct ARCameraFrameEventArgs
    {
        public long? timestampNs { get; internal set; }
        public Matrix4x4? projectionMatrix { get; internal set; }
        public Matrix4x4? displayMatrix { get; internal set; }
    }

    public sealed class ARCameraManager : MonoBehaviour
    {
        public CameraBackgroundRenderingMode requestedBackgroundRenderingMode { get; set; }
        public event Action<ARCameraFrameEventArgs> frameReceived;

        public XRCameraBackgroundRenderingMode currentRenderingMode =>
            !isActiveAndEnabled || ARSession.state < ARSessionState.SessionInitializing ? XRCameraBackgroundRenderingMode.None
            : requestedBackgroundRenderingMode == CameraBackgroundRenderingMode.AfterOpaques ? XRCameraBackgroundRenderingMode.AfterOpaques
            : XRCameraBackgroundRenderingMode.BeforeOpaques;

        internal void Raise(ARCameraFrameEventArgs args) => frameReceived?.Invoke(args);
    }

    /// <summary>
    /// Empty here, whereas Unity's ARCameraBackground draws the device camera feed behind the
    /// scene.
    /// </summary>
    public sealed class ARCameraBackground : MonoBehaviour { }

    /// Environment depth from the host's images (UnityStandIn.XR.SetDepthImage) while enabled and requested.
    public sealed class AROcclusionManager : MonoBehaviour
    {
        public EnvironmentDepthMode requestedEnvironmentDepthMode { get; set; } = EnvironmentDepthMode.Fastest;
        /// <summary>
        /// Stored but never used in this stub, whereas Unity applies temporal smoothing to the
        /// depth image.
        /// </summary>
        public bool environmentDepthTemporalSmoothingRequested { get; set; } = true;
        public OcclusionPreferenceMode requestedOcclusionPreferenceMode { get; set; }
        public XROcclusionSubsystemDescriptor descriptor => UnityStandIn.XR.depthDescriptor;

        public bool TryAcquireEnvironmentDepthCpuImage(out XRCpuImage image) => Acquire(UnityStandIn.XR.depth, out image);
        public bool TryAcquireEnvironmentDepthConfidenceCpuImage(out XRCpuImage image) => Acquire(UnityStandIn.XR.confidence, out image);

        bool Acquire(XRCpuImage source, out XRCpuImage image)
        {
            bool ok = isActiveAndEnabled && requestedEnvironmentDepthMode != EnvironmentDepthMode.Disabled && source.valid;
            image = ok ? source : default;
            return ok;
        }
    }
}
