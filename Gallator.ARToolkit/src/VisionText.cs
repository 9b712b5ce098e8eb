namespace Gallator.ARToolkit
{
    /// <summary>The words on the buttons.</summary>
    public static class VisionText
    {
        /// <summary>Toasted when an eye height is asked for outside the Virtual view.</summary>
        public const string EyeNeedsVirtual = "Eye heights change the design in its Virtual view. Tap View first.";

        /// <summary>A filter button.</summary>
        public static string Button(VisionFilterKind kind) => "Vision: " + VisionFilter.Name(kind);

        /// <summary>An eye height button.</summary>
        public static string EyeButton(EyeHeight eye) => "Eye: " + eye;

        /// <summary>What a filter does, or its name when there is no description.</summary>
        public static string Line(VisionFilterKind kind, string description)
        {
            // A blank description falls back to the name, so the status line is never empty.
            return string.IsNullOrWhiteSpace(description) ? VisionFilter.Name(kind) : description;
        }
    }
}
