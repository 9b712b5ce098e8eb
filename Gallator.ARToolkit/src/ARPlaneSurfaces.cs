using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Shows each detected horizontal plane through the plane prefab's fill and outline, and
    /// gives every grouped level its own stencil bit so the levels render apart.
    /// Reuses AR Foundation's plane prefab, so no extra assets are needed.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ARPlaneManager))]
    public sealed class ARPlaneSurfaces : MonoBehaviour
    {
        /// <summary>
        /// Update recomputes at most once per 0.25 s of unscaled time while dirty, so a time scale
        /// of zero does not stall regrouping.
        /// </summary>
        private const float RecomputeIntervalSeconds = 0.25f;

        /// <summary>Default grid cell size in metres; at this size the prefab's own tiling is kept.</summary>
        private const float MaterialGridCellSize = 0.25f;

        private static readonly int StencilBitId = Shader.PropertyToID("_StencilBit");
        private static readonly int StencilCompId = Shader.PropertyToID("_StencilComp");
        private static readonly int StencilPassId = Shader.PropertyToID("_StencilPass");
        private static readonly int BaseMapTilingId = Shader.PropertyToID("_BaseMap_ST");

        private readonly PlaneGrouping grouping = new PlaneGrouping();
        private readonly List<ARPlane> planes = new List<ARPlane>();
        private readonly List<PlaneFootprint> footprints = new List<PlaneFootprint>();
        private readonly Dictionary<TrackableId, float> surfaceHeights = new Dictionary<TrackableId, float>();
        /// <summary>
        /// Nine slots: slot 0 is reserved for bits without a slot and is never filled; slots 1–8
        /// hold clones for bits 1&lt;&lt;0 to 1&lt;&lt;7.
        /// </summary>
        private readonly Material[] fillMaterials = new Material[9];
        private readonly Material[] edgeMaterials = new Material[9];

        private ARPlaneManager planeManager;
        private Material baseFill;
        private Material baseEdge;
        private MaterialPropertyBlock tiling;
        /// <summary>Grid cell size in metres.</summary>
        private float gridCellSize = MaterialGridCellSize;
        private bool visible = true;
        private bool suppressed;
        private bool dirty;
        private float nextRecompute;

        public bool Visible => visible;
        internal bool IsSuppressed => suppressed;
        public int SurfaceCount => this.grouping.GroupCount;

        private void Awake()
        {
            this.planeManager = this.GetComponent<ARPlaneManager>();
            this.FindBaseMaterials();
        }

        private void OnEnable()
        {
            this.planeManager.trackablesChanged.AddListener(this.OnPlanesChanged);
            // Plane changes are not heard while disabled, so a recompute is forced on the next
            // Update.
            this.dirty = true;
        }

        private void OnDisable()
        {
            // The dirty flag is left as is; Update does not run while disabled, and OnEnable sets
            // it again anyway.
            this.planeManager.trackablesChanged.RemoveListener(this.OnPlanesChanged);
        }

        /// <summary>Destroys the per-level material clones.</summary>
        private void OnDestroy()
        {
            DestroyAll(this.fillMaterials);
            DestroyAll(this.edgeMaterials);
        }

        private void Update()
        {
            if (this.dirty && Time.unscaledTime >= this.nextRecompute)
            {
                this.Recompute();
            }
        }

        /// <summary>Shows or hides every surface; future planes follow suit.</summary>
        public void SetVisible(bool value)
        {
            this.visible = value;
            this.ApplyVisibilityToAll();
        }

        /// <summary>
        /// Grid cell size in metres, clamped to 0.1–1. Applied to live planes too, else they
        /// keep their old tiling.
        /// </summary>
        public void SetGridCellSize(float meters)
        {
            // Out-of-range sizes are clamped, not rejected: 0.05 becomes 0.1 and 3 becomes 1.
            this.gridCellSize = Mathf.Clamp(meters, 0.1f, 1f);
            if (this.planeManager == null)
            {
                return;
            }

            foreach (ARPlane plane in this.planeManager.trackables)
            {
                this.ApplyGridCellSize(plane);
            }
        }

        /// <summary>Retiles the plane's fill to the current cell size; the default size drops
        /// the property block so the prefab's own tiling applies.</summary>
        private void ApplyGridCellSize(ARPlane plane)
        {
            MeshRenderer renderer = plane.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                return;
            }

            // Dropping the block clears every per-renderer override on the fill, not just the
            // tiling.
            if (Mathf.Approximately(this.gridCellSize, MaterialGridCellSize))
            {
                renderer.SetPropertyBlock(null);
                return;
            }

            this.tiling ??= new MaterialPropertyBlock();
            // Tiling is repeats per metre with no offset: a 0.5 m cell gives (2, 2, 0, 0).
            this.tiling.SetVector(
                BaseMapTilingId,
                new Vector4(
                    1f / this.gridCellSize,
                    1f / this.gridCellSize,
                    0f,
                    0f
                )
            );
            renderer.SetPropertyBlock(this.tiling);
        }

        /// <summary>Hides every surface while set.</summary>
        public void SetSuppressed(bool value)
        {
            this.suppressed = value;
            this.ApplyVisibilityToAll();
        }

        private void ApplyVisibilityToAll()
        {
            if (this.planeManager == null)
            {
                return;
            }

            foreach (ARPlane plane in this.planeManager.trackables)
            {
                this.ApplyVisibility(plane);
            }
        }

        /// <summary>Height of the level a plane was grouped into at the last recompute.</summary>
        public bool TryGetSurfaceHeight(TrackableId planeId, out float height)
        {
            return this.surfaceHeights.TryGetValue(planeId, out height);
        }

        private void OnPlanesChanged(ARTrackablesChangedEventArgs<ARPlane> changes)
        {
            foreach (ARPlane plane in changes.added)
            {
                // The tracking threshold is set before visibility, so a newly added plane that is
                // not yet fully tracked stays hidden.
                ShowOnlyWhileTracked(plane);
                this.ApplyVisibility(plane);
                this.ApplyGridCellSize(plane);
            }

            foreach (ARPlane plane in changes.updated)
            {
                // Horizontal planes are regrouped by the recompute; others only get their
                // visibility refreshed here.
                if (!plane.alignment.IsHorizontal())
                {
                    this.ApplyVisibility(plane);
                }
            }

            // Updates alone wait for the throttle in Update; only additions regroup immediately.
            this.dirty = true;

            // New planes are grouped at once instead of waiting for the throttle.
            if (changes.added.Count > 0)
            {
                // This also pushes the throttle window forward, so an Update in the same window
                // skips recomputing.
                this.Recompute();
            }
        }

        /// <summary>
        /// Regroups the horizontal planes by level and gives each plane its level's height and
        /// stencil bit.
        /// </summary>
        private void Recompute()
        {
            this.dirty = false;
            this.nextRecompute = Time.unscaledTime + RecomputeIntervalSeconds;

            // The planes and footprints lists stay index-aligned: footprint i belongs to
            // planes[i], which GroupOf(i) relies on.
            this.planes.Clear();
            this.footprints.Clear();
            // Heights are rebuilt from scratch, so removed, subsumed or non-horizontal planes make
            // TryGetSurfaceHeight return false.
            this.surfaceHeights.Clear();
            foreach (ARPlane plane in this.planeManager.trackables)
            {
                // Subsumed planes are covered by the plane that subsumed them.
                if (plane.subsumedBy != null || !plane.alignment.IsHorizontal())
                {
                    continue;
                }

                this.planes.Add(plane);
                this.footprints.Add(
                    PlaneFootprint.FromBoundary(
                        plane.transform.localToWorldMatrix,
                        plane.boundary,
                        plane.size.x * plane.size.y
                    )
                );
            }

            this.grouping.Compute(this.footprints);

            for (int i = 0; i < this.planes.Count; i++)
            {
                int group = this.grouping.GroupOf(i);
                this.surfaceHeights[this.planes[i].trackableId] = this.grouping.HeightOf(group);
                this.ApplyStencil(this.planes[i], this.grouping.StencilBitOf(group));
            }
        }

        /// <summary>
        /// Binds one level's stencil bit to the plane's fill and edge materials — the fill
        /// replaces the stencil value, the edge keeps it.
        /// </summary>
        private void ApplyStencil(ARPlane plane, int stencilBit)
        {
            // Both materials test Equal against the bit. The fill writes its bit where it draws,
            // and the edge leaves the stencil untouched.
            SetMaterial(plane.GetComponent<MeshRenderer>(), GetMaterial(this.fillMaterials, this.baseFill, stencilBit, StencilOp.Replace));
            SetMaterial(plane.GetComponent<LineRenderer>(), GetMaterial(this.edgeMaterials, this.baseEdge, stencilBit, StencilOp.Keep));
        }

        /// <summary>Shows the plane's mesh only while the plane is fully tracked.</summary>
        private static void ShowOnlyWhileTracked(ARPlane plane)
        {
            ARPlaneMeshVisualizer visualizer = plane.GetComponent<ARPlaneMeshVisualizer>();
            if (visualizer != null && visualizer.trackingStateVisibilityThreshold != TrackingState.Tracking)
            {
                // Written only when it differs, so a threshold already set to Tracking is not
                // reassigned.
                visualizer.trackingStateVisibilityThreshold = TrackingState.Tracking;
            }
        }

        /// <summary>Hides non-horizontal surfaces, and every surface while hidden or suppressed.</summary>
        private void ApplyVisibility(ARPlane plane)
        {
            bool hide = !this.visible
                || this.suppressed
                || !plane.alignment.IsHorizontal();

            MeshRenderer fill = plane.GetComponent<MeshRenderer>();
            if (fill != null)
            {
                fill.forceRenderingOff = hide;
            }
            LineRenderer edge = plane.GetComponent<LineRenderer>();
            if (edge != null)
            {
                edge.forceRenderingOff = hide;
            }
        }

        /// <summary>Picks up the shipped materials from the plane prefab at startup.</summary>
        private void FindBaseMaterials()
        {
            GameObject prefab = this.planeManager.planePrefab;
            if (prefab == null)
            {
                return;
            }

            this.baseFill = UsableMaterial(prefab.GetComponent<MeshRenderer>());
            this.baseEdge = UsableMaterial(prefab.GetComponent<LineRenderer>());
        }

        /// <summary>A renderer's shared material, but only if it has the stencil bit property.</summary>
        private static Material UsableMaterial(Renderer renderer)
        {
            Material material = renderer != null ? renderer.sharedMaterial : null;
            // A material without the stencil property stays null. Stencil binding then skips that
            // renderer, and it keeps its own material.
            return material != null && material.HasProperty(StencilBitId) ? material : null;
        }

        /// <summary>
        /// The per-bit clone of <paramref name="source"/> with the level's stencil bit, test
        /// and pass set. A bit without a slot returns the source untouched; slot 0 of the
        /// caches is reserved for it.
        /// </summary>
        private static Material GetMaterial(Material[] cache, Material source, int stencilBit, StencilOp pass)
        {
            int slot = SlotOf(stencilBit);
            // Slot 0 returns the base material, so a plane whose level has no usable bit falls
            // back to the unmodified prefab look.
            if (source == null || slot == 0)
            {
                return source;
            }

            if (cache[slot] == null)
            {
                // One clone per slot, created on first use and shared by every plane of that
                // level; OnDestroy releases it.
                Material material = new Material(source) { name = source.name + " (Surface " + slot + ")" };
                material.SetFloat(StencilBitId, stencilBit);
                material.SetFloat(StencilCompId, (float)CompareFunction.Equal);
                material.SetFloat(StencilPassId, (float)pass);
                cache[slot] = material;
            }

            return cache[slot];
        }

        /// <summary>Cache slot of a grouping bit: bits are powers of two, slot = log2(bit) + 1.</summary>
        private static int SlotOf(int stencilBit)
        {
            // Only single bits 1 to 128 map to a slot. For example, bit 4 gives slot 3, while 0 or
            // 3 give slot 0.
            for (int i = 0; i < PlaneGrouping.StencilBitCount; i++)
            {
                if (stencilBit == 1 << i)
                {
                    return i + 1;
                }
            }

            return 0;
        }

        private static void SetMaterial(Renderer renderer, Material material)
        {
            // Skipping an unchanged assignment avoids touching the renderer every recompute.
            if (renderer != null && material != null && renderer.sharedMaterial != material)
            {
                renderer.sharedMaterial = material;
            }
        }

        private static void DestroyAll(Material[] materials)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                {
                    Destroy(materials[i]);
                    // Destroy is deferred to the end of the frame. Clearing the slot ensures a
                    // later lookup creates a fresh clone.
                    materials[i] = null;
                }
            }
        }
    }
}
