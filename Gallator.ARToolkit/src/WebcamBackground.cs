using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A live webcam feed behind the stage, drawn on a quad that is a child of
    /// the view camera and re-fitted to the view every frame.
    /// </summary>
    public sealed class WebcamBackground : MonoBehaviour
    {
        // The feed is drawn a short way inside the far clip plane, so nothing in
        // the scene can be behind the image.
        const float FarPlaneFraction = 0.9f;
        const int RequestedWidth = 1280;
        const int RequestedHeight = 720;
        const int RequestedFps = 30;
        const float PermissionTimeoutSeconds = 20f;
        const float StartTimeoutSeconds = 4f;
        /// <summary>
        /// Below this size the texture has not delivered real frames yet, so its width and height
        /// are not the camera's.
        /// </summary>
        const int MinimumValidSize = 32;

        [SerializeField] Camera viewCamera;
        [SerializeField] ARToolkitManager manager;

        /// <summary>
        /// Stays empty until the first scan. CycleCamera uses that to decide whether to scan again.
        /// </summary>
        WebCamDevice[] devices = Array.Empty<WebCamDevice>();
        int currentIndex = -1;
        WebCamTexture webcam;
        Transform quad;
        Material material;
        bool busy;
        bool imageHidden;

        /// <summary>User-facing status lines ("Camera: ..." / "No camera found.").</summary>
        public event Action<string> Notification;
        public event Action StateChanged;

        public bool IsRunning =>
            webcam != null && webcam.isPlaying && webcam.width >= MinimumValidSize;

        /// <summary>Whether the configuration turns the feed on at all.</summary>
        public bool IsEnabledInConfig =>
            manager != null && manager.Config != null && manager.Config.UseDeviceCamera;

        /// <summary>The live camera texture, or <c>null</c> while no camera is running.</summary>
        public WebCamTexture Texture => IsRunning ? webcam : null;

        /// <summary>Whether the image overlay is hidden while the feed keeps running.</summary>
        public bool IsImageHidden => imageHidden;

        /// <summary>
        /// Hides or shows the camera image without stopping the feed.
        /// The video quad is a child of the view camera, so deactivating it only
        /// stops drawing the camera picture.
        /// </summary>
        public void SetImageHidden(bool hidden)
        {
            imageHidden = hidden;
            // The quad is only shown while the feed runs. Unhiding before a camera starts shows
            // nothing until Open activates the quad.
            if (quad != null) quad.gameObject.SetActive(!hidden && IsRunning);
        }

        /// <summary>
        /// Whether the video is mirrored along its own vertical axis.
        /// </summary>
        public bool IsFlippedVertically =>
            webcam != null && webcam.videoVerticallyMirrored;

        /// <summary>
        /// Where the camera stands relative to the displayed feed.
        ///
        /// Only defined when the video stream is not rotated by a quarter turn.
        /// </summary>
        public bool TryGetIntrinsics(out CameraIntrinsics intrinsics)
        {
            intrinsics = default;
            // A rotation of 90 or 270 degrees swaps the image axes, which this calculation does
            // not handle.
            if (!IsRunning || quad == null || webcam.videoRotationAngle % 180 != 0)
            {
                return false;
            }

            // Only the size of the scale matters here, so its sign is dropped. A zero scale means
            // no layout has been applied yet.
            var quadHeight = Mathf.Abs(quad.localScale.y);
            if (quadHeight <= 0f) return false;

            intrinsics = CameraIntrinsics.FromDisplayedImage(
                webcam.width, webcam.height,
                quad.localPosition.z, quadHeight);
            return true;
        }

        /// <summary>
        /// Called by the toolkit right after this component is added, handing it
        /// the camera and the manager it works with.
        /// </summary>
        internal void Initialize(Camera camera, ARToolkitManager toolkitManager)
        {
            viewCamera = camera;
            manager = toolkitManager;
        }

        void Start()
        {
            if (IsEnabledInConfig && viewCamera != null)
            {
                StartCoroutine(StartPreferredCamera());
            }
        }

        void LateUpdate()
        {
            // The quad is re-fitted from the live dimensions, which also carry
            // the rotation angle that decides which of them is the long side.
            if (webcam == null || quad == null || webcam.width < MinimumValidSize) return;

            // With a far plane of 1000 the feed sits at 900 units. The view extent there is twice
            // that distance times the tangent of half the field of view.
            var distance = viewCamera.farClipPlane * FarPlaneFraction;
            var fovTangent = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var placement = CameraFeedLayout.Compute(
                viewHeight: 2f * distance * fovTangent,
                viewAspect: viewCamera.aspect,
                textureWidth: webcam.width,
                textureHeight: webcam.height,
                rotationAngle: webcam.videoRotationAngle,
                verticallyMirrored: webcam.videoVerticallyMirrored);

            // A quad only exists after Open has created the material, so material is not null
            // here.
            quad.localPosition = new Vector3(0f, 0f, distance);
            quad.localRotation = Quaternion.Euler(0f, 0f, placement.RotationDegrees);
            quad.localScale = placement.Scale;

            // A vertical flip is applied through the texture coordinates: a
            // reflection in V around 0.5.
            material.mainTextureScale = new Vector2(1f, placement.FlipVertical ? -1f : 1f);
            // With a scale of -1 and an offset of 1, a coordinate v becomes 1 − v, so 0.25 reads
            // from 0.75.
            material.mainTextureOffset = new Vector2(0f, placement.FlipVertical ? 1f : 0f);
        }

        void OnDestroy()
        {
            StopCamera();
            if (quad != null) ObjectUtility.SafeDestroy(quad.gameObject);
            ObjectUtility.SafeDestroy(material);
        }

        /// <summary>Steps to the next camera.</summary>
        public void CycleCamera()
        {
            // Only one camera switch runs at a time. A request that arrives while a start is in
            // progress is dropped.
            if (busy) return;
            // An empty list means no scan has run, or the scan found nothing, so permission and
            // devices are checked again.
            if (devices.Length == 0)
            {
                StartCoroutine(StartPreferredCamera());
                return;
            }
            StartCoroutine(Open(CameraDeviceSelector.Next(currentIndex, devices.Length)));
        }

        IEnumerator StartPreferredCamera()
        {
            busy = true;
            // Permission is only requested when it is not already granted. It is read again
            // afterwards because the request can be refused.
            yield return RequestPermission();

            if (!HasPermission())
            {
                busy = false;
                Notify("Camera permission was denied. Allow camera access in the device settings.");
                yield break;
            }

            devices = WebCamTexture.devices;
            Debug.Log("[Gallator AR Toolkit] Cameras found: " +
                (devices.Length == 0 ? "none" : string.Join(", ", devices.Select(d => d.name))));

            var picked = CameraDeviceSelector.Pick(
                devices.Select(d => new CameraDeviceInfo(d.name, d.isFrontFacing)).ToArray(),
                manager.Config.PreferredCameraName,
                preferBackFacing: Application.isMobilePlatform);
            // Cleared before Open, which sets it again for its own duration.
            busy = false;

            if (picked < 0) { Notify("No camera found. Showing the virtual scene only."); yield break; }
            yield return Open(picked);
        }

        IEnumerator Open(int index)
        {
            busy = true;
            // Only one WebCamTexture is open at a time, so the previous one is stopped and
            // destroyed before a new one is made.
            StopCamera();
            // Recorded even when negative, so the next CycleCamera steps on from the off state.
            currentIndex = index;
            if (index < 0)
            {
                busy = false;
                Notify("Camera off.");
                StateChanged?.Invoke();
                yield break;
            }

            var imageMaterial = manager.Theme != null ? manager.Theme.ImageTargetMaterial : null;
            if (imageMaterial == null)
            {
                busy = false;
                Debug.LogWarning("[Gallator AR Toolkit] The theme has no image target material; cannot show the camera.", this);
                yield break;
            }

            var deviceName = devices[index].name;
            try
            {
                webcam = new WebCamTexture(deviceName, RequestedWidth, RequestedHeight, RequestedFps);
                webcam.Play();
                // The material is made once and kept across camera switches. Only its texture is
                // replaced.
                if (material == null)
                {
                    material = new Material(imageMaterial);
                    material.SetFloat("_Cull", (float)CullMode.Off);
                }
                material.mainTexture = webcam;
                EnsureQuad();
            }
            catch (Exception ex)
            {
                // Never let one camera failure abort the whole scene.
                Debug.LogWarning($"[Gallator AR Toolkit] Could not start camera '{deviceName}': {ex.Message}", this);
                // webcam is null after this, so the wait below ends at once and the start is
                // reported as failed.
                StopCamera();
            }

            // Real time is used, so a paused or scaled game clock cannot stretch the four-second
            // wait.
            var timeout = Time.realtimeSinceStartup + StartTimeoutSeconds;
            while (webcam != null && webcam.width < MinimumValidSize && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }

            busy = false;
            if (IsRunning)
            {
                // The quad appears only once frames are valid, and stays hidden if SetImageHidden
                // asked for that.
                quad.gameObject.SetActive(!imageHidden);
                Debug.Log($"[Gallator AR Toolkit] Camera image {webcam.width}x{webcam.height}, " +
                          $"rotation {webcam.videoRotationAngle}, mirrored {webcam.videoVerticallyMirrored}.");
                Notify("Camera: " + deviceName);
            }
            else
            {
                StopCamera();
                Notify($"Camera '{deviceName}' did not start. Is another app using it?");
            }
            StateChanged?.Invoke();
        }

        void StopCamera()
        {
            if (webcam != null)
            {
                webcam.Stop();
                ObjectUtility.SafeDestroy(webcam);
                webcam = null;
            }
            if (quad != null) quad.gameObject.SetActive(false);
        }

        void EnsureQuad()
        {
            if (quad != null) return;

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Camera Image";
            // A collider here would put the feed in the path of physics raycasts.
            ObjectUtility.SafeDestroy(go.GetComponent<Collider>());

            // Parented to the camera so the feed needs no world-space placement
            // of its own: it always fills exactly the same part of the view.
            go.transform.SetParent(viewCamera.transform, false);
            // Zero until LateUpdate fits it, which TryGetIntrinsics reads as no layout yet.
            go.transform.localScale = Vector3.zero;

            var rend = go.GetComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Starts inactive; Open activates it once the feed is running.
            go.SetActive(false);
            quad = go.transform;
        }

        /// <summary>
        /// Lets other components report through the same log and Notification event.
        /// </summary>
        internal void Announce(string message)
        {
            Notify(message);
        }

        void Notify(string message)
        {
            Debug.Log("[Gallator AR Toolkit] " + message);
            Notification?.Invoke(message);
        }

        static IEnumerator RequestPermission()
        {
            if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
            {
                yield return Application.RequestUserAuthorization(UserAuthorization.WebCam);
            }
        }

        static bool HasPermission() =>
            Application.HasUserAuthorization(UserAuthorization.WebCam);
    }
}
