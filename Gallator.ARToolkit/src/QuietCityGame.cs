/*
 * Runs a late-evening round in which the player walks the scene to find hidden NoiseSource
 * children, taps them to silence them, and watches QuietHome blocks fall asleep. Each Tick reads
 * the summed level at the player's position for the gauge and reveals unfound sources within 1.5 m
 * on the ground plane. It also sets every home asleep or awake from the level at that home, and
 * ends the round once every source is fixed or 150 s have passed. LevelAt adds the unfixed sources
 * to a background level through Decibels. Refresh repaints the gauge with the smoothed needle and
 * updates the clock and counts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace Gallator.ARToolkit
{
    /// <summary>A sound gauge, a few hidden sources to find and switch off, and
    /// homes that can only go to sleep when the street is quiet enough.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Quiet City")]
    public sealed class QuietCityGame : EcoGameBase
    {
        /// <summary>
        /// These 150 s of play map onto 22:00 to midnight in Clock.
        /// </summary>
        private const float RoundSeconds = 150f;
        private const float RevealDistance = 1.5f;

        private readonly List<NoiseSource> sources = new List<NoiseSource>();
        private readonly List<QuietHome> homes = new List<QuietHome>();
        /// <summary>
        /// reading is the jittery raw value, and needle trails it smoothly for display.
        /// </summary>
        private float reading = 70f, needle = 70f;
        private VisualElement gauge;
        private Label readingLabel, clockLabel, foundLabel;

        public float Reading => reading;

        protected override void BuildInterface(VisualElement layer)
        {
            var dial = Box(layer, new Color(0.96f, 0.94f, 0.9f, 0.96f), 120, 0);
            Pin(dial, 16f, -160f);
            dial.style.width = 230f; dial.style.height = 140f;
            dial.style.borderBottomLeftRadius = dial.style.borderBottomRightRadius = 16f;
            dial.style.alignItems = Align.Center; dial.style.justifyContent = Justify.FlexEnd;
            dial.style.paddingBottom = 10f;

            gauge = new VisualElement { pickingMode = PickingMode.Ignore };
            gauge.style.position = Position.Absolute;
            gauge.style.left = gauge.style.top = gauge.style.right = gauge.style.bottom = 0f;
            // The gauge draws itself from needle through this callback. Refresh calls
            // MarkDirtyRepaint so it draws again each frame.
            gauge.generateVisualContent += DrawGauge;
            dial.Add(gauge);

            readingLabel = Text(dial, "70 dB", 22f, Dusk, true);
            var caption = Text(dial, "SOUND LEVEL", 9f, new Color(0.45f, 0.4f, 0.5f), true); caption.style.letterSpacing = 3f;

            clockLabel = Text(layer, "22:00", 58f, new Color(1f, 1f, 1f, 0.92f));
            Pin(clockLabel, -22f, 84f);
            foundLabel = Text(layer, string.Empty, 14f, Amber, true);
            Pin(foundLabel, -24f, 156f); foundLabel.style.unityTextAlign = TextAnchor.UpperRight;

            var foot = Box(layer, Color.white, 30f, 8);
            Pin(foot, 16f, 90f);
            foot.style.paddingLeft = foot.style.paddingRight = 16f;
            Logos(foot, 24f, false);
        }

        private void DrawGauge(MeshGenerationContext context)
        {
            var p = context.painter2D;
            var rect = gauge.contentRect;
            // The pivot sits 46 px above the bottom, leaving room for the reading and caption
            // labels below it.
            var centre = new Vector2(rect.width * 0.5f, rect.height - 46f);
            p.lineWidth = 12f; p.lineCap = LineCap.Butt;
            DrawZone(p, centre, 88f, 30f, 55f, new Color(0.35f, 0.7f, 0.45f));    // quiet
            DrawZone(p, centre, 88f, 55f, 70f, Amber);                             // traffic
            DrawZone(p, centre, 88f, 70f, 110f, new Color(0.85f, 0.25f, 0.25f));   // rave
            // The needle, sweeping half a circle from quiet (left) to rave (right).
            const float kStart = 30f, kEnd = 110f;
            // Maps 30 to 110 dB onto 180 to 360 degrees. UI Toolkit's y axis points down, so 270
            // degrees is straight up: 70 dB gives 0.5, so 270, so the needle stands vertical.
            // InverseLerp clamps, so levels outside the range pin the needle at either end.
            float angle = Mathf.Lerp(180f, 360f, Mathf.InverseLerp(kStart, kEnd, needle)) * Mathf.Deg2Rad;
            p.strokeColor = Dusk; p.lineWidth = 3f; p.lineCap = LineCap.Round;
            p.BeginPath(); p.MoveTo(centre); p.LineTo(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 84f); p.Stroke();
            p.fillColor = Dusk;
            p.BeginPath(); p.Arc(centre, 6f, UnityEngine.UIElements.Angle.Degrees(0f), UnityEngine.UIElements.Angle.Degrees(360f)); p.Fill();
        }

        private static void DrawZone(Painter2D painter, Vector2 centre, float radius, float from, float to, Color color)
        {
            const float kStart = 30f, kEnd = 110f;
            painter.strokeColor = color;
            painter.BeginPath();
            // Uses the same dB-to-angle mapping as the needle, for example 55 dB gives 0.3125, so
            // the boundary sits at 236.25 degrees.
            painter.Arc(centre, radius,
                        UnityEngine.UIElements.Angle.Degrees(Mathf.Lerp(180f, 360f, Mathf.InverseLerp(kStart, kEnd, from))),
                        UnityEngine.UIElements.Angle.Degrees(Mathf.Lerp(180f, 360f, Mathf.InverseLerp(kStart, kEnd, to))));
            painter.Stroke();
        }

        protected override void ResetRound()
        {
            GetComponentsInChildren(true, sources);
            GetComponentsInChildren(true, homes);
            foreach (var s in sources) s.ResetSource();
            // Every home starts awake with its windows lit.
            foreach (var h in homes) h.SetAsleep(false);
        }

        private float LevelAt(Vector3 world)
        {
            // Starts from the background and adds each unfixed source by energy rather than
            // arithmetic. A 90 dB source 10 m away gives 70 dB, and adding 35 leaves about 70.
            // Within 0.5 m a source is treated as 0.5 m away, so its level never exceeds its own
            // plus about 6 dB.
            float total = Decibels.Background;
            foreach (var s in sources)
            {
                if (s.Fixed) continue;
                var offset = s.transform.position - world;
                // Height is ignored, so a source on a high wall counts by its ground distance
                // only.
                offset.y = 0f;
                total = Decibels.Add(total, Decibels.At(s.Level, offset.magnitude));
            }
            return total;
        }

        /// <summary>
        /// The reading is the level at the player plus Perlin noise scaled to a jitter of about
        /// plus or minus 0.8 dB.
        /// </summary>
        protected override void Tick(float deltaTime)
        {
            // A phone does not read perfectly.
            reading = LevelAt(PlayerPosition) + Mathf.PerlinNoise(Time.time * 3f, 0.3f) * 1.6f - 0.8f;
            // The needle covers a deltaTime times 6 share of the gap each frame, about a tenth at
            // 60 fps.
            needle = Mathf.Lerp(needle, reading, deltaTime * 6f);   // a meter does not flicker

            foreach (var s in sources)
            {
                if (s.Found || s.Fixed) continue;
                if (FlatDistanceToPlayer(s.transform.position) <= RevealDistance)
                {
                    s.Reveal();
                    Toast("Found it: " + s.SourceName + ". Tap it.");
                }
            }

            foreach (var h in homes)
            {
                // A home sleeps only below 48 dB and after at least one source is fixed, so a home
                // far from every source stays lit until the first fix.
                bool sleeping = LevelAt(h.transform.position) < 48f && FixedCount() > 0;
                h.SetAsleep(sleeping);
            }

            // The count guard stops a scene with no sources from winning on the first tick.
            if (FixedCount() == sources.Count && sources.Count > 0)
                Finish(true, "Quiet before midnight. The street sleeps at " + Clock() + ".");
            else if (Elapsed >= RoundSeconds)
                Finish(false, "Midnight, and the street is still too loud to sleep.");
        }

        private int FixedCount()
        {
            int n = 0; foreach (var s in sources) n += s.Fixed ? 1 : 0; return n;
        }

        private string Clock()
        {
            // Elapsed is clamped to the round, so 75 s gives 23:00, and 150 s gives 24 hours,
            // which the modulo turns into 00:00.
            int minutes = 22 * 60 + Mathf.FloorToInt(Mathf.Min(Elapsed, RoundSeconds) / RoundSeconds * 120f);
            return $"{minutes / 60 % 24:00}:{minutes % 60:00}";
        }

        protected override Component Pick(Collider collider)
        {
            var source = collider.GetComponentInParent<NoiseSource>();
            // Only sources that are found and still running can be tapped.
            return source != null && source.Found && !source.Fixed ? source : null;
        }

        protected override void Tapped(Component target, Vector3 point)
        {
            var source = (NoiseSource)target;
            source.Silence();
            Toast(source.Fix);
        }

        protected override void Refresh()
        {
            SetFog(true, new Color(0.18f, 0.14f, 0.28f), 0.05f);
            if (sun != null)
            {
                sun.color = new Color(0.62f, 0.5f, 0.85f);
                // Mathf.Lerp clamps its factor, so the light stays at 0.25 after the round's time
                // is up.
                sun.intensity = Mathf.Lerp(0.6f, 0.25f, Elapsed / RoundSeconds);
            }
            if (readingLabel == null) return;
            readingLabel.text = $"{Mathf.RoundToInt(needle)} dB";
            gauge.MarkDirtyRepaint();   // the needle has moved
            clockLabel.text = Clock();
            int asleep = 0;
            foreach (var h in homes) asleep += h.Asleep ? 1 : 0;
            foundLabel.text = $"Dealt with {FixedCount()} of {sources.Count}\nHomes asleep {asleep} of {homes.Count}";
        }

        private static readonly Color Dusk = new Color32(34, 24, 60, 255);
        private static readonly Color Amber = new Color32(255, 176, 64, 255);
    }
}
