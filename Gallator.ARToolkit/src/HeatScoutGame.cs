/*
 * Runs the heatwave round over the trees and tower sites found under this object. ResetRound
 * collects them, links each tree to the trees within 0.95 units and resets everything. Tick rolls
 * ignitions from the rising temperature, spots fires near built towers, has crews put out spotted
 * fires, burns the rest and spreads older fires about once a second, then ends the round on a loss
 * or on time-up. A tap either builds a tower, up to three, or drops water on a burning tree,
 * limited by a cooldown. Refresh turns the same state into the overlay, fog, sunlight and
 * scoreboard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A heatwave over a forest, recast as a game.
    ///
    /// The temperature drives the ignition chance and the watch towers spot
    /// the smoke so a crew can put fires out. Half the forest lost is a lost
    /// round.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Heat Scout")]
    public sealed class HeatScoutGame : EcoGameBase
    {
        private static readonly Color Cream = new Color32(250, 241, 222, 255);
        private static readonly Color Ember = new Color32(214, 84, 32, 255);
        private static readonly Color Bark = new Color32(52, 36, 24, 255);

        private const int MaxTowers = 3;

        private readonly List<ForestTree> trees = new List<ForestTree>();
        private readonly List<TowerSite> sites = new List<TowerSite>();
        /// <summary>
        /// ResetRound reseeds it with the same value every round, so each round draws the same
        /// number sequence.
        /// </summary>
        private System.Random random = new System.Random(7);

        /// <summary>
        /// Seconds until the water plane can drop again; zero means it is ready.
        /// </summary>
        private float dropCooldown;
        /// <summary>
        /// Collects frame time toward one second to decide when fires may spread.
        /// </summary>
        private float spreadClock;

        private VisualElement heat;
        private VisualElement mercury;
        private Label celsius;
        private Label forestLabel;
        private VisualElement forestBar;
        private Label towersLabel;
        private Label dropLabel;

        public float AliveShare
        {
            get
            {
                // With no trees the forest counts as fully standing, so the loss check cannot
                // fire.
                if (trees.Count == 0)
                {
                    return 1f;
                }

                int alive = 0;
                foreach (ForestTree tree in trees)
                {
                    // Burning trees still count as standing; only Burnt ones are lost.
                    alive += tree.State != TreeState.Burnt ? 1 : 0;
                }

                return (float)alive / trees.Count;
            }
        }

        /// <inheritdoc />
        protected override void BuildInterface(VisualElement layer)
        {
            heat = Box(layer, Color.clear, 0f, 0f);
            Pin(heat, 0f, 0f);
            // This element is stretched over the whole layer and carries the heat tint that
            // Refresh sets.
            heat.style.right = heat.style.bottom = 0f;

            // The thermometer.
            VisualElement thermometer = new VisualElement { pickingMode = PickingMode.Ignore };
            Pin(thermometer, -20f, 120f);
            thermometer.style.alignItems = Align.Center;
            layer.Add(thermometer);

            celsius = Text(thermometer, "26°", 26f, Cream, true);
            celsius.style.unityTextOutlineColor = Bark;
            celsius.style.unityTextOutlineWidth = 1.2f;

            VisualElement glass = Box(thermometer, Cream, 11f, 0f);
            glass.style.width = 22f;
            glass.style.height = 190f;
            glass.style.marginTop = 4f;
            glass.style.justifyContent = Justify.FlexEnd;
            glass.style.alignItems = Align.Center;
            glass.style.paddingBottom = 4f;

            mercury = Box(glass, Ember, 7f, 0f);
            mercury.style.width = 14f;

            VisualElement bulb = Box(thermometer, Ember, 20f, 0f);
            bulb.style.width = bulb.style.height = 40f;
            // The negative margin pulls the bulb up over the foot of the glass.
            bulb.style.marginTop = -10f;
            bulb.style.borderTopWidth = bulb.style.borderBottomWidth = bulb.style.borderLeftWidth = bulb.style.borderRightWidth = 4f;
            bulb.style.borderTopColor = bulb.style.borderBottomColor = bulb.style.borderLeftColor = bulb.style.borderRightColor = Cream;

            // The forest scoreboard.
            VisualElement board = Box(layer, Cream, 0f, 14f);
            Pin(board, 0f, 88f);
            board.style.borderRightWidth = 8f;
            board.style.borderRightColor = Ember;

            Label headline = Text(board, "FOREST STANDING", 10f, Bark, true);
            headline.style.letterSpacing = 2f;

            forestLabel = Text(board, "100%", 40f, Bark, true);

            VisualElement track = Box(board, new Color(0.85f, 0.78f, 0.65f), 0f, 0f);
            track.style.height = 8f;
            track.style.width = 170f;
            forestBar = Box(track, new Color32(70, 120, 50, 255), 0f, 0f);
            forestBar.style.height = 8f;

            towersLabel = Text(board, string.Empty, 13f, Bark, true);
            towersLabel.style.marginTop = 8f;

            dropLabel = Text(board, string.Empty, 12f, Ember, true);

            // The logo strip, centred horizontally.
            VisualElement strip = Box(layer, new Color(0.98f, 0.95f, 0.87f, 0.92f), 4f, 6f);
            Pin(strip, 0f, -150f);
            // Setting left to 50% and then shifting back by half the strip's own width centres it,
            // whatever its size.
            strip.style.left = new StyleLength(new Length(50f, LengthUnit.Percent));
            strip.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0f);
            Logos(strip, 24f, false);
        }

        /// <inheritdoc />
        protected override void ResetRound()
        {
            // These overloads refill the lists and include inactive objects, so each round works
            // on the trees and sites present at that moment.
            GetComponentsInChildren(true, trees);
            GetComponentsInChildren(true, sites);

            random = new System.Random(7);

            foreach (ForestTree tree in trees)
            {
                tree.ResetTree();
            }

            // Two trees count as neighbours if they stand less than 0.95
            // apart.
            foreach (ForestTree tree in trees)
            {
                // Rebuilt every round. Each pair is tested from both sides, so two trees closer
                // than 0.95 end up in each other's lists. The cost grows with the square of the
                // tree count.
                tree.Neighbours.Clear();

                foreach (ForestTree other in trees)
                {
                    if (other != tree && Vector3.Distance(other.transform.position, tree.transform.position) < 0.95f)
                    {
                        tree.Neighbours.Add(other);
                    }
                }
            }

            foreach (TowerSite site in sites)
            {
                site.ResetSite();
            }

            dropCooldown = 0f;
            spreadClock = 0f;
        }

        private int TowersBuilt()
        {
            int built = 0;
            foreach (TowerSite site in sites)
            {
                built += site.Built ? 1 : 0;
            }

            return built;
        }

        /// <inheritdoc />
        protected override void Tick(float deltaTime)
        {
            dropCooldown = Mathf.Max(0f, dropCooldown - deltaTime);

            // Example: 75 s into the round the temperature is halfway from 26 to 44, which is 35
            // degrees. The ignition chance is then (35 - 30) / 14 × 0.008 ≈ 0.0029 per second, or
            // about 0.00005 per tree in a 1/60 s frame.
            float temperature = FireWeather.Temperature(Elapsed);

            // Ignition is a chance per second, scaled to this frame.
            float kindle = FireWeather.IgnitionPerSecond(temperature) * deltaTime;

            // Spread runs on its own clock so a long burn does not set the
            // whole neighbourhood off at once.
            spreadClock += deltaTime;
            // Time past the full second is dropped when the clock resets, so spreading happens on
            // at most one frame per reset, roughly once a second.
            bool spread = spreadClock >= 1f;
            if (spread)
            {
                spreadClock = 0f;
            }

            foreach (ForestTree tree in trees)
            {
                // A tree that catches this frame skips the rest of the loop, so it neither burns
                // nor spreads until the next frame.
                if (tree.State == TreeState.Healthy && random.NextDouble() < kindle)
                {
                    tree.Ignite();
                    continue;
                }

                if (tree.State != TreeState.Burning)
                {
                    continue;
                }

                // A fire is only spotted once a built tower stands close
                // enough to it.
                if (!tree.Spotted && SeenFromTower(tree))
                {
                    // Each fire is spotted only once, so the toast is not repeated while the tree
                    // keeps burning.
                    tree.Spotted = true;
                    Toast("Tower: smoke spotted, crew on the way.");
                }

                // This check comes before Burn. A fire spotted early goes out once it has burned
                // CrewTime (2.5 s), well before burnout at 10 s. A fire spotted later than that
                // goes out on this same check.
                if (tree.Spotted && tree.BurningFor >= FireWeather.CrewTime)
                {
                    tree.PutOut();
                    continue;
                }

                tree.Burn(deltaTime);

                // Fires that have burned long enough creep into the neighbours.
                if (!spread || tree.BurningFor < FireWeather.SpreadAfter)
                {
                    continue;
                }

                // Only fires that have burned at least SpreadAfter (4 s) spread, and only on a
                // spreading frame; each healthy neighbour then catches with a 30% chance. A
                // neighbour later in the list that catches here is already Burning when the loop
                // reaches it.
                foreach (ForestTree neighbour in tree.Neighbours)
                {
                    if (neighbour.State == TreeState.Healthy && random.NextDouble() < 0.30)
                    {
                        neighbour.Ignite();
                    }
                }
            }

            // The loss check comes first, so a forest with less than half still standing loses
            // even on the frame the time runs out.
            if (AliveShare < 0.5f)
            {
                Finish(false, "Half of the forest is gone. Towers early, and watch the edges.");
            }
            else if (Elapsed >= FireWeather.RoundSeconds)
            {
                Finish(true, $"The heatwave is over. {Mathf.RoundToInt(AliveShare * 100f)}% of the forest made it.");
            }
        }

        private bool SeenFromTower(ForestTree tree)
        {
            foreach (TowerSite site in sites)
            {
                // The distance between world positions counts up to and including the tower's
                // radius.
                if (site.Built && Vector3.Distance(site.transform.position, tree.transform.position) <= site.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <inheritdoc />
        protected override Component Pick(Collider collider)
        {
            TowerSite site = collider.GetComponentInParent<TowerSite>();
            if (site != null)
            {
                // Returning null refuses the tap: a site that is already built, or any site once
                // three towers stand, is not offered.
                return site.Built || TowersBuilt() >= MaxTowers ? null : site;
            }

            ForestTree tree = collider.GetComponentInParent<ForestTree>();
            // Only burning trees are valid targets for a water drop.
            return tree != null && tree.State == TreeState.Burning ? tree : null;
        }

        /// <inheritdoc />
        protected override void Tapped(Component target, Vector3 point)
        {
            if (target is TowerSite site)
            {
                site.Build();
                Toast($"Watchtower {TowersBuilt()} of {MaxTowers} is up.");
                return;
            }

            // Pick offers only unbuilt sites and burning trees, so anything that is not a site is
            // taken as a tree.
            var tree = (ForestTree)target;
            if (dropCooldown > 0f)
            {
                Toast("The plane is refilling.");
                return;
            }

            // The cooldown restarts only after a drop that happens; a refused tap leaves the
            // running cooldown as it was.
            tree.PutOut();
            dropCooldown = FireWeather.DropCooldown;
        }

        /// <inheritdoc />
        protected override void Refresh()
        {
            float temperature = FireWeather.Temperature(Elapsed);
            // warm runs from 0 to 1 over the temperature range; at 35 degrees it is 0.5.
            float warm = Mathf.InverseLerp(FireWeather.StartTemperature, FireWeather.PeakTemperature, temperature);

            int burning = 0;
            foreach (ForestTree tree in trees)
            {
                burning += tree.State == TreeState.Burning ? 1 : 0;
            }

            if (heat != null)
            {
                // Alpha grows with the heat and with up to six burning trees: at peak heat with
                // six fires it reaches 0.08 + 0.18 + 0.18 = 0.44. Fog density below gains 0.01 per
                // burning tree, with no cap.
                heat.style.backgroundColor = new Color(0.95f, 0.45f, 0.10f, 0.08f + warm * 0.18f + Mathf.Min(burning, 6) * 0.03f);
            }

            // Smoke and heat shimmer, carried by the scene's own fog.
            SetFog(true, Color.Lerp(new Color(0.75f, 0.70f, 0.60f), new Color(0.55f, 0.35f, 0.25f), warm), 0.02f + burning * 0.01f);

            if (sun != null)
            {
                sun.color = Color.Lerp(new Color(1.0f, 0.95f, 0.85f), new Color(1.0f, 0.60f, 0.35f), warm);
                sun.intensity = Mathf.Lerp(1.05f, 1.45f, warm);
            }

            // When the interface has not been built, the scene effects above still update but the
            // labels are skipped.
            if (celsius == null)
            {
                return;
            }

            celsius.text = $"{Mathf.RoundToInt(temperature)}°";
            // The mercury height spans 20 to 182 inside the 190-tall glass.
            mercury.style.height = Mathf.Lerp(20f, 182f, warm);

            float share = AliveShare;
            forestLabel.text = $"{Mathf.RoundToInt(share * 100f)}%";
            forestBar.style.width = 170f * share;
            // The bar switches to the ember colour once less than 65% of the forest stands.
            forestBar.style.backgroundColor = share < 0.65f ? Ember : (Color)new Color32(70, 120, 50, 255);

            // Filled triangles count the towers still available and hollow ones the towers built,
            // so with one tower built the label reads ▲▲△.
            towersLabel.text = $"Towers  {new string('▲', MaxTowers - TowersBuilt())}{new string('△', TowersBuilt())}   Fires  {burning}";
            dropLabel.text = dropCooldown > 0f
                ? $"Water plane back in {dropCooldown:0.0} s"
                : "Water plane ready: tap a fire";
        }
    }
}
