/*
 * Runs a reef-cleaning dive on top of EcoGameBase, which builds the HUD layer through
 * BuildInterface and starts rounds through ResetRound. While a round is playing, the base class
 * calls Tick and Refresh each frame, and calls Refresh again after each handled tap. ResetRound
 * gathers the debris, fish and vents under this object. Tapped then bags debris or charges air for
 * tapping a fish. Tick drains or refills Oxygen depending on vent distance and ends the round at
 * zero. The share of debris bagged drives the fog, murk, light and fish visibility.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Clear Sea: explore a reef, bag the drifting plastic and stay near the air vents so the
    /// diver keeps breathing. Fish come back as the reef gets cleaner; tapping a fish costs air.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clear Sea")]
    public sealed class ClearSeaGame : EcoGameBase
    {
        private const int BubbleSlots = 10;
        /// <summary>
        /// Pieces needed to win, capped by the debris actually present: with 8 pieces in the scene
        /// the dive ends at 8.
        /// </summary>
        private const int CollectTarget = 12;

        /// <summary>Air in the diver's tank, 0-100.</summary>
        public float Oxygen { get; private set; } = 100f;

        /// <summary>Pieces of debris bagged this dive.</summary>
        public int Collected { get; private set; }

        /// <summary>Grams of plastic cleaned up this dive.</summary>
        public float Grams { get; private set; }

        private static readonly Color Foam = new Color(0.86f, 0.97f, 1f);
        private readonly List<Debris> debris = new();
        private readonly List<SeaFish> fish = new();
        private readonly List<AirVent> vents = new();
        private readonly List<VisualElement> bubbles = new();
        private VisualElement murk;
        private Label countLabel, gramsLabel, depthLabel, breathLabel;
        private Quaternion sunStart;
        /// <summary>
        /// Set once the sun's first rotation is captured, so restarts sway around that rotation
        /// rather than an already swayed one.
        /// </summary>
        private bool sunKnown;

        protected override void BuildInterface(VisualElement layer)
        {
            // A thin blue-green wash over the whole view
            murk = Box(layer, Color.clear);
            Pin(murk, 0, 0);
            // Zero on all four sides stretches the wash over the layer; it starts clear and
            // Refresh gives it its colour.
            murk.style.right = murk.style.bottom = 0;

            // Dive panel: the air tank and the depth gauge
            VisualElement diver = new() { pickingMode = PickingMode.Ignore };
            Pin(diver, 18, 92);
            layer.Add(diver);
            VisualElement tank = new() { pickingMode = PickingMode.Ignore };
            tank.style.flexDirection = FlexDirection.Row;
            diver.Add(tank);
            // Emptied first so building the interface again leaves no entries from an earlier
            // build in the list.
            bubbles.Clear();
            for (int i = 0; i < BubbleSlots; i++)
            {
                // A radius of 11 on a 22-pixel square makes each bubble a circle; the border keeps
                // empty, clear bubbles visible as rings.
                VisualElement bubble = Box(tank, Foam, 11);
                bubble.style.width = bubble.style.height = 22;
                bubble.style.marginRight = 5;
                bubble.style.borderTopWidth = bubble.style.borderBottomWidth =
                    bubble.style.borderLeftWidth = bubble.style.borderRightWidth = 2;
                bubble.style.borderTopColor = bubble.style.borderBottomColor =
                    bubble.style.borderLeftColor = bubble.style.borderRightColor = Foam;
                bubbles.Add(bubble);
            }
            breathLabel = Text(diver, "AIR", 12, Foam, true);
            breathLabel.style.marginTop = 4;
            breathLabel.style.letterSpacing = 4;
            depthLabel = Text(layer, "-8 m", 34, new Color(0.86f, 0.97f, 1f, 0.85f));
            Pin(depthLabel, -20, 86);

            // Catch panel: bags of debris brought up so far
            VisualElement catchPanel = Box(layer, new Color(0.02f, 0.16f, 0.25f, 0.72f), 18, 12);
            Pin(catchPanel, -18, -165);
            catchPanel.style.alignItems = Align.FlexEnd;
            countLabel = Text(catchPanel, $"0 / {CollectTarget}", 30, Color.white, true);
            gramsLabel = Text(catchPanel, "0 g of plastic out", 13, Foam);

            // Action bar with the two workshop logos
            VisualElement action = Box(layer, new Color(0.0f, 0.12f, 0.2f, 0.5f), 14, 8);
            Pin(action, 18, -160);
            action.style.borderTopWidth = action.style.borderBottomWidth =
                action.style.borderLeftWidth = action.style.borderRightWidth = 1;
            action.style.borderTopColor = action.style.borderBottomColor =
                action.style.borderLeftColor = action.style.borderRightColor = new Color(1f, 1f, 1f, 0.3f);
            Logos(action, 24);
        }

        #region Round

        protected override void ResetRound()
        {
            // includeInactive is true because bagged debris and hidden fish are deactivated but
            // must still be found; each call refills its list.
            GetComponentsInChildren(true, debris);
            GetComponentsInChildren(true, fish);
            GetComponentsInChildren(true, vents);
            foreach (Debris piece in debris) piece.ResetDebris();
            Oxygen = 100f;
            Collected = 0;
            Grams = 0f;
            if (sun != null && !sunKnown)
            {
                sunKnown = true;
                sunStart = sun.transform.rotation;
            }
            ShowFish();
        }

        /// <summary>Fish come back as the reef gets cleaned up.</summary>
        private void ShowFish()
        {
            // Share of all debris bagged, not of the win target: 6 of 20 gives 0.3, showing every
            // fish whose ReturnsAt is at most 0.3. With no debris it stays 0.
            float cleaned = debris.Count > 0 ? (float)Collected / debris.Count : 0f;
            foreach (SeaFish creature in fish) creature.gameObject.SetActive(cleaned >= creature.ReturnsAt);
        }

        protected override void Tick(float deltaTime)
        {
            bool breathing = false;
            // The player breathes if any vent is within 0.9 on the ground plane; height is
            // ignored.
            foreach (AirVent vent in vents)
                if (FlatDistanceToPlayer(vent.transform.position) <= 0.9f) breathing = true;
            // Per second, +14 near a vent and -1.15 away. A full tank lasts about 87 s away from
            // vents, and an empty one refills in about 7 s.
            Oxygen = Mathf.Clamp(Oxygen + (breathing ? 14f : -1.15f) * deltaTime, 0f, 100f);
            if (breathLabel != null)
                breathLabel.text = breathing ? "BREATHING" : Oxygen < 25f ? "AIR LOW, FIND A VENT" : "AIR";
            // Pitch sways 4 degrees either way while yaw turns 6 degrees per second, both relative
            // to the captured start rotation.
            if (sun != null && sunKnown)
                sun.transform.rotation = sunStart * Quaternion.Euler(Mathf.Sin(Time.time * 0.7f) * 4f, Time.time * 6f, 0f);
            // Finish does nothing once the round has left Playing, so the round ends only once.
            if (Oxygen <= 0f) Finish(false, "Out of air. Surface, breathe, and dive again.");
        }

        protected override Component Pick(Collider collider)
        {
            Debris piece = collider.GetComponentInParent<Debris>();
            // Debris takes priority over a fish in the same hierarchy; the cast gives both
            // branches a common type. Null makes PickAt try the next hit.
            return piece != null ? (Component)piece : collider.GetComponentInParent<SeaFish>();
        }

        protected override void Tapped(Component target, Vector3 point)
        {
            if (target is SeaFish)
            {
                // A fish tap costs 8 air, floored at 0; at 0 the next Tick ends the round.
                Oxygen = Mathf.Max(0f, Oxygen - 8f);
                Toast("That's a fish! Chasing wildlife costs you air.");
                return;
            }
            // Pick yields only Debris or SeaFish and PickAt drops nulls, so any target reaching
            // here is Debris.
            Debris piece = (Debris)target;
            // Deactivating hides the piece and stops its drift until ResetDebris reactivates it on
            // restart.
            piece.gameObject.SetActive(false);
            Collected++;
            Grams += piece.Grams;
            Toast(string.IsNullOrEmpty(piece.Fact) ? piece.Kind + " bagged." : piece.Fact);
            ShowFish();
            if (Collected >= Mathf.Min(CollectTarget, debris.Count))
                Finish(true, $"Bag full: {Collected} pieces, {Grams / 1000f:0.00} kg of plastic out of the sea.");
        }

        /// <summary>
        /// Fog, murk and light clear up as the reef gets cleaned; the air tank, catch and depth
        /// readouts follow the dive.
        /// </summary>
        protected override void Refresh()
        {
            // Same fraction as ShowFish. With 20 pieces and a target of 12, it is 0.6 when the
            // dive is won.
            float done = debris.Count > 0 ? (float)Collected / debris.Count : 0f;
            SetFog(true, Color.Lerp(new Color(0.16f, 0.3f, 0.22f), new Color(0.2f, 0.5f, 0.68f), done),
                Dive.FogDensity(done));
            if (murk != null)
                murk.style.backgroundColor = Color.Lerp(new Color(0.18f, 0.32f, 0.16f, 0.42f),
                    new Color(0.05f, 0.35f, 0.55f, 0.15f), done);
            if (sun != null)
            {
                sun.color = Color.Lerp(new Color(0.55f, 0.7f, 0.45f), new Color(0.75f, 0.92f, 1f), done);
                sun.intensity = Mathf.Lerp(0.55f, 1.1f, done);
            }
            // The labels exist only if BuildInterface ran, which needs the HUD document; fog and
            // light update either way.
            if (countLabel == null) return;
            int filled = Dive.Bubbles(Oxygen, BubbleSlots);
            for (int i = 0; i < bubbles.Count; i++)
                bubbles[i].style.backgroundColor = i < filled ? (Oxygen < 25f ? new Color(1f, 0.55f, 0.45f) : Foam) : Color.clear;
            countLabel.text = $"{Collected} / {Mathf.Min(CollectTarget, debris.Count)}";
            // For example, 1250 g reads "1.25 kg" and 640.4 g reads "640 g".
            gramsLabel.text = Grams >= 1000f ? $"{Grams / 1000f:0.00} kg of plastic out" : $"{Mathf.RoundToInt(Grams)} g of plastic out";
            // PingPong goes 0 to 3 and back at 0.2 per second, so the gauge moves between -8 and
            // -11 m over a 30 s cycle.
            depthLabel.text = $"-{8 + Mathf.RoundToInt(Mathf.PingPong(Elapsed * 0.2f, 3f))} m";
        }

        #endregion
    }
}
