using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARSubsystems;
using Object = UnityEngine.Object;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Draws the room's surface levels, walls and obstacles under one root transform.
    ///
    /// Each level has a fill and an outline, and an occluder when it stands well over
    /// the floor. A limited number of depth slots go to the levels that want one,
    /// floors first and then the largest. A level holding a slot is drawn with the
    /// steady materials and gets its depth mark, unmark and write parts.
    /// </summary>
    internal sealed class RoomSurfaceView : IRoomModelSink
    {
        /// <summary>
        /// The depth bias given to a steady surface's materials, and the most it may
        /// be pushed toward the camera.
        /// </summary>
        public const float SteadyBias = 0.004f;

        /// <summary>
        /// How far beneath the level the occluder sits.
        /// </summary>
        public const float OccluderDrop = 0.015f;

        /// <summary>
        /// One level's drawing. It owns its game object, its steady and window meshes and its depth
        /// slot until Destroy.
        /// </summary>
        private sealed class LevelView
        {
            private readonly RoomSurfaceView surfaceView;
            private readonly GameObject owner;
            private readonly int id;
            private readonly Part fill;
            private readonly Part outline;
            private readonly Part occluder;
            private readonly Mesh steadyMesh;

            /// The floor window, made the first time a whole-floor level follows the
            /// camera.
            private Mesh windowMesh;

            /// Built by SetDepthSlot once a slot is held, rather than up front: those
            /// materials need a slot, and a surface that is never steady does not need
            /// them at all.
            private Part depthMark;
            private Part depthUnmark;
            private Part depthWrite;

            /// Where the window was last cut. The floor does not need a new one every
            /// time the person moves -- only once they are walking into the edge of it.
            private Vector2 windowCenter;

            /// <summary>
            /// -1 means no slot is held. Any other value came from the view's depth materials and
            /// has to be released before it is replaced or dropped.
            /// </summary>
            public int DepthSlot
            {
                get;
                private set;
            } = -1;

            private bool isFloor;
            private bool wholeFloor;
            private float area;

            public LevelView(Transform parent, int levelId, RoomSurfaceView view)
            {
                surfaceView = view;
                id = levelId;

                owner = new GameObject("Surface " + levelId.ToString());
                owner.transform.SetParent(parent, false);

                fill = new Part(owner.transform, "Fill", view.fillMaterial, null);
                outline = new Part(owner.transform, "Outline", view.outlineMaterial, null);
                if (view.occluderMaterial != null)
                {
                    occluder = new Part(owner.transform, "Occluder", view.occluderMaterial, null);
                    occluder.Transform.localPosition = new Vector3(0f, -OccluderDrop, 0f);
                    occluder.SetShown(false);
                }

                // The three depth parts draw this mesh as a shared mesh, so they never destroy it;
                // Destroy here does.
                steadyMesh = new Mesh { name = owner.name + " Steady" };
                steadyMesh.MarkDynamic();
            }

            /// <summary>
            /// A whole floor wants a slot even while its steady mesh is empty, because its depth
            /// parts can draw the floor window instead.
            /// </summary>
            public bool WantsDepth => wholeFloor || steadyMesh.vertexCount > 0;

            public void Apply(SurfaceMeshData data)
            {
                fill.Apply(data.FillVertices, data.FillTriangles);
                outline.Apply(data.OutlineVertices, data.OutlineTriangles);
                occluder?.Apply(data.OccluderVertices, data.OccluderTriangles);
                // The steady mesh has no part of its own, so it is filled directly. The depth
                // parts are then refreshed so their renderers follow its new vertex count.
                Part.Fill(steadyMesh, data.SteadyVertices, data.SteadyTriangles);
                RefreshDepthParts();
            }

            /// Where it sits, and what it is ranked by.
            public void Place(in LevelPlacement placement)
            {
                // These are read only by Compare, so a change in rank takes effect the next time
                // AssignDepthSlots runs, not here.
                isFloor = placement.IsFloor;
                area = placement.Area;

                owner.transform.localPosition = new Vector3(0f, placement.Height, 0f);

                // Switching between whole floor and not changes which mesh the depth parts draw.
                if (wholeFloor != placement.WholeFloor)
                {
                    wholeFloor = placement.WholeFloor;
                    RefreshDepthParts();
                }

                // There is no occluder when the view was given no occluder material.
                if (occluder == null)
                {
                    return;
                }

                // Only a level standing at least 15 cm over the floor gets its
                // occluder, stretched down to just above that floor.
                float drop = placement.FloorHeight.HasValue && !placement.IsFloor
                    ? placement.Height - placement.FloorHeight.Value
                    : 0f;

                // A drop of exactly 0.15 m still counts. A floor, or a level with no known floor,
                // gets 0 and stays hidden.
                bool shown = drop >= 0.15f;
                occluder.SetShown(shown);
                if (shown)
                {
                    // The occluder already sits OccluderDrop under the level, so its height is cut
                    // by that much. A level 0.75 m over the floor is scaled to 0.735.
                    occluder.Transform.localScale = new Vector3(1f, drop - OccluderDrop, 1f);
                }
            }

            /// Called with the camera as it now stands in the room's own frame: once the
            /// floor has been walked into the edge of the window it was cut from, cut a
            /// new one round where the person is.
            public void FollowCamera(Vector3 mapPosition)
            {
                if (!wholeFloor)
                {
                    return;
                }

                Vector2 center = SurfaceMeshBuilder.FloorWindowCenter(mapPosition);
                // The first call always cuts a window. After that, a new one is cut only once the
                // centre is more than 3 m from the last cut.
                if (windowMesh != null && Vector2.Distance(center, windowCenter) <= 3f)
                {
                    return;
                }

                if (windowMesh == null)
                {
                    windowMesh = new Mesh { name = owner.name + " Floor Window" };
                    windowMesh.MarkDynamic();
                }

                windowCenter = center;
                // These lists belong to the view and are shared by every level. Fill reads them
                // straight away, so nothing may keep them between calls.
                SurfaceMeshBuilder.BuildFloorWindow(center, surfaceView.windowVertices, surfaceView.windowTriangles);
                Part.Fill(windowMesh, surfaceView.windowVertices, surfaceView.windowTriangles);
                // Once the window exists, the depth parts of a whole floor switch to it.
                RefreshDepthParts();
            }

            public void SetDepthSlot(int slot)
            {
                // An unchanged slot is a no-op, so repeated slot passes do not rewrite materials.
                if (slot == DepthSlot)
                {
                    return;
                }

                SurfaceDepthMaterials depth = surfaceView.depthMaterials;
                depth.Release(DepthSlot);
                DepthSlot = slot;

                bool steady = slot >= 0;
                fill.SetMaterial(steady ? surfaceView.steadyFillMaterial : surfaceView.fillMaterial);
                outline.SetMaterial(steady ? surfaceView.steadyOutlineMaterial : surfaceView.outlineMaterial);

                // The depth parts are made once and kept after the slot goes. Without a slot their
                // material is null, which keeps their renderers off.
                if (steady && depthMark == null)
                {
                    depthMark = new Part(owner.transform, "Depth Mark", null, steadyMesh);
                    depthUnmark = new Part(owner.transform, "Depth Unmark", null, steadyMesh);
                    depthWrite = new Part(owner.transform, "Depth Write", null, steadyMesh);
                    // New parts take the view's current real-world setting, not the default.
                    SetRealWorldParts(surfaceView.realWorldParts);
                }

                depthMark?.SetMaterial(steady ? depth.Mark(slot) : null);
                depthUnmark?.SetMaterial(steady ? depth.Unmark(slot) : null);
                depthWrite?.SetMaterial(steady ? depth.Write(slot) : null);

                // Whatever mesh this one is drawn as may have just changed with it.
                RefreshDepthParts();
            }

            /// <summary>
            /// Only fill and outline follow this; the occluder and depth parts follow
            /// SetRealWorldParts.
            /// </summary>
            public void SetVisible(bool value)
            {
                fill.SetVisible(value);
                outline.SetVisible(value);
            }

            public void SetRealWorldParts(bool value)
            {
                occluder?.SetVisible(value);
                depthMark?.SetVisible(value);
                depthUnmark?.SetVisible(value);
                depthWrite?.SetVisible(value);
            }

            public void Destroy()
            {
                // The slot is released first so that another level can take it in the next pass.
                surfaceView.depthMaterials.Release(DepthSlot);
                DepthSlot = -1;

                fill.Destroy();
                outline.Destroy();
                occluder?.Destroy();
                // The depth parts are children of owner and go with it; their mesh is the steady
                // mesh destroyed just above.
                ObjectUtility.SafeDestroy(steadyMesh);
                ObjectUtility.SafeDestroy(windowMesh);
                ObjectUtility.SafeDestroy(owner);
            }

            /// The depth parts draw the floor window once a whole-floor level has one,
            /// and the steady mesh otherwise.
            private void RefreshDepthParts()
            {
                if (depthMark == null)
                {
                    return;
                }

                Mesh mesh = wholeFloor && windowMesh != null ? windowMesh : steadyMesh;
                depthMark.SetMesh(mesh);
                depthUnmark.SetMesh(mesh);
                depthWrite.SetMesh(mesh);
            }

            private static int Compare(LevelView a, LevelView b)
            {
                // Floors first, then the larger area, then the lower id.
                if (a.isFloor != b.isFloor)
                {
                    return a.isFloor ? -1 : 1;
                }

                // Larger area first: areas 4 and 2 put the 4 first. The id tie-break keeps the
                // order the same whatever order the dictionary gives.
                int byArea = b.area.CompareTo(a.area);
                return byArea != 0 ? byArea : a.id.CompareTo(b.id);
            }

            public static readonly Comparison<LevelView> ByRank = Compare;
        }

        /// <summary>
        /// One mesh and the renderer it is drawn with. A shared mesh is one another
        /// part owns, so destroying this must not take it with it.
        /// </summary>
        private sealed class Part
        {
            /// <summary>
            /// With no shared mesh the part makes and owns its own mesh; with one, it only borrows
            /// it.
            /// </summary>
            public Part(Transform parent, string name, Material material, Mesh sharedMesh)
            {
                var gameObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                gameObject.transform.SetParent(parent, false);
                Transform = gameObject.transform;

                ownsMesh = sharedMesh == null;
                Mesh = sharedMesh != null ? sharedMesh : new Mesh { name = parent.name + " " + name };
                if (ownsMesh)
                {
                    Mesh.MarkDynamic();
                }

                filter = gameObject.GetComponent<MeshFilter>();
                filter.sharedMesh = Mesh;

                renderer = gameObject.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                Refresh();
            }

            public Mesh Mesh { get; private set; }
            public Transform Transform { get; }

            public static void Fill(Mesh mesh, List<Vector3> vertices, List<int> triangles)
            {
                mesh.Clear();
                // 16-bit indices reach at most 65535 vertices, so anything over 65000 switches to
                // 32-bit.
                mesh.indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.SetVertices(vertices);
                // Bounds are computed once, after the triangles are set, rather than during
                // SetTriangles.
                mesh.SetTriangles(triangles, 0, calculateBounds: false);
                mesh.RecalculateBounds();
            }

            public void Apply(List<Vector3> vertices, List<int> triangles)
            {
                Fill(Mesh, vertices, triangles);
                Refresh();
            }

            public void Clear()
            {
                Mesh.Clear();
                Refresh();
            }

            public void SetMesh(Mesh mesh)
            {
                // Only a part drawing a borrowed mesh is repointed. A part that owns its mesh
                // keeps it, so Destroy never frees a mesh it did not make.
                if (!ownsMesh && Mesh != mesh)
                {
                    Mesh = mesh;
                    filter.sharedMesh = mesh;
                }

                Refresh();
            }

            public void SetMaterial(Material material)
            {
                if (renderer.sharedMaterial != material)
                {
                    renderer.sharedMaterial = material;
                }

                Refresh();
            }

            /// Whether this part may be drawn at all on its own account.
            public void SetShown(bool value)
            {
                shown = value;
                Refresh();
            }

            public void SetVisible(bool value)
            {
                // This is separate from the enabled flag Refresh sets; a part is drawn only when
                // both allow it.
                renderer.forceRenderingOff = !value;
            }

            public void Destroy()
            {
                if (ownsMesh)
                {
                    ObjectUtility.SafeDestroy(Mesh);
                }

                if (Transform != null)
                {
                    ObjectUtility.SafeDestroy(Transform.gameObject);
                }
            }

            private void Refresh()
            {
                // Hidden parts, empty meshes and missing materials all leave the renderer off, so
                // a cleared or slotless part draws nothing.
                renderer.enabled = shown && Mesh != null && Mesh.vertexCount > 0 && renderer.sharedMaterial != null;
            }

            private readonly bool ownsMesh;
            private readonly MeshFilter filter;
            private readonly MeshRenderer renderer;
            private bool shown = true;
        }

        private readonly Transform root;
        private readonly Material fillMaterial;
        private readonly Material outlineMaterial;
        private readonly Material steadyFillMaterial;
        private readonly Material steadyOutlineMaterial;
        private readonly Material occluderMaterial;
        private readonly SurfaceDepthMaterials depthMaterials;

        /// Where the camera stands, in the room's own frame: kept so a window that has
        /// to be remade does not wait for the next move.
        private Vector3 cameraPosition;

        /// Absent until a scene has set them: without them obstacles are simply not
        /// shown, rather than failing.
        private Material obstacleFillMaterial;
        private Material obstacleOutlineMaterial;

        private Material wallFillMaterial;
        private Material wallOutlineMaterial;
        private float wallFloor;

        private Part obstacleFill;
        private Part obstacleOutline;
        private Part wallFill;
        private Part wallOutline;

        private readonly Dictionary<int, LevelView> views = new Dictionary<int, LevelView>();

        /// The grid's origin and heading, handed to the surface materials.
        private Vector4 gridFrame = new Vector4(0f, 0f, 1f, 0f);
        /// <summary>
        /// Stale ids are gathered first because views cannot be changed while its keys are being
        /// enumerated.
        /// </summary>
        private readonly List<int> staleIds = new List<int>();
        private readonly List<LevelView> ranked = new List<LevelView>();
        private readonly List<Vector3> windowVertices = new List<Vector3>();
        private readonly List<int> windowTriangles = new List<int>();

        /// Whether the surface views are shown at all.
        private bool visible = true;
        private bool realWorldParts = true;

        /// <param name="surfaceRoot">
        /// ONE transform for every surface of the level set, in the room's own space --
        /// that is how they all follow the one translation and rotation the room has
        /// been given.
        /// </param>
        public RoomSurfaceView(Transform surfaceRoot, Material fill, Material outline, Material occluder, Material surfaceDepth)
        {
            root = surfaceRoot;
            // These are copies, so tiling and grid frame changes do not touch the source
            // materials. Dispose destroys them.
            fillMaterial = Copy(fill, "scan", steady: false);
            outlineMaterial = Copy(outline, "scan", steady: false);
            steadyFillMaterial = Copy(fill, "scan, steady", steady: true);
            steadyOutlineMaterial = Copy(outline, "scan, steady", steady: true);
            // The occluder material is used as given and is not destroyed by Dispose.
            occluderMaterial = occluder;
            depthMaterials = new SurfaceDepthMaterials(surfaceDepth);
        }

        public bool HasOccluderMaterial => occluderMaterial != null;

        public bool WantsOccluders => occluderMaterial != null;

        public int LevelCount => views.Count;

        public int DepthSlotsUsed => depthMaterials.UsedCount;

        public int ObstacleVertexCount => obstacleFill != null ? obstacleFill.Mesh.vertexCount : 0;
        public int WallVertexCount => wallFill != null ? wallFill.Mesh.vertexCount : 0;

        public void SetObstacleMaterials(Material fill, Material outline)
        {
            // Obstacles use these materials as given. The walls get copies, and the previous
            // copies are destroyed before being replaced.
            obstacleFillMaterial = fill;
            obstacleOutlineMaterial = outline;
            obstacleFill?.SetMaterial(fill);
            obstacleOutline?.SetMaterial(outline);

            // Walls fade above their own floor, so they take their own copies.
            ObjectUtility.SafeDestroy(wallFillMaterial);
            ObjectUtility.SafeDestroy(wallOutlineMaterial);
            // A null source gives a null copy; with both null, ShowWalls does nothing.
            wallFillMaterial = WallCopy(fill);
            wallOutlineMaterial = WallCopy(outline);
            wallFill?.SetMaterial(wallFillMaterial);
            wallOutline?.SetMaterial(wallOutlineMaterial);
        }

        private static Material WallCopy(Material source)
        {
            if (source == null)
            {
                return null;
            }

            Material copy = new Material(source) { name = source.name + " (wall)" };
            // Fade height and cull are set only for a shader that has a fade height: 2.4 m, with
            // cull 0, which is CullMode.Off.
            if (copy.HasProperty(FadeHeightId))
            {
                copy.SetFloat(FadeHeightId, 2.4f);
                copy.SetFloat(CullId, 0f);
            }

            return copy;
        }

        /// <summary>
        /// Shows the walls, with the height of the floor they stand on so the shader
        /// can measure from it.
        /// </summary>
        public void ShowWalls(ObstacleMeshData data, float floorHeight)
        {
            if (root == null || (wallFillMaterial == null && wallOutlineMaterial == null))
            {
                return;
            }

            // Both wall parts are made together on the first call and take the current visibility.
            if (wallFill == null)
            {
                wallFill = new Part(root, "Wall Fill", wallFillMaterial, null);
                wallOutline = new Part(root, "Wall Outline", wallOutlineMaterial, null);
                wallFill.SetVisible(visible);
                wallOutline.SetVisible(visible);
            }

            wallFill.Apply(data.FillVertices, data.FillTriangles);
            wallOutline.Apply(data.OutlineVertices, data.OutlineTriangles);
            // Kept so that the world-space height can be sent again when the frame changes.
            wallFloor = floorHeight;
            ApplyWallFloor();
        }

        /// The wall materials take the floor height in world space.
        private void ApplyWallFloor()
        {
            // The room-space floor height is moved into world space through root. With root raised
            // 1.2 m and unrotated, a floor at 0 becomes 1.2.
            float worldFloorHeight = root != null ? root.TransformPoint(new Vector3(0f, wallFloor, 0f)).y : wallFloor;
            if (wallFillMaterial != null && wallFillMaterial.HasProperty(FloorHeightId))
            {
                wallFillMaterial.SetFloat(FloorHeightId, worldFloorHeight);
            }

            if (wallOutlineMaterial != null && wallOutlineMaterial.HasProperty(FloorHeightId))
            {
                wallOutlineMaterial.SetFloat(FloorHeightId, worldFloorHeight);
            }
        }

        /// Obstacles hang from the root rather than from a level, so they survive an
        /// empty surface set.
        public void ShowObstacles(ObstacleMeshData data)
        {
            if (root == null || (obstacleFillMaterial == null && obstacleOutlineMaterial == null))
            {
                return;
            }

            if (obstacleFill == null)
            {
                obstacleFill = new Part(root, "Obstacle Fill", obstacleFillMaterial, null);
                obstacleOutline = new Part(root, "Obstacle Outline", obstacleOutlineMaterial, null);
                obstacleFill.SetVisible(visible);
                obstacleOutline.SetVisible(visible);
            }

            obstacleFill.Apply(data.FillVertices, data.FillTriangles);
            obstacleOutline.Apply(data.OutlineVertices, data.OutlineTriangles);
        }

        public bool HasDepthSlot(int levelId)
        {
            return views.TryGetValue(levelId, out LevelView view) && view.DepthSlot >= 0;
        }

        /// Tiles the fill's grid so one cell is the given size, kept between 10 cm and
        /// a metre.
        public void SetGridCellSize(float meters)
        {
            // 0.25 m gives tiling 4. 5 m is clamped to 1 and gives tiling 1, and 0 is clamped to
            // 0.1 and gives tiling 10.
            Vector2 tiling = Vector2.one / Mathf.Clamp(meters, 0.1f, 1f);
            SetTiling(fillMaterial, tiling);
            SetTiling(steadyFillMaterial, tiling);
        }

        private static void SetTiling(Material material, Vector2 tiling)
        {
            if (material != null && material.HasProperty(BaseMapId))
            {
                material.SetTextureScale(BaseMapId, tiling);
            }
        }

        /// The frame the surface materials lay their grid out from, as a position and
        /// a heading.
        public void SetGridFrame(Transform frame, float roomYaw = 0f)
        {
            Vector3 origin = frame.position;
            // The heading is sent as cos and sin of the yaw: a yaw of 90 degrees gives about (0,
            // 1).
            float angle = (frame.eulerAngles.y + roomYaw) * Mathf.Deg2Rad;
            var value = new Vector4(origin.x, origin.z, Mathf.Cos(angle), Mathf.Sin(angle));
            // An unchanged frame skips every material write.
            if (value == gridFrame)
            {
                return;
            }

            gridFrame = value;
            // The wall floor is world-space, so it is sent again here as well.
            ApplyWallFloor();
            ApplyGridFrame(fillMaterial);
            ApplyGridFrame(outlineMaterial);
            ApplyGridFrame(steadyFillMaterial);
            ApplyGridFrame(steadyOutlineMaterial);
        }

        /// Where the camera is, as it stands in the room's own frame.
        public void SetCamera(Vector3 mapPosition)
        {
            // Kept so Place can cut a window for a new or changed level at once.
            cameraPosition = mapPosition;
            foreach (LevelView view in views.Values)
            {
                view.FollowCamera(mapPosition);
            }
        }

        public void Show(int levelId, SurfaceMeshData data)
        {
            if (root == null)
            {
                return;
            }

            GetView(levelId).Apply(data);
        }

        public void Place(int levelId, in LevelPlacement placement)
        {
            if (root == null)
            {
                return;
            }

            var view = GetView(levelId);
            view.Place(in placement);
            // Place may have just made the level a whole floor, so its window is cut now rather
            // than on the next move.
            view.FollowCamera(cameraPosition);
        }

        /// <summary>
        /// Levels not in the set are destroyed and lose their slots, then slots are handed out
        /// again. Ids in the set with no view are not created.
        /// </summary>
        public void Keep(ICollection<int> levelIds)
        {
            staleIds.Clear();
            foreach (int id in views.Keys)
            {
                if (!levelIds.Contains(id))
                {
                    staleIds.Add(id);
                }
            }

            foreach (int id in staleIds)
            {
                views[id].Destroy();
                views.Remove(id);
            }

            AssignDepthSlots();
        }

        public void SetVisible(bool value)
        {
            visible = value;
            foreach (LevelView view in views.Values)
            {
                view.SetVisible(value);
            }

            obstacleFill?.SetVisible(value);
            obstacleOutline?.SetVisible(value);
            wallFill?.SetVisible(value);
            wallOutline?.SetVisible(value);
        }

        public void SetRealWorldParts(bool value)
        {
            realWorldParts = value;
            foreach (LevelView view in views.Values)
            {
                view.SetRealWorldParts(value);
            }
        }

        /// <summary>
        /// Levels are destroyed, but obstacle and wall parts are only emptied and keep their
        /// objects and materials for the next Show.
        /// </summary>
        public void Clear()
        {
            foreach (LevelView view in views.Values)
            {
                view.Destroy();
            }

            views.Clear();
            obstacleFill?.Clear();
            obstacleOutline?.Clear();
            wallFill?.Clear();
            wallOutline?.Clear();
        }

        public void Dispose()
        {
            // Clear runs first so that every level releases its slot before the depth materials
            // are disposed.
            Clear();
            obstacleFill?.Destroy();
            obstacleOutline?.Destroy();
            wallFill?.Destroy();
            wallOutline?.Destroy();
            ObjectUtility.SafeDestroy(wallFillMaterial);
            ObjectUtility.SafeDestroy(wallOutlineMaterial);
            depthMaterials.Dispose();
            ObjectUtility.SafeDestroy(fillMaterial);
            ObjectUtility.SafeDestroy(outlineMaterial);
            ObjectUtility.SafeDestroy(steadyFillMaterial);
            ObjectUtility.SafeDestroy(steadyOutlineMaterial);
        }

        private LevelView GetView(int levelId)
        {
            if (!views.TryGetValue(levelId, out LevelView view))
            {
                view = new LevelView(root, levelId, this);
                // A new level takes the view's current visibility settings.
                view.SetVisible(visible);
                view.SetRealWorldParts(realWorldParts);
                views.Add(levelId, view);
            }

            return view;
        }

        private void AssignDepthSlots()
        {
            ranked.Clear();
            foreach (LevelView view in views.Values)
            {
                if (view.WantsDepth)
                {
                    ranked.Add(view);
                }
                else
                {
                    // A level that no longer wants depth gives its slot back before any are handed
                    // out.
                    view.SetDepthSlot(-1);
                }
            }

            ranked.Sort(LevelView.ByRank);

            // When depth materials are unavailable the capacity is 0, so every level loses its
            // slot.
            int capacity = depthMaterials.IsAvailable ? depthMaterials.SlotCount : 0;

            // Over the limit, so those stop carrying the depth. They keep their fill
            // and their outline.
            for (int i = capacity; i < ranked.Count; i++)
            {
                // Slots are released past the limit before any are acquired, so they are free for
                // higher ranks. With capacity 2 and rank A, B, C, C gives its slot up before B
                // takes one.
                ranked[i].SetDepthSlot(-1);
            }

            // Highest ranked first: floors, then the largest.
            for (int i = 0; i < ranked.Count && i < capacity; i++)
            {
                // A level already holding a slot keeps the one it has.
                if (ranked[i].DepthSlot < 0)
                {
                    ranked[i].SetDepthSlot(depthMaterials.Acquire());
                }
            }
        }

        private static Material Copy(Material source, string suffix, bool steady)
        {
            if (source == null)
            {
                return null;
            }

            Material copy = new Material(source) { name = source.name + " (" + suffix + ")" };

            // A steady copy is biased toward the camera, with no height tolerance and
            // no more bias than that.
            if (steady && copy.HasProperty(DepthBiasId))
            {
                copy.SetFloat(DepthBiasId, SteadyBias);
                copy.SetFloat(HeightToleranceId, 0f);
                copy.SetFloat(MaxDepthBiasId, SteadyBias);
            }

            return copy;
        }

        private void ApplyGridFrame(Material material)
        {
            if (material != null && material.HasProperty(GridFrameId))
            {
                material.SetVector(GridFrameId, gridFrame);
            }
        }

        private static readonly int FadeHeightId = Shader.PropertyToID("_FadeHeight");
        private static readonly int FloorHeightId = Shader.PropertyToID("_FloorHeight");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int GridFrameId = Shader.PropertyToID("_GridFrame");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int DepthBiasId = Shader.PropertyToID("_DepthBias");
        private static readonly int HeightToleranceId = Shader.PropertyToID("_HeightTolerance");
        private static readonly int MaxDepthBiasId = Shader.PropertyToID("_MaxDepthBias");

        void IRoomModelSink.Place(int levelId, in LevelPlacement placement)
        {
            Place(levelId, in placement);
        }
    }
}
