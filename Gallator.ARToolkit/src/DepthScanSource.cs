using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The environment depth image as a scan source. Each new depth frame is copied with its
    /// confidence, paired with the camera pose at its capture time and unprojected on a grid
    /// of viewport points. Which way the image is read is checked against AR ray casts while
    /// the scan runs; a mapping that fits no way makes the source unavailable.
    /// `IsPrecise` is true.
    /// </summary>
    internal sealed class DepthScanSource : IScanFrameSource, IScanSourceDiagnostics
    {
        const int Columns = 48;
        const int Rows = 36;
        /// <summary>Confidence on 0-255: lower points are skipped, and from Confident on a point counts as confident.</summary>
        const byte MinConfidence = 64;
        const byte Confident = 160;
        /// <summary>ARKit reports confidence 0, 1 or 2; this spreads it over 0-255.</summary>
        const float SmallScale = 127.5f;
        /// <summary>A normal within about 26° of straight up faces up.</summary>
        const float UpCosine = 0.9f;
        const float TimingSmoothing = 0.2f;
        /// <summary>
        /// The mapping check needs this many ray cast hits, gives up waiting for them after this
        /// many frames, and takes a candidate whose mean relative error stays under FitError.
        /// </summary>
        const int CheckSamples = 20;
        const int MaxCheckFrames = 240;
        const float FitError = 0.1f;

        static readonly Vector3 FlipZ = new Vector3(1f, 1f, -1f);
        static readonly Vector2[] CheckPoints =
        {
            new Vector2(0.5f, 0.5f), new Vector2(0.3f, 0.3f), new Vector2(0.7f, 0.3f),
            new Vector2(0.3f, 0.7f), new Vector2(0.7f, 0.7f),
        };

        readonly AROcclusionManager occlusion;
        readonly ARCameraManager cameraManager;
        readonly ARRaycastManager raycasts;
        readonly Camera camera;
        readonly DepthSnapshot snapshot = new DepthSnapshot();
        readonly CameraPoseBuffer poses = new CameraPoseBuffer();
        readonly List<ARRaycastHit> hits = new List<ARRaycastHit>();
        readonly float[] errorSums = new float[DepthImageMapping.Candidates.Length];
        readonly Vector3[] points = new Vector3[Columns * Rows];
        /// <summary>0 marks a grid point without depth.</summary>
        readonly byte[] confidences = new byte[Columns * Rows];

        int chosen;
        int checkSamples;
        int checkFrames;
        /// <summary>Set once any confidence above 2 is seen: the device uses the whole byte.</summary>
        bool fullScale;
        bool hasMatrices;
        Matrix4x4 display;
        Matrix4x4 projection;
        double frameTime;

        public DepthScanSource(AROcclusionManager occlusionManager, ARCameraManager arCameraManager, ARRaycastManager raycastManager, Camera arCamera)
        {
            occlusion = occlusionManager;
            cameraManager = arCameraManager;
            raycasts = raycastManager;
            camera = arCamera;
        }

        public event Action MappingChanged;

        public bool IsPrecise => true;

        public bool IsAvailable
        {
            get
            {
                if (occlusion == null || !occlusion.enabled || cameraManager == null || camera == null
                    || Mapping == MappingState.Unverifiable)
                    return false;
                var descriptor = occlusion.descriptor;
                // An open question still counts as available.
                return RealWorldOcclusion.IsUnsupported(descriptor != null,
                    descriptor != null ? descriptor.environmentDepthImageSupported : Supported.Unknown,
                    ARSession.state == ARSessionState.SessionTracking) != true;
            }
        }

        public MappingState Mapping { get; private set; } = MappingState.Checking;

        /// <summary>Camera frame time minus depth time of the last frame read.</summary>
        public float DepthLagMs { get; private set; } = float.NaN;

        public int DepthWidth => snapshot.Width;

        public int DepthHeight => snapshot.Height;

        public float ConfidentRatio { get; private set; }

        public float CaptureMs { get; private set; }

        /// <summary>Mean relative depth error of a candidate against the ray cast hits so far; NaN before any.</summary>
        public float MappingError(int candidate) => checkSamples > 0 ? errorSums[candidate] / checkSamples : float.NaN;

        public void Begin()
        {
            if (cameraManager != null)
                cameraManager.frameReceived += OnFrameReceived;
        }

        public void End()
        {
            if (cameraManager != null)
                cameraManager.frameReceived -= OnFrameReceived;
            poses.Clear();
            snapshot.Dispose();
            hasMatrices = false;
        }

        public bool TryReadFrame(ScanFrame frame)
        {
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            var read = ReadFrame(frame);
            var ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            // The first sample is taken as it is, and later ones move 20% toward the new value.
            CaptureMs = CaptureMs <= 0f ? ms : Mathf.Lerp(CaptureMs, ms, TimingSmoothing);
            return read;
        }

        void OnFrameReceived(ARCameraFrameEventArgs args)
        {
            if (!args.timestampNs.HasValue)
                return;
            frameTime = args.timestampNs.Value * 1e-9;
            var cameraTransform = camera.transform;
            poses.Push(frameTime, new Pose(cameraTransform.position, cameraTransform.rotation));
            if (args.displayMatrix.HasValue && args.projectionMatrix.HasValue)
            {
                display = args.displayMatrix.Value;
                projection = args.projectionMatrix.Value;
                hasMatrices = true;
            }
        }

        bool ReadFrame(ScanFrame frame)
        {
            if (!hasMatrices || occlusion == null || !occlusion.TryAcquireEnvironmentDepthCpuImage(out var depthImage))
                return false;
            using (depthImage)
            {
                var depthTime = depthImage.timestamp;
                // An image already read gives no new frame.
                if (depthTime == snapshot.DepthTime || !poses.TrySample(depthTime, out var pose)
                    || !occlusion.TryAcquireEnvironmentDepthConfidenceCpuImage(out var confidenceImage))
                    return false;
                using (confidenceImage)
                {
                    if (!snapshot.CopyFrom(depthImage, confidenceImage))
                        return false;
                }
                snapshot.Position = pose.position;
                snapshot.Rotation = pose.rotation;
                snapshot.Projection = projection;
                snapshot.Display = display;
                snapshot.FrameTime = frameTime;
                snapshot.DepthTime = depthTime;
            }

            NormalizeConfidence();
            ConfidentRatio = snapshot.ConfidentShare(Confident);
            DepthLagMs = (float)((snapshot.FrameTime - snapshot.DepthTime) * 1000.0);
            CheckMapping();
            if (!Fill(frame))
                return false;
            // The depth time on the scanner's clock, so a switch to tracking points keeps one clock.
            frame.Time = Time.unscaledTime - (snapshot.FrameTime - snapshot.DepthTime);
            return frame.Count > 0;
        }

        /// <summary>Spreads 0-2 confidence over 0-255 in place, so every threshold reads one scale.</summary>
        void NormalizeConfidence()
        {
            var confidence = snapshot.Confidence;
            int count = snapshot.Width * snapshot.Height;
            for (int i = 0; i < count && !fullScale; i++)
                fullScale = confidence[i] > 2;
            if (fullScale)
                return;
            for (int i = 0; i < count; i++)
                confidence[i] = (byte)(confidence[i] * SmallScale);
        }

        /// <summary>
        /// Unprojects the grid with the chosen mapping. A point faces up when the triangle to
        /// its grid neighbours does.
        /// </summary>
        bool Fill(ScanFrame frame)
        {
            var mapping = DepthImageMapping.Candidates[chosen];
            if (!mapping.TryGetImageBounds(snapshot.Display, out var bounds))
                return false;
            var position = snapshot.Position;
            var forward = snapshot.Rotation * Vector3.forward;
            // Unity's view space looks down -z, hence the flip between camera and view.
            var viewToWorld = Matrix4x4.TRS(position, snapshot.Rotation, FlipZ) * snapshot.Projection.inverse;

            for (int row = 0, i = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++, i++)
                {
                    confidences[i] = 0;
                    var viewport = new Vector2(bounds.xMin + (column + 0.5f) * bounds.width / Columns,
                        bounds.yMin + (row + 0.5f) * bounds.height / Rows);
                    if (!mapping.TryGetPixel(viewport, snapshot.Display, snapshot.Width, snapshot.Height, out var x, out var y))
                        continue;
                    var meters = snapshot.MetersAt(x, y, MinConfidence);
                    if (meters <= 0f)
                        continue;
                    points[i] = DepthGeometry.PointFromDepth(position, forward, DepthGeometry.ViewDirection(viewToWorld, viewport), meters);
                    confidences[i] = snapshot.ConfidenceAt(x, y);
                }
            }

            frame.Reset(position, true);
            frame.Rotation = snapshot.Rotation;
            for (int row = 0, i = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++, i++)
                {
                    if (confidences[i] == 0)
                        continue;
                    var point = points[i];
                    int side = column + 1 < Columns ? i + 1 : i - 1;
                    int next = row + 1 < Rows ? i + Columns : i - Columns;
                    var up = confidences[side] > 0 && confidences[next] > 0
                        && DepthGeometry.IsUpFacing(points[side] - point, points[next] - point, position - point, UpCosine);
                    frame.Add(point, up, confidences[i]);
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the depth each candidate reads under AR ray cast hits with the hit distance
        /// along the view. MappingChanged is raised only when the candidate in use changes, since
        /// the scanner then starts over.
        /// </summary>
        void CheckMapping()
        {
            if (Mapping == MappingState.Verified || Mapping == MappingState.Unverifiable || raycasts == null || camera == null)
                return;
            checkFrames++;
            var position = snapshot.Position;
            var forward = snapshot.Rotation * Vector3.forward;
            var worldToClip = snapshot.Projection * Matrix4x4.TRS(position, snapshot.Rotation, FlipZ).inverse;
            foreach (var point in CheckPoints)
            {
                if (!raycasts.Raycast(new Vector2(point.x * camera.pixelWidth, point.y * camera.pixelHeight), hits, TrackableType.PlaneWithinPolygon))
                    continue;
                var hit = hits[0].pose.position;
                var expected = Vector3.Dot(hit - position, forward);
                if (expected <= 0f)
                    continue;
                // Where the hit was in the view at the depth time.
                var ndc = worldToClip.MultiplyPoint(hit);
                var viewport = new Vector2(ndc.x * 0.5f + 0.5f, ndc.y * 0.5f + 0.5f);
                if (!AddCheck(viewport, expected))
                    continue;
                checkSamples++;
            }

            if (checkSamples < CheckSamples)
            {
                if (checkFrames >= MaxCheckFrames)
                    Mapping = MappingState.Assumed;
                return;
            }
            int best = 0;
            for (int k = 1; k < errorSums.Length; k++)
            {
                if (errorSums[k] < errorSums[best])
                    best = k;
            }
            if (MappingError(chosen) <= FitError)
                Mapping = MappingState.Verified;
            else if (MappingError(best) <= FitError)
            {
                chosen = best;
                Mapping = MappingState.Verified;
                MappingChanged?.Invoke();
            }
            else
                Mapping = MappingState.Unverifiable;
        }

        /// <summary>A hit counts only where every candidate reads depth, so all are judged on the same hits.</summary>
        bool AddCheck(Vector2 viewport, float expected)
        {
            var candidates = DepthImageMapping.Candidates;
            for (int k = 0; k < candidates.Length; k++)
            {
                if (!candidates[k].TryGetPixel(viewport, snapshot.Display, snapshot.Width, snapshot.Height, out var x, out var y)
                    || snapshot.MetersAt(x, y, MinConfidence) <= 0f)
                    return false;
            }
            for (int k = 0; k < candidates.Length; k++)
            {
                candidates[k].TryGetPixel(viewport, snapshot.Display, snapshot.Width, snapshot.Height, out var x, out var y);
                errorSums[k] += Mathf.Min(1f, Mathf.Abs(snapshot.MetersAt(x, y, MinConfidence) - expected) / expected);
            }
            return true;
        }
    }
}
