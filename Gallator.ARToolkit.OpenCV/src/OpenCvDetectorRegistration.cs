using UnityEngine;

namespace Gallator.ARToolkit.OpenCV
{
    /// <summary>
    /// Registers the OpenCV detector without the core referencing it: this
    /// method runs at subsystem registration and sets the
    /// <see cref="Gallator.ARToolkit.ImageTargetDetectors"/> factory. Anyone
    /// can point that factory at their own detector afterwards.
    /// </summary>
    internal static class OpenCvDetectorRegistration
    {
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the factory is set before
        /// any lookup; a later assignment replaces it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            ImageTargetDetectors.Factory = () => new OrbImageTargetDetector();
        }
    }
}
