namespace Gallator.ARToolkit
{
    /// <summary>
    /// Clear Sea's numbers: the oxygen tank that drains while diving and refills near an air
    /// vent, and the oxygen lost for harming a fish.
    /// </summary>
    public static class Dive
    {
        /// <summary>
        /// Bubbles scales against this.
        /// </summary>
        public const float FullTank = 100f;

        /// <summary>Oxygen used per second while diving away from an air vent.</summary>
        public const float UsePerSecond = 1.15f;

        /// <summary>Oxygen put back per second while at a vent.</summary>
        public const float VentRefillPerSecond = 14f;

        /// <summary>Oxygen taken for harming a fish.</summary>
        public const float FishPenalty = 8f;

        /// <summary>How close to a vent the diver has to be before its air can be breathed.</summary>
        public const float VentReach = 0.9f;

        /// <summary>The underwater fog thins out as more is collected.</summary>
        public static float FogDensity(float collectedShare)
        {
            // None collected gives 0.32, all 0.035, half about 0.18.
            return UnityEngine.Mathf.Lerp(0.32f, 0.035f, UnityEngine.Mathf.Clamp01(collectedShare));
        }

        /// <summary>How many of the tank's bubble slots to show filled.</summary>
        public static int Bubbles(float oxygen, int slots)
        {
            // Rounds up, so any oxygen left shows at least one bubble: 41 with 10 slots shows 5;
            // values outside the tank are clamped.
            return UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(oxygen / FullTank * slots), 0, slots);
        }
    }
}
