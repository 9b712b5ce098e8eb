using UnityEngine.XR.ARFoundation;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Pure decision logic for the toolkit mode, separated from ARSession.
    /// </summary>
    public static class PlatformModeResolver
    {
        /// <summary>
        /// True when the decision should wait for ARSession availability instead
        /// of using the first ARSessionState value.
        /// </summary>
        public static bool NeedsAvailabilityCheck(ModeOverride modeOverride, bool isMobileDevice)
        {
            // Overrides and non-mobile devices resolve without the session state, so only Auto on
            // a phone has to wait.
            return modeOverride == ModeOverride.Auto && isMobileDevice;
        }

        /// <summary>
        /// Overrides always win. In Auto, a device that is not mobile is Desktop.
        /// A phone resolves from the session state: None or Unsupported is
        /// Desktop, CheckingAvailability is still undetermined, anything else is AR.
        /// </summary>
        public static ToolkitMode Resolve(
            ModeOverride modeOverride,
            bool isMobileDevice,
            ARSessionState sessionState)
        {
            // Auto falls through to the checks below.
            switch (modeOverride)
            {
                case ModeOverride.ForceAR:
                    return ToolkitMode.AR;

                case ModeOverride.ForceDesktop:
                    return ToolkitMode.Desktop;
            }

            if (!isMobileDevice)
            {
                return ToolkitMode.Desktop;
            }

            // Every state not listed here, including NeedsInstall and Installing, counts as AR.
            switch (sessionState)
            {
                case ARSessionState.None:
                case ARSessionState.Unsupported:
                    return ToolkitMode.Desktop;

                case ARSessionState.CheckingAvailability:
                    return ToolkitMode.Undetermined;

                default:
                    return ToolkitMode.AR;
            }
        }

        /// <summary>
        /// True when a mobile device in Auto mode resolved to Desktop because AR
        /// is unavailable.
        /// </summary>
        public static bool IsFallback(
            ModeOverride modeOverride,
            bool isMobileDevice,
            ToolkitMode resolvedMode)
        {
            // ForceDesktop and non-mobile devices are never a fallback; this decides which desktop
            // status hint is shown.
            return modeOverride == ModeOverride.Auto && isMobileDevice && resolvedMode == ToolkitMode.Desktop;
        }
    }
}
