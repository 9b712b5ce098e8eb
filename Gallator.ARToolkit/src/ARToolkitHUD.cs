using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// UI Toolkit overlay: status, mode buttons, camera switching and the
    /// selectable catalogue of placeable objects.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [RequireComponent(typeof(ScreenshotService))]
    public sealed class ARToolkitHUD : MonoBehaviour
    {
        public const string ActiveButtonClass = "active";

        /// <summary>How long a hint sign stays before it puts itself away.</summary>
        private const long ToastMilliseconds = 2500;

        [SerializeField] private ARToolkitManager manager;
        [SerializeField] private InteractionController interaction;

        private UIDocument document;
        private ScreenshotService screenshots;
        private HudView view;
        private EditPanel editPanel;
        private ScanPanel scanPanel;
        private IVisualElementScheduledItem toastHide;
        private readonly List<Button> placeableButtons = new List<Button>();
        private readonly ModuleHud modules = new ModuleHud();

        // Screen metrics behind the last safe-area application, so the
        // per-frame check below re-measures only when they actually changed.
        private Rect lastSafeArea;
        private Vector2Int lastScreenSize;

        /// <summary>
        /// Replaces the serialized references. Start checks both, so a HUD added from code needs
        /// this call before Start.
        /// </summary>
        internal void Initialize(ARToolkitManager toolkitManager, InteractionController interactionController)
        {
            manager = toolkitManager;
            interaction = interactionController;
        }

        /// <summary>The freely positioned panels modules add to this HUD.</summary>
        internal ModuleHud Modules => modules;

        private void Awake()
        {
            // Before anything enables a module in its own Awake.
            if (manager != null)
                manager.RegisterHud(this);
        }

        private void Start()
        {
            document = GetComponent<UIDocument>();
            screenshots = GetComponent<ScreenshotService>();

            // Disabling also stops Update. OnDestroy still runs, so it null-checks each reference
            // itself.
            if (manager == null || interaction == null)
            {
                Debug.LogError("[Gallator AR Toolkit] HUD is missing its manager or interaction controller.", this);
                enabled = false;
                return;
            }

            // TryBind has already logged the missing element. Null leaves the HUD disabled, so the
            // safe area is never applied either.
            view = HudView.TryBind(document.rootVisualElement);
            if (view == null)
            {
                enabled = false;
                return;
            }

            modules.Bind(view.Root);

            // A broken edit panel is logged but not fatal. editPanel stays null, and every later
            // use checks for that.
            try
            {
                editPanel = new EditPanel(view.Root, manager, interaction);
            }
            catch (System.InvalidOperationException exception)
            {
                Debug.LogError($"[Gallator AR Toolkit] {exception.Message}", this);
            }

            BindRoomScan();

            // Taps on the overlay must not reach the object behind it.
            UIPointerGuard.Register(document);

            WireButtons();
            BuildPlaceableButtons();

            // Handlers are attached only after view exists, because each of them writes to it.
            manager.StatusChanged += SetStatus;
            manager.ModeChanged += OnModeChanged;
            interaction.Notification += ShowToast;
            interaction.SelectionChanged += OnSelectionChanged;
            // The camera announces its state itself (blocked, reverted); the HUD
            // only displays it rather than restating it over the status line.
            if (manager.CameraFeed != null)
                manager.CameraFeed.Notification += ShowToast;
            // The events report only later changes, so the current status, mode and selection are
            // pushed through the same handlers once here.
            SetStatus(manager.Status);
            OnModeChanged(manager.Mode);
            OnSelectionChanged(interaction.Selected);

            // Re-measure the safe area whenever the overlay gets its real size.
            view.Root.RegisterCallback<GeometryChangedEvent>(_ => ApplySafeArea());
        }

        private void OnDestroy()
        {
            UIPointerGuard.Unregister(document);
            if (manager != null)
            {
                manager.StatusChanged -= SetStatus;
                manager.ModeChanged -= OnModeChanged;
                if (manager.CameraFeed != null)
                    manager.CameraFeed.Notification -= ShowToast;
            }
            if (interaction != null)
            {
                interaction.Notification -= ShowToast;
                interaction.SelectionChanged -= OnSelectionChanged;
            }

            // Removing a handler that was never added does nothing in C#, so this also holds when
            // BindRoomScan returned early.
            scanPanel?.Dispose();
            if (manager != null && manager.RoomScanner != null)
                manager.RoomScanner.Notification -= ShowToast;
        }

        private void Update()
        {
            // Split-screen, rotation and cutouts change the safe area without
            // raising a geometry event, so check the raw inputs once a frame.
            Vector2Int screenSize = new Vector2Int(Screen.width, Screen.height);
            // The first frame always differs from the zeroed fields, so the safe area is tried at
            // once.
            if (Screen.safeArea != lastSafeArea || screenSize != lastScreenSize)
                ApplySafeArea();

            // Values shown in the panel follow live scene changes (raising via
            // keyboard, planes arriving under an object, ...).
            if (editPanel != null && editPanel.IsVisible)
                editPanel.Refresh();
        }

        /// <summary>
        /// Scanner toasts are subscribed only once its panel exists. Without a panel the scanner
        /// stays silent in the HUD.
        /// </summary>
        private void BindRoomScan()
        {
            RoomScanner roomScanner = manager.RoomScanner;
            if (roomScanner == null)
                return;

            try
            {
                scanPanel = new ScanPanel(view.Root, roomScanner, ShowPlanesForScan, ShowsScanDiagnostics());
            }
            catch (System.InvalidOperationException exception)
            {
                Debug.LogError($"[Gallator AR Toolkit] {exception.Message}", this);
                return;
            }

            roomScanner.Notification += ShowToast;
        }

        private bool ShowsScanDiagnostics()
        {
            // && binds tighter than ||. Diagnostics show when the config asks for them, or in any
            // development build outside the editor, whatever the config says.
            return manager.Config != null && manager.Config.ShowScanDiagnostics
                   || Debug.isDebugBuild && !Application.isEditor;
        }

        /// <summary>
        /// Scanning is pointless with the surfaces hidden, so they are shown first.
        /// </summary>
        private void ShowPlanesForScan()
        {
            if (manager.PlanesVisible)
                return;
            manager.SetPlanesVisible(true);
            UpdatePlanesLabel();
        }

        private void WireButtons()
        {
            view.PlanesButton.clicked += TogglePlanes;
            view.CameraButton.clicked += () =>
            {
                if (manager.CameraFeed != null)
                    manager.CameraFeed.CycleCamera();
            };
            view.ClearButton.clicked += () =>
            {
                manager.ClearPlacedObjects();
                ShowToast("All placed objects removed.");
            };
            view.PhotoButton.clicked += () =>
            {
                // SetHudVisible is handed to the capture so it can switch the overlay. The toast
                // shows only the file name of the saved path.
                screenshots.Capture(
                    SetHudVisible,
                    path => ShowToast($"Photo saved: {System.IO.Path.GetFileName(path)}"),
                    _ => ShowToast("Could not save the photo."));
            };
            view.HelpButton.clicked += () => HudView.SetShown(view.HelpPanel, true);
            view.HelpClose.clicked += () => HudView.SetShown(view.HelpPanel, false);
        }

        private void BuildPlaceableButtons()
        {
            IReadOnlyList<PlaceableItem> items = manager.Config.Placeables;
            // An empty catalogue hides the whole bar.
            HudView.SetShown(view.Placeables, items.Count > 0);

            for (int index = 0; index < items.Count; index++)
            {
                PlaceableItem item = items[index];
                // Null entries get no button, but later buttons keep their catalogue index in name
                // and action.
                if (item == null)
                    continue;

                // The for-loop variable is a single shared variable. Without this copy every
                // button would call SelectPlaceable(items.Count).
                int captured = index;
                // Built by hand rather than from a template: the item count is a
                // project setting, not a fixed number of wired elements.
                Button button = new Button(() => SelectPlaceable(captured)) { name = "placeable-" + index };
                button.AddToClassList(HudView.PlaceableButtonClass);
                if (item.Icon != null)
                {
                    VisualElement icon = new VisualElement();
                    icon.AddToClassList("placeable-icon");
                    icon.style.backgroundImage = new StyleBackground(Background.FromSprite(item.Icon));
                    // Icon and label ignore the pointer, so a tap on them still reaches the
                    // button.
                    icon.pickingMode = PickingMode.Ignore;
                    button.Add(icon);
                }
                Label label = new Label(item.ResolvedName) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("placeable-label");
                button.Add(label);
                view.Placeables.Add(button);
                placeableButtons.Add(button);
            }

            // Brings the highlight in line with what the controller already had selected.
            SelectPlaceable(interaction.SelectedPlaceableIndex);
        }

        private void SelectPlaceable(int index)
        {
            interaction.SelectPlaceable(index);
            // The highlight follows the controller's index after the call, not the requested one,
            // and finds its button by the catalogue index in the name.
            for (int i = 0; i < placeableButtons.Count; i++)
                placeableButtons[i].EnableInClassList("selected", placeableButtons[i].name == "placeable-" + interaction.SelectedPlaceableIndex);
        }

        private void TogglePlanes()
        {
            manager.SetPlanesVisible(!manager.PlanesVisible);
            UpdatePlanesLabel();
        }

        private void UpdatePlanesLabel()
        {
            string surfaceName = manager.Mode == ToolkitMode.AR ? "Planes" : "Grid";
            view.PlanesButton.text = (manager.PlanesVisible ? "Hide " : "Show ") + surfaceName;
        }

        private void SetHudVisible(bool visible)
        {
            view.Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void SetStatus(string status)
        {
            if (view != null)
                view.Status.text = status;
        }

        /// <summary>
        /// Transient notifications (scan feedback, ...) appear as a toast instead
        /// of silently overwriting the status line.
        /// </summary>
        public void ShowToast(string message)
        {
            // Null or empty messages leave the current toast as it is.
            if (view == null || string.IsNullOrEmpty(message))
                return;

            view.Toast.text = message;
            view.Toast.AddToClassList(HudView.VisibleClass);

            // Cancels the older timer, so each new message gets the full 2500 ms instead of
            // vanishing when the previous one expires.
            toastHide?.Pause();
            toastHide = view.Toast.schedule.Execute(() => view.Toast.RemoveFromClassList(HudView.VisibleClass))
                .StartingIn(ToastMilliseconds);
        }

        /// <summary>Adds a button to the module panel.</summary>
        public Button AddModuleButton(string text, System.Action onClick)
            => modules.AddButton(text, onClick);

        /// <summary>For a whole module panel rather than one button.</summary>
        public void AddModuleElement(VisualElement element) => modules.Add(element);

        /// <summary>Removes a button the module created and has no further use for.</summary>
        public void RemoveModuleButton(VisualElement button) => modules.Remove(button);

        /// <summary>
        /// A live status line the owner keeps up to date itself.
        /// </summary>
        public void SetInfoLine(object owner, string text) => modules.SetInfoLine(owner, text);

        /// <summary>A short note the owner fades in and out itself.</summary>
        public void SetSubtitle(object owner, string text) => modules.SetSubtitle(owner, text);

        /// <summary>True once any module panel content has been created.</summary>
        public bool HasModuleParts => modules.HasParts;

        private void OnModeChanged(ToolkitMode mode)
        {
            // Plane visuals exist in both modes (grid floor in Desktop), so
            // the toggle applies in either mode.
            bool showsSurfaces = mode != ToolkitMode.Undetermined;
            // Only an undetermined mode has no surfaces to toggle.
            HudView.SetShown(view.PlanesButton, showsSurfaces);
            scanPanel?.SetAvailable(mode == ToolkitMode.AR);

            // The camera picker only exists where there is a feed to switch.
            WebcamBackground feed = manager.CameraFeed;
            bool webcamUsable = mode == ToolkitMode.Desktop && feed != null && feed.IsEnabledInConfig;
            HudView.SetShown(view.CameraButton, webcamUsable);

            UpdatePlanesLabel();
            view.HelpText.text = HelpTexts.For(mode, Application.isMobilePlatform);
        }

        private void OnSelectionChanged(ToolkitObject selected)
        {
            editPanel?.Show(selected);
        }

        /// <summary>
        /// Keeps the controls out of the phone's cutouts, gesture areas and rounded
        /// corners. Only applied once the panel has a real size, because panel
        /// coordinates are not screen pixels on 4K or HiDPI displays.
        /// </summary>
        private void ApplySafeArea()
        {
            // panel is null until the root is attached. view is null when binding failed.
            IPanel panel = view?.Root.panel;
            if (panel == null)
                return;

            Rect safeArea = Screen.safeArea;
            // Stored before the size check below, so a root without layout is not retried every
            // frame. Its GeometryChangedEvent calls back once it has a size.
            lastSafeArea = safeArea;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            // Screen y counts up from the bottom, panel y down from the top. On a 2400 px screen
            // with safeArea.yMax 2300, the top edge maps from screen y 100.
            float screenHeight = Screen.height;
            Vector2 topLeft = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(safeArea.xMin, screenHeight - safeArea.yMax));
            Vector2 bottomRight = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(safeArea.xMax, screenHeight - safeArea.yMin));
            Vector2 size = view.Root.layout.size;

            // The layout size is NaN before the first layout pass.
            if (float.IsNaN(size.x) || size.x <= 0f)
                return;

            IStyle style = view.SafeArea.style;
            style.paddingLeft = Mathf.Max(0f, topLeft.x);
            style.paddingTop = Mathf.Max(0f, topLeft.y);
            // Right and bottom insets are measured against the root's own size. A root 1080 wide
            // whose safe edge lands at 1040 gets 40 padding. Negative values, from a safe area
            // reaching past the panel, clamp to 0.
            style.paddingRight = Mathf.Max(0f, size.x - bottomRight.x);
            style.paddingBottom = Mathf.Max(0f, size.y - bottomRight.y);
        }
    }
}
