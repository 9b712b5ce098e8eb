using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The numbers behind the night round: a game clock that starts at 19:00
    /// and the energy and cost of what is left switched on.
    /// </summary>
    public static class NightShift
    {
        public const float RoundSeconds = 75f;
        public const float MinutesPerSecond = 2f;
        public const float PricePerKwh = 0.25f;
        public const float HoursLeftInNight = 9.5f;
        public const int SchoolDays = 180;

        /// <summary>Energy, in kWh, drawn by <paramref name="watts" /> over the game time so far.</summary>
        public static float Kwh(float watts, float realSeconds)
        {
            // Each real second is 2 game minutes. For example, 100 W over the full 75 s (150 min =
            // 2.5 h) is 0.25 kWh.
            return watts * (realSeconds * MinutesPerSecond / 60f) / 1000f;
        }

        /// <summary>The game clock as hh:mm.</summary>
        public static string ClockAt(float realSeconds)
        {
            int minutes = 19 * 60 + Mathf.FloorToInt(realSeconds * MinutesPerSecond);
            // The hour wraps at 24. A full round ends at 19:00 + 150 min = 21:30.
            return $"{minutes / 60 % 24:00}:{minutes % 60:00}";
        }

        /// <summary>kWh saved over a school year by switching these watts off for the rest of each night.</summary>
        public static float SavedPerYear(float wattsSwitchedOff)
        {
            // This does not use game time. For example, 100 W × 9.5 h = 0.95 kWh a night, which
            // over 180 days is 171 kWh.
            return wattsSwitchedOff * HoursLeftInNight / 1000f * SchoolDays;
        }
    }
}
