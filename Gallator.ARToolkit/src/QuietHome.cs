using System.Collections.Generic;
using UnityEngine;
namespace Gallator.ARToolkit
{
    /// <summary>A block that wants to sleep. Its windows are lit while the street is too loud and
    /// go dark once the noise falls low enough.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Quiet City/Home")]
    public sealed class QuietHome : MonoBehaviour
    {
        [SerializeField] private List<GameObject> windows = new List<GameObject>();
        public bool Asleep { get; private set; }

        /// <summary>
        /// The windows are copied into a new list, so later changes to the caller's sequence have
        /// no effect.
        /// </summary>
        internal void Setup(IEnumerable<GameObject> lit) => windows = new List<GameObject>(lit);

        internal void SetAsleep(bool asleep)
        {
            // The game calls this every tick, so the windows follow the current level. Null
            // entries are skipped.
            Asleep = asleep;
            foreach (var w in windows)
                if (w != null) w.SetActive(!asleep);   // dark window = resting
        }
    }
}
