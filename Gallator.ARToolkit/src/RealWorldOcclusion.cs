using System.Collections;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Real-world occlusion: placed content is depth-tested against the
    /// camera's environment depth, so real objects in front of it hide it.
    /// On devices without depth support the component is turned off.
    /// </summary>
    public static class RealWorldOcclusion
    {
        /// <summary>
        /// Upper bound on waiting for a verdict. Unscaled time keeps it running when timeScale is
        /// 0.
        /// </summary>
        const float SupportCheckSeconds = 10f;

        /// <summary>
        /// Adds an AROcclusionManager next to the camera, or reuses the existing
        /// one, and requests the fastest environment depth mode with temporal
        /// smoothing, preferring environment occlusion.
        /// </summary>
        public static AROcclusionManager Configure(GameObject arCameraObject, bool enabled)
        {
            // Returns null, and adds nothing, when the object has no Camera.
            if (arCameraObject == null || arCameraObject.GetComponent<Camera>() == null)
            {
                return null;
            }

            AROcclusionManager manager = arCameraObject.GetComponent<AROcclusionManager>();
            if (manager == null)
            {
                manager = arCameraObject.AddComponent<AROcclusionManager>();
            }

            // These requests are written on every call, so they also replace settings on a reused
            // manager.
            manager.requestedEnvironmentDepthMode = EnvironmentDepthMode.Fastest;
            manager.environmentDepthTemporalSmoothingRequested = true;
            manager.requestedOcclusionPreferenceMode = OcclusionPreferenceMode.PreferEnvironmentOcclusion;
            // A disabled manager is still configured, so enabling it later uses these requests.
            manager.enabled = enabled;
            return manager;
        }

        /// <summary>
        /// Checks support for a few seconds and turns the component off when
        /// there is no depth data: the descriptor reports environment depth as
        /// Unsupported, or there is still no descriptor once the session is tracking.
        /// </summary>
        public static IEnumerator TurnOffIfUnsupported(AROcclusionManager manager)
        {
            // Runs only when the caller starts it as a coroutine; it checks once per frame.
            float giveUpAt = Time.unscaledTime + SupportCheckSeconds;

            // Stops early when the manager is destroyed or disabled by other code.
            while (manager != null && manager.enabled && Time.unscaledTime < giveUpAt)
            {
                XROcclusionSubsystemDescriptor descriptor = manager.descriptor;
                bool sessionTracking = ARSession.state == ARSessionState.SessionTracking;

                bool? unsupported = IsUnsupported(
                    descriptor != null,
                    descriptor != null ? descriptor.environmentDepthImageSupported : Supported.Unknown,
                    sessionTracking);

                // A null result means no verdict yet; the loop tries again next frame.
                if (unsupported.HasValue)
                {
                    if (unsupported.Value)
                    {
                        manager.enabled = false;
                        Debug.Log("[Gallator AR Toolkit] This phone has no ARCore Depth, " +
                                  "so real-world occlusion is off.");
                    }

                    // A Supported verdict also ends the check and leaves the component on.
                    yield break;
                }

                yield return null;
            }
            // Time is up without a verdict: leave the component as it is.
        }

        /// <summary>
        /// A missing descriptor counts as unsupported only once the session is
        /// tracking. An explicit Unsupported verdict is always trusted.
        /// Returns null while the question is still open.
        /// </summary>
        internal static bool? IsUnsupported(bool hasDescriptor, Supported environmentDepth, bool sessionTracking)
        {
            // Supported gives false and Unsupported gives true. Unknown gives true only with no
            // descriptor while tracking; otherwise null.
            switch (environmentDepth)
            {
                case Supported.Supported:
                    return false;

                case Supported.Unsupported:
                    return true;

                default:
                    // Before tracking, a missing descriptor is not taken as proof, so support
                    // reported later in startup is not lost.
                    return sessionTracking && !hasDescriptor ? (bool?)true : null;
            }
        }
    }
}
