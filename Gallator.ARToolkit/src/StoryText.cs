namespace Gallator.ARToolkit
{
    /// <summary>
    /// The story UI wording in one place (the stage's HUD, the speaker's line, the end).
    /// </summary>
    public static class StoryText
    {
        public const string Next = "Next";
        public const string Restart = "Restart";
        public const string TheEnd = "The end.";

        public static string PauseButton(bool paused)
        {
            return paused ? "Resume" : "Pause";
        }

        /// <summary>The line under the set while a character speaks ("Speaker: text"; just the text when the speaker is unknown).</summary>
        public static string Subtitle(string speaker, string text)
        {
            // A null text becomes empty. (" Robo ", " Hi ") gives "Robo: Hi", and (null, "Hi")
            // gives "Hi".
            text = (text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(speaker) ? text : speaker.Trim() + ": " + text;
        }
    }
}
