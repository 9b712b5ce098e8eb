using System.Collections.Generic;
using UnityEngine;
namespace Gallator.ARToolkit
{
    /// <summary>One room of a school: its glow (visible only while the lights are on), its lamp
    /// lights, an optional visitor, and what it costs to keep lit a night.
    /// Tap to switch the room's lights off: the caretaker confirms nobody is left inside.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Light Hunter/School Room")]
    public sealed class SchoolRoom : MonoBehaviour
    {
        [SerializeField] private string roomName = "Room";
        [SerializeField, Tooltip("Someone is still in the room: the lights must stay on.")] private bool occupied;
        [SerializeField, Min(0f)] private float watts = 640f;
        [SerializeField] private List<GameObject> glows = new List<GameObject>();
        [SerializeField] private List<Light> lamps = new List<Light>();
        [SerializeField] private GameObject person;

        public string RoomName => roomName;
        public bool Occupied => occupied;
        public float Watts => watts;
        public bool LightsOn { get; private set; }

        internal void Setup(string label, bool someoneInside, float power,
            IEnumerable<GameObject> glowObjects, IEnumerable<Light> lights, GameObject someone)
        {
            roomName = label; occupied = someoneInside; watts = power;
            // These are copies of the given sequences, not references to them.
            glows = new List<GameObject>(glowObjects); lamps = new List<Light>(lights); person = someone;
        }

        internal void SetLights(bool on)
        {
            // Glows and lamps follow the switch. Null entries are skipped, so deleted objects do
            // not throw.
            LightsOn = on;
            foreach (var g in glows) if (g != null) g.SetActive(on);
            foreach (var l in lamps) if (l != null) l.enabled = on;
            // The visitor follows occupied, not the lights, and is set again on every call.
            if (person != null) person.SetActive(occupied);
        }
    }
}
