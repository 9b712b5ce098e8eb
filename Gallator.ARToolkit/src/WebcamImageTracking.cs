using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Recognises the configured image targets in the live camera feed and
    /// places their content where each one sits.
    ///
    /// <para>
    /// Detection runs on a worker thread at most ten times a second, never per
    /// frame.  The frame pixels are copied on the main thread and handed off;
    /// the result is a list of <see cref="ImageDetection" />s.  One job at a
    /// time keeps stale work from queueing up.
    /// </para>
    /// </summary>
    public sealed class WebcamImageTracking : MonoBehaviour
    {
        /// <summary>
        /// At most ten analyses a second. Update also waits for the previous job, so the real rate
        /// can be lower.
        /// </summary>
        const float IntervalSeconds = 0.1f;
        /// <summary>
        /// Content is hidden after about six analysis intervals without a detection.
        /// </summary>
        const float LostAfterSeconds = 0.6f;
        const int AnalysisMaxWidth = 640;   // detection down-scale target
        const int TargetMaxSide = 640;      // target image read resolution
        /// <summary>
        /// Each update moves the content halfway to the new pose. Moving from 0 toward 10 cm gives
        /// 5 cm, then 7.5 cm if the detection holds.
        /// </summary>
        const float PositionSmoothing = 0.5f;

        // Raw detections jitter a few pixels frame to frame even when the
        // camera is still; smoothing keeps the content readable.
        const float RotationSmoothing = 0.5f;

        ARToolkitManager manager;
        WebcamBackground feed;
        Camera viewCamera;
        IImageTargetDetector detector;
        ImageTargetLookup lookup;
        readonly Dictionary<string, TrackedImage> tracked = new Dictionary<string, TrackedImage>();

        Task<IReadOnlyList<ImageDetection>> pending;
        Color32[] pixels;
        float nextAnalysis;
        bool reportedFailure;

        /// <summary>
        /// Creates the component only when a detector is available and the
        /// configuration actually lists images — otherwise there is nothing to see.
        /// </summary>
        public static WebcamImageTracking TryCreate(GameObject host,
            ARToolkitManager toolkitManager, WebcamBackground cameraFeed, Camera camera)
        {
            // Targets without a texture are dropped up front. A null result means the caller gets
            // no tracking at all.
            var targets = toolkitManager.Config.ImageTargets.Where(t => t != null && t.Texture != null).ToList();
            if (targets.Count == 0 || !ImageTargetDetectors.IsAvailable)
            {
                return null;
            }

            var created = ImageTargetDetectors.TryCreate();
            if (created == null) return null;

            var tracking = host.AddComponent<WebcamImageTracking>();
            tracking.manager = toolkitManager;
            tracking.feed = cameraFeed;
            tracking.viewCamera = camera;
            tracking.detector = created;
            tracking.lookup = new ImageTargetLookup(targets);
            tracking.PrepareTargets(targets);
            return tracking;
        }

        void PrepareTargets(IReadOnlyList<ImageTargetItem> targets)
        {
            var detectorTargets = targets
                .Select(t => {
                    var gray = TexturePixelReader.ReadGray(t.Texture, TargetMaxSide, out int width, out int height);
                    return new DetectorTarget(t.ResolvedName, gray, width, height, t.PhysicalSize);
                })
                .ToList();

            // Accepted is what the detector actually reports; a target without
            // enough detail is dropped.
            var accepted = detector.SetTargets(detectorTargets);
            Debug.Log("[Gallator AR Toolkit] Webcam image recognition ready for: " +
                      (accepted.Count > 0 ? string.Join(", ", accepted) : "none (images need more detail)"));
        }

        void Update()
        {
            if (!IsActive)
            {
                HideAll();
                return;
            }

            if (pending != null)
            {
                // No new job starts while one is running, so the shared pixel buffer is never
                // refilled while the worker reads it.
                if (!pending.IsCompleted) return;
                CollectResult();
            }

            // Images seen in the result just collected were stamped this frame, so they stay
            // visible.
            HideLostImages();

            if (Time.unscaledTime >= nextAnalysis)
            {
                nextAnalysis = Time.unscaledTime + IntervalSeconds;
                StartAnalysis();
            }
        }

        void OnDestroy()
        {
            // The field is cleared first so IsActive turns false. The local copy keeps the
            // instance so it can still be disposed.
            var toDispose = detector;
            detector = null;
            if (pending != null && !pending.IsCompleted)
            {
                // Let the worker finish before the detector it uses is released.
                pending.ContinueWith(_ => toDispose?.Dispose());
                return;
            }
            toDispose?.Dispose();
        }

        /// <summary>Whether recognition should currently be driving the scene.</summary>
        public bool IsActive => detector != null && feed != null && feed.IsRunning;

        void StartAnalysis()
        {
            var texture = feed.Texture;
            if (texture == null || !feed.TryGetIntrinsics(out var intrinsics)) return;

            var width = texture.width;
            var height = texture.height;
            // The buffer is reused between frames and only reallocated when the camera size
            // changes.
            if (pixels == null || pixels.Length != width * height)
            {
                pixels = new Color32[width * height];
            }

            texture.GetPixels32(pixels);

            // Integer division: a 1280-wide frame gives step 2 and a 640 by 360 analysis image. A
            // 1000-wide frame gives step 1, so there is no down-scaling.
            var step = Mathf.Max(1, width / AnalysisMaxWidth);
            var frame = pixels;                          // the array just filled
            var flip = !feed.IsFlippedVertically;        // GetPixels32 is bottom-up
            // The intrinsics are shrunk by the same factor so they match the analysis image.
            var scaled = intrinsics.Scaled(1f / step);
            var activeDetector = detector;                 // captured, even if nulled later

            pending = Task.Run(() =>
            {
                var gray = GrayscaleConverter.FromColor32(frame, width, height, step, flip);
                return activeDetector.Detect(gray, width / step, height / step, scaled);
            });
        }

        void CollectResult()
        {
            var task = pending;
            pending = null;

            if (task.IsFaulted)
            {
                // The warning is logged once per component. Later failures stay silent and
                // analysis keeps being scheduled.
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    Debug.LogWarning("[Gallator AR Toolkit] Webcam image analysis failed: " +
                                     task.Exception?.GetBaseException().Message);
                }
                return;
            }

            var detections = task.Result;
            foreach (var detection in detections)
            {
                // Detections whose name is not a configured target are ignored.
                if (lookup.TryGet(detection.Name, out var item))
                {
                    Show(item, detection.CameraPose);
                }
            }
        }

        void Show(ImageTargetItem item, Pose pose)
        {
            // There is one anchor per target name, created on first sighting and reused. Anchors
            // are hidden but never destroyed here.
            if (!tracked.TryGetValue(item.ResolvedName, out var image))
            {
                image = CreateTrackedImage(item);
                tracked.Add(item.ResolvedName, image);
                Notify($"Found image: {item.ResolvedName}");
            }

            var anchor = image.Anchor;
            // A first sighting, or a return after being hidden, snaps to the pose. Found fires
            // only on that transition, after the content is active.
            if (!image.IsVisible)
            {
                anchor.localPosition = pose.position;
                anchor.localRotation = pose.rotation;
                anchor.gameObject.SetActive(true);
                ImageTargetEvents.RaiseFound(item, anchor.GetComponentInChildren<ToolkitObject>(true));
            }
            else
            {
                anchor.localPosition = Vector3.Lerp(anchor.localPosition, pose.position, PositionSmoothing);
                anchor.localRotation = Quaternion.Slerp(anchor.localRotation, pose.rotation, RotationSmoothing);
            }
            image.IsVisible = true;
            image.LastSeen = Time.unscaledTime;
        }

        TrackedImage CreateTrackedImage(ImageTargetItem item)
        {
            var anchor = new GameObject("Webcam Image - " + item.ResolvedName).transform;
            // The anchor is a child of the camera because detections give poses relative to the
            // camera.
            anchor.SetParent(viewCamera.transform, false);

            ToolkitObjectFactory.SpawnImageContent(
                item, anchor, item.PhysicalSize, manager.Theme, manager.Config.ScaleLimits);

            return new TrackedImage(anchor);
        }

        void HideLostImages()
        {
            foreach (var image in tracked.Values)
            {
                if (image.IsVisible && Time.unscaledTime - image.LastSeen > LostAfterSeconds)
                {
                    image.IsVisible = false;
                    image.Anchor.gameObject.SetActive(false);
                }
            }
        }

        void HideAll()
        {
            foreach (var image in tracked.Values)
            {
                if (image.IsVisible)
                {
                    image.IsVisible = false;
                    image.Anchor.gameObject.SetActive(false);
                }
            }
        }

        void Notify(string message)
        {
            feed.Announce(message);
        }

        sealed class TrackedImage
        {
            public TrackedImage(Transform anchor) => Anchor = anchor;

            public Transform Anchor { get; }
            public float LastSeen { get; set; }
            public bool IsVisible { get; set; }
        }
    }
}
