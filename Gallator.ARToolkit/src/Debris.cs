using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>A piece of marine litter that drifts around its starting spot until it is bagged.</summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Clear Sea/Debris")]
    public sealed class Debris : MonoBehaviour
    {
        [SerializeField] private string kind = "Plastic bottle";
        [SerializeField, Min(1f)] private float grams = 25f;
        [SerializeField, TextArea(1, 2)] private string fact = string.Empty;
        [SerializeField, Min(0f)] private float drift = 0.12f;

        private Vector3 home;
        private float phase;
        private bool homeKnown;

        /// <summary>What the piece is, e.g. a plastic bottle.</summary>
        public string Kind => kind;

        /// <summary>Weight of the piece in grams.</summary>
        public float Grams => grams;

        /// <summary>Shown when the piece is bagged (optional).</summary>
        public string Fact => fact;

        /// <summary>
        /// Values set here skip the Inspector's Min clamps, so callers keep weight ≥ 1 and drift ≥
        /// 0.
        /// </summary>
        internal void Setup(string label, float weight, string seaFact, float driftMetres)
        {
            kind = label;
            grams = weight;
            fact = seaFact;
            drift = driftMetres;
        }

        internal void ResetDebris()
        {
            // The home position is captured on the first reset only. Later resets return the piece
            // to where it was placed, not to where it had drifted.
            if (!homeKnown)
            {
                homeKnown = true;
                home = transform.localPosition;
                // The phase comes from position, so neighbouring pieces drift out of step. For
                // example, home (1, 0, 2) gives (3.1 + 3.4) % 6.28 = 0.22.
                phase = (home.x * 3.1f + home.z * 1.7f) % 6.28f;
            }
            transform.localPosition = home;
            gameObject.SetActive(true);
        }

        private void Update()
        {
            // Until the first round the piece keeps its placed position.
            if (!homeKnown) return;
            float t = Time.time * 0.45f + phase;
            // The offset stays within ±drift on x and z and ±drift/2 on y. At 0.12 that is ±0.12 m
            // and ±0.06 m.
            transform.localPosition = home + new Vector3(Mathf.Sin(t) * drift, Mathf.Sin(t * 1.7f) * drift * 0.5f, Mathf.Cos(t * 0.8f) * drift);
            transform.Rotate(0f, 12f * Time.deltaTime, 6f * Time.deltaTime, Space.Self);
        }
    }
}
