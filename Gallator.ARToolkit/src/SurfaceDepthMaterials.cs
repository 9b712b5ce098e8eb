using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The materials the depth surface deals in: one instance of the shared surface shader per pass per
    /// active level, each in its own render-queue band.
    ///
    /// Materials are created on first use and carry the fixed noise and pull values below.
    /// </summary>
    internal sealed class SurfaceDepthMaterials
    {
        /// <summary>The depth noise at zero range, in metres.</summary>
        public const float NoiseBase = 0.02f;

        /// <summary>Additional noise per metre of range.</summary>
        public const float NoiseGrowth = 0.01f;

        /// <summary>Lowest pull height handed to the shader.</summary>
        public const float MinPullHeight = 0.03f;

        /// <summary>Highest pull height handed to the shader.</summary>
        public const float MaxPullHeight = 0.1f;

        /// <summary>Cap on how far the points are pulled.</summary>
        public const float MaxPull = 0.25f;

        /// <summary>What the write pass pushes back toward the camera.</summary>
        public const float PushBack = 0.004f;

        private static readonly int NoiseBaseId = Shader.PropertyToID("_NoiseBase");
        private static readonly int NoiseGrowthId = Shader.PropertyToID("_NoiseK");
        private static readonly int MinPullId = Shader.PropertyToID("_MinPull");
        private static readonly int MaxPullHeightId = Shader.PropertyToID("_MaxPullHeight");
        private static readonly int MaxPullId = Shader.PropertyToID("_MaxPull");
        private static readonly int DirectionId = Shader.PropertyToID("_Direction");
        private static readonly int PushBackId = Shader.PropertyToID("_PushBack");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int StencilCompId = Shader.PropertyToID("_StencilComp");
        private static readonly int StencilPassId = Shader.PropertyToID("_StencilPass");

        private readonly Material source;
        private readonly int firstQueue;

        private readonly Material[] markMaterials;
        private readonly Material[] unmarkMaterials;
        private readonly Material[] writeMaterials;
        private readonly bool[] used;

        /// <summary>
        /// The defaults are 8 slots from queue 1952, which uses queues 1952 through 1975.
        /// </summary>
        public SurfaceDepthMaterials(Material surfaceDepthMaterial) : this(surfaceDepthMaterial, RenderOrder.SurfaceDepth, RenderOrder.SurfaceDepthSlots)
        {
        }

        public SurfaceDepthMaterials(Material surfaceDepthMaterial, int firstRenderQueue, int slots)
        {
            source = surfaceDepthMaterial;
            firstQueue = firstRenderQueue;
            markMaterials = new Material[slots];
            unmarkMaterials = new Material[slots];
            writeMaterials = new Material[slots];
            used = new bool[slots];
        }

        public bool IsAvailable => source != null;
        public int SlotCount => used.Length;

        public int UsedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < used.Length; i++)
                {
                    if (used[i]) { count++; }
                }
                return count;
            }
        }

        /// <summary>Reserves one render-queue band for a level. Returns -1 with no surface material or no free band.</summary>
        public int Acquire()
        {
            if (source == null)
            {
                return -1;
            }

            // The lowest free slot is taken, and so the lowest free queue band.
            for (int i = 0; i < used.Length; i++)
            {
                if (!used[i])
                {
                    used[i] = true;
                    return i;
                }
            }
            return -1;
        }

        public void Release(int slot)
        {
            // Out-of-range slots are ignored, including -1 from a failed Acquire.
            if (slot >= 0 && slot < used.Length)
            {
                used[slot] = false;
            }
        }

        /// <summary>Writes the stencil value where the surface passes the depth test.</summary>
        public Material Mark(int slot)
        {
            // Created on first use. The slot has to be within 0 to SlotCount - 1; any other index
            // throws.
            if (markMaterials[slot] == null)
            {
                // This pass pulls with direction 1, writes no depth and always replaces the
                // stencil.
                markMaterials[slot] = Create("Mark", QueueOf(slot, 0), 1f, 0f,
                    CompareFunction.LessEqual, false, CompareFunction.Always, StencilOp.Replace);
            }
            return markMaterials[slot];
        }

        /// <summary>Pulls the other way and clears the stencil value where it was marked and the depth test passes.</summary>
        public Material Unmark(int slot)
        {
            if (unmarkMaterials[slot] == null)
            {
                // This pass pulls with direction -1 and zeroes the stencil only where it still
                // equals the reference.
                unmarkMaterials[slot] = Create("Unmark", QueueOf(slot, 1), -1f, 0f,
                    CompareFunction.LessEqual, false, CompareFunction.Equal, StencilOp.Zero);
            }
            return unmarkMaterials[slot];
        }

        /// <summary>
        /// Writes depth unconditionally, pushed back by PushBack, where the stencil still holds its
        /// value, then clears the stencil.
        /// </summary>
        public Material Write(int slot)
        {
            if (writeMaterials[slot] == null)
            {
                writeMaterials[slot] = Create("Write", QueueOf(slot, 2), 0f, PushBack,
                    CompareFunction.Always, true, CompareFunction.Equal, StencilOp.Zero);
            }
            return writeMaterials[slot];
        }

        /// <summary>
        /// Destroys only the created instances, never the source, and frees every slot.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < used.Length; i++)
            {
                ObjectUtility.SafeDestroy(markMaterials[i]);
                ObjectUtility.SafeDestroy(unmarkMaterials[i]);
                ObjectUtility.SafeDestroy(writeMaterials[i]);
                markMaterials[i] = null;
                unmarkMaterials[i] = null;
                writeMaterials[i] = null;
                used[i] = false;
            }
        }

        /// <summary>
        /// Each slot takes three consecutive queues: mark, unmark, write, so they draw in that
        /// order. For example, slot 2, step 1 gives 1952 + 6 + 1 = 1959.
        /// </summary>
        private int QueueOf(int slot, int step) => firstQueue + slot * RenderOrder.SurfaceDepthQueuesPerSlot + step;

        private Material Create(string step, int queue, float direction, float pushBack,
            CompareFunction zTest, bool zWrite, CompareFunction stencilComp, StencilOp stencilPass)
        {
            // The instance starts from the source material's settings, and the values below
            // override them.
            var material = new Material(source)
            {
                name = $"Surface Depth {step} ({queue})",
                renderQueue = queue
            };

            material.SetFloat(NoiseBaseId, NoiseBase);
            material.SetFloat(NoiseGrowthId, NoiseGrowth);
            material.SetFloat(MinPullId, MinPullHeight);
            material.SetFloat(MaxPullHeightId, MaxPullHeight);
            material.SetFloat(MaxPullId, MaxPull);

            material.SetFloat(DirectionId, direction);
            material.SetFloat(PushBackId, pushBack);
            // Enums and the bool are passed as floats, since they are set as float material
            // properties.
            material.SetFloat(ZTestId, (float)zTest);
            material.SetFloat(ZWriteId, zWrite ? 1f : 0f);
            material.SetFloat(StencilCompId, (float)stencilComp);
            material.SetFloat(StencilPassId, (float)stencilPass);

            return material;
        }
    }
}
