using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A rectangular box of <see cref="size"/> meters: width (x), height (y) and length (z). With it:
    /// the AR/Virtual view switch, holding the View button to see the room for a moment, and the
    /// place where the desktop simulator's camera starts (<see cref="StartPoint"/>).
    ///
    /// The first switch to the Virtual view in AR warns that the room cannot be seen any more.
    /// </summary>
    [RequireComponent(typeof(ModulePlacement))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Design Space")]
    public sealed class DesignSpace : ToolkitModule
    {
        [SerializeField]
        [Tooltip("Where the phone starts, looking the way it looks.")]
        private DesignStartPoint startPoint;

        [SerializeField]
        [Tooltip("Shown in the Virtual view only: the room shell (floor, walls, ceiling). "
               + "Put things here that would hide the real room.")]
        private GameObject virtualOnly;

        [SerializeField]
        [Tooltip("Width (x), height (y) and length (z) of the designed space in meters. Drawn as a grid in the Scene view.")]
        private Vector3 size = new Vector3(8f, 3f, 6f);

        [SerializeField]
        [Tooltip("Shown instead of the camera picture in the Virtual view.")]
        private Color skyColor = new Color(0.62f, 0.78f, 0.93f);

        [SerializeField]
        private DesignView startView = DesignView.AR;

        [SerializeField]
        [Tooltip("A View button (AR / Virtual) on the HUD.")]
        private bool showViewButton = true;

        /// <summary>How long the View button must be held before the room shows.</summary>
        private const long PeekDelayMilliseconds = 350;

        private ModulePlacement placement;
        private Button viewButton;
        private IVisualElementScheduledItem peekStart;
        private DesktopCameraController walkingCamera;
        private bool warned;
        private bool pressing;
        private bool peeking;
        private bool suppressClick;

        /// <summary>Which of the two views is chosen.</summary>
        public DesignView View { get; private set; }

        /// <summary>The box as it is now: width x, height y, length z.</summary>
        public Vector3 Size => size;

        /// <summary>What the Virtual view shows instead of the camera picture.</summary>
        public Color SkyColor => skyColor;

        /// <summary>Where the desktop simulator's camera gets its position; null, and the design space itself is used.</summary>
        public DesignStartPoint StartPoint => startPoint;

        /// <summary>The room shell the Virtual view draws; null when the scene draws none.</summary>
        public GameObject VirtualOnly => virtualOnly;

        /// <summary>True while the View button is held in the Virtual view and the room shows.</summary>
        public bool IsPeeking => peeking;

        /// <summary>The placement this lives on.</summary>
        public ModulePlacement Placement => placement != null ? placement : (placement = GetComponent<ModulePlacement>());

        /// <summary>
        /// Raised on every SetView, even when the view stays the same.
        /// </summary>
        public event System.Action<DesignView> ViewChanged;

        /// <summary>Sets the box and its parts after creation.</summary>
        internal void Configure(Vector3 designSize, Color sky, DesignStartPoint start, GameObject virtualParts)
        {
            size = designSize;
            skyColor = sky;
            startPoint = start;
            virtualOnly = virtualParts;
        }

        private void Awake()
        {
            View = startView;
            // Subscribed in Awake, not OnEnable, so the shell follows placement even while the
            // module is disabled.
            Placement.Placed += OnPlaced;
        }

        private void OnDestroy()
        {
            if (placement != null) placement.Placed -= OnPlaced;
        }

        /// <summary>
        /// Adds the View button, puts the desktop camera at the start point and applies the view.
        /// </summary>
        protected override void OnModeReady(ToolkitMode mode)
        {
            if (showViewButton)
            {
                // Down and up are registered trickle-down so they run before the button's own
                // click handling.
                viewButton = AddHudButton(DesignText.ViewButton(View), OnViewClicked);
                // Holding the button shows the room; a tap switches the view.
                viewButton.RegisterCallback<PointerDownEvent>(_ => BeginPress(), TrickleDown.TrickleDown);
                viewButton.RegisterCallback<PointerUpEvent>(_ => EndPress(), TrickleDown.TrickleDown);
                // Losing pointer capture ends the press too, so a peek cannot outlast the gesture.
                viewButton.RegisterCallback<PointerCaptureOutEvent>(_ => EndPress(), TrickleDown.NoTrickleDown);
            }

            if (mode == ToolkitMode.Desktop)
            {
                EnterWalkMode();
            }
            ApplyView();
        }

        protected override void OnDisable()
        {
            // Ends a held peek and pauses its scheduled start before the button is removed.
            EndPress();
            // After EndPress the Virtual view has the picture hidden; showing it leaves the camera
            // visible once the module stops.
            if (Manager != null && Manager.CameraImage != null && View == DesignView.Virtual)
                Manager.CameraImage.Show();
            if (walkingCamera != null)
            {
                walkingCamera.ExitWalkMode();
                walkingCamera = null;
            }
            // base.OnDisable removes the button; dropping the reference keeps ApplyView off a
            // detached element.
            viewButton = null;
            base.OnDisable();
        }

        /// <summary>Switches between the real view and the virtual one.</summary>
        public void SetView(DesignView view)
        {
            View = view;
            // The warning shows once per instance, and only in AR, where the real room is what
            // gets hidden.
            if (view == DesignView.Virtual && !warned && IsAR)
            {
                warned = true;
                Toast(DesignText.VirtualWarning);
            }
            ApplyView();
            ViewChanged?.Invoke(view);
        }

        public void ToggleView()
        {
            SetView(View == DesignView.AR ? DesignView.Virtual : DesignView.AR);
        }

        /// <summary>
        /// Shows the camera picture again while in the Virtual view; has no effect in the AR view.
        /// </summary>
        public void SetPeeking(bool value)
        {
            // Peeking is forced off in the AR view.
            peeking = value && View == DesignView.Virtual;
            ApplyView();
        }

        private void OnPlaced(Pose pose)
        {
            ApplyView();
        }

        private void ApplyView()
        {
            bool virtualEnabled = View == DesignView.Virtual;
            // Before placement the shell is left as it is; OnPlaced applies the view once placed.
            if (virtualOnly != null && Placement.IsPlaced)
                virtualOnly.SetActive(virtualEnabled);

            // The camera picture is only touched after OnModeReady; the ApplyView call there
            // brings it in step.
            if (IsModeReady && Manager != null && Manager.CameraImage != null)
            {
                if (virtualEnabled && !peeking) Manager.CameraImage.Hide(skyColor);
                else Manager.CameraImage.Show();
            }
            if (viewButton != null)
            {
                viewButton.text = peeking
                    ? DesignText.Peeking
                    : DesignText.ViewButton(View);
                viewButton.EnableInClassList(ARToolkitHUD.ActiveButtonClass, virtualEnabled);
            }
        }

        /// <summary>
        /// Puts the desktop camera at the start point, looking the way it looks.
        /// </summary>
        private void EnterWalkMode()
        {
            var camera = ViewCamera;
            walkingCamera = camera != null ? camera.GetComponent<DesktopCameraController>() : null;
            if (walkingCamera == null) return;
            var start = startPoint != null ? startPoint.transform : transform;
            walkingCamera.EnterWalkMode(start.position, start.eulerAngles.y);
        }

        /// <summary>
        /// Releasing after a peek still fires the click; suppressClick swallows that one click so
        /// ending a peek does not flip the view.
        /// </summary>
        private void OnViewClicked()
        {
            if (suppressClick)
            {
                suppressClick = false;
                return;
            }
            ToggleView();
        }

        private void BeginPress()
        {
            pressing = true;
            // A fresh press drops a suppress left over from a peek whose click never came.
            suppressClick = false;
            if (View == DesignView.Virtual && viewButton != null)
            {
                // Pausing any pending item keeps two peek starts from running when a down arrives
                // without an up.
                peekStart?.Pause();
                // Example: held for 350 ms, StartPeek shows the room; released sooner, the item is
                // paused and the click toggles the view.
                peekStart = viewButton.schedule.Execute(StartPeek).StartingIn(PeekDelayMilliseconds);
            }
        }

        private void StartPeek()
        {
            // The scheduled item can still fire after release; this keeps it from starting a peek.
            if (!pressing) return;
            suppressClick = true;
            SetPeeking(true);
        }

        private void EndPress()
        {
            pressing = false;
            peekStart?.Pause();
            peekStart = null;
            if (peeking) SetPeeking(false);
        }
    }

    /// <summary>The two looks the design toolkit can show.</summary>
    public enum DesignView { AR, Virtual }
}
