using System;
using System.Collections;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The toolkit's single entry point. Owns the AR rig and the desktop rig,
    /// they are mutually exclusive, one of them is activated at start.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ARToolkitManager : MonoBehaviour
    {
        // How often status and progress (re)build strings.
        const float StatusRefreshSeconds = 0.25f;
        // How long the screen stays awake after the last user interaction.
        const float KeepAwakeSeconds = 180f;
        // A loss longer than this triggers a scan re-verification, short flickers do not.
        const float TrackingLossToVerify = 2f;

        [Header("Setup")]
        [SerializeField] ARToolkitConfig config;
        [SerializeField] ToolkitTheme theme;
        [Tooltip("Parent for placed objects. Optional.")]
        [SerializeField] Transform placedObjectsRoot;

        [Header("AR Rig")]
        [SerializeField] GameObject arSessionObject;
        [SerializeField] GameObject arOriginObject;
        [SerializeField] Camera arCamera;
        [SerializeField] ARPlacementSurface arSurface;
        [SerializeField] ARPlaneManager planeManager;

        [Header("Desktop Rig")]
        [SerializeField] GameObject desktopRigObject;
        [SerializeField] Camera desktopCamera;
        [SerializeField] DesktopPlacementSurface desktopSurface;
        [SerializeField, Tooltip("Found automatically under the Desktop rig when empty.")]
        VirtualGround desktopGround;
        [SerializeField, Tooltip("Found automatically under the Desktop rig when empty.")]
        WebcamBackground cameraFeed;

        ARPlaneSurfaces planeSurfaces;
        RoomScanner roomScanner;
        AROcclusionManager occlusionManager;
        ARToolkitHUD hud;
        InteractionController interaction;
        ContactDepthView contactDepth;
        bool contactDepthDirty;
        float nextStatusRefresh;
        float lastUserActivity;
        bool keepingAwake;
        /// <summary>
        /// A negative value means no tracking loss is pending. NoteTracking uses it to tell a fresh
        /// loss from a loss that is still going on.
        /// </summary>
        float trackingLostAt = -1f;
        bool scanAssetsReported;
        bool adoptObjects;

        /// <summary>Raised when the active surface changes.</summary>
        public event Action<ToolkitMode> ModeChanged;

        /// <summary>Raised when the status message text changes.</summary>
        public event Action<string> StatusChanged;

        /// <summary>The active placement surface, AR or Desktop.</summary>
        public ToolkitMode Mode { get; private set; }

        /// <summary>True when AR was requested but is not supported, desktop mode runs instead.</summary>
        public bool IsFallback { get; private set; }

        /// <summary>Whether the virtual ground and the detected plane fills are shown.</summary>
        public bool PlanesVisible { get; private set; }

        /// <summary>Status line, one of a fixed set of messages.</summary>
        public string Status { get; private set; } = string.Empty;

        /// <summary>The placed object registry, created on Awake.</summary>
        public PlacedObjectRegistry Registry { get; private set; }

        /// <summary>The core settings asset.</summary>
        public ARToolkitConfig Config => config;

        /// <summary>The theme asset in use, may be null.</summary>
        public ToolkitTheme Theme => theme;

        /// <summary>Optional parent for placed objects.</summary>
        public Transform PlacedObjectsRoot => placedObjectsRoot;

        /// <summary>The AR origin rig object.</summary>
        internal GameObject OriginObject => arOriginObject;

        /// <summary>The AR camera.</summary>
        internal Camera ARCamera => arCamera;

        /// <summary>The desktop camera.</summary>
        internal Camera DesktopCamera => desktopCamera;

        /// <summary>The desktop background, null until resolved.</summary>
        public WebcamBackground CameraFeed => cameraFeed;

        /// <summary>True when the camera feed owns the camera image.</summary>
        bool IsCameraFeedActive => Mode == ToolkitMode.Desktop && cameraFeed != null && cameraFeed.IsRunning;

        /// <summary>The room model behind the world, may be null.</summary>
        public RoomScanner RoomScanner => roomScanner;

        /// <summary>The HUD, looked up among the children on first use.</summary>
        public ARToolkitHUD Hud
        {
            get
            {
                // Unity's overloaded equality treats a destroyed HUD as null, so the lookup runs
                // again. Inactive children are searched too.
                if (hud == null)
                {
                    hud = GetComponentInChildren<ARToolkitHUD>(true);
                }
                return hud;
            }
        }

        /// <summary>The interaction controller on this object.</summary>
        public InteractionController Interaction
        {
            get
            {
                if (interaction == null)
                {
                    interaction = GetComponent<InteractionController>();
                }
                return interaction;
            }
        }

        /// <summary>The camera image switch.</summary>
        public CameraImageSwitch CameraImage { get; private set; }

        internal ARPlaneManager PlaneManager => planeManager;
        internal VirtualGround DesktopGround => desktopGround;
        internal AROcclusionManager OcclusionManager => occlusionManager;

        internal void RegisterHud(ARToolkitHUD value) => hud = value;

        /// <summary>The camera of the active surface, null when there is none.</summary>
        public Camera ActiveCamera
        {
            get
            {
                switch (Mode)
                {
                    case ToolkitMode.AR:
                        return arCamera;
                    case ToolkitMode.Desktop:
                        return desktopCamera;
                    default:
                        return null;
                }
            }
        }

        /// <summary>The placement raycast source of the active surface, null when there is none.</summary>
        public IPlacementSurface ActiveSurface
        {
            get
            {
                switch (Mode)
                {
                    case ToolkitMode.AR:
                        return arSurface;
                    case ToolkitMode.Desktop:
                        return desktopSurface;
                    default:
                        return null;
                }
            }
        }

        // AR only, horizontal planes, or surfaces once a room model exists.
        int PlaneCount
        {
            get
            {
                if (Mode != ToolkitMode.AR || planeManager == null)
                {
                    return 0;
                }
                // Once a room model exists, the count comes from the scanner's surfaces and no
                // longer from the raw plane trackables.
                return roomScanner != null && roomScanner.HasModel
                    ? roomScanner.Progress.SurfaceCount
                    : CountHorizontalPlanes();
            }
        }

        int CountHorizontalPlanes()
        {
            int count = 0;
            foreach (var plane in planeManager.trackables)
            {
                // Only horizontal planes are counted, so detected walls never add to the status
                // plane count.
                if (plane.alignment.IsHorizontal())
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>True while the scan is collecting surfaces, guards the scan actions.</summary>
        bool IsScanning => Mode == ToolkitMode.AR && roomScanner != null && roomScanner.IsScanning;

        void Awake()
        {
            // A missing config is replaced by a runtime instance, so every later step in Awake can
            // read config without null checks. The instance is not saved as an asset.
            if (config == null)
            {
                Debug.LogError("[Gallator AR Toolkit] No config assigned to ARToolkitManager. Using an empty config.", this);
                config = ScriptableObject.CreateInstance<ARToolkitConfig>();
            }

            LogConfigIssues();

            // The registry is sized from MaxPlacedObjects once. Changing the config later does not
            // resize it.
            Registry = new PlacedObjectRegistry(config.MaxPlacedObjects);
            Registry.Changed += OnPlacedObjectsChanged;
            // This has to run before EnsurePlaneSurfaces and EnsureRoomScanner, because both read
            // PlanesVisible.
            PlanesVisible = config.ShowPlanesOnStart;

            // This runs in Awake, before OnEnable, so a camera feed found under the rig here is
            // already assigned when OnEnable subscribes to it.
            FindDesktopParts();
            EnsureOriginSettings();
            EnsureAnchorManager();
            EnsurePlaneSurfaces();
            occlusionManager = RealWorldOcclusion.Configure(arCamera != null ? arCamera.gameObject : null, config.RealWorldOcclusion);
            EnsureRoomScanner();
            CameraImage = new CameraImageSwitch(this);

            // Both rigs start hidden, Start decides which one is revealed.
            SetActive(arSessionObject, false);
            // Hiding the rigs here keeps both of them inactive while Start waits on the
            // availability check.
            SetActive(arOriginObject, false);
            SetActive(desktopRigObject, false);
        }

        void OnEnable()
        {
            // ARSession.stateChanged is static and outlives this object. It is unsubscribed in
            // OnDisable so that no handler of a disabled or destroyed manager stays attached.
            ARSession.stateChanged += OnSessionStateChanged;
            if (cameraFeed != null)
            {
                cameraFeed.StateChanged += OnCameraFeedChanged;
            }
        }

        void OnDisable()
        {
            ARSession.stateChanged -= OnSessionStateChanged;
            // Disabling the manager hands the sleep timeout back to the system, so the device can
            // sleep again.
            SetKeepAwake(false);
            if (cameraFeed != null)
            {
                cameraFeed.StateChanged -= OnCameraFeedChanged;
            }
        }

        void FindDesktopParts()
        {
            if (desktopRigObject == null)
            {
                return;
            }
            if (desktopGround == null)
            {
                desktopGround = desktopRigObject.GetComponentInChildren<VirtualGround>(true);
            }
            if (cameraFeed == null)
            {
                cameraFeed = desktopRigObject.GetComponentInChildren<WebcamBackground>(true);
            }
        }

        // The camera offset of the origin rig is forced to 0, so the stage and the virtual ground sit on the floor.
        void EnsureOriginSettings()
        {
            var xrOrigin = arOriginObject != null ? arOriginObject.GetComponent<XROrigin>() : null;
            // The value is only written when it differs from 0, so the component is left untouched
            // when it is already set up.
            if (xrOrigin != null && xrOrigin.CameraYOffset != 0f)
            {
                xrOrigin.CameraYOffset = 0f;
            }

            // The camera background is rendered before opaque geometry.
            var cameraManager = arCamera != null ? arCamera.GetComponent<ARCameraManager>() : null;
            if (cameraManager != null && cameraManager.requestedBackgroundRenderingMode != CameraBackgroundRenderingMode.BeforeOpaques)
            {
                cameraManager.requestedBackgroundRenderingMode = CameraBackgroundRenderingMode.BeforeOpaques;
            }
        }

        void EnsureAnchorManager()
        {
            if (arOriginObject == null)
            {
                return;
            }
            // An anchor manager is only added to an origin that carries an XROrigin.
            if (arOriginObject.GetComponent<ARAnchorManager>() == null && arOriginObject.GetComponent<XROrigin>() != null)
            {
                arOriginObject.AddComponent<ARAnchorManager>();
            }
        }

        void EnsurePlaneSurfaces()
        {
            if (planeManager == null)
            {
                return;
            }
            planeSurfaces = planeManager.GetComponent<ARPlaneSurfaces>();
            if (planeSurfaces == null)
            {
                planeSurfaces = planeManager.gameObject.AddComponent<ARPlaneSurfaces>();
            }
            planeSurfaces.SetVisible(PlanesVisible);
            planeSurfaces.SetGridCellSize(config.GridCellSize);

            // Vertical detection is requested when walls are detected or when any placeable hangs
            // on a wall. Otherwise only floors and tables are detected.
            planeManager.requestedDetectionMode = config.DetectWalls || config.HasWallPlaceables
                ? PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical
                : PlaneDetectionMode.Horizontal;
        }

        void EnsureRoomScanner()
        {
            if (planeManager == null)
            {
                return;
            }
            roomScanner = planeManager.GetComponent<RoomScanner>();
            if (roomScanner == null)
            {
                roomScanner = planeManager.gameObject.AddComponent<RoomScanner>();
            }
            roomScanner.Initialize(arCamera, theme);
            roomScanner.GridCellSize = config.GridCellSize;
            roomScanner.DetectWalls = config.DetectWalls;
            roomScanner.SetVisible(PlanesVisible);
            // This subscription is removed in OnDestroy, not OnDisable, so scan changes are still
            // recorded while the manager is disabled.
            roomScanner.ScanningChanged += OnScanningChanged;
        }

        void OnDestroy()
        {
            if (roomScanner != null)
            {
                roomScanner.ScanningChanged -= OnScanningChanged;
            }
            if (Registry != null)
            {
                Registry.Changed -= OnPlacedObjectsChanged;
            }
            contactDepth?.Dispose();
            contactDepth = null;
        }

        void OnPlacedObjectsChanged() => contactDepthDirty = true;

        internal ContactDepthView ContactDepth => contactDepth;

        /// <summary>
        /// Rebuilds the contact depth view for the placed objects, or clears it when
        /// occlusion or the depth material is not available.
        /// </summary>
        void RefreshContactDepth()
        {
            // The flag is cleared first, so one call settles every registry change made before it,
            // even when the view is only cleared.
            contactDepthDirty = false;
            if (Mode != ToolkitMode.AR || occlusionManager == null || !occlusionManager.enabled
                || theme == null || theme.SurfaceDepthMaterial == null)
            {
                // If occlusion is off or unsupported, or the theme has no depth material, any
                // existing contact depth is dropped instead of rebuilt.
                contactDepth?.Clear();
                return;
            }
            // The view is created on first use and reuses the theme material from then on.
            contactDepth ??= new ContactDepthView(theme.SurfaceDepthMaterial);
            contactDepth.Refresh(Registry.Objects, IsCoveredByScan);
        }

        bool IsCoveredByScan(ToolkitObject placed)
        {
            // Wall hung objects always count as covered. Other objects count only where the
            // scanner reports depth coverage.
            return placed.IsOnWall || (roomScanner != null && roomScanner.CoversWithDepth(placed));
        }

        void OnScanningChanged(bool isScanning)
        {
            // When a scan ends, the placed objects are moved onto the room model on the next update.
            adoptObjects = !isScanning;
        }

        /// <summary>Swaps each placed object back onto the room model once a room exists.</summary>
        void AdoptPlacedObjects()
        {
            // The flag is cleared before the early return, so a missing room model does not retry
            // on every frame.
            adoptObjects = false;
            if (roomScanner == null || !roomScanner.HasModel || Registry == null)
            {
                return;
            }
            foreach (var placed in Registry.Objects)
            {
                roomScanner.Adopt(placed);
            }
        }

        void OnCameraFeedChanged()
        {
            // The live camera image shows through the ground, so the ground is told whether it is over the camera.
            if (desktopGround != null)
            {
                // cameraFeed is not null here, because this handler is only subscribed when the
                // feed exists.
                desktopGround.SetOverCamera(cameraFeed.IsRunning);
            }
            RefreshStatus();
        }

        IEnumerator Start()
        {
            // At this point Mode still holds its default, so the first status covers the time
            // before a mode is chosen.
            RefreshStatus();

            bool isMobile = Application.isMobilePlatform;
            ModeOverride modeOverride = config.ModeOverride;

            if (PlatformModeResolver.NeedsAvailabilityCheck(modeOverride, isMobile))
            {
                // The availability check is only awaited when the resolver needs it. The resolve
                // call below then reads ARSession.state.
                yield return ARSession.CheckAvailability();
            }

            ToolkitMode mode = PlatformModeResolver.Resolve(modeOverride, isMobile, ARSession.state);

            // An undecided mode falls back to desktop.
            if (mode == ToolkitMode.Undetermined)
            {
                mode = ToolkitMode.Desktop;
            }

            // Forcing AR on a non-mobile platform always re-checks availability, so the missing
            // provider warning reflects the current session state.
            if (mode == ToolkitMode.AR && !isMobile)
            {
                // Without an active AR provider the session reports Unsupported,
                // and a Force AR override has to say why AR mode will not show.
                yield return ARSession.CheckAvailability();
                if (ARSession.state == ARSessionState.Unsupported)
                {
                    Debug.LogWarning("[Gallator AR Toolkit] Mode is forced to AR but no AR provider is active. " +
                        "Enable XR Simulation under Project Settings > XR Plug-in Management (PC tab) or set the mode back to Auto.");
                }
            }
            // IsFallback is set before ApplyMode, because the mode log line and the status read
            // it.
            IsFallback = PlatformModeResolver.IsFallback(modeOverride, isMobile, mode);
            ApplyMode(mode);
        }

        void Update()
        {
            if (adoptObjects)
            {
                AdoptPlacedObjects();
            }
            // Once per frame at most, so many registry changes in one frame rebuild once.
            if (contactDepthDirty)
            {
                RefreshContactDepth();
            }
            if (Time.unscaledTime >= nextStatusRefresh)
            {
                // Unscaled time keeps the refresh running when timeScale is 0. At 0.25 s the
                // status is rebuilt four times per second.
                nextStatusRefresh = Time.unscaledTime + StatusRefreshSeconds;
                RefreshStatus();
                // The periodic rebuild also catches occlusion being switched off after start,
                // which does not mark the registry as changed.
                RefreshContactDepth();
                // The screen stays awake in AR while scanning, or for 180 s after the last
                // activity. For example, a tap at 10 s keeps it awake until about 190 s, checked
                // every 0.25 s.
                SetKeepAwake(Mode == ToolkitMode.AR && (IsScanning || Time.unscaledTime - lastUserActivity < KeepAwakeSeconds));
            }
        }

        /// <summary>Whether the screen is currently held awake, for the HUD note.</summary>
        internal bool KeepsScreenOn => keepingAwake;

        /// <summary>A tap keeps the screen awake during the active placement window.</summary>
        internal void NoteUserActivity() => lastUserActivity = Time.unscaledTime;

        void SetKeepAwake(bool value)
        {
            // Screen.sleepTimeout is only written when the wanted state changes.
            if (keepingAwake == value)
            {
                return;
            }
            keepingAwake = value;
            Screen.sleepTimeout = value ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;
        }

        void OnSessionStateChanged(ARSessionStateChangedEventArgs args)
        {
            if (Mode != ToolkitMode.AR)
            {
                return;
            }
            // A not tracking reason is appended only when the session is not tracking.
            string reason = args.state == ARSessionState.SessionTracking ? string.Empty : ", reason: " + ARSession.notTrackingReason;
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, this, "[Gallator AR Toolkit] AR session: {0}{1}", args.state, reason);
            NoteTracking(args.state == ARSessionState.SessionTracking, Time.unscaledTime);
        }

        /// <summary>
        /// Feeds the tracking state into the drift guard: a short flicker is ignored, but a loss
        /// that outlasts the window triggers a scan re-verification.
        /// </summary>
        internal void NoteTracking(bool isTracking, float now)
        {
            if (!isTracking)
            {
                // Repeated non-tracking states keep the first loss time, so the loss is measured
                // from its start.
                if (trackingLostAt < 0f)
                {
                    trackingLostAt = now;
                }
                return;
            }
            // Example: lost at 5.0 s, tracking again at 6.5 s gives 1.5 s, a flicker that is
            // ignored. Tracking again at 7.2 s gives 2.2 s, which re-verifies the scan. Tracking
            // with no pending loss gives 0.
            float lost = trackingLostAt >= 0f ? now - trackingLostAt : 0f;
            trackingLostAt = -1f;
            if (lost >= TrackingLossToVerify && roomScanner != null)
            {
                roomScanner.Reverify();
            }
        }

        /// <summary>Shows or hides the virtual floor and the detected plane fills.</summary>
        public void SetPlanesVisible(bool visible)
        {
            PlanesVisible = visible;
            if (desktopGround != null)
            {
                desktopGround.SetVisible(visible);
            }
            if (desktopSurface != null && desktopSurface.Wall != null)
            {
                desktopSurface.Wall.SetVisible(visible);
            }
            if (planeSurfaces != null)
            {
                planeSurfaces.SetVisible(visible);
            }
            if (roomScanner != null)
            {
                roomScanner.SetVisible(visible);
            }
        }

        /// <summary>Destroys every placed object and updates the status line.</summary>
        public void ClearPlacedObjects()
        {
            Registry.Clear();
            RefreshStatus();
        }

        /// <summary>
        /// Creates the parent for a placed object. In AR it is a holder at the
        /// pose, so the object stays aligned with the surface.
        /// </summary>
        public Transform CreatePlacementParent(Pose pose, out GameObject anchorHolder)
        {
            // -1 is passed as the level id when the caller gives none.
            return CreatePlacementParent(pose, -1, out anchorHolder);
        }

        internal Transform CreatePlacementParent(Pose pose, int levelId, out GameObject anchorHolder)
        {
            anchorHolder = null;
            // Outside AR, the object is parented to placedObjectsRoot and anchorHolder stays null.
            // When the root is not set, the result is null and the object sits at the scene root.
            if (Mode != ToolkitMode.AR || arOriginObject == null)
            {
                return placedObjectsRoot;
            }

            // Once the room model exists objects go into it. Before the first scan an anchor holds them.
            if (roomScanner != null && roomScanner.HasModel)
            {
                // Holders created by the room model move with it, so no separate anchor is added.
                anchorHolder = roomScanner.CreateContentHolder(pose, levelId).gameObject;
                return anchorHolder.transform;
            }

            anchorHolder = CreateAnchor(pose);
            return anchorHolder.transform;
        }

        /// <summary>
        /// Creates an anchored holder for a wall hung object, regardless of the room model.
        /// </summary>
        public Transform CreateWallPlacementParent(Pose pose, out GameObject anchorHolder)
        {
            anchorHolder = null;
            if (Mode != ToolkitMode.AR || arOriginObject == null)
            {
                return placedObjectsRoot;
            }
            anchorHolder = CreateAnchor(pose);
            return anchorHolder.transform;
        }

        GameObject CreateAnchor(Pose pose)
        {
            var xrOrigin = arOriginObject.GetComponent<XROrigin>();
            // The anchor goes under the trackables parent when there is one. Otherwise it goes
            // under the origin itself.
            Transform parent = xrOrigin != null && xrOrigin.TrackablesParent != null
                ? xrOrigin.TrackablesParent
                : arOriginObject.transform;

            var holder = new GameObject("Anchor");
            holder.transform.SetPositionAndRotation(pose.position, pose.rotation);
            // The pose is set in world space first. SetParent then keeps that world pose under the
            // new parent.
            holder.transform.SetParent(parent, true);
            // The anchor is added only after the final world pose is set.
            holder.AddComponent<ARAnchor>();
            return holder;
        }

        void ApplyMode(ToolkitMode mode)
        {
            Mode = mode;

            bool isAr = mode == ToolkitMode.AR;
            SetActive(arSessionObject, isAr);
            SetActive(arOriginObject, isAr);
            SetActive(desktopRigObject, !isAr);

            if (isAr)
            {
                // Entering AR counts as activity, so the screen stays awake from the start.
                lastUserActivity = Time.unscaledTime;
                CheckRoomScanAssets();
            }

            // Occlusion support is only known once the session runs, so it is switched off afterwards if unsupported.
            if (isAr && occlusionManager != null && occlusionManager.enabled)
            {
                StartCoroutine(RealWorldOcclusion.TurnOffIfUnsupported(occlusionManager));
            }

            if (desktopGround != null)
            {
                desktopGround.SetVisible(PlanesVisible);
            }

            // Only built when a placeable hangs on walls, otherwise it would be dead geometry
            if (!isAr && config.HasWallPlaceables && desktopSurface != null && desktopSurface.Wall == null)
            {
                var wallHolder = desktopRigObject != null ? desktopRigObject.transform : transform;
                // The wall sits at the ground's height, or at 0 when there is no ground.
                desktopSurface.SetWall(VirtualWall.Create(wallHolder, theme, desktopGround != null ? desktopGround.Height : 0f, 2f, 5f, 2.5f));
                desktopSurface.Wall.SetVisible(PlanesVisible);
            }

            Debug.Log($"[Gallator AR Toolkit] Running in {mode} mode{(IsFallback ? " (AR not supported on this device)" : string.Empty)}.");
            ModeChanged?.Invoke(mode);
            RefreshStatus();
        }

        void RefreshStatus()
        {
            string status = StatusMessageResolver.Resolve(new StatusContext(
                Mode,
                IsFallback,
                ARSession.state == ARSessionState.SessionTracking,
                PlaneCount,
                Registry != null ? Registry.Count : 0,
                config != null && config.Placeables.Count > 0,
                IsCameraFeedActive,
                IsScanning));

            if (status != Status)
            {
                Status = status;
                StatusChanged?.Invoke(status);
            }
        }

        // Once per session, a warning in the editor and an error in a device build
        void CheckRoomScanAssets()
        {
            // scanAssetsReported is only set once assets are found missing. With assets present,
            // the check is repeated on each AR entry, and it is cheap.
            if (scanAssetsReported || (theme != null && theme.HasRoomScanAssets))
            {
                return;
            }
            scanAssetsReported = true;

            // The editor gets a warning and a device build gets an error, both with the same setup
            // hint.
            if (Application.isEditor)
            {
                Debug.LogWarning("[Gallator AR Toolkit] The theme has no room scan materials. Run Tools > Gallator AR Toolkit > Run Setup and build again.", this);
            }
            else
            {
                Debug.LogError("[Gallator AR Toolkit] The theme has no room scan materials. Run Tools > Gallator AR Toolkit > Run Setup and build again.", this);
            }
        }

        void LogConfigIssues()
        {
            foreach (var issue in ConfigValidator.Validate(config))
            {
                string line = "[Gallator AR Toolkit] " + issue.Message;
                if (issue.Severity == IssueSeverity.Error)
                {
                    // Each issue is logged with the config asset as context, so selecting the log
                    // entry highlights that asset.
                    Debug.LogError(line, config);
                }
                else
                {
                    Debug.LogWarning(line, config);
                }
            }
        }

        static void SetActive(GameObject target, bool active)
        {
            // Null targets are skipped so an absent rig is allowed. SetActive is only called when
            // the state actually differs.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Sets every serialized reference at once, for the setup tool.
        /// </summary>
        internal void Initialize(ARToolkitConfig toolkitConfig, ToolkitTheme toolkitTheme, Transform placedRoot,
            GameObject session, GameObject origin, Camera originCamera, ARPlacementSurface originSurface, ARPlaneManager planes,
            GameObject desktopRig, Camera rigCamera, DesktopPlacementSurface rigSurface)
        {
            config = toolkitConfig;
            theme = toolkitTheme;
            placedObjectsRoot = placedRoot;
            arSessionObject = session;
            arOriginObject = origin;
            arCamera = originCamera;
            arSurface = originSurface;
            planeManager = planes;
            desktopRigObject = desktopRig;
            desktopCamera = rigCamera;
            desktopSurface = rigSurface;
        }

        internal void SetDesktopParts(VirtualGround ground, WebcamBackground feed)
        {
            // These two fields are not set by Initialize and need this separate call.
            desktopGround = ground;
            cameraFeed = feed;
        }

        internal void SetConfig(ARToolkitConfig toolkitConfig) => config = toolkitConfig;
        internal void SetTheme(ToolkitTheme toolkitTheme) => theme = toolkitTheme;
    }
}
