/*
 * Runs a night round in which the player switches off the lights of empty school rooms while a
 * meter counts the energy used. ResetRound gathers every SchoolRoom under this object, lights them
 * all, clears the kWh, the penalty and the warned set, and rebuilds the on-screen room list. Each
 * Tick adds the watts of every lit room to Kwh, then calls Finish with true once all empty rooms
 * are dark, or with false when the remaining time reaches zero. Pick accepts only lit rooms, and
 * Tapped either darkens an empty room or, for an occupied one, costs five seconds. Refresh redraws
 * the meter, timer, clock and room rows from the same rooms, warned set and penalty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace Gallator.ARToolkit
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Light Hunter")]
    public sealed class LightHunterGame : EcoGameBase
    {
        private static readonly Color Phosphor = new Color32(120, 255, 140, 255);

        public float Kwh { get; private set; }
        /// <summary>
        /// Penalty seconds come straight off the clock: with RoundSeconds 75, Elapsed 40 and two
        /// warnings (penalty 10), 25 s remain. Max keeps the value at zero once time runs out.
        /// </summary>
        public float RemainingSeconds => Mathf.Max(0f, NightShift.RoundSeconds - Elapsed - penalty);

        /// <summary>
        /// The three lists run in parallel, so index i in roomDots and roomNames is the row for
        /// rooms[i]. BuildRoomList must run after rooms changes so they stay aligned.
        /// </summary>
        private readonly List<SchoolRoom> rooms = new List<SchoolRoom>();
        private readonly List<VisualElement> roomDots = new List<VisualElement>();
        private readonly List<Label> roomNames = new List<Label>();
        private Light torch;
        private float penalty;
        private VisualElement night;
        private Label kwhLabel, costLabel, timerLabel, clockLabel;
        private VisualElement roomList;
        /// <summary>
        /// Holds the occupied rooms the player has already tapped. Being a set, a second tap adds
        /// no second entry, but Tapped still adds another 5 s of penalty.
        /// </summary>
        private readonly HashSet<SchoolRoom> warned = new HashSet<SchoolRoom>();

        protected override void BuildInterface(VisualElement layer)
        {
            // Full-screen night tint. Refresh lowers its alpha once the round is won.
            night = Box(layer, new Color(0.02f, 0.03f, 0.12f, 0.35f), 0f, 0f);
            Pin(night, 0f, 0f);
            night.style.right = night.style.bottom = 0f;
            var meter = Box(layer, new Color(0.02f, 0.02f, 0.02f, 0.92f), 2f, 12);
            Pin(meter, -16f, 90f);
            meter.style.borderTopWidth = meter.style.borderBottomWidth = meter.style.borderLeftWidth = meter.style.borderRightWidth = 2f;
            meter.style.borderTopColor = meter.style.borderBottomColor = meter.style.borderLeftColor = meter.style.borderRightColor = new Color(0.3f, 0.3f, 0.3f);
            var meterTitle = Text(meter, "SCHOOL METER", 9f, new Color(0.55f, 0.55f, 0.55f)); meterTitle.style.letterSpacing = 3f;
            kwhLabel = Text(meter, "0000.00 kWh", 26f, Phosphor, true); kwhLabel.style.letterSpacing = 2f;
            costLabel = Text(meter, "€ 0.00", 14f, new Color(0.5f, 0.9f, 0.55f));
            // Ignore lets pointer events pass through the timer to the scene below.
            var timer = new VisualElement { pickingMode = PickingMode.Ignore };
            Pin(timer, 0f, 86f); timer.style.right = 0f; timer.style.alignItems = Align.Center;
            layer.Add(timer);
            timerLabel = Text(timer, "1:15", 44f, Color.white);
            clockLabel = Text(timer, "19:00", 13f, new Color(0.7f, 0.75f, 0.9f)); clockLabel.style.letterSpacing = 4f;

            roomList = Box(layer, new Color(0f, 0f, 0f, 0.55f), 0f, 10);
            Pin(roomList, 16f, 90f);
            roomList.style.borderLeftWidth = 3f;
            roomList.style.borderLeftColor = (Color)new Color32(255, 210, 80, 255);
            var roundTitle = Text(roomList, "ROUND", 10f, new Color(1f, 0.82f, 0.32f), true); roundTitle.style.letterSpacing = 3f;
            // The round may already be open (placed first, or enabled again), so its rows go in now.
            BuildRoomList();

            var info = Box(layer, new Color(0f, 0f, 0f, 0.6f), 0f, 6);
            Pin(info, -16f, -150f);
            Logos(info, 22f, false);
        }

        protected override void ResetRound()
        {
            // Refills the list with every SchoolRoom below this object, inactive ones included.
            // Hierarchy order sets the order of the rows.
            GetComponentsInChildren(true, rooms);
            foreach (var r in rooms) r.SetLights(true);   // start with the whole school lit
            Kwh = 0f; penalty = 0f;
            warned.Clear();
            BuildRoomList();
            EnsureTorch();
        }

        private void BuildRoomList()
        {
            // Before BuildInterface runs there is no list to fill. BuildInterface calls this again
            // once the list exists.
            if (roomList == null) return;
            while (roomList.childCount > 1) roomList.RemoveAt(1);   // keep the title
            roomDots.Clear(); roomNames.Clear();
            foreach (var r in rooms)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center; row.style.marginTop = 5;
                roomList.Add(row);
                var dot = Box(row, Color.yellow, 2f, 0); dot.style.width = dot.style.height = 10f; dot.style.marginRight = 8f;
                roomDots.Add(dot);
                roomNames.Add(Text(row, r.RoomName, 12f, Color.white));
            }
        }

        private void EnsureTorch()
        {
            var cam = ViewCamera;
            // The torch is built once, needs a camera, and is never built in AR.
            if (torch != null || cam == null || IsAR) return;
            torch = new GameObject("Torch").AddComponent<Light>();
            // Passing false keeps a zero local pose, so the spot points wherever the camera looks.
            torch.transform.SetParent(cam.transform, false);
            torch.type = LightType.Spot; torch.spotAngle = 48f; torch.range = 7f;
            torch.intensity = 2.4f; torch.color = new Color(1f, 0.95f, 0.85f);
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            base.OnModeReady(mode);
            // A round still open after a re-enable gets its torch back; a new round gets it in
            // ResetRound.
            if (State != RoundState.Waiting) EnsureTorch();
        }

        protected override void OnDisable()
        {
            // The torch is destroyed here, so OnModeReady builds a new one the next time the game
            // is enabled.
            if (torch != null) { Destroy(torch.gameObject); torch = null; }
            base.OnDisable();
        }

        protected override void Tick(float deltaTime)
        {
            float watts = 0f;
            // Occupied rooms that stay lit still count toward the meter.
            foreach (var r in rooms) if (r.LightsOn) watts += r.Watts;
            Kwh += NightShift.Kwh(watts, deltaTime);

            // The shift ends when every ROOM WITH NOBODY IN IT is dark (rooms with people may stay lit!)
            bool allEmptyOff = AllEmptyRoomsOff();
            if (allEmptyOff)
            {
                // Every night of the school year this strategy saves this much.
                float emptyWatts = 0f;
                // All empty rooms are dark by now, so this sums the full load of every empty room:
                // the share the player switched off.
                foreach (var r in rooms) emptyWatts += r.Occupied ? 0 : r.Watts;
                Finish(true, string.Format("Every empty room is dark. Done every night, that saves about {0:N0} kWh a school year.",
                             Mathf.RoundToInt(NightShift.SavedPerYear(emptyWatts))));
            }
            else if (RemainingSeconds <= 0f)
                Finish(false, "The caretaker locked up with lights still on. They will burn until morning.");
        }

        /// <summary>True when there is at least one room and every room with nobody in it is dark.</summary>
        private bool AllEmptyRoomsOff()
        {
            foreach (var r in rooms)
                if (!r.Occupied && r.LightsOn) return false;     // empty room still lit
            // With no rooms the loop passes trivially, so this guard stops an empty school from
            // winning at once.
            return rooms.Count > 0;
        }

        protected override Component Pick(Collider collider)
        {
            var room = collider.GetComponentInParent<SchoolRoom>();
            // Null for dark rooms, so tapping a room that is already off gets no target.
            return room != null && room.LightsOn ? room : null;
        }

        protected override void Tapped(Component target, Vector3 point)
        {
            var room = (SchoolRoom)target;
            // An occupied room keeps its lights: it only adds 5 s of penalty and a blue row.
            if (room.Occupied)
            {
                warned.Add(room);
                penalty += 5f;
                Toast("\"Hey! I'm still working here!\" (" + room.RoomName + ", -5 s)");
                return;
            }
            room.SetLights(false);
            Toast(room.RoomName + ": lights off.");
        }

        protected override void Refresh()
        {
            int lit = 0;
            // Counts only lit rooms with nobody inside, the ones the player still has to reach.
            foreach (var r in rooms) if (r.LightsOn && !r.Occupied) lit++;

            if (night != null)
                night.style.backgroundColor = new Color(0.02f, 0.03f, 0.12f, State == RoundState.Won ? 0.15f : 0.38f);
            if (sun != null)
            {
                sun.color = new Color(0.45f, 0.5f, 0.85f);
                sun.intensity = State == RoundState.Won ? 0.5f : 0.18f;
            }
            SetFog(true, new Color(0.03f, 0.04f, 0.1f), 0.06f);

            // The labels exist only after BuildInterface, but the scene lighting above is still
            // updated.
            if (kwhLabel == null) return;
            kwhLabel.text = $"{Kwh:0000.00} kWh";
            costLabel.text = $"€ {Kwh * NightShift.PricePerKwh:0.00}" + $"   ·   {lit} empty rooms lit";
            // Minutes and seconds of the remaining time, for example 74.6 s shows as 1:14.
            timerLabel.text = $"{Mathf.FloorToInt(RemainingSeconds / 60f)}:{Mathf.FloorToInt(RemainingSeconds % 60f):00}";
            timerLabel.style.color = RemainingSeconds < 15f ? new Color(1f, 0.4f, 0.35f) : Color.white;
            // The clock moves on with the penalty too, so warnings push the evening later.
            clockLabel.text = NightShift.ClockAt(Elapsed + penalty);
            // Bounded by both counts in case the rows lag behind the room list.
            for (int i = 0; i < roomDots.Count && i < rooms.Count; i++)
            {
                var r = rooms[i];
                bool watched = warned.Contains(r);
                // Warned rooms show blue first, then lit rooms yellow, and dark rooms grey.
                roomDots[i].style.backgroundColor = watched ? new Color(0.4f, 0.65f, 1f) : r.LightsOn ? new Color(1f, 0.85f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
                roomNames[i].text = r.RoomName + (watched ? "  (someone here)" : r.LightsOn ? string.Empty : "  off");
                roomNames[i].style.color = r.LightsOn ? Color.white : new Color(0.5f, 0.5f, 0.5f);
            }
        }
    }
}
