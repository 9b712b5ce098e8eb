using System.Collections.Generic;

namespace Gallator.ARToolkit
{
    /// <summary>A device camera as reported by the operating system.</summary>
    public readonly struct CameraDeviceInfo
    {
        public CameraDeviceInfo(string name, bool isFrontFacing)
        {
            Name = name ?? string.Empty;
            IsFrontFacing = isFrontFacing;
        }

        public string Name { get; }
        public bool IsFrontFacing { get; }
    }

    /// <summary>
    /// Picks the camera to show when real AR is not available (Editor, PC, phone
    /// without ARCore): exact name first, then a rear-facing camera, then the
    /// first one. Pure, so the rules are unit-testable.
    /// </summary>
    public static class CameraDeviceSelector
    {
        /// <returns>Index into <paramref name="devices"/>, or -1 when there are none.</returns>
        public static int Pick(IReadOnlyList<CameraDeviceInfo> devices, string preferredName, bool preferBackFacing)
        {
            if (devices == null || devices.Count == 0) return -1;

            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                // Trimmed so a name typed with stray spaces still matches. The comparison also
                // ignores case.
                string wanted = preferredName.Trim();
                for (int i = 0; i < devices.Count; i++)
                    if (string.Equals(devices[i].Name, wanted, System.StringComparison.OrdinalIgnoreCase))
                        return i;
            }

            if (preferBackFacing)
                for (int i = 0; i < devices.Count; i++)
                    if (!devices[i].IsFrontFacing) return i;

            // Reached with no name match and either no rear camera or no rear preference, so any
            // non-empty list yields a camera.
            return 0;
        }

        /// <summary>The next index to try after <paramref name="current"/>, or -1 to give up.</summary>
        public static int Next(int current, int count)
        {
            if (count <= 0) return -1;
            // A negative index starts the search at the first device.
            if (current < 0) return 0;
            // No wrap-around: with count 3 the sequence is 0, 1, 2, then -1, so callers stop after
            // trying each device once.
            return current + 1 < count ? current + 1 : -1;
        }
    }
}
