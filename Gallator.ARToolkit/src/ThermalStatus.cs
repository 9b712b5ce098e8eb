namespace Gallator.ARToolkit
{
    /// <summary>
    /// What the device says about how hot it is, and nothing more -- its meaning for the scan is a
    /// pacing decision, which sits with the rest of that rather than with this.
    /// </summary>
    internal static class ThermalStatus
    {
        /// <summary>The value an unreadable thermal state has, whatever the reason.</summary>
        public const int Unknown = -1;

        /// <summary>What the device reports about how hot it is: one of the native statuses, or Unknown.</summary>
        public static int Read() => Unknown;
    }
}
