using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One garden bed. <see cref="Moisture" /> tracks the soil and
    /// <see cref="Health" /> the plants; the component only paints them, so the
    /// logic that changes them lives in the game.
    /// </summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Water Watch/Farm Field")]
    public sealed class FarmField : MonoBehaviour
    {
        /// <summary>Starting soil moisture, in percent.</summary>
        [SerializeField, Range(0f, 100f)]
        private float startMoisture = 45f;

        /// <summary>
        /// Both colour names are set so the tint shows whether the shader reads URP's _BaseColor or
        /// the built-in _Color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [SerializeField] private Renderer soil;
        [SerializeField] private Transform plants;
        [SerializeField] private Transform gauge;
        [SerializeField] private Renderer gaugeFill;

        // One shared block instead of material instances.
        private MaterialPropertyBlock block;
        private Vector3 plantScale = Vector3.one;
        /// <summary>
        /// The plant scale is captured only on the first reset that has plants. Later resets reuse
        /// it, so a height already shrunk by Draw is never taken as the full size.
        /// </summary>
        private bool scaleKnown;

        public float Moisture { get; set; }
        public float Health { get; set; }

        internal void Setup(
            Renderer soilRenderer,
            Transform plantRoot,
            Transform gaugeRoot,
            Renderer fill,
            float moisture)
        {
            soil = soilRenderer;
            plants = plantRoot;
            gauge = gaugeRoot;
            gaugeFill = fill;
            startMoisture = moisture;
        }

        internal void ResetField()
        {
            Moisture = startMoisture;
            // Every reset starts the plants at 75 health, whatever the starting moisture.
            Health = 75f;

            if (plants != null && !scaleKnown)
            {
                scaleKnown = true;
                plantScale = plants.localScale;
            }

            Draw();
        }

        /// <summary>Repaints the soil, the plants and the moisture gauge.</summary>
        internal void Draw()
        {
            block ??= new MaterialPropertyBlock();

            // Moisture is a percent, so 45 gives 0.45. Color.Lerp clamps, so the soil colour stops
            // at its ends outside 0..100.
            float wet = Moisture / 100f;

            // Tan dry, dark brown when soaked.
            Paint(soil, Color.Lerp(
                new Color(0.84f, 0.68f, 0.45f),
                new Color(0.30f, 0.20f, 0.12f),
                wet));

            if (plants != null)
            {
                // Only the height follows health: 0 health keeps 35 % of it, and 75 gives 0.35 +
                // 0.65 × 0.75 ≈ 0.84.
                float grow = Mathf.Lerp(0.35f, 1f, Health / 100f);
                plants.localScale = new Vector3(plantScale.x, plantScale.y * grow, plantScale.z);

                // Stresses to brown as it dies.
                Color leaf = Color.Lerp(
                    new Color(0.62f, 0.50f, 0.22f),
                    new Color(0.25f, 0.62f, 0.20f),
                    Health / 100f);

                foreach (Renderer r in plants.GetComponentsInChildren<Renderer>())
                {
                    Paint(r, leaf);
                }
            }

            if (gauge != null)
            {
                // The bar never drops below 0.02, so an empty gauge stays visible.
                gauge.localScale = new Vector3(1f, Mathf.Max(0.02f, wet), 1f);

                // The reference the player has to hit: too dry runs hot, too
                // wet runs blue, and only the middle band is comfortable.
                Paint(gaugeFill, Moisture < 30f
                    ? new Color(0.90f, 0.35f, 0.20f)
                    : Moisture > 92f
                        ? new Color(0.35f, 0.30f, 0.95f)
                        : new Color(0.25f, 0.65f, 0.95f));
            }
        }

        private void Paint(Renderer target, Color color)
        {
            if (target == null)
            {
                return;
            }

            // The renderer's current block is read first so that other properties already on it
            // survive. The one shared block is refilled for each renderer.
            target.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            block.SetColor(ColorId, color);
            target.SetPropertyBlock(block);
        }
    }
}
