/*
 * Runs the Clean Air round: the player picks a tool from three HUD buttons and taps an empty
 * BuildSlot, and Tapped checks the tool's effect and cost through CityPlan, then builds, spends,
 * lowers Pm and hides parked cars. A round is won once Pm reaches TargetPm and lost once
 * CanStillBuild finds no affordable, useful build. ResetRound fills the slot and car lists and
 * restores the starting values. Refresh turns Pm, Budget and the chosen tool into haze, fog,
 * sunlight, the meter and the button tints.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Choose what to put along the road: more trees, bike lanes, a bus stop. Each one costs, each
    /// one makes the air cleaner, and when it is clean enough the round is won.
    /// 
    /// Feedback: a brown haze and fog, the PM2.5 reading with its colored band, the budget left
    /// and the cars at the curb. The round is lost when nothing affordable that helps can be built.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clean Air")]
    public sealed class CleanAirGame : EcoGameBase
    {
        private static readonly Color Ink = new Color32(0x1E, 0x24, 0x2C, 0xFF);

        /// <summary>
        /// Filled only in ResetRound; until then CanStillBuild sees no slots and returns false.
        /// </summary>
        private readonly List<BuildSlot> slots = new List<BuildSlot>();
        private readonly List<TrafficCar> cars = new List<TrafficCar>();
        private VisualElement smog;
        private Label pmValue, band;
        private Label budgetValue, hint;
        private readonly List<VisualElement> segments = new List<VisualElement>();
        private CityBuild tool = CityBuild.Tree;
        private readonly Dictionary<CityBuild, Button> tools = new Dictionary<CityBuild, Button>();

        public float Pm { get; private set; } = CityPlan.StartPm;
        public int Budget { get; private set; } = CityPlan.StartBudget;
        public CityBuild Tool => tool;

        // ------------------------------ interface ------------------------------

        protected override void BuildInterface(VisualElement layer)
        {
            smog = Box(layer, Color.clear, 0, 0);
            // The smog overlay spans the whole layer; Refresh sets its color from Pm.
            Pin(smog, 0, 0); smog.style.right = smog.style.bottom = 0;

            // The PM2.5 reading with its band and scale.
            var meter = Box(layer, new Color(1, 1, 1, 0.94f), 14, 14);
            Pin(meter, 16, 92);
            meter.style.width = 210;
            var pmLabel = Text(meter, "PM2.5 NOW", 11, new Color(0.4f, 0.43f, 0.47f), true);
            pmLabel.style.letterSpacing = 2;
            var reading = new VisualElement { pickingMode = PickingMode.Ignore };
            reading.style.flexDirection = FlexDirection.Row;
            reading.style.alignItems = Align.FlexEnd;
            meter.Add(reading);
            // The starting text matches StartPm, 68 in the "Very poor" band (index 4), until
            // Refresh rewrites it.
            pmValue = Text(reading, "68", 46, Ink, true);
            var pmUnit = Text(reading, " µg/m³", 13, new Color(0.4f, 0.43f, 0.47f));
            pmUnit.style.marginBottom = 9;
            band = Text(meter, CityPlan.BandNames[4], 13, Color.white, true);
            band.style.alignSelf = Align.FlexStart;
            band.style.paddingLeft = band.style.paddingRight = 9;
            band.style.paddingTop = band.style.paddingBottom = 3;
            band.style.borderTopLeftRadius = band.style.borderTopRightRadius = band.style.borderBottomLeftRadius = band.style.borderBottomRightRadius = 10;

            var ruler = new VisualElement { pickingMode = PickingMode.Ignore };
            ruler.style.flexDirection = FlexDirection.Row;
            ruler.style.marginTop = 10;
            meter.Add(ruler);
            // Cleared first so building the interface again does not add a second set of segments.
            segments.Clear();
            for (int i = 0; i < CityPlan.BandColors.Length; i++)
            {
                var piece = Box(ruler, CityPlan.BandColors[i], 0, 0);
                piece.style.flexGrow = 1; piece.style.height = 6; piece.style.marginRight = 2;
                segments.Add(piece);
            }
            hint = Text(meter, "Goal: Fair (20 or less)", 11, new Color(0.4f, 0.43f, 0.47f));
            hint.style.marginTop = 6;

            // Budget counter in the top-right.
            var purse = Box(layer, Ink, 22, 10);
            Pin(purse, -16, 92);
            purse.style.paddingLeft = purse.style.paddingRight = 16;
            purse.style.flexDirection = FlexDirection.Row;
            purse.style.alignItems = Align.Center;
            Text(purse, "CITY BUDGET  ", 10, new Color(0.7f, 0.75f, 0.8f), true);
            budgetValue = Text(purse, "€120k", 22, new Color32(0xFF, 0xD6, 0x5A, 0xFF), true);

            // Logos near the bottom-left corner.
            var credits = Box(layer, new Color(1, 1, 1, 0.9f), 8, 8);
            Pin(credits, 16, -150);
            Logos(credits, 30, false);
        }

        protected override void AddControls()
        {
            // Cleared so a second AddControls call does not keep stale buttons.
            tools.Clear();
            foreach (var build in new[] { CityBuild.Tree, CityBuild.BikeLane, CityBuild.BusStop })
            {
                string word = build == CityBuild.BikeLane ? "Bike lane" : build == CityBuild.BusStop ? "Bus stop" : "Tree";
                // Each loop iteration has its own build variable, so each button's lambda selects
                // its own tool.
                var button = AddHudButton($"{word}  €{CityPlan.Cost(build)}k", () => { tool = build; Refresh(); });
                tools[build] = button;
            }
        }

        protected override void ResetRound()
        {
            // Inactive objects are included because cars hidden during a round are
            // SetActive(false) and must be found again here.
            GetComponentsInChildren(true, slots);
            GetComponentsInChildren(true, cars);
            foreach (var s in slots) s.Clear();
            // Brings back every car the previous round removed.
            foreach (var c in cars) c.gameObject.SetActive(true);
            Pm = CityPlan.StartPm;
            Budget = CityPlan.StartBudget;
            tool = CityBuild.Tree;
        }

        protected override void Tick(float deltaTime)
        {
        }

        protected override Component Pick(Collider collider)
        {
            var slot = collider.GetComponentInParent<BuildSlot>();
            // A built slot gives null, so it is not offered as a tap target.
            return slot != null && slot.Built == CityBuild.None ? slot : null;
        }

        protected override void Tapped(Component target, Vector3 point)
        {
            var slot = (BuildSlot)target;
            float effect = CityPlan.Effect(tool, slot.Roadside);
            int cost = CityPlan.Cost(tool);
            // The effect check comes before the cost check, so an off-road bike lane shows the
            // road message even when it is also unaffordable.
            if (effect <= 0f)
            {
                Toast("That goes along a road. Try a plot by the street.");
                return;
            }
            if (cost > Budget)
            {
                Toast("Not enough money for that.");
                return;
            }
            slot.Build(tool);
            Budget -= cost;
            // Pm never drops below 6. Example: a roadside bus stop at the start takes 68 to 53 and
            // costs 30, leaving 90.
            Pm = Mathf.Max(6f, Pm - effect);
            // A bus stop takes two of the parked cars off the road, a lane takes one, the tree none.
            int removed = CityPlan.CarsRemoved(tool);
            // Hides the first active cars in list order until the build's count is used up; cars
            // already hidden are skipped.
            foreach (var car in cars)
            {
                if (removed <= 0 || !car.gameObject.activeSelf) continue;
                car.gameObject.SetActive(false); removed--;
            }
            // The win is checked before the loss, so a build that reaches the target still wins
            // even if it leaves nothing to spend.
            if (Pm <= CityPlan.TargetPm)
            {
                Finish(true, $"PM2.5 is down to {Mathf.RoundToInt(Pm)}. People can breathe in this city again.");
                return;
            }
            if (!CanStillBuild())
                Finish(false, "The budget is gone and the air is still bad. Roadside plots work harder, try again.");
        }

        /// <summary>
        /// True when any empty slot has a tool that is both affordable and useful there. Example:
        /// with 10 left and only off-road slots, a tree (cost 10, effect 4) still fits; with 5 left
        /// nothing does, since the cheapest build costs 10.
        /// </summary>
        private bool CanStillBuild()
        {
            foreach (var s in slots)
                if (s.Built == CityBuild.None)
                    foreach (var b in new[] { CityBuild.Tree, CityBuild.BikeLane, CityBuild.BusStop })
                        if (CityPlan.Cost(b) <= Budget && CityPlan.Effect(b, s.Roadside) > 0f) return true;
            return false;
        }

        // ------------------------------ reflection ------------------------------

        protected override void Refresh()
        {
            // Maps Pm onto 0 to 1 and clamps at both ends: 68 gives (68−10)/60 ≈ 0.97, 20 gives
            // about 0.17, and 10 or less gives 0.
            float smoggy = Mathf.InverseLerp(10f, 70f, Pm);
            if (smog != null) smog.style.backgroundColor = new Color(0.62f, 0.56f, 0.38f, 0.42f * smoggy);
            SetFog(true, Color.Lerp(new Color(0.75f, 0.84f, 0.93f), new Color(0.6f, 0.56f, 0.45f), smoggy),
                           Mathf.Lerp(0.005f, 0.13f, smoggy));
            if (sun != null) { sun.color = Color.Lerp(Color.white, new Color(1f, 0.75f, 0.5f), smoggy); sun.intensity = Mathf.Lerp(1.15f, 0.65f, smoggy); }

            // Example: 68 falls under the top of 75 and gives index 4, "Very poor"; exactly 20
            // gives index 1, "Fair".
            int b = CityPlan.Band(Pm);
            // pmValue and band are created together in BuildInterface, so one null check covers
            // both texts.
            if (pmValue != null) { pmValue.text = Mathf.RoundToInt(Pm).ToString(); band.text = CityPlan.BandNames[b]; }
            if (band != null)
            {
                band.style.backgroundColor = CityPlan.BandColors[b];
                // The three cleanest bands get dark Ink text and the rest get white.
                band.style.color = b <= 2 ? Ink : Color.white;
                for (int i = 0; i < segments.Count; i++)
                {
                    // The current band's segment is drawn taller and fully opaque; the others are
                    // drawn lower and faded.
                    segments[i].style.height = i == b ? 12 : 6;
                    segments[i].style.opacity = i == b ? 1f : 0.45f;
                }
                budgetValue.text = $"€{Budget}k";
                hint.text = (State == RoundState.Won) ? "Target reached" : "Goal: Fair (20 or less)";
            }
            foreach (var kvp in tools)
            {
                bool selected = kvp.Key == tool;
                // The cast is needed because the two branches are a Color32 and a Color; the
                // selected tool is shown green with white text.
                Tint(kvp.Value, selected ? (Color)new Color32(0x2E, 0x7D, 0x50, 0xFF) : new Color(1, 1, 1, 0.92f),
                     selected ? Color.white : Ink);
            }
        }
    }
}
