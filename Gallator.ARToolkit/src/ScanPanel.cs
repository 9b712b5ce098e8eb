/*
 * Connects the room-scan HUD to a RoomScanner. The constructor looks up the required elements and
 * throws if any is missing, takes the debug label and set-floor button as optional, subscribes to
 * the scanner's scanning and progress events, and syncs once to the current state. The scan panel
 * and diagnostics show only while the panel is available and a scan runs. Dispose removes the
 * scanner subscriptions.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// HUD wiring for the room scan. Panel and progress text are driven by <see cref="RoomScanner"/>.
    /// </summary>
    internal sealed class ScanPanel
    {
        public const string ScanningClass = "scanning";

        readonly RoomScanner scanner;
        readonly Button scanButton;
        readonly VisualElement panel;
        readonly Label progress;
        readonly Button setFloor;
        readonly Label debug;
        readonly Action beforeScan;
        readonly bool showDiagnostics;
        /// <summary>
        /// Starts false, so the panel and diagnostics stay hidden until SetAvailable(true). The
        /// scan button keeps its UXML visibility until then.
        /// </summary>
        bool available;
        /// <summary>
        /// Last text written to the debug label, used to skip rewriting the label when the
        /// diagnostics line has not changed.
        /// </summary>
        string debugText = string.Empty;

        public ScanPanel(VisualElement hudRoot, RoomScanner roomScanner, Action onScanStarting, bool diagnostics = false)
        {
            scanner = roomScanner;
            beforeScan = onScanStarting;
            showDiagnostics = diagnostics;
            scanButton = Require<Button>(hudRoot, "scan-button");
            panel = Require<VisualElement>(hudRoot, "scan-panel");
            progress = Require<Label>(hudRoot, "scan-progress");
            // Optional: looked up with Q rather than Require, so a HUD without it still works and
            // ShowDiagnostics returns early.
            debug = hudRoot.Q<Label>("scan-debug");

            setFloor = hudRoot.Q<Button>("scan-set-floor");
            if (setFloor != null)
            {
                setFloor.text = RoomScanText.SetFloorButton;
                setFloor.clicked += SetFloorAtScreenCenter;
            }

            scanButton.clicked += ToggleScan;
            Require<Button>(hudRoot, "scan-reset").clicked += () => scanner.ResetScan();

            scanner.ScanningChanged += OnScanningChanged;
            scanner.ProgressChanged += OnProgressChanged;

            // Initial sync, because the scanner may already be scanning when the panel is built.
            OnScanningChanged(scanner.IsScanning);
        }

        public void Dispose()
        {
            scanner.ScanningChanged -= OnScanningChanged;
            scanner.ProgressChanged -= OnProgressChanged;
        }

        public void SetAvailable(bool value)
        {
            available = value;
            HudView.SetShown(scanButton, value);
            // The panel needs both conditions. Turning availability on during a running scan shows
            // it at once.
            HudView.SetShown(panel, value && scanner.IsScanning);
            ShowDiagnostics();
        }

        void ToggleScan()
        {
            if (scanner.IsScanning)
                scanner.FinishScan();
            else
            {
                // The callback runs before StartScan, so the caller can prepare the scene before
                // the scan begins.
                beforeScan?.Invoke();
                scanner.StartScan();
            }
        }

        void OnScanningChanged(bool isScanning)
        {
            scanButton.text = RoomScanText.ButtonText(isScanning);
            scanButton.EnableInClassList(ScanningClass, isScanning);
            HudView.SetShown(panel, available && isScanning);
            // A change in scanning state also refreshes the progress text and diagnostics, which
            // depend on IsScanning.
            OnProgressChanged(scanner.Progress);
        }

        void OnProgressChanged(RoomScanProgress value)
        {
            progress.text = RoomScanText.Progress(value);
            ShowDiagnostics();
        }

        void SetFloorAtScreenCenter()
        {
            // Uses the screen centre in pixels. For example, a 1080 × 2400 screen gives (540,
            // 1200).
            scanner.SetFloorAt(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
        }

        // Hidden outside scans.
        void ShowDiagnostics()
        {
            if (debug == null)
                return;

            // Diagnostics need the flag from the constructor, availability and a running scan. If
            // any is missing, the label is hidden.
            bool shown = showDiagnostics && available && scanner.IsScanning;
            HudView.SetShown(debug, shown);
            if (!shown)
                return;

            string text = scanner.Diagnostics.ToLine();
            if (text != debugText)
            {
                debugText = text;
                debug.text = text;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException naming the element type and name, so a stale HUD file
        /// fails at construction rather than later.
        /// </summary>
        static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
            {
                throw new InvalidOperationException("ARToolkitHUD.uxml is missing " +
                                                    typeof(T).Name + " '" + name + "'. Re-import the toolkit package.");
            }
            return element;
        }
    }
}
