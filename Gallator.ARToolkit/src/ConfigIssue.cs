/*
 * Holds one configuration problem as a read-only severity and message pair; the manager logs Error
 * issues as errors and all others as warnings.
 */
namespace Gallator.ARToolkit
{
    /// <summary>A single configuration problem, as returned by ConfigValidator.Validate.</summary>
    public readonly struct ConfigIssue
    {
        public ConfigIssue(IssueSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public IssueSeverity Severity { get; }
        public string Message { get; }

        /// <summary>
        /// Renders the severity name, a colon, then the message.
        /// </summary>
        public override string ToString() => $"{Severity}: {Message}";
    }
}
