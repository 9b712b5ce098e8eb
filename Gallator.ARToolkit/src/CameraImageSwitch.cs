/*
 * Hides the live camera picture behind a solid sky color and brings it back, and pauses depth
 * occlusion while any caller asks for that. Hide records the camera and its clear settings, turns
 * off the AR background in AR mode or the feed image otherwise, and adds itself as an occlusion
 * pauser. Show undoes these steps and releases that pause. Pausers are kept in a set, so occlusion
 * stays paused until every distinct pauser has resumed. ApplyOcclusion decides again whenever the
 * set or the room scanning state changes, and Changed reports true after hiding and false after
 * showing.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Gallator.ARToolkit
{
    public sealed class CameraImageSwitch
    {
        private readonly ARToolkitManager manager;
        /// <summary>
        /// The camera the picture was hidden on; it is non-null exactly while hidden, and Show
        /// restores this camera even if the active camera has changed since.
        /// </summary>
        private Camera hiddenOn;
        private CameraClearFlags savedFlags;
        private Color savedColor;
        /// <summary>
        /// The pause state last applied to the occlusion manager, so ApplyOcclusion touches the
        /// manager only when that state changes.
        /// </summary>
        private bool occlusionPaused;
        /// <summary>
        /// Whether occlusion was on when the pause began; resuming turns it back on only in that
        /// case.
        /// </summary>
        private bool occlusionWasEnabled;
        /// <summary>
        /// Limits the "mode not known" warning to one log per instance.
        /// </summary>
        private bool warnedUndetermined;
        /// <summary>
        /// Each distinct object holding a pause; set semantics make a repeated pause or resume by
        /// the same object count once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<object> occlusionPausers = new();

        public Color SkyColor { get; private set; } = Color.black;

        internal CameraImageSwitch(ARToolkitManager toolkitManager)
        {
            manager = toolkitManager;
            if(manager != null && manager.RoomScanner != null)
            {
                // A running scan overrides the pause, so the decision must be made again when
                // scanning starts or stops.
                manager.RoomScanner.ScanningChanged += scanning => ApplyOcclusion();
            }
        }

        public bool IsHidden => hiddenOn != null;
        public bool IsOcclusionPaused => occlusionPausers.Count > 0;

        public event System.Action<bool> Changed;

        public void Hide(Color skyColor)
        {
            SkyColor = skyColor;
            // When already hidden, only the color changes, so the saved flags and color of the
            // visible state are not overwritten with the sky settings.
            if(hiddenOn != null)
            {
                hiddenOn.backgroundColor = skyColor;
                return;
            }
            var camera = manager != null ? manager.ActiveCamera : null;
            if(camera == null)
            {
                if(!warnedUndetermined)
                {
                    warnedUndetermined = true;
                    Debug.LogWarning("[Gallator AR Toolkit] The camera picture cannot be hidden before the mode is known.");
                }
                return;
            }
            if(manager.Mode == ToolkitMode.AR)
            {
                var background = camera.GetComponent<ARCameraBackground>();
                if(background != null && background.enabled)
                {
                    // Keeps the camera's projection matrix exactly as it was before the background
                    // component is turned off.
                    var projection = camera.projectionMatrix;
                    background.enabled = false;
                    camera.projectionMatrix = projection;
                }
            }
            else if(manager.CameraFeed != null)
            {
                manager.CameraFeed.SetImageHidden(true);
            }
            // Saved before overwriting so Show can restore the camera's own clear settings.
            savedFlags = camera.clearFlags;
            savedColor = camera.backgroundColor;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = skyColor;
            hiddenOn = camera;
            // This instance is the pause key; Show resumes with the same key and leaves other
            // callers' pauses in place.
            PauseOcclusion(this);
            Changed?.Invoke(true);
        }

        public void Show()
        {
            if(hiddenOn == null)
            {
                return;
            }
            var camera = hiddenOn;
            // Cleared before restoring, so IsHidden already reads false when Changed fires.
            hiddenOn = null;
            camera.clearFlags = savedFlags;
            camera.backgroundColor = savedColor;
            ResumeOcclusion(this);
            if(manager.Mode == ToolkitMode.AR)
            {
                var background = camera.GetComponent<ARCameraBackground>();
                if(background != null)
                {
                    // The background is turned on here whether or not Hide found it enabled.
                    background.enabled = true;
                }
            }
            else if(manager.CameraFeed != null)
            {
                manager.CameraFeed.SetImageHidden(false);
            }
            Changed?.Invoke(false);
        }

        public void Toggle(Color skyColor)
        {
            if(IsHidden)
            {
                Show();
                return;
            }
            Hide(skyColor);
        }

        /// <summary>
        /// A null caller is ignored, and a caller already in the set changes nothing.
        /// </summary>
        public void PauseOcclusion(object by)
        {
            if(by != null && occlusionPausers.Add(by))
            {
                ApplyOcclusion();
            }
        }

        public void ResumeOcclusion(object by)
        {
            if(by != null && occlusionPausers.Remove(by))
            {
                ApplyOcclusion();
            }
        }

        /// <summary>
        /// Pause holds only when at least one pauser exists and no room scan runs. Example: Hide
        /// during a scan gives pause false; when the scan ends, the ScanningChanged handler runs
        /// this again and pause becomes true.
        /// </summary>
        private void ApplyOcclusion()
        {
            if(manager == null)
            {
                return;
            }
            var scanner = manager.RoomScanner;
            var scanning = scanner != null && scanner.IsScanning;
            var pause = occlusionPausers.Count > 0 && !scanning;
            if(scanner != null)
            {
                // Scanner occluders are set on every call, while the occlusion manager below is
                // changed only when the pause state flips.
                scanner.SetOccludersEnabled(!pause);
            }
            var occlusion = manager.OcclusionManager;
            if(occlusion == null || pause == occlusionPaused)
            {
                return;
            }
            occlusionPaused = pause;
            if(pause)
            {
                occlusionWasEnabled = occlusion.enabled;
                occlusion.enabled = false;
                return;
            }
            if(occlusionWasEnabled)
            {
                occlusion.enabled = true;
                if(manager.Mode == ToolkitMode.AR && manager.isActiveAndEnabled)
                {
                    // In AR, the re-enabled manager is handed to
                    // RealWorldOcclusion.TurnOffIfUnsupported as a coroutine run by the manager.
                    // Unity coroutines need an active component, which explains the
                    // isActiveAndEnabled check.
                    manager.StartCoroutine(RealWorldOcclusion.TurnOffIfUnsupported(occlusion));
                }
            }
        }
    }
}
