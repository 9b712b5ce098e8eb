using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A watch tower planted on a marked location: a node of the wildfire mesh.
    /// It is a script rather than a prefab's hidden detail so the classroom can see
    /// what "infrastructure" means in code.
    /// </summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Heat Scout/Tower Site")]
    public sealed class TowerSite : MonoBehaviour
    {
        /// <summary>Fires within this distance are seen from the tower (meters).</summary>
        [SerializeField, Tooltip("Fires within this distance are seen from the tower (meters).")]
        [Min(0.3f)] private float radius = 1.4f;

        [SerializeField] private GameObject marker;
        [SerializeField] private GameObject tower;

        /// <summary>True once a watch tower has been planted on the site.</summary>
        public bool Built { get; private set; }

        /// <summary>The ground distance at which a fire is detected (meters).</summary>
        public float Radius => radius;

        /// <summary>
        /// Only copies references and radius; Built and visibility stay as they were, so ResetSite
        /// or Build must follow to show the right object.
        /// </summary>
        internal void Setup(GameObject siteMarker, GameObject towerObject, float watchRadius)
        {
            marker = siteMarker;
            tower = towerObject;
            radius = watchRadius;
        }

        /// <summary>Strips any tower and shows the empty site marker again.</summary>
        internal void ResetSite()
        {
            Built = false;
            // Either object may be unassigned, so a site with no marker or no tower still changes
            // its Built state.
            marker?.SetActive(true);
            tower?.SetActive(false);
        }

        /// <summary>Plants the tower on the site.</summary>
        internal void Build()
        {
            Built = true;
            marker?.SetActive(false);
            tower?.SetActive(true);
        }
    }

    /// <summary>
    /// A car on its way to work, driving back and forth along a fixed lane. The cars
    /// carry everyone to work at the round's opening, so removing them later shows
    /// exactly how much smog the commute was making.
    /// </summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clean Air/Traffic Car")]
    public sealed class TrafficCar : MonoBehaviour
    {
        [SerializeField] private Vector3 from;
        [SerializeField] private Vector3 to;
        [SerializeField, Min(0.05f)] private float speed = 0.5f;

        private float travelled;

        internal void Setup(Vector3 start, Vector3 end, float metersPerSecond, float offset)
        {
            from = start;
            to = end;
            speed = metersPerSecond;
            // The offset is metres already driven, which staggers cars sharing a lane; the car
            // sits at start until its first Update.
            travelled = offset;
            transform.localPosition = start;
        }

        private void Update()
        {
            // Floored so a lane whose ends coincide never divides by zero.
            float lane = Mathf.Max(0.01f, Vector3.Distance(from, to));
            travelled += speed * Time.deltaTime;
            // PingPong runs t from 0 to 1 and back. On a 2 m lane after 3 m driven, 3 / 2 = 1.5
            // gives t = 0.5 on the way back.
            float t = Mathf.PingPong(travelled / lane, 1f);

            Vector3 position = Vector3.Lerp(from, to, t);
            // Each out-and-back cycle spans two lane lengths, and the first half is outbound. In
            // the same example, 1.5 is not below 1, so the car faces start.
            bool outbound = Mathf.Repeat(travelled / lane, 2f) < 1f;
            Vector3 heading = (outbound ? to - from : from - to).normalized;

            transform.localPosition = position;
            // A zero-length lane normalizes to a zero heading, which LookRotation cannot use.
            if (heading.sqrMagnitude > 0.001f)
            {
                transform.localRotation = Quaternion.LookRotation(heading, Vector3.up);
            }
        }
    }
}
