using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One plot where something can be put: a marker and three groups of detail, trees, a bike
    /// lane, a bus stop. The marker shows while the plot is empty; after that only what was built
    /// here is shown.
    ///
    /// Whether it is beside a road decides if the build helps more, and whether the bike lane and
    /// bus stop fit here at all. Taps find the slot through any collider below it.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clean Air/Build Slot")]
    public sealed class BuildSlot : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Next to a busy road: trees catch more exhaust here, and only here bike lanes and bus stops fit.")]
        private bool roadside = true;

        [SerializeField] private GameObject marker;
        [SerializeField] private GameObject tree;
        [SerializeField] private GameObject bikeLane;
        [SerializeField] private GameObject busStop;

        /// <summary>True when bike lanes and bus stops can go here.</summary>
        public bool Roadside => roadside;

        /// <summary>What has been put here; <see cref="CityBuild.None"/> while the slot is empty.</summary>
        public CityBuild Built { get; private set; }

        /// <summary>
        /// Only sets references; Clear or Build then decides what is visible.
        /// </summary>
        internal void Setup(bool isRoadside, GameObject slotMarker, GameObject treeOption,
                            GameObject laneOption, GameObject busOption)
        {
            roadside = isRoadside;
            marker = slotMarker;
            tree = treeOption;
            bikeLane = laneOption;
            busStop = busOption;
        }

        /// <summary>
        /// Empty again: only the marker shows, and the slot can be picked.
        /// </summary>
        internal void Clear()
        {
            Built = CityBuild.None;
            Set(marker, true);
            Set(tree, false);
            Set(bikeLane, false);
            Set(busStop, false);
        }

        /// <summary>
        /// Exactly the group for build is shown; None hides everything, marker included, yet leaves
        /// the slot counted as empty.
        /// </summary>
        internal void Build(CityBuild build)
        {
            Built = build;
            Set(marker, false);
            Set(tree, build == CityBuild.Tree);
            Set(bikeLane, build == CityBuild.BikeLane);
            Set(busStop, build == CityBuild.BusStop);
        }

        private static void Set(GameObject go, bool active)
        {
            // Unset parts are skipped, so a slot may leave any group out.
            if (go != null) go.SetActive(active);
        }
    }
}
