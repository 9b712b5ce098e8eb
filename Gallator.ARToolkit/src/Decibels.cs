using UnityEngine;
namespace Gallator.ARToolkit
{
    /// <summary>Sound levels in dB: how a source fades with distance and how two sources add up.</summary>
    public static class Decibels
    {
        /// <summary>
        /// Every reading starts from this floor, so a street with every source fixed reads 35 dB.
        /// Example: 90 dB fades to 70 dB at 10 m, and two 70 dB sources together make about 73 dB.
        /// </summary>
        public const float Background = 35f;
        public const float SleepLimit = 45f;

        /// <summary>Level at <paramref name="distance"/> metres of a source measured 1 m away.</summary>
        public static float At(float levelAtOneMetre, float distance) =>
            levelAtOneMetre - 20f * Mathf.Log10(Mathf.Max(0.5f, distance));

        /// <summary>Two sources heard together.</summary>
        public static float Add(float a, float b) =>
            10f * Mathf.Log10(Mathf.Pow(10f, a / 10f) + Mathf.Pow(10f, b / 10f));
    }
}
