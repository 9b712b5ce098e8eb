/*
 * Tracks one tree's fire state and paints its crown to match. A tree starts Healthy. Ignite moves
 * a healthy tree to Burning. PutOut moves a burning tree back to Healthy with a scorched tint.
 * Burn is called each frame while the tree burns and turns it Burnt after FireWeather.BurnOutAfter
 * seconds. ResetTree must run before the other three, because it creates the property block that
 * Paint writes through.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One tree on the forest grid. <see cref="Neighbours" /> are the ones
    /// close enough to catch.
    /// </summary>
    [AddComponentMenu("Gallator AR Toolkit/Eco/Heat Scout/Forest Tree")]
    public sealed class ForestTree : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [SerializeField] private Renderer crown;
        [SerializeField] private GameObject fire;

        private MaterialPropertyBlock block;
        /// <summary>
        /// Crown colour taken once from the shared material on the first reset, or a fallback green
        /// if there is none; every later reset paints with this same value.
        /// </summary>
        private Color green;
        private readonly List<ForestTree> neighbours = new List<ForestTree>();

        public TreeState State { get; private set; }

        /// <summary>Seconds it has been on fire.</summary>
        public float BurningFor { get; private set; }

        public bool Spotted { get; set; }

        /// <summary>
        /// The game fills this live list from the distances between trees, and clears and refills
        /// it each round.
        /// </summary>
        public IList<ForestTree> Neighbours => neighbours;

        internal void Setup(Renderer crownRenderer, GameObject flames)
        {
            crown = crownRenderer;
            fire = flames;
        }

        internal void ResetTree()
        {
            if (block == null)
            {
                block = new MaterialPropertyBlock();
                green = crown != null && crown.sharedMaterial != null
                    ? crown.sharedMaterial.color
                    : new Color(0.30f, 0.50f, 0.20f);
            }

            State = TreeState.Healthy;
            BurningFor = 0f;
            Spotted = false;

            if (fire != null)
            {
                fire.SetActive(false);
            }

            Paint(green);
        }

        internal void Ignite()
        {
            if (State != TreeState.Healthy)
            {
                return;
            }

            State = TreeState.Burning;
            BurningFor = 0f;

            if (fire != null)
            {
                fire.SetActive(true);
            }

            Paint(new Color(0.55f, 0.32f, 0.12f));
        }

        internal void PutOut()
        {
            if (State != TreeState.Burning)
            {
                return;
            }

            // A tree that has been put out counts as healthy again and can reignite; only its
            // tint, 40% of the way to a dull brown, shows that it burned.
            State = TreeState.Healthy;
            Spotted = false;

            if (fire != null)
            {
                fire.SetActive(false);
            }

            Paint(Color.Lerp(green, new Color(0.35f, 0.32f, 0.20f), 0.4f));
        }

        /// <summary>Counts a burning tree down to <see cref="TreeState.Burnt" />.</summary>
        internal void Burn(float deltaTime)
        {
            // Time adds up across calls; with BurnOutAfter at 10, a tree ticked at 0.1 s burns out
            // on the hundredth call. The state is not checked here; the game calls this only for
            // burning trees.
            BurningFor += deltaTime;

            if (BurningFor < FireWeather.BurnOutAfter)
            {
                return;
            }

            State = TreeState.Burnt;

            if (fire != null)
            {
                fire.SetActive(false);
            }

            Paint(new Color(0.08f, 0.07f, 0.06f));
        }

        private void Paint(Color color)
        {
            if (crown == null)
            {
                return;
            }

            // The renderer's current block is read first so that its other properties survive.
            // Both colour names are written to cover shaders that use either one.
            crown.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            block.SetColor(ColorId, color);
            crown.SetPropertyBlock(block);
        }
    }
}
