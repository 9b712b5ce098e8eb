using UnityEngine;
namespace Gallator.ARToolkit
{
    /// <summary>Something loud, hidden until you walk along the wall looking for it: a buzzing
    /// switch box, the plant room's pump, the sirens midnight spin up. Attach to its own gameObject
    /// with a child holding a pulsing glow (drawn only once found) and optionally an <see cref="AudioSource"/>.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Quiet City/Noise Source")]
    public sealed class NoiseSource : MonoBehaviour
    {
        [SerializeField] private string sourceName = "Noise";
        /// <summary>
        /// Measured 1 m from the source. Decibels.At fades it with distance.
        /// </summary>
        [SerializeField, Tooltip("Level 1 m away, in dB.")] private float level = 90f;
        [SerializeField, TextArea(1, 3)] private string fix = "Fixed.";
        [SerializeField] private GameObject visual;
        [SerializeField] private AudioSource sound;

        public string SourceName => sourceName;
        public float Level => level;
        public string Fix => fix;
        public bool Found { get; private set; }
        public bool Fixed { get; private set; }

        internal void Setup(string label, float decibels, string howFixed, GameObject shown, AudioSource audio)
        { sourceName = label; level = decibels; fix = howFixed; visual = shown; sound = audio; }

        internal void ResetSource()
        {
            // Found and Fixed both clear, so a source must be found again every round.
            Found = Fixed = false;
            if (visual != null)
            {
                visual.SetActive(false);
                // The fault light that Silence put out glows again once the source is found.
                foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
                    if (r.name.StartsWith("Pulse")) r.enabled = true;
            }
            // The sound only loops when a clip is set. Play starts it again from the beginning.
            if (sound != null && sound.clip != null) { sound.loop = true; sound.Play(); }
        }

        internal void Reveal()
        {
            Found = true;
            if (visual != null) visual.SetActive(true);
        }

        internal void Silence()
        {
            // Found is left as it is. Pick stops offering a source once it is fixed.
            Fixed = true;
            if (sound != null) sound.Stop();
            // Only renderers whose name starts with "Pulse" go dark. The rest of the visual stays
            // on screen.
            if (visual != null)
                foreach (var r in visual.GetComponentsInChildren<Renderer>())
                    if (r.name.StartsWith("Pulse")) r.enabled = false;   // the fault light goes out
        }
    }
}
