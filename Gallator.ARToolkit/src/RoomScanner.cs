/*
 * A Unity component that runs a room scan on an AR device. It picks a depth-image frame source, or
 * a tracking-point source when depth is not available, and on a paced schedule in Update it feeds
 * the camera frames it accepts into a surface map, which a model builder periodically rebuilds
 * into surfaces for a view that is created on first use. Every position goes through a map frame
 * that converts between world and map coordinates. Content holders, raycasts, obstacles and walls
 * live in map space and are handed out in world space. LateUpdate watches that frame for shifts,
 * pausing integration after small jumps and re-measuring the room in the background after large
 * ones. Around this the component raises progress, scanning and user-notification events, ends the
 * scan when the phone is hot, and logs diagnostics every few seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Unity.Profiling;
using Unity.XR.CoreUtils;
using Debug = UnityEngine.Debug;

namespace Gallator.ARToolkit
{
    [DisallowMultipleComponent]
    public sealed class RoomScanner : MonoBehaviour
    {
        /// <summary>
        /// Spacing between frames read while verifying; scan integration takes its spacing from the
        /// pacing object instead.
        /// </summary>
        private const float IntegrateInterval = 0.125f;
        /// <summary>
        /// Seconds between rebuilds while scanning, and also the elapsed time passed to the very
        /// first rebuild.
        /// </summary>
        private const float RebuildInterval = 0.5f;
        /// <summary>
        /// Shorter rebuild spacing used while the model still reports surfaces waiting to be built.
        /// </summary>
        private const float CatchUpInterval = 0.15f;
        /// <summary>
        /// The thermal status is read once every 10 seconds during a scan.
        /// </summary>
        private const float ThermalInterval = 10f;
        private const float PriorInterval = 0.5f;
        /// <summary>
        /// Frames are dropped while the camera turns faster than 60 degrees or moves faster than
        /// 1.5 meters per second, as measured in TrackCameraSpeed.
        /// </summary>
        private const float MaxTurnDegreesPerSecond = 60f;
        private const float MaxMetersPerSecond = 1.5f;
        /// <summary>
        /// A frame counts as a new view once its origin is 5 cm or more from the last key frame, or
        /// its rotation is 4 degrees or more from it.
        /// </summary>
        private const float KeyframeMeters = 0.05f;
        private const float KeyframeDegrees = 4f;
        /// <summary>
        /// A frame from the same view is taken at most every 0.5 seconds and then counts half.
        /// </summary>
        private const float SameViewInterval = 0.5f;
        private const float SameViewWeight = 0.5f;
        /// <summary>
        /// The first six integrated frames are always treated as new views.
        /// </summary>
        private const int FirstFrames = 6;
        private const float RaycastDistance = 20f;
        private const float DiagnosticsInterval = 2f;
        /// <summary>
        /// Upward planes smaller than 1 square meter are ignored when guessing the floor height
        /// from planes.
        /// </summary>
        const float MinPlaneFloorArea = 1f;
        /// <summary>
        /// Blend factor for timing averages: an average of 10 ms and a new sample of 20 ms give 12
        /// ms.
        /// </summary>
        private const float TimingSmoothing = 0.2f;
        /// <summary>
        /// Depth counts as weak when under 15% of it is confident while the camera looks down more
        /// than 30 degrees; 5 seconds of this triggers a single notice.
        /// </summary>
        const float WeakDepthShare = 0.15f;
        const float WeakDepthSeconds = 5f;
        const float LookingDownDegrees = 30f;
        /// <summary>
        /// A frame shift above 2 cm or 0.5 degrees pauses integration for half a second; above 10
        /// cm or 3 degrees the room is re-measured instead.
        /// </summary>
        const float JumpMeters = 0.02f;
        const float JumpDegrees = 0.5f;
        const float JumpPauseSeconds = 0.5f;
        const float LargeJumpMeters = 0.1f;
        const float LargeJumpDegrees = 3f;
        /// <summary>
        /// Frames whose origin is more than 10 m from the map origin, measured across the floor,
        /// are not integrated.
        /// </summary>
        private const float MaxMapDistance = 10f;
        /// <summary>
        /// Verification waits 1 second, then collects up to 12 frames and gives up 3 seconds after
        /// the wait.
        /// </summary>
        private const float VerifySeconds = 3f;
        private const int VerifyFrames = 12;
        private const float VerifyPauseSeconds = 1f;
        /// <summary>
        /// Looking for the level under a point starts 0.1 m above it and looks 0.2 m down, so a
        /// level within 10 cm above or below the point is found.
        /// </summary>
        private const float AdoptHeight = 0.1f;
        /// <summary>
        /// Without a large floor plane, the map frame's first height guess is 1.2 m below the
        /// camera.
        /// </summary>
        private const float FloorGuessBelowCamera = 1.2f;
        /// <summary>
        /// Shader names looked up when the theme supplies no shader; the material created from them
        /// is owned and destroyed here.
        /// </summary>
        private const string ObstacleShaderName = "Gallator AR Toolkit/Obstacle";
        private const string OccluderShaderName = "Gallator AR Toolkit/Occluder";
        private const string SurfaceDepthShaderName = "Gallator AR Toolkit/Surface Depth";

        /// <summary>
        /// When false, the view is built without an occluder material.
        /// </summary>
        [SerializeField]
        [Tooltip("Scanned tables hide the floor grid and virtual objects behind or under them.")]
        private bool useOccluders = true;

        /// <summary>
        /// When false, the view is built without a surface depth material.
        /// </summary>
        [SerializeField]
        [Tooltip("On scanned surfaces, noisy real-world depth is replaced by the surface's own depth, so grids and objects standing on the floor or a table are not cut into patches.")]
        private bool steadySurfaceDepth = true;

        /// <summary>
        /// Copied to the map when a scan starts; together with detectWalls it also decides whether
        /// obstacle materials are given to the view.
        /// </summary>
        [SerializeField]
        [Tooltip("Looks for what stands on the floor (chairs, bags, cabinets), keeps the floor grid away from it and draws a box around it.")]
        bool detectObstacles = true;

        /// <summary>
        /// Copied to the map when a scan starts, and read again each time plane priors are applied.
        /// </summary>
        [SerializeField]
        [Tooltip("Looks for the walls of the room and shows them, so it is clear where the room ends. Nothing can be placed behind a wall.")]
        bool detectWalls = true;

        /// <summary>
        /// The GridCellSize setter clamps to the same range that the Range attribute enforces in
        /// the Inspector.
        /// </summary>
        [SerializeField]
        [Range(0.1f, 1f)]
        [Tooltip("Distance between the grid lines on scanned surfaces, in meters.")]
        private float gridCellSize = 0.25f;

        /// <summary>
        /// The map owns all scan results (levels, floor, obstacles, walls); the model builder turns
        /// it into drawable surfaces on each rebuild.
        /// </summary>
        private readonly RoomSurfaceMap map = new RoomSurfaceMap();
        private readonly RoomModelBuilder model = new RoomModelBuilder();
        /// <summary>
        /// Reused buffer that every scan frame is read into; verification reads into its own
        /// buffer, so the two never overwrite each other.
        /// </summary>
        private readonly ScanFrame frame = new ScanFrame();
        /// <summary>
        /// Scratch list handed to the plane prior code on each call.
        /// </summary>
        private readonly List<Vector2> polygon = new List<Vector2>();
        /// <summary>
        /// Floor depth errors collected per frame; cleared when a scan starts and after each
        /// diagnostics report, so each report covers the time since the previous one.
        /// </summary>
        private readonly DepthResiduals residuals = new DepthResiduals();
        private readonly StringBuilder report = new StringBuilder(256);
        private readonly MapFrame mapFrame = new MapFrame();
        /// <summary>
        /// Holds the content holders that keep placed objects on scanned levels.
        /// </summary>
        private readonly SurfaceBindings bindings = new SurfaceBindings();
        private readonly ScanVerifier verifier = new ScanVerifier();
        private readonly ScanPacing pacing = new ScanPacing();
        private readonly ScanFrame verifyFrame = new ScanFrame();
        /// <summary>
        /// World-space copies of the map's obstacle volumes and wall segments, rebuilt on every
        /// UpdateObstacles.
        /// </summary>
        private readonly List<ObstacleVolume> obstacles = new List<ObstacleVolume>();
        readonly List<WallSegment> walls = new List<WallSegment>();
        /// <summary>
        /// Scratch list for wall priors.
        /// </summary>
        readonly List<Vector3> wallOutline = new List<Vector3>();

        ARAnchorManager anchorManager;
        ARPlaneManager planeManager;
        ARPlaneSurfaces planeSurfaces;
        ARCameraManager cameraManager;
        ToolkitTheme theme;
        Camera arCamera;
        /// <summary>
        /// Reads the AR session state by default; tests replace it with their own check.
        /// </summary>
        Func<bool> isTracking = () => ARSession.state == ARSessionState.SessionTracking;
        Material fillMaterial;
        Material outlineMaterial;
        Material occluderMaterial;
        Material surfaceDepthMaterial;
        /// <summary>
        /// Materials in the owned fields were created by this component and are the only ones
        /// destroyed in OnDestroy; the others come from the theme or the plane prefab.
        /// </summary>
        Material ownedOccluderMaterial;
        Material ownedSurfaceDepthMaterial;

        Material obstacleMaterial;
        Material obstacleEdgeMaterial;
        Material ownedObstacleMaterial;
        Material ownedObstacleEdgeMaterial;

        private RoomSurfaceView view;
        /// <summary>
        /// Both sources are created once and kept; source is the one in use while scanning, and
        /// verifySource is started only when verifying outside a scan.
        /// </summary>
        private IScanFrameSource preciseSource;
        private IScanFrameSource sparseSource;
        private IScanFrameSource source;
        private IScanFrameSource verifySource;
        /// <summary>
        /// The active source when it also reports diagnostics; only while this is set is its
        /// mapping-change event subscribed.
        /// </summary>
        private IScanSourceDiagnostics watchedSource;
        /// <summary>
        /// Remembered so that a view created later starts in the same state.
        /// </summary>
        private bool visible = true;
        private bool occludersEnabled = true;

        /// <summary>
        /// Set when planes change; priors are then applied at most every PriorInterval seconds
        /// during a scan.
        /// </summary>
        bool priorsDirty;
        /// <summary>
        /// Set by the source's mapping-change event and handled in the next scanning Update.
        /// </summary>
        bool mappingChanged;
        float nextIntegrate;
        float nextRebuild;
        float nextPriors;
        float lastRebuild;
        float lastIntegrated;

        /// <summary>
        /// Camera pose from the previous Update, used to measure speed.
        /// </summary>
        private Vector3 lastPosition;
        private Quaternion lastRotation = Quaternion.identity;
        /// <summary>
        /// Pose of the last key frame, which TakeFrame compares against.
        /// </summary>
        private Vector3 keyPosition;
        private Quaternion keyRotation = Quaternion.identity;
        private float turnSpeed;
        private float moveSpeed;
        /// <summary>
        /// Each of these notices is given at most once per scan; StartScan resets them.
        /// </summary>
        bool weakDepthSaid;
        bool tooFarSaid;
        bool warmSaid;
        float nextThermal;
        bool verifying;
        bool listeningToPlanes;
        float verifyUntil;
        float nextVerifyFrame;
        /// <summary>
        /// Integration is skipped until this time.
        /// </summary>
        float pausedUntil;
        /// <summary>
        /// Start time of the current weak-depth streak, or -1 when no streak is running.
        /// </summary>
        float weakDepthSince = -1f;
        /// <summary>
        /// -1 until the first thermal reading.
        /// </summary>
        int thermalStatus = -1;
        Func<int> readThermalStatus = ThermalStatus.Read;

        ScanDiagnostics diagnostics;
        /// <summary>
        /// Last background mode written to diagnostics, so its text is remade only when the mode
        /// changes.
        /// </summary>
        XRCameraBackgroundRenderingMode reportedBackground;
        float nextDiagnostics;
        /// <summary>
        /// Smoothed durations of map integration and rebuild, in milliseconds.
        /// </summary>
        float integrateMs;
        float rebuildMs;

        /// <summary>Raised when scanning starts or ends, including when scanning ends by itself.</summary>
        public event Action<bool> ScanningChanged;

        /// <summary>Raised after each rebuild with what the scan has found so far.</summary>
        public event Action<RoomScanProgress> ProgressChanged;

        /// <summary>Raised with a plain sentence to show to the user, for example when the phone gets warm.</summary>
        public event Action<string> Notification;

        /// <summary>
        /// Raised from UpdateObstacles when the model reports a change or the number of items
        /// differs.
        /// </summary>
        public event Action ObstaclesChanged;
        public event Action WallsChanged;

        public bool IsScanning { get; private set; }
        public bool HasModel { get; private set; }
        public RoomScanProgress Progress { get; private set; }
        /// <summary>
        /// Both lists are live and are cleared and refilled on every rebuild, and on a reset
        /// outside a scan.
        /// </summary>
        public IReadOnlyList<ObstacleVolume> Obstacles => obstacles;
        public IReadOnlyList<WallSegment> Walls => walls;
        /// <summary>
        /// Setting this affects wall priors at once, but the map's own setting only at the next
        /// StartScan.
        /// </summary>
        public bool DetectWalls { get => detectWalls; set => detectWalls = value; }
        public ScanDiagnostics Diagnostics => diagnostics;

        /// <summary>
        /// NaN without a model or a drawn floor; otherwise the drawn floor height converted from
        /// map height to world height.
        /// </summary>
        public float FloorHeight => HasModel && model.DrawnFloor.HasValue ? mapFrame.ToWorldHeight(model.DrawnFloor.Value) : float.NaN;

        /// <summary>
        /// Fills the list with the outline loops of every floor level, as world x/z points. It
        /// returns false when there is no model or no loop was found.
        /// </summary>
        public bool TryGetFloorOutline(List<List<Vector2>> loops)
        {
            loops.Clear();
            if (!HasModel)
                return false;

            foreach (var level in map.Levels)
            {
                var shape = level.IsFloor ? model.ShapeOf(level.Id) : null;
                if (shape == null)
                    continue;
                foreach (var source in shape.Loops)
                {
                    var world = new List<Vector2>(source.Count);
                    foreach (var point in source)
                    {
                        // A loop point's y is the map z coordinate; the height is dropped again
                        // after conversion.
                        var corner = mapFrame.ToWorld(new Vector3(point.x, 0f, point.y));
                        world.Add(new Vector2(corner.x, corner.z));
                    }
                    loops.Add(world);
                }
            }
            return loops.Count > 0;
        }

        /// <summary>Turns the parts that stand for the real room, such as scanned tables, on or off.</summary>
        public void SetOccludersEnabled(bool value)
        {
            // Stored even when no view exists, because GetView applies it when it creates the
            // view.
            occludersEnabled = value;
            view?.SetRealWorldParts(value);
        }

        internal RoomSurfaceMap Map => map;
        internal MapFrame Frame => mapFrame;
        internal ScanPacing Pacing => pacing;

        internal void SetThermalStatusForTests(Func<int> read)
        {
            // A null delegate restores the default reader; zeroing nextThermal makes the next
            // scanning Update read the status.
            readThermalStatus = read ?? ThermalStatus.Read;
            nextThermal = 0f;
        }

        internal bool IsVerifying => verifying;
        internal int HolderCount => bindings.Count;

        /// <summary>
        /// With no theme, all four materials stay null, and fallback materials are created when the
        /// view needs them.
        /// </summary>
        internal void Initialize(Camera camera, ToolkitTheme toolkitTheme)
        {
            arCamera = camera;
            theme = toolkitTheme;
            occluderMaterial = theme != null ? theme.OccluderMaterial : null;
            surfaceDepthMaterial = theme != null ? theme.SurfaceDepthMaterial : null;
            obstacleMaterial = theme != null ? theme.ObstacleMaterial : null;
            obstacleEdgeMaterial = theme != null ? theme.ObstacleEdgeMaterial : null;
        }

        /// <summary>Distance between the grid lines on scanned surfaces, in meters.</summary>
        public float GridCellSize
        {
            get => gridCellSize;
            set
            {
                gridCellSize = Mathf.Clamp(value, 0.1f, 1f);
                view?.SetGridCellSize(gridCellSize);
            }
        }

        /// <summary>
        /// The map root's world yaw, or 0 before the frame has begun, plus the yaw the model found
        /// for the room.
        /// </summary>
        public float RoomYaw => (mapFrame.IsBegun ? mapFrame.Root.eulerAngles.y : 0f) + model.RoomYaw;

        internal RoomModelBuilder Model => model;

        internal void SetObstacleMaterialsForTests(Material fill, Material edge)
        {
            obstacleMaterial = fill;
            obstacleEdgeMaterial = edge;
            view?.SetObstacleMaterials(fill, edge);
        }

        /// <summary>
        /// The one source serves as both precise and sparse; since both fields hold the same
        /// reference, SwitchToSparseIfNeeded never switches.
        /// </summary>
        internal void ConfigureForTests(Camera camera, IScanFrameSource frameSource, Func<bool> tracking, Material fill, Material outline, Material occluder, Material surfaceDepth = null) =>
            ConfigureForTests(camera, frameSource, frameSource, tracking, fill, outline, occluder, surfaceDepth);

        /// <summary>
        /// With sources already set, CreateSources keeps these instead of making real ones.
        /// </summary>
        internal void ConfigureForTests(Camera camera, IScanFrameSource precise, IScanFrameSource sparse, Func<bool> tracking, Material fill, Material outline, Material occluder, Material surfaceDepth = null)
        {
            surfaceDepthMaterial = surfaceDepth;
            arCamera = camera;
            preciseSource = precise;
            sparseSource = sparse;
            isTracking = tracking;
            fillMaterial = fill;
            outlineMaterial = outline;
            occluderMaterial = occluder;
        }

        private static readonly ProfilerMarker IntegrateMarker = new ProfilerMarker("Gallator.RoomScan.Integrate");
        private static readonly ProfilerMarker RebuildMarker = new ProfilerMarker("Gallator.RoomScan.Rebuild");

        /// <summary>
        /// Components are looked up on this object. Bindings subscribe to level merges and removals
        /// so holders follow changes in the map, and a trusted floor triggers anchoring.
        /// </summary>
        private void Awake()
        {
            planeManager = GetComponent<ARPlaneManager>();
            planeSurfaces = GetComponent<ARPlaneSurfaces>();
            anchorManager = GetComponent<ARAnchorManager>();
            ReadPlaneMaterials();
            map.LevelMerged += bindings.OnLevelMerged;
            map.LevelRemoved += bindings.OnLevelRemoved;
            map.Floor.StateChanged += OnFloorStateChanged;
        }

        private void OnEnable()
        {
            // The flag keeps the listener from being added twice.
            if (planeManager == null || listeningToPlanes)
                return;
            planeManager.trackablesChanged.AddListener(OnPlanesChanged);
            listeningToPlanes = true;
        }

        private void OnDisable()
        {
            // Scanning and verifying end first, so the suppression update that follows sees
            // IsScanning as false.
            StopScanning();
            EndVerifying();
            UpdatePlaneSuppression();
            if (planeManager != null && listeningToPlanes)
            {
                planeManager.trackablesChanged.RemoveListener(OnPlanesChanged);
                listeningToPlanes = false;
            }
        }

        private void OnDestroy()
        {
            // Borrowed theme and prefab materials are left alone; only the owned ones are
            // destroyed.
            StopScanning();
            EndVerifying();
            view?.Dispose();
            mapFrame.Dispose();
            ObjectUtility.SafeDestroy(ownedOccluderMaterial);
            ObjectUtility.SafeDestroy(ownedSurfaceDepthMaterial);
            ObjectUtility.SafeDestroy(ownedObstacleMaterial);
            ObjectUtility.SafeDestroy(ownedObstacleEdgeMaterial);
        }

        private void OnApplicationPause(bool paused)
        {
            // On resume, a room that was already built is re-measured, since tracking may have
            // shifted while paused.
            if (!paused && HasModel)
                Reverify();
        }

        private void Update()
        {
            if (!IsScanning && !verifying)
                return;
            // Speed is measured every frame while scanning or verifying, so it always covers the
            // last frame only.
            TrackCameraSpeed();
            if (verifying)
                Verify();
            if (!IsScanning)
                return;

            // Done before any other step, so frames this Update come from a source that is
            // available.
            SwitchToSparseIfNeeded();

            if (mappingChanged)
                StartOverAfterMappingChange();

            var now = Time.unscaledTime;
            // Pacing gets the frame time and the cost of the last integration plus the source's
            // capture time.
            pacing.NoteFrame(Time.unscaledDeltaTime, integrateMs + (watchedSource != null ? watchedSource.CaptureMs : 0f), now);
            // A hot phone finishes the scan inside CheckTemperature, and the rest of this Update
            // is skipped.
            if (now >= nextThermal && !CheckTemperature(now))
                return;
            if (priorsDirty && now >= nextPriors)
                UpdatePriors();
            if (now >= nextIntegrate)
                Integrate();
            if (now >= nextRebuild)
                Rebuild(false);
            if (now >= nextDiagnostics)
                ReportDiagnostics();
        }

        private void LateUpdate()
        {
            if (!mapFrame.IsBegun)
                return;
            // Refresh reports how far the map root moved and turned since the last refresh.
            var refreshed = mapFrame.Refresh(out var shift, out var turn);
            if (view != null && arCamera != null)
                view.SetCamera(mapFrame.ToMap(arCamera.transform.position));
            if (!refreshed)
                return;
            view?.SetGridFrame(mapFrame.Root, model.RoomYaw);
            // For example, a shift of 0.05 m is a small jump (above 0.02) and pauses integration,
            // while 0.15 m restarts verification.
            if (shift > LargeJumpMeters || turn > LargeJumpDegrees)
            {
                Reverify();
                return;
            }
            if (shift > JumpMeters || turn > JumpDegrees)
            {
                pausedUntil = Time.unscaledTime + JumpPauseSeconds;
                // The map is told the frame moved, so it can account for frames taken around the
                // jump.
                map.NoteMapMoved();
            }
        }

        /// <summary>Starts recording the room. The scan keeps running until it is finished.</summary>
        public void StartScan()
        {
            if (IsScanning)
                return;
            CreateSources();
            source = PickSource();
            if (source == null)
            {
                Notify(RoomScanText.NoSurfaces);
                return;
            }
            // A running verification is ended, so its separate source is released before scanning
            // takes over.
            EndVerifying();

            map.DetectObstacles = detectObstacles;
            map.DetectWalls = detectWalls;
            model.Axes.Unfreeze();
            // The source is begun before IsScanning is set; key and last poses start at the
            // current camera so the first speed reading is not a jump.
            UseSource(source);
            IsScanning = true;
            if (arCamera != null)
            {
                var camTransform = arCamera.transform;
                lastPosition = keyPosition = camTransform.position;
                lastRotation = keyRotation = camTransform.rotation;
            }

            EnsureFrame();
            UpdatePriors();
            // This first full rebuild also creates the view and sets Progress.
            Rebuild(true);
            var now = Time.unscaledTime;
            nextRebuild = now + RebuildInterval;
            // The first prior update runs a quarter second after the start, then every
            // PriorInterval.
            nextPriors = now + 0.25f;
            nextDiagnostics = now + DiagnosticsInterval;
            lastIntegrated = 0f;
            pausedUntil = 0f;
            weakDepthSince = -1f;
            weakDepthSaid = false;
            tooFarSaid = false;
            warmSaid = false;
            // Zero makes the first scanning Update read the thermal status.
            nextThermal = 0f;
            pacing.Reset();
            residuals.Clear();
            ScanningChanged?.Invoke(true);
            if (!source.IsPrecise)
                Notify(RoomScanText.LessPrecise);
        }

        /// <summary>Stops scanning and completes the room from the measurements taken so far.</summary>
        public void FinishScan()
        {
            if (!IsScanning)
                return;
            StopScanning();
            Rebuild(true);
            model.SettleAxes();
            Rebuild(true);
            Notify(HasModel ? RoomScanText.Finished(Progress) : RoomScanText.NoSurfaces);
        }

        /// <summary>Removes the whole scanned room and starts again from nothing.</summary>
        public void ResetScan()
        {
            // Verification is ended before clearing so it does not compare against an emptied map.
            EndVerifying();
            ClearModel();
            if (IsScanning)
            {
                // During a scan the full rebuild updates obstacles, suppression and progress
                // itself.
                UpdatePriors();
                Rebuild(true);
            }
            else
            {
                // Outside a scan no rebuild follows, so the cleared volumes and walls are passed on here.
                UpdateObstacles();
                UpdatePlaneSuppression();
                Progress = default;
                ProgressChanged?.Invoke(Progress);
            }
            Notify(RoomScanText.ScanReset);
        }

        /// <summary>Shows or hides the scanned room, for example to look at the room being built.</summary>
        public void SetVisible(bool value)
        {
            visible = value;
            view?.SetVisible(value);
        }

        /// <summary>
        /// The pose is copied even when nothing was hit, in which case it is the default pose; a
        /// blocked hit returns false.
        /// </summary>
        public bool TryGetPose(Vector2 screenPosition, out Pose pose)
        {
            var hitFound = TryGetHit(screenPosition, out var hit);
            pose = hit.Pose;
            return hitFound && !hit.Blocked;
        }

        /// <summary>
        /// False without a model or camera; the screen point becomes a ray from the AR camera.
        /// </summary>
        public bool TryGetHit(Vector2 screenPosition, out SurfaceHit hit)
        {
            hit = default;
            return HasModel && arCamera != null
                && TryGetHit(arCamera.ScreenPointToRay(screenPosition), out hit);
        }

        /// <summary>
        /// The ray is converted into map space. The method returns true when a surface was found or
        /// the ray was blocked; the level id is -1 when only blocked. The pose goes back to world
        /// space.
        /// </summary>
        internal bool TryGetHit(Ray worldRay, out SurfaceHit hit)
        {
            hit = default;
            var mapRay = mapFrame.ToMap(worldRay);
            var found = map.Raycast(mapRay, RaycastDistance,
                out var pose, out var levelId, out var blocked, out var occluded);
            if (!found && !blocked)
                return false;
            hit = new SurfaceHit(mapFrame.ToWorld(pose), found ? levelId : -1, blocked, occluded);
            return true;
        }

        /// <summary>Makes the scanned surface at the given screen position the floor.</summary>
        public bool SetFloorAt(Vector2 screenPosition)
        {
            if (arCamera == null || !map.Raycast(mapFrame.ToMap(arCamera.ScreenPointToRay(screenPosition)),
                RaycastDistance, out _, out var levelId) || !map.SetFloor(levelId))
            {
                Notify(RoomScanText.NoScannedSurface);
                return false;
            }
            Rebuild(true);
            Notify(RoomScanText.FloorSet);
            return true;
        }

        /// <summary>Re-measures the room in the background and moves the model when it has shifted, for example after waking the phone.</summary>
        public void Reverify()
        {
            if (verifying || !HasModel || !isActiveAndEnabled)
                return;
            if (source == null)
            {
                CreateSources();
                verifySource = PickSource();
                if (verifySource == null)
                    return;
                verifySource.Begin();
            }
            var now = Time.unscaledTime;
            verifying = true;
            // For example, starting at 100 s, frames are read from 101 s on and verification ends
            // at 104 s at the latest.
            verifyUntil = now + VerifyPauseSeconds + VerifySeconds;
            nextVerifyFrame = now + VerifyPauseSeconds;
            verifier.Begin(map);
        }

        /// <summary>
        /// Begins the map frame if needed. The holder sits on the given level, or on the level
        /// found under the pose; in either case its height snaps to that level. Without a level it
        /// keeps its position and gets level id -1.
        /// </summary>
        internal SurfaceHolder CreateContentHolder(Pose worldPose, int levelId = -1)
        {
            EnsureFrame();
            var mapPosition = mapFrame.ToMap(worldPose.position);
            var level = levelId >= 0 ? map.FindLevel(levelId) : FindLevelUnder(mapPosition);
            if (level != null)
                mapPosition.y = level.DrawnHeight;
            return bindings.Create(mapFrame.Root,
                new Pose(mapPosition, Quaternion.identity), level != null ? level.Id : -1);
        }

        /// <summary>
        /// The hit's world position is converted to map space before the holder moves.
        /// </summary>
        internal void MoveBound(ToolkitObject target, SurfaceHit hit)
        {
            if (target != null && target.SurfaceHolder != null)
                bindings.Move(target.SurfaceHolder, mapFrame.ToMap(hit.Pose.position), hit.LevelId);
        }

        /// <summary>
        /// Only placed, non-wall objects with a model qualify. One already on a surface counts as
        /// adopted. Otherwise the level under the object is looked up: an existing holder is moved
        /// onto it, or a new holder is made and the object hangs from it.
        /// </summary>
        internal bool Adopt(ToolkitObject target)
        {
            if (target == null || !HasModel || !target.IsPlaced || target.IsOnWall)
                return false;
            if (target.HasSurface)
                return true;
            var mapPosition = mapFrame.ToMap(target.transform.position);
            var level = FindLevelUnder(mapPosition);
            if (level == null)
                return false;
            mapPosition.y = level.DrawnHeight;
            if (target.SurfaceHolder != null)
            {
                bindings.Move(target.SurfaceHolder, mapPosition, level.Id);
                target.StandOnHolder();
                return true;
            }
            target.HangFrom(bindings.Create(mapFrame.Root,
                new Pose(mapPosition, Quaternion.identity), level.Id));
            return true;
        }

        /// <summary>
        /// True only when the object's holder level has a depth slot in the view.
        /// </summary>
        internal bool CoversWithDepth(ToolkitObject target)
        {
            return view != null && target != null && target.HasSurface
                && view.HasDepthSlot(target.SurfaceHolder.LevelId);
        }

        /// <summary>
        /// Casts down from AdoptHeight above the point for 0.2 m and returns the level hit, or
        /// null.
        /// </summary>
        SurfaceLevel FindLevelUnder(Vector3 mapPosition)
        {
            var ray = new Ray(mapPosition + Vector3.up * AdoptHeight, Vector3.down);
            if (!map.Raycast(ray, 0.2f, out _, out var levelId))
                return null;
            return map.FindLevel(levelId);
        }

        /// <summary>
        /// Runs only once. The floor guess is the lowest large upward plane, or 1.2 m below the
        /// camera; a camera at y 1.5 without planes gives 0.3. Refreshing right after beginning
        /// gives the frame a valid pose at once.
        /// </summary>
        void EnsureFrame()
        {
            if (mapFrame.IsBegun)
                return;
            var guess = Vector3.zero;
            if (arCamera != null)
            {
                var floor = FindPlaneFloorHeight();
                guess = arCamera.transform.position;
                guess.y = float.IsNaN(floor) ? guess.y - FloorGuessBelowCamera : floor;
            }
            mapFrame.Begin(GetComponent<XROrigin>(), anchorManager, guess);
            mapFrame.Refresh(out _, out _);
        }

        /// <summary>
        /// Reads a frame when one is due, tracking is good and the camera is not turning fast,
        /// converts it into map space and adds it. Once 12 frames are in, or time runs out, the
        /// verdict is applied.
        /// </summary>
        void Verify()
        {
            var now = Time.unscaledTime;
            var verificationSource = source ?? verifySource;
            if (verificationSource != null && now >= nextVerifyFrame
                && isTracking() && mapFrame.IsTracking
                && turnSpeed <= MaxTurnDegreesPerSecond && verificationSource.TryReadFrame(verifyFrame))
            {
                nextVerifyFrame = now + IntegrateInterval;
                verifyFrame.Transform(mapFrame.WorldToMap);
                verifier.Add(verifyFrame);
            }
            if (verifier.Frames < VerifyFrames && now < verifyUntil)
                return;

            var verdict = verifier.Finish(out var downShift);
            // Verification is ended before the verdict is acted on, which also pauses integration
            // briefly.
            EndVerifying();
            if (verdict == ScanVerdict.Shifted)
            {
                // The map root height is corrected by the measured shift.
                mapFrame.AddHeightOffset(downShift);
                Log($"Scan check: the model was {downShift * 100f:0.0} cm off in height and was moved.");
            }
            else if (verdict == ScanVerdict.Moved)
            {
                Log("Scan check: the model does not match the room.");
                Notify(RoomScanText.ScanMoved);
            }
            else
                Log("Scan check: " + verdict);
        }

        /// <summary>
        /// Ends only a source started for verification, never the scan's own source. Taking the
        /// maximum keeps a longer pause that is already set.
        /// </summary>
        private void EndVerifying()
        {
            verifying = false;
            if (verifySource != null)
            {
                verifySource.End();
                verifySource = null;
            }
            pausedUntil = Mathf.Max(pausedUntil, Time.unscaledTime + JumpPauseSeconds);
        }

        private void OnFloorStateChanged(FloorState state)
        {
            if (state == FloorState.Trusted)
                AttachFloorAnchor();
        }

        /// <summary>Fixes the map to the largest tracked upward plane at the height of the found floor.</summary>
        private void AttachFloorAnchor()
        {
            if (planeManager == null || !mapFrame.IsBegun || map.Floor.Level == null)
                return;
            var wantedHeight = map.Floor.Height;
            ARPlane best = null;
            float bestArea = 0f;
            foreach (var plane in planeManager.trackables)
            {
                if (plane.subsumedBy != null || plane.alignment != PlaneAlignment.HorizontalUp
                    || plane.trackingState != TrackingState.Tracking)
                    continue;
                var height = mapFrame.ToMap(plane.transform.position).y;
                var area = plane.size.x * plane.size.y;
                if (Mathf.Abs(height - wantedHeight) <= 0.15f && area > bestArea)
                {
                    best = plane;
                    bestArea = area;
                }
            }
            if (best != null)
                mapFrame.TryAttachFloor(best);
        }

        /// <summary>
        /// The next reading is scheduled first. Hot ends the scan and returns false; warm notifies
        /// once per scan.
        /// </summary>
        private bool CheckTemperature(float now)
        {
            nextThermal = now + ThermalInterval;
            thermalStatus = readThermalStatus();
            pacing.NoteThermalStatus(thermalStatus);
            if (pacing.IsHot)
            {
                Log("Scan: the phone is hot (thermal status " + thermalStatus + "); the scan ends.");
                FinishScan();
                Notify(RoomScanText.PhoneHot);
                return false;
            }
            if (pacing.IsWarm && !warmSaid)
            {
                warmSaid = true;
                Notify(RoomScanText.PhoneWarm);
            }
            return true;
        }

        /// <summary>
        /// Ending the source through UseSource also drops the mapping-change subscription.
        /// </summary>
        private void StopScanning()
        {
            if (!IsScanning)
                return;
            UseSource(null);
            IsScanning = false;
            ScanningChanged?.Invoke(false);
        }

        /// <summary>
        /// Unsubscribes from the old source and ends it before switching. A precise source makes
        /// the map ask for plane priors to be confirmed, and the diagnostics interface is optional.
        /// </summary>
        private void UseSource(IScanFrameSource next)
        {
            if (watchedSource != null)
            {
                watchedSource.MappingChanged -= OnMappingChanged;
                watchedSource = null;
            }
            source?.End();
            source = next;
            if (source == null)
                return;
            map.PriorsNeedConfirmation = source.IsPrecise;
            watchedSource = source as IScanSourceDiagnostics;
            if (watchedSource != null)
                watchedSource.MappingChanged += OnMappingChanged;
            source.Begin();
        }

        /// <summary>
        /// Priors are only marked dirty here. Removed planes are passed to the map frame along with
        /// the plane that absorbed them, and floor anchoring is retried while the floor is trusted
        /// but not yet anchored.
        /// </summary>
        private void OnPlanesChanged(ARTrackablesChangedEventArgs<ARPlane> changes)
        {
            priorsDirty = true;
            foreach (var pair in changes.removed)
                mapFrame.OnPlaneRemoved(pair.Key, pair.Value != null ? pair.Value.subsumedBy : null);
            if (map.FloorState == FloorState.Trusted && !mapFrame.HasFloorAnchor && changes.updated.Count > 0)
                AttachFloorAnchor();
        }

        /// <summary>
        /// Only sets the flag; the restart happens in the next scanning Update.
        /// </summary>
        private void OnMappingChanged() => mappingChanged = true;

        /// <summary>When the depth image turns out to be the wrong way around, everything drawn from it is restarted.</summary>
        private void StartOverAfterMappingChange()
        {
            mappingChanged = false;
            ClearModel();
            UpdatePriors();
            Rebuild(true);
            Notify(RoomScanText.DepthRecalibrated);
        }

        private void ClearModel()
        {
            // Clears map, holders, model and view, and marks the model as absent; events and
            // progress are left to the caller.
            map.Clear();
            bindings.UnbindAll();
            model.Reset();
            view?.Clear();
            HasModel = false;
        }

        private void Integrate()
        {
            var now = Time.unscaledTime;
            // The next attempt is scheduled before any checks, so a skipped frame still waits a
            // full pacing interval.
            nextIntegrate = now + pacing.Interval;
            if (source == null || verifying || now < pausedUntil
                || !isTracking() || !mapFrame.IsTracking || turnSpeed > MaxTurnDegreesPerSecond || moveSpeed > MaxMetersPerSecond)
                return;
            if (!source.TryReadFrame(frame))
                return;
            // Depth strength is checked on every frame read, even ones then dropped as the same
            // view.
            CheckDepthStrength();
            if (!TakeFrame())
                return;
            // Residuals use the frame while still in world space, because they compare against
            // world floor heights.
            AddResiduals();
            frame.Transform(mapFrame.WorldToMap);
            if (IsTooFar(frame.Origin))
                return;

            var started = Stopwatch.GetTimestamp();
            using (IntegrateMarker.Auto())
                map.Integrate(frame);
            integrateMs = Smooth(integrateMs, started);
            // Planes may be hidden as soon as the first frame is integrated.
            UpdatePlaneSuppression();
        }

        /// <summary>
        /// Only horizontal distance counts; an origin at (8, 2, 7) gives 64 + 49 = 113, which is
        /// more than 100, so the frame is too far.
        /// </summary>
        bool IsTooFar(Vector3 mapPosition)
        {
            mapPosition.y = 0f;
            if (mapPosition.sqrMagnitude <= MaxMapDistance * MaxMapDistance)
                return false;
            if (!tooFarSaid)
            {
                tooFarSaid = true;
                Notify(RoomScanText.TooFar);
            }
            return true;
        }

        /// <summary>
        /// A frame that moved, or any of the first six, becomes the new key frame at full weight.
        /// An unmoved frame passes only after 0.5 s since the last one, at weight 0.5. A frame
        /// without a time gets the current time.
        /// </summary>
        private bool TakeFrame()
        {
            var time = Time.unscaledTime;
            var moved = map.FramesIntegrated < FirstFrames
                || Vector3.Distance(frame.Origin, keyPosition) >= KeyframeMeters
                || Quaternion.Angle(frame.Rotation, keyRotation) >= KeyframeDegrees;
            if (!moved && time - lastIntegrated < SameViewInterval)
                return false;

            if (moved)
            {
                keyPosition = frame.Origin;
                keyRotation = frame.Rotation;
            }
            else
                frame.Weight = SameViewWeight;
            if (frame.Time <= 0d)
                frame.Time = time;
            lastIntegrated = time;
            return true;
        }

        /// <summary>
        /// The dirty flag is cleared and the next update scheduled even when there is no plane
        /// manager.
        /// </summary>
        private void UpdatePriors()
        {
            priorsDirty = false;
            nextPriors = Time.unscaledTime + PriorInterval;
            if (planeManager == null)
                return;
            ArcorePlanePriors.Apply(planeManager, map, polygon, mapFrame.WorldToMap);
            if (detectWalls)
                ArcoreWallPriors.Apply(planeManager, map.Walls, wallOutline, mapFrame.WorldToMap);
        }

        /// <summary>
        /// The elapsed time given to the model is capped at 1 second; a rebuild 0.3 s after the
        /// last one passes 0.3, one after a 5 s gap passes 1. Weak obstacles decay before each
        /// rebuild.
        /// </summary>
        private void Rebuild(bool all)
        {
            var started = Stopwatch.GetTimestamp();
            var now = Time.unscaledTime;
            var seconds = lastRebuild > 0f ? Mathf.Min(now - lastRebuild, 1f) : RebuildInterval;
            lastRebuild = now;
            nextRebuild = now + RebuildInterval;
            map.Obstacles.DecayWeak();
            using (RebuildMarker.Auto())
                model.Rebuild(map, seconds, all, GetView());
            if (model.Waiting(map) > 0)
                nextRebuild = now + CatchUpInterval;
            view.SetGridFrame(mapFrame.Root, model.RoomYaw);
            // Holders follow height changes of their levels.
            bindings.FollowHeights(map);
            UpdateObstacles();
            // HasModel follows the drawn area and can turn false again.
            HasModel = model.SurfaceArea > 0f;
            UpdatePlaneSuppression();
            rebuildMs = Smooth(rebuildMs, started);
            RefreshDiagnostics();
            // FinishScan's rebuilds come after the source is released: the map keeps whether the
            // last source was precise.
            Progress = new RoomScanProgress(IsScanning, model.SurfaceCount, model.SurfaceArea, map.CheckedArea,
                source != null ? source.IsPrecise : map.PriorsNeedConfirmation, map.FloorState != FloorState.Unknown, obstacles.Count, walls.Count);
            ProgressChanged?.Invoke(Progress);
            // Only during a scan with a model does the pacing object decide whether to say that
            // the room looks complete.
            if (IsScanning && HasModel && pacing.LooksComplete(map.CheckedArea, now))
                Notify(RoomScanText.LooksComplete);
        }

        /// <summary>
        /// Change flags are taken before the lists are replaced; comparing counts also catches
        /// changes the model does not report. Obstacles and walls are converted from map to world
        /// space.
        /// </summary>
        private void UpdateObstacles()
        {
            var found = map.Volumes;
            var obstaclesChanged = model.ObstaclesChanged || found.Count != obstacles.Count;
            obstacles.Clear();
            for (var i = 0; i < found.Count; i++)
                obstacles.Add(found[i].At(mapFrame.ToWorld(found[i].Pose)));

            var segments = map.Walls.Segments;
            var wallsChanged = model.WallsChanged || segments.Count != walls.Count;
            walls.Clear();
            for (var i = 0; i < segments.Count; i++)
            {
                var wall = segments[i];
                // The segment's A end is converted at its bottom height and its B end at its top,
                // so the world segment keeps both heights.
                var a = mapFrame.ToWorld(new Vector3(wall.A.x, wall.Bottom, wall.A.y));
                var b = mapFrame.ToWorld(new Vector3(wall.B.x, wall.Top, wall.B.y));
                walls.Add(new WallSegment(new Vector2(a.x, a.z), new Vector2(b.x, b.z),
                    a.y, b.y, wall.Confidence, wall.FromPlane));
            }

            if (obstaclesChanged)
                ObstaclesChanged?.Invoke();
            if (wallsChanged)
                WallsChanged?.Invoke();
        }

        /// <summary>
        /// Frame time is at least 1 ms so the division stays finite. For example, 3 degrees in 0.02
        /// s is 150 degrees per second, above the 60 limit.
        /// </summary>
        private void TrackCameraSpeed()
        {
            if (arCamera == null)
                return;
            var camTransform = arCamera.transform;
            var seconds = Mathf.Max(Time.unscaledDeltaTime, 1e-3f);
            turnSpeed = Quaternion.Angle(lastRotation, camTransform.rotation) / seconds;
            moveSpeed = Vector3.Distance(lastPosition, camTransform.position) / seconds;
            lastRotation = camTransform.rotation;
            lastPosition = camTransform.position;
        }

        /// <summary>
        /// Runs only with a precise source that reports diagnostics, and only until the notice has
        /// been given. Looking down means forward.y below -sin 30°, which is -0.5. The first weak
        /// frame starts the streak, and the notice comes once it lasts 5 seconds.
        /// </summary>
        private void CheckDepthStrength()
        {
            if (weakDepthSaid || watchedSource == null || arCamera == null || !source.IsPrecise)
                return;
            if (arCamera.transform.forward.y >= -Mathf.Sin(LookingDownDegrees * Mathf.Deg2Rad)
                || watchedSource.ConfidentRatio >= WeakDepthShare)
            {
                weakDepthSince = -1f;
                return;
            }
            var now = Time.unscaledTime;
            if (weakDepthSince < 0f)
            {
                weakDepthSince = now;
                return;
            }
            if (now - weakDepthSince >= WeakDepthSeconds)
            {
                weakDepthSaid = true;
                Notify(RoomScanText.ShinyFloor);
            }
        }

        /// <summary>
        /// The precise source is preferred; null when neither is available.
        /// </summary>
        private IScanFrameSource PickSource()
        {
            if (preciseSource != null && preciseSource.IsAvailable)
                return preciseSource;
            return sparseSource != null && sparseSource.IsAvailable ? sparseSource : null;
        }

        /// <summary>Falls back to tracking points when the depth image is no longer available.</summary>
        private void SwitchToSparseIfNeeded()
        {
            if (source == null || !ReferenceEquals(source, preciseSource) || source.IsAvailable
                || sparseSource == null || ReferenceEquals(sparseSource, preciseSource) || !sparseSource.IsAvailable)
                return;
            var gaveUp = watchedSource != null && watchedSource.Mapping == MappingState.Unverifiable;
            UseSource(sparseSource);
            Notify(gaveUp ? RoomScanText.DepthUnusable
                          : RoomScanText.LessPrecise);
        }

        /// <summary>
        /// Sources are created once. Without a camera set, the XR origin's camera is used; without
        /// any camera, no sources are made.
        /// </summary>
        private void CreateSources()
        {
            if (preciseSource != null || sparseSource != null)
                return;
            if (arCamera == null)
            {
                var origin = GetComponent<XROrigin>();
                arCamera = origin != null ? origin.Camera : null;
            }
            if (arCamera == null)
            {
                Debug.LogWarning("[Gallator AR Toolkit] Room scan needs the AR camera.", this);
                return;
            }
            cameraManager = arCamera.GetComponent<ARCameraManager>();
            preciseSource = new DepthScanSource(arCamera.GetComponent<AROcclusionManager>(), cameraManager, GetComponent<ARRaycastManager>(), arCamera);
            sparseSource = new FeaturePointScanSource(GetComponent<XROrigin>(), arCamera);
        }

        /// <summary>
        /// The plane prefab's renderers supply the fill and outline materials of scanned surfaces.
        /// </summary>
        private void ReadPlaneMaterials()
        {
            var prefab = planeManager != null ? planeManager.planePrefab : null;
            if (prefab == null)
                return;
            var fillRenderer = prefab.GetComponent<MeshRenderer>();
            var outlineRenderer = prefab.GetComponent<LineRenderer>();
            fillMaterial = fillRenderer != null ? fillRenderer.sharedMaterial : null;
            outlineMaterial = outlineRenderer != null ? outlineRenderer.sharedMaterial : null;
        }

        /// <summary>
        /// Created on first use; it receives the stored visibility, grid size and occluder state,
        /// along with the current grid frame.
        /// </summary>
        private RoomSurfaceView GetView()
        {
            if (view == null)
            {
                EnsureFrame();
                view = new RoomSurfaceView(mapFrame.Root, fillMaterial, outlineMaterial, useOccluders ? GetOccluderMaterial() : null,
                    steadySurfaceDepth ? GetSurfaceDepthMaterial() : null);
                if (detectObstacles || detectWalls)
                    UseObstacleMaterials();
                view.SetGridCellSize(gridCellSize);
                view.SetVisible(visible);
                view.SetRealWorldParts(occludersEnabled);
                view.SetGridFrame(mapFrame.Root, model.RoomYaw);
            }
            return view;
        }

        /// <summary>
        /// Falls back to a created material only when the theme gave none; that material is owned.
        /// </summary>
        private Material GetOccluderMaterial()
        {
            if (occluderMaterial == null)
                occluderMaterial = ownedOccluderMaterial = CreateFallbackMaterial(
                    theme != null ? theme.OccluderShader : null, OccluderShaderName, RenderOrder.RoomOccluder);
            return occluderMaterial;
        }

        /// <summary>
        /// Fill and edge materials are created separately, when missing, with different render
        /// queues, alpha and _Cull values.
        /// </summary>
        private void UseObstacleMaterials()
        {
            if (obstacleMaterial == null)
                obstacleMaterial = ownedObstacleMaterial = CreateObstacleMaterial(RenderOrder.ObstacleFill, 0.18f, 2f);
            if (obstacleEdgeMaterial == null)
                obstacleEdgeMaterial = ownedObstacleEdgeMaterial = CreateObstacleMaterial(RenderOrder.ObstacleOutline, 0.9f, 0f);
            view.SetObstacleMaterials(obstacleMaterial, obstacleEdgeMaterial);
        }

        private Material CreateObstacleMaterial(int renderQueue, float alpha, float cull)
        {
            // Without a theme, a fixed accent color is used; alpha is applied on top.
            var material = CreateFallbackMaterial(theme != null ? theme.ObstacleShader : null, ObstacleShaderName, renderQueue);
            if (material != null)
            {
                var accent = theme != null ? theme.AccentColor : new Color(1f, 0.8f, 0f, 1f);
                material.SetColor("_BaseColor", new Color(accent.r, accent.g, accent.b, alpha));
                material.SetFloat("_Cull", cull);
            }
            return material;
        }

        private Material GetSurfaceDepthMaterial()
        {
            if (surfaceDepthMaterial == null)
                surfaceDepthMaterial = ownedSurfaceDepthMaterial = CreateFallbackMaterial(
                    theme != null ? theme.SurfaceDepthShader : null, SurfaceDepthShaderName, RenderOrder.SurfaceDepth);
            return surfaceDepthMaterial;
        }

        /// <summary>
        /// The theme shader is preferred over a lookup by name. A missing shader logs a warning in
        /// the editor and an error in a player, and null is returned.
        /// </summary>
        private Material CreateFallbackMaterial(Shader themeShader, string shaderName, int renderQueue)
        {
            var shader = themeShader != null ? themeShader : Shader.Find(shaderName);
            if (shader == null)
            {
                var message = "[Gallator AR Toolkit] Shader '" + shaderName + "' is missing, so scanned surfaces draw without it. Run Tools > Gallator AR Toolkit > Run Setup and build again.";
                if (Application.isEditor)
                    Debug.LogWarning(message, this);
                else
                    Debug.LogError(message, this);
                return null;
            }
            return new Material(shader) { name = shaderName + " (runtime)", renderQueue = renderQueue };
        }

        /// <summary>
        /// Tracked planes are hidden once a model exists. During a scan they are also hidden after
        /// the first frame, or at once with no source or a sparse source.
        /// </summary>
        private void UpdatePlaneSuppression()
        {
            if (planeSurfaces == null)
                return;

            var suppressScanPlanes = IsScanning && (map.FramesIntegrated > 0 || source == null || !source.IsPrecise);
            planeSurfaces.SetSuppressed(HasModel || suppressScanPlanes);
        }

        private void Notify(string message) => Notification?.Invoke(message);

        /// <summary>
        /// The first sample becomes the average directly; later samples are blended by
        /// TimingSmoothing.
        /// </summary>
        private static float Smooth(float average, long startedAt)
        {
            var elapsedMs = (Stopwatch.GetTimestamp() - startedAt) * 1000f / Stopwatch.Frequency;
            return average <= 0f ? elapsedMs : Mathf.Lerp(average, elapsedMs, TimingSmoothing);
        }

        /// <summary>
        /// World floor height comes from planes, else from the drawn floor; without either, the
        /// frame adds no residuals.
        /// </summary>
        private void AddResiduals()
        {
            var floor = FindPlaneFloorHeight();
            if (float.IsNaN(floor))
            {
                if (model.DrawnFloor.HasValue)
                    floor = mapFrame.ToWorldHeight(model.DrawnFloor.Value);
            }
            if (!float.IsNaN(floor))
                residuals.Add(frame, floor);
        }

        /// <summary>The height of the lowest large upward plane, in world height.</summary>
        float FindPlaneFloorHeight()
        {
            // NaN when no plane qualifies.
            var floor = float.NaN;
            if (planeManager == null)
                return floor;
            foreach (var plane in planeManager.trackables)
            {
                if (plane.subsumedBy != null || plane.alignment != PlaneAlignment.HorizontalUp
                    || plane.trackingState != TrackingState.Tracking)
                    continue;
                if (plane.size.x * plane.size.y < MinPlaneFloorArea)
                    continue;
                var height = plane.transform.position.y;
                if (float.IsNaN(floor) || height < floor)
                    floor = height;
            }
            return floor;
        }

        private void RefreshDiagnostics()
        {
            // Depth details are copied only when the precise source reports diagnostics.
            if (preciseSource is IScanSourceDiagnostics depth)
            {
                diagnostics.Mapping = depth.Mapping;
                diagnostics.DepthLagMs = depth.DepthLagMs;
                diagnostics.DepthWidth = depth.DepthWidth;
                diagnostics.DepthHeight = depth.DepthHeight;
                diagnostics.ConfidentRatio = depth.ConfidentRatio;
                diagnostics.CaptureMs = depth.CaptureMs;
            }
            else
            {
                diagnostics.Mapping = MappingState.Unverifiable;
                diagnostics.DepthLagMs = float.NaN;
            }
            var floor = map.Floor;
            diagnostics.IntegrateMs = integrateMs;
            diagnostics.RebuildMs = rebuildMs;
            diagnostics.CameraHeight = arCamera != null ? arCamera.transform.position.y : float.NaN;
            diagnostics.FloorHeight = model.DrawnFloor.HasValue ? mapFrame.ToWorldHeight(model.DrawnFloor.Value) : float.NaN;
            diagnostics.PlaneFloorHeight = FindPlaneFloorHeight();
            diagnostics.Floor = floor.State;
            diagnostics.FloorFromPlane = floor.FromPlane;
            diagnostics.LevelCount = map.Levels.Count;
            diagnostics.DepthSlotsUsed = view != null ? view.DepthSlotsUsed : 0;
            diagnostics.DepthSlots = RenderOrder.SurfaceDepthSlots;
            diagnostics.Reflections = map.Reflections;
            diagnostics.Implausible = map.Implausible;
            diagnostics.FramesIntegrated = map.FramesIntegrated;
            diagnostics.ThermalStatus = thermalStatus;
            var mode = cameraManager != null ? cameraManager.currentRenderingMode : XRCameraBackgroundRenderingMode.None;
            // The mode text is rebuilt only on the first report or when the mode changes.
            if (diagnostics.BackgroundMode == null || mode != reportedBackground)
            {
                reportedBackground = mode;
                diagnostics.BackgroundMode = mode.ToString();
            }
        }

        /// <summary>
        /// Writes the diagnostics line, one entry per level with world height, area, plane height
        /// and flags, then the residuals, which are cleared afterwards.
        /// </summary>
        private void ReportDiagnostics()
        {
            nextDiagnostics = Time.unscaledTime + DiagnosticsInterval;
            RefreshDiagnostics();
            Log("Scan: " + diagnostics.ToLine());

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            report.Clear();
            foreach (var level in map.Levels)
            {
                report.Append(report.Length > 0 ? " | " : string.Empty);
                report.Append(mapFrame.ToWorldHeight(level.Height).ToString("0.000", culture)).Append("m ");
                report.Append(level.ShownArea.ToString("0.00", culture)).Append("m2");
                if (level.PlaneHeight is float plane)
                    report.Append(" plane ").Append(mapFrame.ToWorldHeight(plane).ToString("0.000", culture));
                report.Append(level.IsFloor ? " floor" : string.Empty);
                report.Append(level.IsConfirmed ? string.Empty : " unconfirmed");
                report.Append(level.IsSuppressed ? " hidden(below floor)" : string.Empty);
                report.Append(level.IsGhost ? " hidden(reflection)" : string.Empty);
            }
            Log("Scan surfaces: " + (report.Length > 0 ? report.ToString() : "none"));
            Log("Scan floor depth error (mean±spread, points): " + residuals.ToLine());
            residuals.Clear();
        }

        private void Log(string message)
        {
            // Logged without a stack trace, with this component as context.
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, this, "[Gallator AR Toolkit] {0}", message);
        }
    }
}
