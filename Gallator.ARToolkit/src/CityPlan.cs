using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The numbers of the air-quality game: band thresholds, tool costs and effects.
    /// </summary>
    public static class CityPlan
    {
        /// <summary>The six air-quality bands, from cleanest to worst.</summary>
        public static readonly string[] BandNames = { "Good", "Fair", "Moderate", "Poor", "Very poor", "Extremely poor" };

        /// <summary>
        /// Inclusive upper bound of each band, in the same order as BandNames and BandColors; the
        /// open last entry catches every higher reading. Example: 20 is Fair, 20.5 Moderate.
        /// </summary>
        private static readonly float[] BandTops = { 10f, 20f, 25f, 50f, 75f, float.MaxValue };

        /// <summary>
        /// Indexed by Band(), so it needs one color per band.
        /// </summary>
        public static readonly Color[] BandColors =
        {
            new Color32(0x50, 0xF0, 0xE6, 0xFF), new Color32(0x50, 0xCC, 0xAA, 0xFF),
            new Color32(0xF0, 0xE6, 0x41, 0xFF), new Color32(0xFF, 0x50, 0x50, 0xFF),
            new Color32(0x96, 0x00, 0x32, 0xFF), new Color32(0x7D, 0x21, 0x81, 0xFF)
        };

        public const float StartPm = 68f;          // in the "Very poor" band
        public const float TargetPm = 20f;         // top of the "Fair" band
        public const int StartBudget = 120;

        /// <summary>Which band a reading falls in.</summary>
        public static int Band(float pm) { for (int i = 0; i < BandTops.Length; i++) if (pm <= BandTops[i]) return i; return BandTops.Length - 1; }

        /// <summary>What each build costs, in thousands of euros.</summary>
        public static int Cost(CityBuild build)
        {
            // With 120 to spend: twelve trees, six bike lanes or four bus stops.
            switch (build)
            {
                case CityBuild.Tree:    return 10;
                case CityBuild.BikeLane: return 20;
                case CityBuild.BusStop:  return 30;
                default: return 0;
            }
        }

        /// <summary>
        /// How much the air gets better. Bike lanes and bus stops only help beside a road.
        /// </summary>
        public static float Effect(CityBuild build, bool roadside)
        {
            switch (build)
            {
                // From 68 to 20 needs 48 off: three roadside bus stops (90, 45 off) and a roadside
                // tree (10, 7 off) reach 16.
                case CityBuild.Tree:     return roadside ? 7f : 4f;
                case CityBuild.BikeLane: return roadside ? 9f : 0f;
                case CityBuild.BusStop:  return roadside ? 15f : 0f;
                default: return 0f;
            }
        }

        /// <summary>How many of the cars parked along the road go with each build: a bus stop takes two, a bike lane one.</summary>
        public static int CarsRemoved(CityBuild build)
        {
            return build == CityBuild.BusStop ? 2 : (build == CityBuild.BikeLane ? 1 : 0);
        }
    }
}
