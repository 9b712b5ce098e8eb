/*
 * Plays placement modules and eco mini-games in the desktop example scene, judging each round by
 * toasts, HUD text and the game's state. Log lines carrying the toolkit prefix are collected as
 * toasts from the static Engine.Logged event, which the constructor subscribes and Dispose
 * releases; xUnit builds one instance per test. Each game builder adds the game with Add, creates
 * child parts with Part and sets their serialized fields with Set. The tests then drive it with
 * ClickAt, ClickModuleButton and stepped time through Wait. The last toast, toasts[^1], is the
 * usual check on what the game said after an action.
 */
using System;
using System.Collections.Generic;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;
using Xunit;
using static Gallator.ARToolkit.Tests.ModuleScene;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>Module placement and the six eco games, played in the start's scene by clicks and stepped time.</summary>
    public sealed class EcoGameTests : IDisposable
    {
        /// <summary>
        /// This prefix is stripped from logged lines before they are stored as toasts.
        /// </summary>
        const string Prefix = "[Gallator AR Toolkit] ";
        readonly List<string> toasts = new List<string>();
        /// <summary>
        /// Set by Game or by a test directly; Wait and Hud read it, so they need a loaded scene.
        /// </summary>
        DesktopScene scene;

        public EcoGameTests()
        {
            Engine.Logged += OnLogged;
        }

        /// <summary>
        /// The handler must go because Engine.Logged is static: a leftover one would keep filling a
        /// finished test's list.
        /// </summary>
        public void Dispose() => Engine.Logged -= OnLogged;

        void OnLogged(string text, LogType type)
        {
            // Only plain Log entries with the prefix count; warnings, errors and unprefixed lines
            // are ignored.
            if (type == LogType.Log && text.StartsWith(Prefix)) toasts.Add(text.Substring(Prefix.Length));
        }

        /// <summary>The start's scene with game T at the origin, placed at app start.</summary>
        T Game<T>(Action<T> content) where T : EcoGameBase
        {
            scene = DesktopScene.Load();
            T game = Add<T>(scene, content);
            // Two frames let the game place itself at app start and begin its round, which the
            // Playing assertion confirms.
            scene.Frames(2);
            Assert.Equal(RoundState.Playing, game.State);
            return game;
        }

        /// <summary>
        /// Sets each named serialized field in turn and returns the same component, so the builders
        /// can wrap Part in it and keep the result.
        /// </summary>
        static C Set<C>(C part, params (string field, object value)[] fields) where C : Component
        {
            foreach (var (field, value) in fields) DesktopScene.SetSerialized(part, field, value);
            return part;
        }

        /// <summary>
        /// Gives a part a named empty child for the games to switch on and off, such as markers,
        /// trees and fires.
        /// </summary>
        static GameObject Blank(Component parent, string name) => Part<Transform>(parent, name, Vector3.up).gameObject;

        /// <summary>Runs time in big steps (the games' clocks), up to the given seconds or the round's end.</summary>
        void Wait(EcoGameBase game, float seconds, float step = 0.25f)
        {
            // Large frame steps move the games' clocks quickly; at the default 0.25 s, Wait(game,
            // 1f) runs four frames. The loop stops once the round ends, and FrameTime returns to
            // 1/60 s for the clicks that follow.
            Engine.FrameTime = step;
            for (float t = 0f; t < seconds && game.State == RoundState.Playing; t += step) scene.Frames(1);
            Engine.FrameTime = 1f / 60f;
        }

        string Hud(Component game) => HudText(scene, game);

        [Fact]
        public void AtAppStartPlacesAtTheAuthoredPoseAndShowsTheChildren()
        {
            scene = DesktopScene.Load();
            Pose placed = default;
            GameObject bench = null;
            ModulePlacement placement = Add<ModulePlacement>(scene, p =>
            {
                p.transform.SetPositionAndRotation(new Vector3(1f, 0f, 2f), Quaternion.Euler(0f, 30f, 0f));
                bench = Blank(p, "Bench");
                p.Placed += pose => placed = pose;
            });
            // The module's children stay inactive until it is placed.
            Assert.False(bench.activeSelf);
            scene.Frames(2);
            Assert.True(placement.IsPlaced);
            // Placed reports the authored position, and the transform keeps it.
            Assert.Equal(new Vector3(1f, 0f, 2f), placed.position);
            Assert.Equal(new Vector3(1f, 0f, 2f), placement.transform.position);
            Assert.True(bench.activeInHierarchy);
        }

        [Fact]
        public void TapToPlacePutsTheModuleOnTheTappedFloorFacingTheUser()
        {
            scene = DesktopScene.Load();
            ModulePlacement placement = Add<ModulePlacement>(scene, p =>
            {
                // Tap-to-place waits for a floor tap instead of placing at app start.
                p.PlacementMode = PlacementMode.TapToPlace;
                DesktopScene.SetSerialized(p, "displayName", "Bench");
                Blank(p, "Seat");
            });
            scene.Frames(2);
            Assert.Contains("Tap the floor to place Bench.", toasts);
            Assert.Equal("Tap the floor to place Bench.", scene.Hud.Modules.InfoText);
            // This point misses the floor, so the module answers with a short hint and stays
            // unplaced.
            scene.Click(new Vector2(640f, 719f));
            Assert.Equal("Tap the floor.", toasts[^1]);
            Assert.False(placement.IsPlaced);

            var spot = new Vector3(0.5f, 0f, 0.3f);
            ClickAt(scene, spot);
            Assert.True(placement.IsPlaced);
            Assert.True((placement.transform.position - spot).magnitude < 0.01f);
            // The height difference is dropped, so forward must point horizontally at the camera
            // within a dot product of 0.999.
            Vector3 toUser = scene.Camera.transform.position - spot;
            toUser.y = 0f;
            Assert.True(Vector3.Dot(placement.transform.forward, toUser.normalized) > 0.999f);
            Assert.True(placement.transform.GetChild(0).gameObject.activeSelf);

            // Move arms tap placement again and Cancel disarms it, clearing the info text. The
            // later click at the origin must then leave the module where it was.
            ClickModuleButton(scene, "Move Bench");
            Assert.True(placement.IsAwaitingTap);
            Assert.Equal("Tap the floor to place Bench.", toasts[^1]);
            ClickModuleButton(scene, "Cancel");
            Assert.False(placement.IsAwaitingTap);
            Assert.Equal("", scene.Hud.Modules.InfoText);
            ClickAt(scene, Vector3.zero);
            Assert.True((placement.transform.position - spot).magnitude < 0.01f);
        }

        // ------------------------------ Clean Air ------------------------------

        CleanAirGame CleanAir(int roadside, bool offRoad, out List<BuildSlot> slots)
        {
            var built = new List<BuildSlot>();
            CleanAirGame game = Game<CleanAirGame>(g =>
            {
                // Roadside slots come first and the optional off-road slot last. With roadside 4,
                // indices 0–3 are roadside and 4 is not, spaced at -0.6 + 0.3i, from -0.6 to 0.6
                // along x.
                for (int i = 0; i < roadside + (offRoad ? 1 : 0); i++)
                {
                    BuildSlot slot = Part<BuildSlot>(g, "Slot " + i, new Vector3(-0.6f + 0.3f * i, 0f, 0f));
                    Set(slot, ("roadside", i < roadside), ("marker", Blank(slot, "Marker")), ("tree", Blank(slot, "Tree")),
                        ("bikeLane", Blank(slot, "Lane")), ("busStop", Blank(slot, "Bus stop")));
                    built.Add(slot);
                }
                // Two cars drive from (-1, 0, 1) to (1, 0, 1).
                for (int i = 0; i < 2; i++)
                    Set(Part<TrafficCar>(g, "Car", Vector3.zero), ("from", new Vector3(-1f, 0f, 1f)), ("to", new Vector3(1f, 0f, 1f)));
            });
            slots = built;
            return game;
        }

        [Fact]
        public void CleanAirIsWonWhenRoadsideBuildsBringPmTo20()
        {
            CleanAirGame game = CleanAir(4, true, out List<BuildSlot> slots);
            // The round opens at PM2.5 68 with a €120k budget.
            Assert.Contains("68 |  µg/m³ | Very poor | Goal: Fair (20 or less) | CITY BUDGET   | €120k", Hud(game));
            ClickModuleButton(scene, "Bus stop");
            // Slot 4 is off-road, so the bus stop is refused there.
            ClickAt(scene, slots[4].transform.position);
            Assert.Equal("That goes along a road. Try a plot by the street.", toasts[^1]);
            // Three roadside bus stops bring PM2.5 to 23 and the budget from 120 to 30, so €30k
            // each, and the cars disappear.
            for (int i = 0; i < 3; i++) ClickAt(scene, slots[i].transform.position);
            Assert.Contains("23 |  µg/m³ | Moderate", Hud(game));
            Assert.Contains("€30k", Hud(game));
            Assert.Equal(0, game.GetComponentsInChildren<TrafficCar>().Length);
            Assert.True(slots[0].transform.Find("Bus stop").gameObject.activeSelf);
            Assert.False(slots[0].transform.Find("Marker").gameObject.activeSelf);

            ClickModuleButton(scene, "Tree");
            // A tree on the last roadside slot takes PM2.5 to 16, under the goal of 20, for €10k
            // (30 → 20). After the win, a click on slot 4 builds nothing.
            ClickAt(scene, slots[3].transform.position);
            Assert.Equal(RoundState.Won, game.State);
            Assert.Equal("PM2.5 is down to 16. People can breathe in this city again.", toasts[^1]);
            Assert.Contains("16 |  µg/m³ | Fair | Target reached | CITY BUDGET   | €20k", Hud(game));
            ClickAt(scene, slots[4].transform.position);
            Assert.Equal(CityBuild.None, slots[4].Built);

            // Switched off, the game gives the toolkit's HUD back.
            VisualElement root = scene.Document.rootVisualElement;
            // While the game runs, it hides the toolkit's placeables bar through an inline
            // visibility style.
            Assert.Equal(Visibility.Hidden, root.Q("placeables").style.visibility.value);
            game.enabled = false;
            scene.Frames(1);
            // After disabling and one frame, the inline value is cleared and the game's own
            // element, named after its class, is gone.
            Assert.Equal(StyleKeyword.Null, root.Q("placeables").style.visibility.keyword);
            Assert.Null(root.Q(nameof(CleanAirGame)));
        }

        [Fact]
        public void CleanAirIsLostWhenNoSlotIsLeftToHelp()
        {
            // Only three roadside slots. Bus stops on all three leave €30k with PM2.5 still 23,
            // above the goal, and with no slot left the round is lost.
            CleanAirGame game = CleanAir(3, false, out List<BuildSlot> slots);
            ClickModuleButton(scene, "Bus stop");
            foreach (BuildSlot slot in slots) ClickAt(scene, slot.transform.position);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.Equal("The budget is gone and the air is still bad. Roadside plots work harder, try again.", toasts[^1]);
            Assert.Contains("23 |  µg/m³ | Moderate | Goal: Fair (20 or less) | CITY BUDGET   | €30k", Hud(game));
        }

        // ------------------------------ Clear Sea ------------------------------

        ClearSeaGame ClearSea(Vector3 vent, out List<Debris> debris, out SeaFish fish)
        {
            var pieces = new List<Debris>();
            SeaFish swimmer = null;
            ClearSeaGame game = Game<ClearSeaGame>(g =>
            {
                Part<AirVent>(g, "Vent", vent);
                for (int i = 0; i < 3; i++)
                    pieces.Add(Set(Part<Debris>(g, "Debris " + i, new Vector3(-0.4f + 0.4f * i, 0f, 0.4f)),
                        ("kind", "Bottle " + i), ("grams", 20f + 10f * i), ("fact", i == 0 ? "Bottles last 450 years." : "")));
                // At speed 0 the fish stays where it starts, so a click at its position hits it.
                swimmer = Set(Part<SeaFish>(g, "Fish", Vector3.zero), ("centre", new Vector3(0f, 0f, 1.2f)), ("radius", 0.1f), ("speed", 0f));
            });
            debris = pieces;
            fish = swimmer;
            return game;
        }

        [Fact]
        public void ClearSeaIsWonWhenTheBagIsFull()
        {
            ClearSeaGame game = ClearSea(new Vector3(0f, 0f, -0.8f), out List<Debris> debris, out SeaFish fish);
            // Clicking the fish costs air: oxygen drops from full into 92–97.
            ClickAt(scene, fish.transform.position);
            Assert.Equal("That's a fish! Chasing wildlife costs you air.", toasts[^1]);
            Assert.InRange(game.Oxygen, 92f, 97f);
            // With the vent at (0, 0, -0.8), one second of Wait refills oxygen to 100.
            Wait(game, 1f);
            Assert.Equal(100f, game.Oxygen);
            Assert.Contains("BREATHING", Hud(game));

            // Piece 0's fact is shown as the toast, and the piece is deactivated.
            ClickAt(scene, debris[0].transform.position);
            Assert.Equal("Bottles last 450 years.", toasts[^1]);
            Assert.False(debris[0].gameObject.activeSelf);
            ClickAt(scene, debris[1].transform.position);
            Assert.Equal("Bottle 1 bagged.", toasts[^1]);
            // 20 + 30 = 50 g after two pieces; the third adds 40 for 90 g, reported as 0.09 kg.
            Assert.Contains("2 / 3 | 50 g of plastic out", Hud(game));
            ClickAt(scene, debris[2].transform.position);
            Assert.Equal(RoundState.Won, game.State);
            Assert.Equal("Bag full: 3 pieces, 0.09 kg of plastic out of the sea.", toasts[^1]);
        }

        [Fact]
        public void ClearSeaIsLostWhenTheAirRunsOutAwayFromVents()
        {
            // The vent at (2, 0, 2) is far from the player.
            ClearSeaGame game = ClearSea(new Vector3(2f, 0f, 2f), out _, out _);
            // After 70 s the HUD warns of low air; the round ends with 86–88 s elapsed.
            Wait(game, 70f);
            Assert.Contains("AIR LOW, FIND A VENT", Hud(game));
            Wait(game, 30f);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.InRange(game.Elapsed, 86f, 88f);
            Assert.Equal("Out of air. Surface, breathe, and dive again.", toasts[^1]);
        }

        // ------------------------------ Heat Scout ------------------------------

        HeatScoutGame HeatScout(Vector3 at, int columns, int rows, float spacing, int towers, out List<ForestTree> trees, out List<TowerSite> sites)
        {
            var forest = new List<ForestTree>();
            var towerSites = new List<TowerSite>();
            HeatScoutGame game = Game<HeatScoutGame>(g =>
            {
                g.transform.position = at;
                for (int x = 0; x < columns; x++)
                    for (int z = 0; z < rows; z++)
                    {
                        // Columns are centred on x: (x - (columns - 1) / 2) × spacing. Three
                        // columns at spacing 0.5 sit at -0.5, 0 and 0.5, and rows run forward from
                        // z = 0.
                        ForestTree tree = Part<ForestTree>(g, "Tree", new Vector3((x - (columns - 1) * 0.5f) * spacing, 0f, z * spacing));
                        forest.Add(Set(tree, ("crown", tree.GetComponent<Renderer>()), ("fire", Blank(tree, "Fire"))));
                    }
                for (int i = 0; i < towers; i++)
                {
                    // Tower sites sit at x -0.5, 0 and 0.5, just behind the forest at z = -0.5.
                    TowerSite site = Part<TowerSite>(g, "Site", new Vector3(-0.5f + 0.5f * i, 0f, -0.5f));
                    towerSites.Add(Set(site, ("marker", Blank(site, "Marker")), ("tower", Blank(site, "Tower"))));
                }
            });
            trees = forest;
            sites = towerSites;
            return game;
        }

        [Fact]
        public void HeatScoutIsWonWhenTowersWatchTheForestThroughTheHeatwave()
        {
            // A 3 × 2 forest with three tower sites, all built below.
            HeatScoutGame game = HeatScout(Vector3.zero, 3, 2, 0.5f, 3, out _, out List<TowerSite> sites);
            Assert.Contains("26° | FOREST STANDING | 100% | Towers  ▲▲▲   Fires  0 | Water plane ready: tap a fire", Hud(game));
            foreach (TowerSite site in sites) ClickAt(scene, site.transform.position);
            Assert.Equal("Watchtower 3 of 3 is up.", toasts[^1]);
            Assert.True(sites[2].transform.Find("Tower").gameObject.activeSelf);
            // With every tower up, 160 s carries the round to a win. Towers report smoke on their
            // own, the whole forest stands, and the HUD ends at 44°.
            Wait(game, 160f);
            Assert.Equal(RoundState.Won, game.State);
            Assert.Contains("Tower: smoke spotted, crew on the way.", toasts);
            Assert.Equal("The heatwave is over. 100% of the forest made it.", toasts[^1]);
            Assert.Contains("44° | FOREST STANDING | 100% | Towers  △△△", Hud(game));
        }

        [Fact]
        public void HeatScoutIsLostWhenHalfTheForestBurns()
        {
            // A 5 × 5 forest at spacing 0.8, set 0.5 m forward, with no towers.
            HeatScoutGame game = HeatScout(new Vector3(0f, 0f, 0.5f), 5, 5, 0.8f, 0, out List<ForestTree> trees, out _);
            // The first 30 s pass without fire.
            Wait(game, 30f);
            Assert.DoesNotContain(trees, t => t.State != TreeState.Healthy);
            while (trees.FindAll(t => t.State == TreeState.Burning).Count < 2) Wait(game, 0.25f);
            // Once two trees burn, the first is doused back to healthy. The plane must then
            // refill, so the second tap is refused and that tree keeps burning.
            List<ForestTree> fires = trees.FindAll(t => t.State == TreeState.Burning);
            ClickAt(scene, fires[0].transform.position);
            Assert.Equal(TreeState.Healthy, fires[0].State);
            Assert.Contains("Water plane back in", Hud(game));
            ClickAt(scene, fires[1].transform.position);
            Assert.Equal("The plane is refilling.", toasts[^1]);
            Assert.Equal(TreeState.Burning, fires[1].State);
            // Without towers the fire spreads until less than half the forest is alive.
            Wait(game, 150f);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.Equal("Half of the forest is gone. Towers early, and watch the edges.", toasts[^1]);
            Assert.True(game.AliveShare < 0.5f);
        }

        // ------------------------------ Quiet City ------------------------------

        QuietCityGame QuietCity(out List<NoiseSource> sources, out QuietHome home)
        {
            var found = new List<NoiseSource>();
            QuietHome house = null;
            QuietCityGame game = Game<QuietCityGame>(g =>
            {
                // Generator at (0, 0, 1.2) and Speaker at (0.3, 0, 2), each with a Visual holding
                // a Pulse whose renderer is checked later.
                foreach (var (name, at) in new[] { ("Generator", new Vector3(0f, 0f, 1.2f)), ("Speaker", new Vector3(0.3f, 0f, 2f)) })
                {
                    NoiseSource source = Part<NoiseSource>(g, name, at);
                    GameObject visual = Blank(source, "Visual");
                    Part<Transform>(visual.transform, "Pulse", Vector3.up);
                    found.Add(Set(source, ("sourceName", name), ("fix", name + " switched off."), ("visual", visual)));
                }
                // One home to the left of the sources, with a single window.
                house = Part<QuietHome>(g, "Home", new Vector3(-1f, 0f, 2f));
                Set(house, ("windows", new List<GameObject> { Blank(house, "Window") }));
            });
            sources = found;
            home = house;
            return game;
        }

        [Fact]
        public void QuietCityIsWonWhenEverySourceIsFoundAndSilencedBeforeMidnight()
        {
            QuietCityGame game = QuietCity(out List<NoiseSource> sources, out QuietHome home);
            // An undiscovered source keeps its visual hidden.
            Assert.False(sources[0].transform.Find("Visual").gameObject.activeSelf);
            // A second of walking forward finds the Generator but not yet the Speaker.
            scene.Hold("w", 1f);
            Assert.Equal("Found it: Generator. Tap it.", toasts[^1]);
            Assert.False(sources[1].Found);
            ClickAt(scene, sources[0].transform.position);
            Assert.Equal("Generator switched off.", toasts[^1]);
            // Silencing the Generator turns off its pulse renderer.
            Assert.False(sources[0].GetComponentInChildren<Transform>().Find("Visual/Pulse").GetComponent<Renderer>().enabled);
            Assert.Contains("Dealt with 1 of 2\nHomes asleep 0 of 1", Hud(game));
            // Another half second of walking reaches the Speaker.
            scene.Hold("w", 0.5f);
            Assert.Equal("Found it: Speaker. Tap it.", toasts[^1]);
            ClickAt(scene, sources[1].transform.position);
            Assert.Equal(RoundState.Won, game.State);
            // Silencing both before midnight wins, puts the home to sleep and darkens its window.
            Assert.StartsWith("Quiet before midnight. The street sleeps at 22:0", toasts[^1]);
            Assert.True(home.Asleep);
            Assert.False(home.transform.Find("Window").gameObject.activeSelf);
            Assert.Contains("Dealt with 2 of 2\nHomes asleep 1 of 1", Hud(game));

            // A new round: the speaker beside the player is found again and its fault light glows.
            ClickModuleButton(scene, "Restart");
            // After Restart the Speaker, close to the player, is found again but unfixed, with its
            // pulse glowing.
            Assert.True(sources[1].Found && !sources[1].Fixed);
            Assert.True(sources[1].transform.Find("Visual/Pulse").GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void QuietCityIsLostAtMidnight()
        {
            QuietCityGame game = QuietCity(out _, out _);
            Wait(game, 5f);
            // 90 dB at 1 m: 81.8 dB from the generator 2.56 m away and 79.4 dB from the speaker 3.37 m away
            // add up to 83.8 dB, give or take the meter's 0.8 dB flutter.
            Assert.InRange(game.Reading, 83f, 84.6f);
            // With nothing silenced, the clock reaches midnight and the round is lost.
            Wait(game, 150f);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.Equal("Midnight, and the street is still too loud to sleep.", toasts[^1]);
            Assert.Contains("00:00 | Dealt with 0 of 2\nHomes asleep 0 of 1", Hud(game));
        }

        // ------------------------------ Water Watch ------------------------------

        WaterWatchGame WaterWatch(out FarmField field)
        {
            FarmField farm = null;
            WaterWatchGame game = Game<WaterWatchGame>(g => farm = Part<FarmField>(g, "Field", new Vector3(0f, 0f, 0.3f)));
            field = farm;
            return game;
        }

        [Fact]
        public void WaterWatchHarvestsGradeAWhenDripKeepsTheFieldMoist()
        {
            WaterWatchGame game = WaterWatch(out FarmField field);
            // Day 1 of 30 opens with a 400 L tank.
            Assert.Contains("TANK | 400 L | Day 1 of 30 | Sunny, 31°C", Hud(game));
            while (game.State == RoundState.Playing)
            {
                // Each day, drip is applied until the moisture left after that day's evaporation
                // is at least 30, then frames run in steps of six until the day changes.
                int day = game.Day;
                while (field.Moisture - FarmSeason.Evaporation(FarmSeason.WeatherOn(day)) < 30f) ClickAt(scene, field.transform.position);
                while (game.Day == day && game.State == RoundState.Playing) scene.Frames(6);
            }
            Assert.Contains("Rain today! The tank fills up.", toasts);
            Assert.Contains("Heatwave coming. Fields will dry fast.", toasts);
            Assert.Equal(RoundState.Won, game.State);
            // Grade A, with 380 L used and none lost.
            Assert.Equal("Harvest 100% (grade A). Water used 380 L, lost 0 L.", toasts[^1]);
            Assert.Contains("Harvest", Hud(game));
        }

        [Fact]
        public void WaterWatchIsLostEarlyWhenTheCropsDryUp()
        {
            WaterWatchGame game = WaterWatch(out FarmField field);
            // Two floods take the tank from 400 to 280, 60 L each. The second floods the soil,
            // losing 71 L as run-off.
            ClickModuleButton(scene, "Flood");
            ClickAt(scene, field.transform.position);
            ClickAt(scene, field.transform.position);
            Assert.Equal("Too wet! Roots need air as well as water.", toasts[^1]);
            Assert.Contains("TANK | 280 L", Hud(game));
            Assert.Contains("Water used   120 L\nRun-off      71 L", Hud(game));
            // Five more floods bring the tank close to empty.
            for (int i = 0; i < 5; i++) ClickAt(scene, field.transform.position);
            Assert.Equal("The tank is almost empty. Wait for rain or use drip.", toasts[^1]);
            // 200 s without watering dries the crops and ends the round early.
            Wait(game, 200f);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.Equal("The crops have dried up. Water earlier, before the hot days.", toasts[^1]);
            Assert.Contains("Harvest", Hud(game));
            Assert.Contains("Crop health  0%", Hud(game));
        }

        // ------------------------------ Light Hunter ------------------------------

        LightHunterGame LightHunter(out List<SchoolRoom> rooms)
        {
            var school = new List<SchoolRoom>();
            LightHunterGame game = Game<LightHunterGame>(g =>
            {
                // Library 640 W and empty, Gym 400 W and empty, Office 640 W and occupied.
                foreach (var (name, watts, occupied, x) in new[] { ("Library", 640f, false, -0.5f), ("Gym", 400f, false, 0f), ("Office", 640f, true, 0.5f) })
                {
                    SchoolRoom room = Part<SchoolRoom>(g, name, new Vector3(x, 0f, 0.2f));
                    school.Add(Set(room, ("roomName", name), ("watts", watts), ("occupied", occupied),
                        ("glows", new List<GameObject> { Blank(room, "Glow") }), ("person", Blank(room, "Person"))));
                }
            });
            rooms = school;
            return game;
        }

        [Fact]
        public void LightHunterIsWonWhenEveryEmptyRoomIsDark()
        {
            LightHunterGame game = LightHunter(out List<SchoolRoom> rooms);
            // Tapping the occupied Office is refused with a 5 s penalty, and its lights stay on.
            ClickAt(scene, rooms[2].transform.position);
            Assert.Equal("\"Hey! I'm still working here!\" (Office, -5 s)", toasts[^1]);
            Assert.True(rooms[2].LightsOn);
            ClickAt(scene, rooms[0].transform.position);
            Assert.Equal("Library: lights off.", toasts[^1]);
            Assert.False(rooms[0].transform.Find("Glow").gameObject.activeSelf);
            // The timer reads 1:09, the 1:14 start minus the 5 s penalty.
            Assert.Contains("1 empty rooms lit | 1:09", Hud(game));
            Assert.Contains("Library  off | Gym | Office  (someone here)", Hud(game));
            // Darkening the Gym, the last empty lit room, wins the round.
            ClickAt(scene, rooms[1].transform.position);
            Assert.Equal(RoundState.Won, game.State);
            Assert.Equal("Every empty room is dark. Done every night, that saves about 1,778 kWh a school year.", toasts[^1]);
        }

        [Fact]
        public void LightHunterIsLostWhenTimeRunsOut()
        {
            LightHunterGame game = LightHunter(out _);
            // The round ends at 75 s elapsed with two empty rooms still lit.
            Wait(game, 80f);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.InRange(game.Elapsed, 75f, 75.1f);
            Assert.Equal("The caretaker locked up with lights still on. They will burn until morning.", toasts[^1]);
            Assert.Contains("0004.20 kWh | € 1.05   ·   2 empty rooms lit | 0:00 | 21:30", Hud(game));
        }

        [Fact]
        public void LightHunterTorchComesBackWhenTheGameIsEnabledAgainMidRound()
        {
            LightHunterGame game = LightHunter(out _);
            // The torch hangs under the camera while the game runs.
            Assert.NotNull(scene.Camera.transform.Find("Torch"));
            // Deactivating removes the torch. Reactivating mid-round restores it as a spot light,
            // and the round is still Playing.
            game.gameObject.SetActive(false);
            scene.Frames(1);
            Assert.Null(scene.Camera.transform.Find("Torch"));
            game.gameObject.SetActive(true);
            scene.Frames(2);
            Assert.Equal(RoundState.Playing, game.State);
            Assert.Equal(LightType.Spot, scene.Camera.transform.Find("Torch").GetComponent<Light>().type);
        }

        [Fact]
        public void RestartStartsTheRoundOverAfterItEnded()
        {
            LightHunterGame game = LightHunter(out List<SchoolRoom> rooms);
            // Fifteen Office taps at 5 s each cost 75 s, the elapsed time at which the timeout
            // test ends, so the clock runs out and the round is lost.
            for (int i = 0; i < 15; i++) ClickAt(scene, rooms[2].transform.position);
            Assert.Equal(RoundState.Lost, game.State);
            Assert.Contains("| 0:00 |", Hud(game));
            // Restart resets the clock to 1:14 and relights the rooms, so the Library can be
            // switched off again.
            ClickModuleButton(scene, "Restart");
            Assert.Equal(RoundState.Playing, game.State);
            Assert.Contains("| 1:14 | 19:00 | ROUND | Library | Gym | Office", Hud(game));
            ClickAt(scene, rooms[0].transform.position);
            Assert.Equal("Library: lights off.", toasts[^1]);
        }
    }
}
