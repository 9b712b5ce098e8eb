/*
 * Builds a walk-in portal on a placed module: an occluding shell around a hidden world, two
 * doorway variants (one clearing depth for the view from outside, one occluding for the view from
 * inside), and a sky drawn on both faces. Until OnModeReady or ApplyState(state) creates the
 * PortalCrossing, LateUpdate does nothing. After that, each frame the view camera position is
 * turned into the portal's local space and fed to the crossing. When the crossing reports a
 * change, ApplyState toggles the parts, pauses or resumes camera-image occlusion and sets the info
 * line. Every mesh and material created here is recorded in owned and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Una puerta que lleva a otro mundo; se entra en él caminando a través de la puerta.
    /// </summary>
    [RequireComponent(typeof(ModulePlacement))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Portal")]
    public sealed class PortalController : ToolkitModule
    {
        /// <summary>
        /// The Min attributes clamp only values edited in the Inspector, so Configure applies the
        /// same floors to values set from code.
        /// </summary>
        [SerializeField][Min(0.5f)] private float doorWidth = 1.2f;
        [SerializeField][Min(1f)] private float doorHeight = 2.2f;
        [SerializeField]
        [Tooltip("Width (x), height (y) and depth (z) of the world behind the door, in meters.")]
        private Vector3 worldSize = new Vector3(6f, 3f, 6f);
        [SerializeField] private Color skyColor = new Color(0.45f, 0.7f, 0.95f);
        [SerializeField]
        [Tooltip("The world behind the door. Its content must stay inside the World Size.")]
        private GameObject insideWorld;

        /// <summary>
        /// Null until OnModeReady or a forced state creates it. While it is null, State reports
        /// Outside.
        /// </summary>
        private PortalCrossing crossing;
        private GameObject shell;
        private GameObject doorClear;
        private GameObject doorOccluder;
        private GameObject sky;
        private ModulePlacement placement;
        private DesktopCameraController walkingCamera;
        /// <summary>
        /// Meshes and materials this component creates and therefore destroys. The sky material is
        /// added by hand because it does not go through MakeMaterial.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();

        // ─── Behavior ───────────────────────────────────────────

        public PortalState State => crossing == null ? PortalState.Outside : crossing.State;
        public float DoorWidth => doorWidth;
        public float DoorHeight => doorHeight;
        public Vector3 WorldSize => worldSize;
        public GameObject InsideWorld => insideWorld;

        /// <summary>
        /// Cached on first use, so OnDisable can check the field without calling GetComponent.
        /// </summary>
        public ModulePlacement Placement =>
            placement != null ? placement : (placement = GetComponent<ModulePlacement>());

        internal GameObject Shell => shell;

        internal GameObject DoorOccluder => doorOccluder;

        /// <summary>
        /// The crossing and the parts read these fields when they are built. Because BuildParts
        /// keeps existing parts, a call after the first build leaves the meshes at their old size.
        /// </summary>
        internal void Configure(float width, float height, Vector3 size, Color sky, GameObject world)
        {
            doorWidth = Mathf.Max(0.5f, width);
            doorHeight = Mathf.Max(1f, height);
            worldSize = size;
            skyColor = sky;
            insideWorld = world;
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            // Recreated on each OnModeReady with the current door size, which also discards any
            // previous crossing state.
            crossing = new PortalCrossing(doorWidth, doorHeight);

            BuildParts();
            ApplyState();

            // On Desktop the initial placement is instantaneous, after OnEnable, so we
            // subscribe to see it.
            if (mode == ToolkitMode.Desktop)
            {
                // The handler is called directly as well when placement already happened before
                // the subscription, so that placement is not missed.
                Placement.Placed += OnPlacedOnDesktop;
                if (Placement.IsPlaced) OnPlacedOnDesktop(Placement.PlacedPose);
            }
        }

        protected override void OnDisable()
        {
            // Resuming here keeps a portal disabled while Inside from leaving the camera image's
            // occlusion paused.
            if (Manager != null && Manager.CameraImage != null)
                Manager.CameraImage.ResumeOcclusion(this);

            // Uses the field, not Placement, so nothing is looked up while disabling. It
            // unsubscribes only if the component was ever cached.
            if (placement != null) placement.Placed -= OnPlacedOnDesktop;

            if (walkingCamera != null)
            {
                walkingCamera.ExitWalkMode();
                walkingCamera = null;
            }

            base.OnDisable();
        }

        private void OnDestroy()
        {
            // Reverse of the owned.Add calls in BuildParts, MakeMaterial and Part.
            foreach (var item in owned) ObjectUtility.SafeDestroy(item);
            owned.Clear();
        }

        private void LateUpdate()
        {
            var camera = ViewCamera;
            if (crossing == null || camera == null || !Placement.IsPlaced) return;

            // Working in portal-local space means moving or turning the portal does not shift
            // where the door is crossed.
            Vector3 local = transform.InverseTransformPoint(camera.transform.position);
            // The state is reapplied only when Update returns true, not every frame.
            if (crossing.Update(local)) ApplyState();
        }

        /// <summary>Fuerza un estado (útil para previsualizar y para la puesta en escena).</summary>
        internal void ApplyState(PortalState state)
        {
            // Lets a state be forced before OnModeReady has run.
            if (crossing == null) crossing = new PortalCrossing(doorWidth, doorHeight);
            ForceState(state);
            ApplyState();
        }

        private void ForceState(PortalState state)
        {
            // Replays synthetic eye positions instead of setting the state. Eye height is min(1.5,
            // 0.7 × doorHeight): 1.5 for the default 2.2 m door, 0.7 for a 1 m door.
            crossing.Reset();
            Vector3 eye = new Vector3(0f, Mathf.Min(1.5f, doorHeight * 0.7f), 0f);
            switch (state)
            {
                // A step from +Z to −Z along the door's centre line, as if walking through the
                // opening.
                case PortalState.Inside:
                    crossing.Update(eye + Vector3.forward);
                    crossing.Update(eye + Vector3.back);
                    break;
                case PortalState.Behind:
                    // Behind the door and offset sideways by more than its full width, for example
                    // 2.2 m for a 1.2 m door.
                    crossing.Update(eye + Vector3.back + Vector3.right * (doorWidth + 1f));
                    break;
                default:
                    crossing.Update(eye + Vector3.forward);
                    break;
            }
        }

        private void ApplyState()
        {
            PortalState state = State;

            // Outside shows the shell and the clearing doorway. Behind shows only the shell.
            // Inside shows only the occluding doorway.
            if (shell != null) shell.SetActive(state != PortalState.Inside);
            if (doorClear != null) doorClear.SetActive(state == PortalState.Outside);
            if (doorOccluder != null) doorOccluder.SetActive(state == PortalState.Inside);

            // While the sky hole is visible, the real camera image must not draw over it.
            CameraImageSwitch images = Manager != null ? Manager.CameraImage : null;
            if (images != null)
            {
                // The pause is keyed by this component, and OnDisable resumes with the same key.
                if (state == PortalState.Inside) images.PauseOcclusion(this);
                else images.ResumeOcclusion(this);
            }

            // For Outside, PortalText.Line returns null.
            SetInfoLine(PortalText.Line(state));
        }

        // ─── Parts ──────────────────────────────────────────────

        private void BuildParts()
        {
            // Idempotent: when re-prepared, the parts are reused.
            if (shell != null) return;

            // With no manager or theme, both materials fall back to Shader.Find.
            ToolkitTheme theme = Manager != null ? Manager.Theme : null;

            // Occluder for the shell and for the doorway seen from inside.
            Material occluder = MakeMaterial(theme != null ? theme.OccluderMaterial : null, "Gallator AR Toolkit/Occluder", RenderOrder.PortalMask);
            // Depth Clear for the doorway seen from outside.
            Material clear = MakeMaterial(theme != null ? theme.DepthClearMaterial : null, "Gallator AR Toolkit/Depth Clear", RenderOrder.PortalMask);

            // The shell and the inside doorway share one material. If MakeMaterial returned null,
            // Part builds the object with its renderer disabled.
            shell = Part("Portal Mask", PortalMeshes.Shell(doorWidth, doorHeight, worldSize, null), occluder);
            doorClear = Part("Portal Doorway", PortalMeshes.Doorway(doorWidth, doorHeight, null), clear);
            doorOccluder = Part("Portal Doorway (inside)", PortalMeshes.Doorway(doorWidth, doorHeight, null), occluder);

            // Sky: both faces drawn, right after the occluders.
            Material baseMaterial = theme != null ? theme.ImageTargetMaterial : null;
            // A copy, so changing colour, texture and queue leaves the theme's asset untouched.
            // Culling is turned off only when the shader exposes _Cull.
            Material skyMaterial = baseMaterial != null
                ? new Material(baseMaterial)
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            skyMaterial.name = "Portal Sky";
            skyMaterial.mainTexture = null;
            skyMaterial.color = skyColor;
            skyMaterial.renderQueue = 2001;
            if (skyMaterial.HasProperty("_Cull")) skyMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            owned.Add(skyMaterial);
            sky = Part("Portal Sky", PortalMeshes.Sky(worldSize, null), skyMaterial);
        }

        private Material MakeMaterial(Material source, string shaderName, int queue)
        {
            // If the theme has no material, the shader is taken from here, both the
            // asset and the pipeline shader must be included in the build.
            Shader shader = source != null ? null : Shader.Find(shaderName);
            // Either a copy of the theme material or a new material on the found shader. The queue
            // set below overrides whatever the source had.
            Material material = source != null
                ? new Material(source)
                : (shader != null ? new Material(shader) : null);

            if (material == null)
            {
                Debug.LogWarning($"[Gallator AR Toolkit] The theme has no material for '{shaderName}'. Run Setup.", this);
                return null;
            }

            material.renderQueue = queue;
            owned.Add(material);
            return material;
        }

        private GameObject Part(string name, Mesh mesh, Material material)
        {
            // The mesh is owned even when the material is null, so it is still destroyed.
            owned.Add(mesh);

            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // With worldPositionStays false, the part sits at the portal's local origin with its
            // rotation and scale.
            part.transform.SetParent(transform, false);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // A part without a material stays in the hierarchy but draws nothing.
            renderer.enabled = material != null;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part;
        }

        /// <summary>Entrada a Desktop: el paseante aparece de pie ante la puerta.</summary>
        private void OnPlacedOnDesktop(Pose pose)
        {
            // Does nothing unless the view camera carries a DesktopCameraController.
            var camera = ViewCamera;
            walkingCamera = camera != null ? camera.GetComponent<DesktopCameraController>() : null;
            if (walkingCamera == null) return;

            // A practical 3 m in front of the door, at eye height.
            Vector3 eye = transform.TransformPoint(new Vector3(0f, 1.5f, 3f));
            // The point lies 3 m along local +Z. Adding 180° to the portal's yaw makes the walker
            // look back along −Z, toward the door.
            walkingCamera.EnterWalkMode(eye, transform.eulerAngles.y + 180f);
        }
    }
}
