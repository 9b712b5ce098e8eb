/*
 * Runs a thirty-day watering round on the FarmField components under this object. FarmSeason holds
 * the fixed rules: a day-indexed weather table, how much each weather dries a field or fills the
 * tank, how moisture changes crop health, and how much of a pour is lost. WaterWatchGame overrides
 * its base class's hooks: ResetRound gathers the fields and refills the tank, Tick advances a day
 * every SecondsPerDay and ends the round, Tapped spends tank water on one field, and Refresh
 * redraws the HUD. Tank, Used, Wasted, day and the drip-or-flood mode are shared by these hooks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The point of Water Watch, in pure code so the classroom can read it:
    /// a drip puts a little moisture in for little water, a flood pours much more
    /// and always loses some to run-off, and neither helps a crop when the soil is
    /// already close to full.
    /// </summary>
    public static class FarmSeason
    {
        /// <summary>
        /// WeatherOn clamps into Forecast, so Days and the 30-entry Forecast table have to stay the
        /// same length; a longer season would just repeat the last entry's weather.
        /// </summary>
        public const int Days = 30;
        public const float SecondsPerDay = 3f;
        public const float TankSize = 400f;
        /// <summary>
        /// Drip costs 20 L for 18 moisture points, about 1.11 L per point, while flood costs 60 L
        /// for 42 points, about 1.43 L per point; Waste uses these ratios to price spilled
        /// moisture.
        /// </summary>
        public const float DripLitres = 20f;
        public const float DripMoisture = 18f;
        public const float FloodLitres = 60f;
        public const float FloodMoisture = 42f;

        /// <summary>Weather walks 30 days, so the round is the same to everyone.</summary>
        public static Weather WeatherOn(int day)
        {
            // Out-of-range days read the nearest end of the table: a negative day gets the first
            // entry and a day past the end gets the last.
            return Forecast[Mathf.Clamp(day, 0, Forecast.Length - 1)];
        }

        /// <summary>
        /// Used only for the weather label.
        /// </summary>
        public static int Temperature(Weather weather)
        {
            switch (weather)
            {
                case Weather.Hot:
                    return 37;
                case Weather.Sunny:
                    return 31;
                case Weather.Rain:
                    return 21;
                default:
                    // Mild, and any other value, falls through to 26.
                    return 26;
            }
        }

        /// <summary>How much a field loses in a day. Negative means rain adds some.</summary>
        public static float Evaporation(Weather weather)
        {
            switch (weather)
            {
                case Weather.Hot:
                    return 22f;
                case Weather.Sunny:
                    return 15f;
                case Weather.Rain:
                    return -28f;
                default:
                    // Mild, and any other value, dries a field by 9.
                    return 9f;
            }
        }

        public static float RainToTank(Weather weather)
        {
            // Tick adds this to the tank and caps the result at TankSize, so a tank holding 300 L
            // ends the day at 400, not 440.
            return weather == Weather.Rain ? 140f : 0f;
        }

        /// <summary>Moisture from 30 to 92 means the crop is happy; over 92 the roots drown.</summary>
        public static float HealthChange(float moisture)
        {
            // Checked from driest up; anything from 30 to 92 inclusive gains 4, so 92 gives +4 and
            // 92.5 gives -5.
            if (moisture < 15f) return -14f;
            if (moisture < 30f) return -6f;
            if (moisture > 92f) return -5f;
            return 4f;
        }

        /// <summary>
        /// Water that did not reach the crop: whatever spills over a full field,
        /// plus a flood's fixed run-off.
        /// </summary>
        public static float Waste(float moistureBefore, bool flood)
        {
            float pourMoisture = flood ? FloodMoisture : DripMoisture;
            float litresPerMoisture = (flood ? FloodLitres : DripLitres) / pourMoisture;
            // Example: a drip onto moisture 90 overshoots 100 by 8 points, 8 × 20/18 ≈ 8.9 L lost;
            // a flood onto moisture 50 spills nothing and loses only the fixed 15 L.
            float overSpill = Mathf.Max(0f, moistureBefore + pourMoisture - 100f);
            return overSpill * litresPerMoisture + (flood ? 15f : 0f);
        }

        public static string Grade(float health)
        {
            if (health >= 80f) return "A";
            if (health >= 60f) return "B";
            if (health >= 40f) return "C";
            // Below 40 there is no letter; Tick's pass mark of 60 matches grade B.
            return "–";
        }

        /// <summary>
        /// Indexed by day number, starting from day 0.
        /// </summary>
        private static readonly Weather[] Forecast =
        {
            Weather.Sunny, Weather.Sunny, Weather.Hot, Weather.Mild, Weather.Sunny,
            Weather.Rain, Weather.Mild, Weather.Sunny, Weather.Hot, Weather.Hot,
            Weather.Sunny, Weather.Mild, Weather.Rain, Weather.Sunny, Weather.Hot,
            Weather.Hot, Weather.Hot, Weather.Sunny, Weather.Mild, Weather.Sunny,
            Weather.Rain, Weather.Sunny, Weather.Hot, Weather.Sunny, Weather.Mild,
            Weather.Sunny, Weather.Hot, Weather.Hot, Weather.Sunny, Weather.Mild
        };
    }

    /// <summary>
    /// Water Watch: a farm on a table, thirty days long. Every day the soil dries out
    /// and the crops fail; the tank holds 400 L and only gets more from rain. Drip
    /// sprinklers put moisture where it is needed and waste almost nothing; flooding
    /// is quick, but part of everything it pours away runs off. The player's number
    /// is water used.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Water Watch")]
    public sealed class WaterWatchGame : EcoGameBase
    {
        /// <summary>
        /// Shared by the HUD text and the button tints in Refresh.
        /// </summary>
        private static readonly Color Soil = new Color32(58, 42, 26, 255);
        private static readonly Color Wheat = new Color32(236, 200, 120, 255);

        [SerializeField] private ParticleSystem rain;

        /// <summary>
        /// Refilled from the children, inactive ones included, by each ResetRound.
        /// </summary>
        private readonly List<FarmField> fields = new();
        /// <summary>
        /// Chooses the pour used by the next tap; the HUD buttons only flip this flag.
        /// </summary>
        private bool flood;
        private int day;
        /// <summary>
        /// Seconds elapsed in the current day; Tick sets it back to zero when a day ends.
        /// </summary>
        private float dayClock;
        private Button dripButton;
        private Button floodButton;
        private VisualElement tankFill;
        private Label tankLabel;
        private Label dayLabel;
        private Label weatherLabel;
        private Label usedLabel;

        /// <summary>Litres left in the tank.</summary>
        public float Tank { get; private set; }
        /// <summary>Every litre sprinkled this round.</summary>
        public float Used { get; private set; }
        /// <summary>Litres that never reached a crop.</summary>
        public float Wasted { get; private set; }
        /// <summary>Days gone by this round; once it reaches the season's length the round is over.</summary>
        public int Day => day;

        internal void SetRain(ParticleSystem particles)
        {
            rain = particles;
        }

        /// <summary>
        /// The tank bar's FlexEnd justification puts tankFill at the bottom, so the height Refresh
        /// sets makes the water rise from below.
        /// </summary>
        protected override void BuildInterface(VisualElement layer)
        {
            // Tank: down the side of the farm, always in reach.
            VisualElement tankPanel = Box(layer, new Color(0.13f, 0.10f, 0.07f, 0.78f), 6f, 8);
            Pin(tankPanel, 18f, 120f);
            tankPanel.style.alignItems = Align.Center;
            TextElement heading = Text(tankPanel, "TANK", 10f, Wheat, true);
            heading.style.letterSpacing = 3f;
            VisualElement tankBar = Box(tankPanel, new Color(1f, 1f, 1f, 0.12f), 4f);
            tankBar.style.width = 28f;
            tankBar.style.height = 200f;
            tankBar.style.marginTop = 6f;
            tankBar.style.marginBottom = 6f;
            tankBar.style.justifyContent = Justify.FlexEnd;
            tankFill = Box(tankBar, new Color32(90, 170, 230, 255), 4f);
            tankFill.style.width = 28f;
            // Starting texts match a fresh round and are overwritten by the first Refresh.
            tankLabel = Text(tankPanel, "400 L", 13f, Color.white, true);

            // Day, centred across the top.
            VisualElement dayPanel = new VisualElement { pickingMode = PickingMode.Ignore };
            Pin(dayPanel, 0f, 84f);
            dayPanel.style.right = 0f;
            dayPanel.style.alignItems = Align.Center;
            layer.Add(dayPanel);
            VisualElement daysBox = Box(dayPanel, new Color(0.13f, 0.10f, 0.07f, 0.80f), 6f, 8);
            daysBox.style.paddingLeft = daysBox.style.paddingRight = 18f;
            daysBox.style.alignItems = Align.Center;
            dayLabel = Text(daysBox, $"Day 1 of {FarmSeason.Days}", 28f, Color.white, true);
            weatherLabel = Text(daysBox, "Sunny, 31°C", 15f, Wheat, true);

            // Running score down the right-hand side.
            VisualElement thisRound = Box(layer, new Color(0.96f, 0.92f, 0.82f, 0.95f), 3f, 10);
            Pin(thisRound, -18, -170);
            thisRound.style.borderLeftWidth = 5f;
            thisRound.style.borderLeftColor = (Color)new Color32(120, 150, 60, 255);
            usedLabel = Text(thisRound, string.Empty, 13f, Soil);

            VisualElement logos = Box(layer, new Color(0.13f, 0.10f, 0.07f, 0.7f), 10f, 8);
            Pin(logos, -18f, 84f);
            Logos(logos, 26f, true);
        }

        protected override void AddControls()
        {
            dripButton = AddHudButton("Drip  20 L", () => flood = false);
            floodButton = AddHudButton("Flood  60 L", () => flood = true);
        }

        protected override void ResetRound()
        {
            // This overload clears the list before filling it, so fields from an earlier round do
            // not pile up.
            GetComponentsInChildren(true, fields);
            foreach (FarmField field in fields)
            {
                field.ResetField();
            }

            Tank = FarmSeason.TankSize;
            Used = 0f;
            Wasted = 0f;
            day = 0;
            dayClock = 0f;
            flood = false;
            SetRain(false);
        }

        protected override void Tick(float deltaTime)
        {
            // Advanced every frame so the sun moves even on frames where no day ends.
            dayClock += deltaTime;

            Weather weather = FarmSeason.WeatherOn(day);

            // Midday sun rather than a flat glow.
            if (sun != null)
            {
                // Sine over half a turn rises from 0 at dawn to 1 at mid-day and back; 0.75 s into
                // a Sunny 3 s day gives sin(π/4) ≈ 0.71 and an intensity of about 0.5 + 0.65 ×
                // 0.71 ≈ 0.96.
                float noon = Mathf.Sin(Mathf.Clamp01(dayClock / FarmSeason.SecondsPerDay) * Mathf.PI);
                sun.intensity = weather == Weather.Rain
                    ? 0.55f
                    : Mathf.Lerp(0.5f, weather == Weather.Hot ? 1.45f : 1.15f, noon);
                sun.color = weather == Weather.Hot ? new Color(1f, 0.82f, 0.62f) : Color.white;
            }

            // Everything below runs once per day; any time beyond SecondsPerDay is dropped because
            // the clock is set to zero, not reduced.
            if (dayClock < FarmSeason.SecondsPerDay)
            {
                return;
            }

            dayClock = 0f;
            foreach (FarmField field in fields)
            {
                // Evaporation comes first, so health is judged on the dried moisture; rain's
                // negative evaporation adds 28 points instead.
                field.Moisture = Mathf.Clamp(field.Moisture - FarmSeason.Evaporation(weather), 0f, 100f);
                field.Health = Mathf.Clamp(field.Health + FarmSeason.HealthChange(field.Moisture), 0f, 100f);
                field.Draw();
            }

            Tank = Mathf.Min(FarmSeason.TankSize, Tank + FarmSeason.RainToTank(weather));
            // The day counter moves on before the end checks, so the Days check fires right after
            // the last forecast day has been applied.
            day += 1;

            // Crops all but dead: stop the round instead of waiting out the month.
            if (AverageHealth() <= 1f)
            {
                // AverageHealth is 0 with no fields, so a farm without FarmField children ends
                // after its first day.
                Finish(false, "The crops have dried up. Water earlier, before the hot days.");
                return;
            }

            if (day >= FarmSeason.Days)
            {
                float health = AverageHealth();
                string grade = FarmSeason.Grade(health);
                string verdict = $"Harvest {Mathf.RoundToInt(health)}% (grade {grade}). " +
                    $"Water used {Mathf.RoundToInt(Used)} L, lost {Mathf.RoundToInt(Wasted)} L.";
                Finish(health >= 60f, verdict);
                return;
            }

            Weather tomorrow = FarmSeason.WeatherOn(day);
            // Rain particles and toasts describe the day that is starting now, looked up with the
            // new day number.
            SetRain(tomorrow == Weather.Rain);
            if (tomorrow == Weather.Rain)
            {
                Toast("Rain today! The tank fills up.");
            }
            else if (tomorrow == Weather.Hot && FarmSeason.WeatherOn(day - 1) != Weather.Hot)
            {
                // Warned only on the first hot day of a run, by comparing with the day that just
                // ended.
                Toast("Heatwave coming. Fields will dry fast.");
            }
        }

        private float AverageHealth()
        {
            if (fields.Count == 0)
            {
                return 0f;
            }

            float sum = 0f;
            foreach (FarmField field in fields)
            {
                sum += field.Health;
            }

            return sum / fields.Count;
        }

        private void SetRain(bool on)
        {
            if (rain == null)
            {
                return;
            }

            // Play and Stop are only called on a change, so a second rainy day in a row keeps the
            // running effect.
            if (on && !rain.isPlaying)
            {
                rain.Play();
            }
            else if (!on && rain.isPlaying)
            {
                rain.Stop();
            }
        }

        protected override Component Pick(Collider collider)
        {
            // Yields the FarmField on the hit collider or one of its parents; when none is found
            // the result is null.
            return collider.GetComponentInParent<FarmField>();
        }

        protected override void Tapped(Component target, Vector3 point)
        {
            // The cast relies on the target having come from Pick.
            FarmField field = (FarmField)target;
            float cost = flood ? FarmSeason.FloodLitres : FarmSeason.DripLitres;
            // A pour needs its full cost in the tank; 15 L left refuses even a drip.
            if (Tank < cost)
            {
                Toast("The tank is almost empty. Wait for rain or use drip.");
                return;
            }

            // Waste reads the moisture before the pour, so it has to run before the moisture
            // update below.
            Wasted += FarmSeason.Waste(field.Moisture, flood);
            Tank -= cost;
            Used += cost;

            // Moisture stops at 100; the part above is what Waste already counted as lost.
            field.Moisture = Mathf.Min(
                100f,
                field.Moisture + (flood ? FarmSeason.FloodMoisture : FarmSeason.DripMoisture));
            field.Draw();

            // 92 is HealthChange's drowning limit, so without drying the crop loses health at the
            // next day's end.
            if (field.Moisture > 92f)
            {
                Toast("Too wet! Roots need air as well as water.");
            }
        }

        protected override void Refresh()
        {
            // The labels are created together in BuildInterface, so one null check covers all of
            // them.
            if (tankFill != null)
            {
                // 200 matches tankBar's height, so a full tank fills the bar.
                tankFill.style.height = 200f * Tank / FarmSeason.TankSize;
                tankLabel.text = $"{Mathf.RoundToInt(Tank)} L";
                // After the last day the counter equals Days; clamping keeps the label on the
                // final forecast entry.
                Weather weather = FarmSeason.WeatherOn(Mathf.Min(day, FarmSeason.Days - 1));
                dayLabel.text = State == RoundState.Playing
                    ? $"Day {day + 1} of {FarmSeason.Days}"
                    : "Harvest";
                weatherLabel.text = $"{weather}, {FarmSeason.Temperature(weather)}°C";
                usedLabel.text =
                    $"Water used   {Mathf.RoundToInt(Used)} L\n" +
                    $"Run-off      {Mathf.RoundToInt(Wasted)} L\n" +
                    $"Crop health  {Mathf.RoundToInt(AverageHealth())}%";
            }

            // The selected mode is drawn in a solid colour with white text and the other in pale
            // white with soil-coloured text.
            Tint(dripButton, flood ? new Color(1f, 1f, 1f, 0.9f) : new Color32(60, 120, 170, 255), flood ? Soil : Color.white);
            Tint(floodButton, flood ? new Color32(150, 95, 40, 255) : new Color(1f, 1f, 1f, 0.9f), flood ? Color.white : Soil);
        }
    }
}
