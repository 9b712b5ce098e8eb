using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// How long is left to read a line. The dialogue moves on by itself so that the
    /// player cannot be left waiting, but it does not move on before it has been
    /// read.
    /// </summary>
    public static class StoryTiming
    {
        private const float SecondsPerCharacter = 0.05f;

        /// <summary>How long the visitor needs to read the line, at most eight seconds.</summary>
        public static float ReadingSeconds(string text)
        {
            // A 1.5 s base plus 0.05 s per character, capped at 8 s. 100 characters give 6.5 s,
            // and 130 or more give 8 s. Null text gives 1.5 s.
            return Mathf.Min(8f, 1.5f + SecondsPerCharacter * (text ?? string.Empty).Length);
        }
    }
}
