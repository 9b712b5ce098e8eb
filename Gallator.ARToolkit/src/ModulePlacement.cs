/*
 * Places a module's object in the world in one of two ways. At app start, a chosen start point is
 * set on the floor below the phone, turned to the phone's heading; with tap to place, the object
 * goes where the user taps a floor surface. OnModeReady picks the path for the mode. In AR, Place
 * parents the pose to an anchor holder made by the manager, and LateUpdate makes the object follow
 * that holder every frame. App-start placements made on the fallback floor are retried every half
 * second in Update until a measured floor appears. Children hidden in Awake are shown on the first
 * Place.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.XR.ARFoundation;

namespace Gallator.ARToolkit
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Module Placement")]
    public sealed class ModulePlacement : ToolkitModule, ITapHandler
    {
        /// <summary>
        /// Interval, in unscaled seconds, between floor retries for a fallback placement.
        /// </summary>
        private const float FloorRetrySeconds = 0.5f;

        [SerializeField] private PlacementMode placementMode;
        [SerializeField] [Min(0.3f)]
        [Tooltip("How high the phone is held above the floor (meters). Used until the real floor is found.")]
        private float phoneHeight = 1.5f;
        [SerializeField]
        [Tooltip("At App Start: this point comes to where the phone is, looking the way the phone looks. " +
                 "Empty: the object itself.")]
        private Transform startPoint;
        [SerializeField]
        [Tooltip("Tap To Place: the object turns its front (+Z, the blue arrow) to the user.")]
        private bool faceUser = true;
        [SerializeField]
        [Tooltip("A HUD button to put the object somewhere else.")]
        private bool showMoveButton = true;
        [SerializeField]
        [Tooltip("Hide the object's children until it is placed.")]
        private bool hideUntilPlaced = true;
        [SerializeField]
        [Tooltip("Name in messages ('Tap the floor to place ...'). Empty: the object name.")]
        private string displayName = string.Empty;

        private readonly List<GameObject> hiddenChildren = new();
        /// <summary>
        /// The start point's pose in this object's frame. It is captured once in Awake, so later
        /// changes to StartPoint are not picked up.
        /// </summary>
        private Pose startLocal = new Pose(Vector3.zero, Quaternion.identity);
        private GameObject holder;
        private bool followsHolder;
        /// <summary>
        /// The placed pose in the holder's local frame, so the object can follow the anchor.
        /// </summary>
        private Pose holderOffset;
        /// <summary>
        /// Placed pose without heightOffset, so changing the offset never builds up.
        /// </summary>
        private Pose placedPose;
        private bool waitingForTracking;
        private bool awaitingTap;
        private float nextFloorCheck;
        /// <summary>
        /// Added straight up on top of the placed pose, only when the pose is applied to the
        /// transform.
        /// </summary>
        private float heightOffset;
        private Button moveButton;

        public event System.Action<Pose> Placed;

        public PlacementMode PlacementMode { get => placementMode; set => placementMode = value; }
        public Transform StartPoint { get => startPoint; set => startPoint = value; }
        public bool IsPlaced { get; private set; }
        public Pose PlacedPose => placedPose;
        public bool IsAwaitingTap => awaitingTap;
        public FloorSource FloorSource { get; private set; } = FloorSource.Fallback;

        public float HeightOffset
        {
            get => heightOffset;
            set
            {
                heightOffset = value;
                // Applied at once when already placed; otherwise it takes effect on the next
                // Place.
                if(IsPlaced)
                {
                    ApplyPose(placedPose);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                if(!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName.Trim();
                }
                // Falls back to the GameObject name, which is not trimmed.
                return name;
            }
        }

        /// <summary>
        /// Taps are wanted only while a tap placement is pending.
        /// </summary>
        bool ITapHandler.WantsTap => awaitingTap;

        /// <summary>
        /// Only sets fields; startLocal and the hidden children are taken in Awake.
        /// </summary>
        internal void Configure(PlacementMode mode, Transform start, bool hideChildren)
        {
            placementMode = mode;
            startPoint = start;
            hideUntilPlaced = hideChildren;
        }

        private void Awake()
        {
            startLocal = ModulePlacementMath.Relative(transform, startPoint);
            // Only children active now are hidden and remembered, so children that were inactive
            // stay inactive after placement; nothing is hidden outside play mode.
            if(hideUntilPlaced && Application.isPlaying)
            {
                foreach(Transform child in transform)
                {
                    if(child.gameObject.activeSelf)
                    {
                        hiddenChildren.Add(child.gameObject);
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            // The move button appears in AR and for tap placement, so a desktop app-start
            // placement gets none.
            var atCameraLevel = mode == ToolkitMode.AR || placementMode == PlacementMode.TapToPlace;
            if(showMoveButton && atCameraLevel)
            {
                moveButton = AddHudButton(MoveText(), OnMoveClicked);
            }
            // Once placed, a later mode-ready call only adds the button and never places again.
            if(IsPlaced)
            {
                return;
            }
            if(placementMode == PlacementMode.TapToPlace)
            {
                BeginTapToPlace();
            }
            else if(mode == ToolkitMode.Desktop)
            {
                // On desktop, app-start placement keeps the object where it stands in the scene
                // and counts it as virtual ground.
                FloorSource = FloorSource.VirtualGround;
                Place(new Pose(transform.position, transform.rotation));
            }
            else
            {
                // In AR, placement waits until Update sees the session tracking.
                waitingForTracking = true;
            }
        }

        protected override void OnDisable()
        {
            // Drops any pending tap and the button reference, since the button belongs to the HUD.
            CancelTapToPlace();
            moveButton = null;
            base.OnDisable();
        }

        private void OnDestroy()
        {
            if(holder != null)
            {
                // The anchor holder belongs to this component and is destroyed with it.
                ObjectUtility.SafeDestroy(holder);
            }
        }

        private void Update()
        {
            if(Manager == null)
            {
                return;
            }
            if(waitingForTracking && IsTracking())
            {
                waitingForTracking = false;
                PlaceAtCamera();
            }
            // Retries apply only to app-start placements still on the fallback floor; tap
            // placements already come from a surface.
            if(IsPlaced && FloorSource == FloorSource.Fallback && placementMode == PlacementMode.AtAppStart &&
               Time.unscaledTime >= nextFloorCheck)
            {
                nextFloorCheck = Time.unscaledTime + FloorRetrySeconds;
                var found = FloorFinder.Find(Manager, phoneHeight);
                if(found.IsMeasured)
                {
                    FloorSource = found.Source;
                    // Keeps x, z and rotation and replaces only the height. Place then anchors
                    // again. Example: fallback at 0.1 and a scan floor at 0.0 move the object down
                    // 0.1.
                    Place(ModulePlacementMath.WithHeight(placedPose, found.Height));
                }
            }
        }

        private void LateUpdate()
        {
            if(!followsHolder)
            {
                return;
            }
            // If the holder was destroyed elsewhere, following stops and the object stays at its
            // last pose.
            if(holder == null)
            {
                followsHolder = false;
                return;
            }
            var holderPose = new Pose(holder.transform.position, holder.transform.rotation);
            // Rebuilt every frame, so anchor corrections move the object, and placedPose tracks
            // them.
            var pose = ModulePlacementMath.Follow(holderPose, holderOffset);
            placedPose = pose;
            ApplyPose(pose);
        }

        private void ApplyPose(Pose pose)
        {
            transform.SetPositionAndRotation(pose.position + Vector3.up * heightOffset, pose.rotation);
        }

        public void PlaceAtCamera()
        {
            // Nothing happens without a view camera.
            var camera = ViewCamera;
            if(camera == null)
            {
                return;
            }
            var floor = FloorFinder.Find(Manager, phoneHeight);
            FloorSource = floor.Source;
            // Resets the retry timer, so the next floor check is at least half a second away.
            nextFloorCheck = Time.unscaledTime + FloorRetrySeconds;
            var pose = ModulePlacementMath.AtAppStart(
                camera.transform.position, camera.transform.rotation, floor.Height, startLocal);
            Place(pose);
        }

        public void BeginTapToPlace()
        {
            // Registers for taps and shows the prompt both as the info line and as a toast.
            awaitingTap = true;
            if(Interaction != null)
            {
                Interaction.PushTapHandler(this);
            }
            var message = PlacementText.TapToPlace(DisplayName);
            SetInfoLine(message);
            Toast(message);
            RefreshMoveButton();
        }

        public void CancelTapToPlace()
        {
            // The guard keeps RemoveTapHandler from running when no tap is pending.
            if(!awaitingTap)
            {
                return;
            }
            awaitingTap = false;
            if(Interaction != null)
            {
                Interaction.RemoveTapHandler(this);
            }
            SetInfoLine(null);
            RefreshMoveButton();
        }

        public void Place(Pose worldPose, int levelId = -1)
        {
            // The old holder is kept until the new pose is applied. Afterwards it is destroyed,
            // unless the manager returned that same object.
            var oldHolder = holder;
            holder = null;
            followsHolder = false;
            if(Manager != null && Manager.Mode == ToolkitMode.AR)
            {
                // Only AR mode gets an anchor. When anchorHolder is null, the object stays in
                // world space and does not follow anything.
                Manager.CreatePlacementParent(worldPose, levelId, out var anchorHolder);
                if(anchorHolder != null)
                {
                    holder = anchorHolder;
                    holder.name = "Anchor - " + DisplayName;
                    // The offset comes from the holder's actual pose, which need not equal
                    // worldPose.
                    holderOffset = ModulePlacementMath.LocalOffset(
                        new Pose(holder.transform.position, holder.transform.rotation), worldPose);
                    followsHolder = true;
                }
            }
            ApplyPose(worldPose);
            if(oldHolder != null && oldHolder != holder)
            {
                ObjectUtility.SafeDestroy(oldHolder);
            }
            placedPose = worldPose;
            // Placed receives the pose without the height offset.
            IsPlaced = true;
            ShowChildren();
            Placed?.Invoke(worldPose);
        }

        void ITapHandler.OnTap(Vector2 screenPosition)
        {
            // The toast shows the surface's reason when one is given, otherwise the generic floor
            // prompt.
            if(!TryGetFloor(screenPosition, out var pose, out var levelId, out var refusal))
            {
                Toast(refusal ?? PlacementText.TapTheFloor);
                return;
            }
            var camera = ViewCamera;
            // Without a camera, a point one meter toward -Z is used, so turning toward the user
            // still has a direction.
            var cameraPosition = camera != null ? camera.transform.position : pose.position + Vector3.back;
            // A level id of 0 or more means the hit came from a scanned level, so the source is
            // Scan; otherwise Plane.
            FloorSource = Manager.Mode == ToolkitMode.Desktop
                ? FloorSource.VirtualGround
                : (levelId >= 0 ? FloorSource.Scan : FloorSource.Plane);
            // Cancelled before Place, so the button text goes back to the move label.
            CancelTapToPlace();
            var placed = ModulePlacementMath.TapToPlace(pose.position, cameraPosition, faceUser);
            Place(placed, levelId);
        }

        private bool TryGetFloor(Vector2 screenPosition, out Pose pose, out int levelId, out string refusal)
        {
            levelId = -1;
            refusal = null;
            if(Interaction != null)
            {
                // The interaction path supplies a level id and a refusal reason. The fallback to
                // ActiveSurface supplies neither, so in AR it is counted as Plane.
                return Interaction.TryGetSurface(screenPosition, out pose, out levelId, out refusal);
            }
            pose = default;
            var surface = Manager != null ? Manager.ActiveSurface : null;
            return surface != null && surface.TryGetPose(screenPosition, out pose);
        }

        private bool IsTracking()
        {
            // Desktop mode always counts as tracking.
            return Manager.Mode == ToolkitMode.Desktop || ARSession.state == ARSessionState.SessionTracking;
        }

        private void OnMoveClicked()
        {
            // The button acts in turn: it cancels a pending tap, starts tap placement, or places
            // the object again at the camera.
            if(awaitingTap)
            {
                CancelTapToPlace();
                return;
            }
            if(placementMode == PlacementMode.TapToPlace)
            {
                BeginTapToPlace();
                return;
            }
            PlaceAtCamera();
            Toast(PlacementText.MovedHere(DisplayName));
        }

        private void RefreshMoveButton()
        {
            if(moveButton != null)
            {
                moveButton.text = MoveText();
            }
        }

        private string MoveText()
        {
            if(awaitingTap)
            {
                return PlacementText.Cancel;
            }
            return PlacementText.MoveButton(DisplayName, placementMode);
        }

        private void ShowChildren()
        {
            // Destroyed children are skipped, and the list is cleared, so later Place calls do not
            // switch on children hidden elsewhere.
            foreach(var child in hiddenChildren)
            {
                if(child != null)
                {
                    child.SetActive(true);
                }
            }
            hiddenChildren.Clear();
        }
    }
}
