/*
 * Keeps flat, invisible depth slabs under placed objects that the scan does not already cover, so
 * each object has a surface under it even where nothing was scanned. On every Refresh each Group
 * is emptied, each qualifying object's renderer bounds become a rectangle in world XZ, and the
 * rectangle is added to the group whose height step matches the object's support height. Each
 * group then rebuilds its one mesh and turns its three renderers on or off. Groups and their
 * material slots persist across refreshes and are released only in Dispose; Clear empties them but
 * keeps them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    internal sealed class ContactDepthView : IDisposable
    {
        /// <summary>Slab padding per side past the object's silhouette.</summary>
        public const float Margin = 0.15f;

        /// <summary>Minimum slab side.</summary>
        public const float MinSize = 0.3f;

        /// <summary>
        /// Support heights are bucketed to this size in metres, so objects resting within about
        /// half a centimetre of the same height share one group and one mesh.
        /// </summary>
        public const float HeightStep = 0.01f;

        private const string RootName = "Contact Depth";

        /// <summary>
        /// Supplies the mark, unmark and write material for each slot; there are at most SlotCount
        /// groups, so there are at most that many distinct heights at once.
        /// </summary>
        private readonly SurfaceDepthMaterials materials;
        private readonly List<Group> groups = new List<Group>();
        /// <summary>
        /// Reused buffers for the child renderer lookup and the mesh rebuild, so a refresh does not
        /// allocate new lists.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int> triangles = new List<int>();
        private GameObject root;

        public ContactDepthView(Material surfaceDepthMaterial)
        {
            this.materials = new SurfaceDepthMaterials(
                surfaceDepthMaterial,
                RenderOrder.ContactDepth,
                RenderOrder.ContactDepthSlots
            );
        }

        public bool IsAvailable => this.materials.IsAvailable;
        /// <summary>
        /// Groups are never removed before Dispose, so this counts only the ones that received
        /// patches in the last refresh, not groups.Count.
        /// </summary>
        public int GroupCount
        {
            get
            {
                int active = 0;
                foreach (Group group in this.groups)
                {
                    if (group.Patches > 0)
                    {
                        active++;
                    }
                }

                return active;
            }
        }

        /// <summary>Patch count over all groups, for diagnostics.</summary>
        public int PatchCount
        {
            get
            {
                int count = 0;
                foreach (Group group in this.groups)
                {
                    count += group.Patches;
                }

                return count;
            }
        }

        /// <summary>Rebuilds the slabs under the active objects the scan does not cover,
        /// grouped by support height; groups left without objects draw nothing.</summary>
        public void Refresh(IReadOnlyList<ToolkitObject> objects, Func<ToolkitObject, bool> coveredByScan)
        {
            // Every group starts empty. A group that gets no object below keeps zero patches and
            // is switched off in End.
            foreach (Group group in this.groups)
            {
                group.Begin();
            }

            // When the materials are not available, no patches are added, but the End loop still
            // runs and disables every group.
            if (this.materials.IsAvailable && objects != null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    ToolkitObject target = objects[i];
                    if (target == null || !target.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Objects that the scan reports as covered already have real depth, so they
                    // get no slab.
                    if (coveredByScan != null && coveredByScan(target))
                    {
                        continue;
                    }

                    this.Add(target);
                }
            }

            // End runs only after all Adds, so each group's mesh is uploaded once per refresh with
            // its full patch list.
            foreach (Group group in this.groups)
            {
                group.End(this.vertices, this.triangles);
            }
        }

        /// <summary>Drops every slab.</summary>
        public void Clear()
        {
            // A null list skips the add loop, so every group ends with no patches and its
            // renderers are disabled; groups and slots are kept for reuse.
            this.Refresh(null, null);
        }

        public void Dispose()
        {
            // The group owners are children of root, but each group's mesh is not an object in the
            // hierarchy, so Group.Destroy frees it explicitly.
            foreach (Group group in this.groups)
            {
                group.Destroy();
            }

            this.groups.Clear();
            this.materials.Dispose();
            ObjectUtility.SafeDestroy(this.root);
            this.root = null;
        }

        /// <summary>The slab under one object: its bounds footprint grown by the minimum size,
        /// never smaller than it.</summary>
        internal static Rect FootprintOf(Bounds bounds)
        {
            // Example: bounds of size 0.5 by 0.2 centred at x 1, z 2 give width 0.8 and depth 0.5,
            // so the rect starts at (0.6, 1.75).
            float width = Mathf.Max(bounds.size.x + MinSize, MinSize);
            float depth = Mathf.Max(bounds.size.z + MinSize, MinSize);
            return new Rect(
                bounds.center.x - width * 0.5f,
                bounds.center.z - depth * 0.5f,
                width,
                depth
            );
        }

        private void Add(ToolkitObject target)
        {
            // With no group for this height and no slot left, the object gets no slab.
            Group group = this.FindGroup(SupportHeightOf(target));
            if (group == null)
            {
                return;
            }

            target.GetComponentsInChildren(this.renderers);
            // The bounds start as a zero-size box at the object's pivot. If no renderer qualifies,
            // the slab is a MinSize square centred there.
            Bounds bounds = new Bounds(target.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer renderer in this.renderers)
            {
                if (renderer is LineRenderer || renderer is ParticleSystemRenderer || !renderer.enabled)
                {
                    continue;
                }

                // The first renderer replaces the starting box rather than being merged into it,
                // so the pivot point is not forced into the bounds.
                if (any)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                    any = true;
                }
            }

            // The rect is in world XZ. The group's owner sits at (0, height, 0), so these
            // coordinates land in world space at the group's height.
            group.Add(FootprintOf(bounds));
        }

        /// <summary>Resting surface height of an object: its parent's height if it has a
        /// parent, else its own Y.</summary>
        internal static float SupportHeightOf(ToolkitObject target)
        {
            Transform parent = target.transform.parent;
            return parent != null ? parent.position.y : target.transform.position.y;
        }

        private Group FindGroup(float height)
        {
            // Example: heights 0.734 and 0.726 both round to step 73, so both objects share a
            // group placed at 0.73.
            int step = Mathf.RoundToInt(height / HeightStep);

            // A group left empty this frame is reused before a new one is made.
            Group free = null;
            foreach (Group group in this.groups)
            {
                // Right after Begin every group has zero patches, so a step only matches a group
                // that has already been claimed in this refresh.
                if (group.Patches > 0 && group.Step == step)
                {
                    return group;
                }

                if (group.Patches == 0 && free == null)
                {
                    free = group;
                }
            }

            // A new group is created only when no group is free and the slot limit is not yet
            // reached. Otherwise free stays null, and the caller skips the object.
            if (free == null && this.groups.Count < this.materials.SlotCount)
            {
                if (this.root == null)
                {
                    this.root = new GameObject(RootName);
                }

                // Acquire can still fail, for example when the materials have fewer usable slots
                // than SlotCount. In that case no group is created, although root may already
                // exist.
                int slot = this.materials.Acquire();
                if (slot < 0)
                {
                    return null;
                }

                free = new Group(this.root.transform, this.materials, slot);
                this.groups.Add(free);
            }

            // The group's position is set from the rounded step, not the raw height, so every
            // member of the group draws at the same quantised height.
            free?.Use(step, step * HeightStep);
            return free;
        }

        /// <summary>
        /// One depth mesh — a slab per object sharing the same height — drawn by three steps
        /// that share one reusable dynamic mesh.
        /// </summary>
        private sealed class Group
        {
            public Group(Transform parent, SurfaceDepthMaterials materials, int slot)
            {
                this.owner = new GameObject("Contact " + slot);
                this.owner.transform.SetParent(parent, false);
                this.mesh = new Mesh { name = this.owner.name };
                // Marks the mesh for frequent updates, because End rewrites it on every refresh.
                this.mesh.MarkDynamic();
                // All three renderers share the one mesh, so each rebuild in End updates all of
                // them.
                this.steps[0] = this.AddStep("Depth Mark", materials.Mark(slot));
                this.steps[1] = this.AddStep("Depth Unmark", materials.Unmark(slot));
                this.steps[2] = this.AddStep("Depth Write", materials.Write(slot));
            }

            /// <summary>Height step in centimetres.</summary>
            public int Step { get; private set; }

            public int Patches => this.patches.Count;

            private readonly GameObject owner;
            private readonly Mesh mesh;
            private readonly MeshRenderer[] steps = new MeshRenderer[3];
            private readonly List<Rect> patches = new List<Rect>();

            public void Begin()
            {
                this.patches.Clear();
            }

            public void Use(int step, float height)
            {
                this.Step = step;
                this.owner.transform.position = new Vector3(0f, height, 0f);
            }

            public void Add(Rect patch)
            {
                this.patches.Add(patch);
            }

            public void End(List<Vector3> vertices, List<int> triangles)
            {
                // The vertex and index lists are shared across groups and cleared here, so each
                // group's mesh contains only its own patches.
                vertices.Clear();
                triangles.Clear();
                foreach (Rect patch in this.patches)
                {
                    // Each patch adds four corners at local height 0 and two triangles that share
                    // the diagonal from origin to origin + 2.
                    int origin = vertices.Count;
                    vertices.Add(new Vector3(patch.xMin, 0f, patch.yMin));
                    vertices.Add(new Vector3(patch.xMin, 0f, patch.yMax));
                    vertices.Add(new Vector3(patch.xMax, 0f, patch.yMax));
                    vertices.Add(new Vector3(patch.xMax, 0f, patch.yMin));
                    triangles.Add(origin);
                    triangles.Add(origin + 1);
                    triangles.Add(origin + 2);
                    triangles.Add(origin);
                    triangles.Add(origin + 2);
                    triangles.Add(origin + 3);
                }

                this.mesh.Clear();
                this.mesh.SetVertices(vertices);
                // Bounds are not calculated during SetTriangles, because RecalculateBounds below
                // does it once after the mesh is complete.
                this.mesh.SetTriangles(triangles, 0, false);
                this.mesh.RecalculateBounds();
                foreach (MeshRenderer step in this.steps)
                {
                    // A group with no patches keeps an empty mesh and draws nothing.
                    step.enabled = this.patches.Count > 0;
                }
            }

            public void Destroy()
            {
                ObjectUtility.SafeDestroy(this.mesh);
                ObjectUtility.SafeDestroy(this.owner);
            }

            private MeshRenderer AddStep(string name, Material material)
            {
                GameObject step = new GameObject(
                    name,
                    typeof(MeshFilter),
                    typeof(MeshRenderer)
                );
                step.transform.SetParent(this.owner.transform, false);
                step.GetComponent<MeshFilter>().sharedMesh = this.mesh;
                MeshRenderer renderer = step.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Each renderer starts disabled and is first enabled by End, once the group has
                // patches.
                renderer.enabled = false;
                return renderer;
            }
        }
    }
}
