using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The numbers behind the heatwave round: how long it lasts, how hot it
    /// gets and how fast fires start, spread and burn out.
    /// </summary>
    public static class FireWeather
    {
        public const float RoundSeconds = 150f;
        public const float StartTemperature = 26f;
        public const float PeakTemperature = 44f;
        public const float SpreadAfter = 4f;
        public const float BurnOutAfter = 10f;
        public const float CrewTime = 2.5f;
        public const float DropCooldown = 2f;

        /// <summary>Temperature, in degrees Celsius, after <paramref name="elapsed" /> seconds.</summary>
        public static float Temperature(float elapsed)
        {
            // The temperature climbs linearly from 26 at 0 s to 44 at 150 s and stays at 44 after.
            // For example, 75 s gives 35.
            return Mathf.Lerp(StartTemperature, PeakTemperature, Mathf.Clamp01(elapsed / RoundSeconds));
        }

        /// <summary>Chance per second that a healthy tree catches fire; none below 30 degrees.</summary>
        public static float IgnitionPerSecond(float celsius)
        {
            // At 44 °C, (44 − 30) / 14 = 1 gives 0.008 per second, and 37 °C gives 0.004. Nothing
            // clamps the value above 44.
            return Mathf.Max(0f, (celsius - 30f) / 14f) * 0.008f;
        }
    }
}
