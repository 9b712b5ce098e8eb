/*
 * RoomFill raises a level from zero to maxLevel over the placed area, either by Update advancing
 * it each frame while running or by the HUD slider, which pauses and sets the level directly.
 * Every level change goes through SetLevel: it clamps the level, shows the full message once,
 * calls Redraw and refreshes the HUD. Redraw skips work when the level has not changed, then draws
 * by kind: a raised water plane, a stack of smoke layers that share one mesh and material, or an
 * object pile. The area is built each time the placement reports Placed, from the scanned floor
 * outline in AR or else from a rectangle. ObjectPileRenderer draws the pile's instance matrices
 * every frame in batches, and FillText builds the HUD strings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The floor fills up - to a maximum, and for a reason:
    /// <list type="bullet">
    /// <item><description><see cref="FillKind.Water"/>: a surface rises, and the level stays there.</description></item>
    /// <item><description><see cref="FillKind.Smoke"/>: layers of smoke fill the room.</description></item>
    /// <item><description><see cref="FillKind.Objects"/>: what a problem piles up - bottles, bags, posters.</description></item>
    /// </list>
    /// With a room scan the area is the scanned floor outline; otherwise it is a rectangle in
    /// front of the visitor. A slider in the panel, or <see cref="Play"/>/<see cref="Pause"/>.
    /// When the fill is full it shows its message once.
    /// </summary>
    [RequireComponent(typeof(ModulePlacement))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Room Fill")]
    public sealed class RoomFill : ToolkitModule
    {
        /// <summary>
        /// Property IDs are looked up once and used by Layer to set the shared fill material's
        /// color and smoke flag.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int SmokeId = Shader.PropertyToID("_Smoke");
        /// <summary>
        /// Smoke gets one layer per quarter meter of level, capped at twelve: a level of 0.6 m
        /// gives CeilToInt(2.4) = 3 layers, and 3 m or more gives 12.
        /// </summary>
        private const float SmokeLayerSpacing = 0.25f;
        private const int MaxSmokeLayers = 12;

        [SerializeField] private FillKind kind;
        [SerializeField, Min(0.05f), Tooltip("The highest level, in meters above the floor.")]
        private float maxLevel = 1f;
        /// <summary>
        /// Play sets IsRunning only when this is above zero, so at 0 the level moves only through
        /// the slider or SetLevel.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Seconds from empty to full after Start. 0: only the slider moves it.")]
        private float durationSeconds = 20f;
        [SerializeField] private Color color = new Color(0.2f, 0.55f, 0.85f, 0.55f);
        [SerializeField, Tooltip("Objects: what piles up (a bottle, a bag). Empty: small capsules.")]
        private GameObject objectPrefab;
        [SerializeField, Min(0.03f), Tooltip("Objects: distance between them, in meters.")]
        private float objectSpacing = 0.15f;
        [SerializeField, Tooltip("The area when the room was not scanned, in meters (width, length).")]
        private Vector2 areaSize = new Vector2(4f, 4f);
        [SerializeField, Tooltip("After a room scan, fill the scanned floor instead of the rectangle.")]
        private bool useScannedFloor = true;
        [SerializeField, Tooltip("Shown in front of the level: \"Water · 45 cm\".")]
        private string label = "Water";
        [SerializeField, TextArea(1, 3),
         Tooltip("Shown when the fill is full (\"A year of plastic bottles from our school\").")]
        private string fullMessage = string.Empty;
        [SerializeField, Tooltip("Objects: another number gives another random pile.")]
        private int pileSeed = 2026;
        [SerializeField, Tooltip("Start rising as soon as it is placed.")]
        private bool startWhenPlaced;

        /// <summary>
        /// Filled lazily by the Placement property; Awake touches that property, so OnDestroy can
        /// check the field.
        /// </summary>
        private ModulePlacement placement;
        /// <summary>
        /// Water only; created on the first DrawWater and kept across new areas.
        /// </summary>
        private GameObject surface;
        /// <summary>
        /// Built from Area and passed back into FillSurface.Build on each rebuild; every water and
        /// smoke layer uses it as its sharedMesh.
        /// </summary>
        private Mesh surfaceMesh;
        /// <summary>
        /// One instance shared by every layer, created on the first Layer call; its color and smoke
        /// flag are set only then.
        /// </summary>
        private Material material;
        private ObjectPileRenderer pile;
        /// <summary>
        /// Filled by ObjectPile.Layout and handed to the pile; entry i of positions pairs with
        /// entry i of yaws.
        /// </summary>
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<float> yaws = new List<float>();
        private readonly List<GameObject> smokeLayers = new List<GameObject>();
        /// <summary>
        /// Buffer the room scanner fills with the floor outline before FillArea.FromWorld reads it.
        /// </summary>
        private readonly List<List<Vector2>> worldLoops = new List<List<Vector2>>();
        /// <summary>
        /// The level last drawn; set to -1 after a new area so the next Redraw does not skip as
        /// unchanged.
        /// </summary>
        private float appliedLevel = -1f;
        private Button startButton;
        private Slider slider;
        /// <summary>
        /// Cleared whenever the level is below the top, so the message shows again each time the
        /// fill rises back to full.
        /// </summary>
        private bool announcedFull;

        /// <summary>What fills up.</summary>
        public FillKind Kind => kind;

        /// <summary>The highest level, in meters.</summary>
        public float MaxLevel => maxLevel;

        /// <summary>The current level, in meters above the floor.</summary>
        public float Level { get; private set; }

        /// <summary>Whether it is running.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>The area it fills.</summary>
        public FillArea Area { get; private set; }

        /// <summary>The objects of a pile, for tests.</summary>
        public int ObjectCount => kind == FillKind.Objects ? positions.Count : 0;

        /// <summary>Where the surface lies.</summary>
        public ModulePlacement Placement =>
            placement != null ? placement : placement = GetComponent<ModulePlacement>();

        /// <summary>
        /// Wires the authoring values; called before the module is enabled.
        /// </summary>
        internal void Configure(FillKind fillKind, float max, float duration, Color fillColor,
            GameObject prefab, Vector2 size, string levelLabel, string message)
        {
            kind = fillKind;
            // The same floors as the Min attributes on the serialized fields.
            maxLevel = Mathf.Max(0.05f, max);
            durationSeconds = Mathf.Max(0f, duration);
            color = fillColor;
            objectPrefab = prefab;
            areaSize = size;
            label = levelLabel;
            fullMessage = message;
        }

        private void Awake()
        {
            // Subscribing in Awake catches placements made before the mode is ready; OnModeReady
            // replays the current pose for those.
            Placement.Placed += OnPlaced;
        }

        private void OnDestroy()
        {
            // Checks the cached field rather than the property, so teardown does not fetch a
            // component.
            if (placement != null)
            {
                placement.Placed -= OnPlaced;
            }
            // This component creates the mesh and the material; the layer renderers only reference
            // them.
            ObjectUtility.SafeDestroy(surfaceMesh);
            ObjectUtility.SafeDestroy(material);
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            // The button calls Toggle; its text and active style are updated by RefreshHud.
            startButton = AddHudButton(FillText.StartButton(false), Toggle);
            // The slider works in a 0 to 1 fraction of maxLevel and starts at the current
            // fraction.
            slider = new Slider(0f, 1f, SliderDirection.Horizontal, 0f) { value = FillLevel.Fraction(Level, maxLevel) };
            // A user drag stops the timed rise and sets the level from the fraction; RefreshHud
            // sets the value without notifying, so code-driven updates do not land here.
            slider.RegisterValueChangedCallback(e =>
            {
                Pause();
                SetLevel(FillLevel.FromFraction(e.newValue, maxLevel));
            });
            AddHudElement(slider);
            // If placement happened before the HUD existed, replaying OnPlaced builds the area now
            // and honors startWhenPlaced.
            if (Placement.IsPlaced)
            {
                OnPlaced(Placement.PlacedPose);
            }
            RefreshHud();
        }

        protected override void OnDisable()
        {
            // Disabling stops the rise and drops the HUD references; RefreshHud null-checks both.
            IsRunning = false;
            startButton = null;
            slider = null;
            base.OnDisable();
        }

        private void Update()
        {
            if (!IsRunning)
            {
                return;
            }
            // The step comes from FillLevel.Advance using the duration and this frame's time; it
            // goes through SetLevel, so the toast and redraw follow.
            SetLevel(FillLevel.Advance(Level, maxLevel, durationSeconds, Time.deltaTime));
            // Reaching the top ends the run, and the HUD switches the button back.
            if (Level >= maxLevel)
            {
                IsRunning = false;
                RefreshHud();
            }
        }

        /// <summary>Starts or continues; from a full fill it starts over.</summary>
        public void Play()
        {
            // Playing from full starts over at zero, which also clears announcedFull.
            if (Level >= maxLevel)
            {
                SetLevel(0f);
            }
            // With a zero duration nothing runs, but the HUD is still refreshed.
            IsRunning = durationSeconds > 0f;
            RefreshHud();
        }

        /// <summary>Holds the level.</summary>
        public void Pause()
        {
            IsRunning = false;
            RefreshHud();
        }

        /// <summary>Turns the fill on or off.</summary>
        public void Toggle()
        {
            if (IsRunning)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        /// <summary>Sets how full it is, in meters; the full message appears once, when it reaches the top.</summary>
        public void SetLevel(float level)
        {
            Level = FillLevel.Clamp(level, maxLevel);
            // Any level below the top re-arms the full message.
            if (Level < maxLevel)
            {
                announcedFull = false;
            }
            else if (!announcedFull && !string.IsNullOrWhiteSpace(fullMessage))
            {
                announcedFull = true;
                Toast(fullMessage.Trim());
            }
            // Redraw comes before the HUD so the info line matches what is drawn.
            Redraw();
            RefreshHud();
        }

        private void OnPlaced(Pose pose)
        {
            // Every placement rebuilds the area, since the floor outline or the pose may differ.
            BuildArea();
            appliedLevel = -1f;
            Redraw();
            // When the mode is not ready yet, OnModeReady calls OnPlaced again and starts it then.
            if (startWhenPlaced && IsModeReady)
            {
                Play();
            }
        }

        private void BuildArea()
        {
            // The scan is used only in AR, with useScannedFloor set and a manager present.
            RoomScanner scanner = IsAR && useScannedFloor && Manager != null ? Manager.RoomScanner : null;
            // Falls back to the rectangle when there is no scanner or no floor outline to read.
            Area = scanner != null && scanner.TryGetFloorOutline(worldLoops)
                ? FillArea.FromWorld(worldLoops, transform)
                : FillArea.Rectangle(areaSize);
            surfaceMesh = FillSurface.Build(Area, surfaceMesh);
            // Smoke layers are destroyed so DrawSmoke creates them afresh for the new area.
            foreach (GameObject layer in smokeLayers)
            {
                ObjectUtility.SafeDestroy(layer);
            }
            smokeLayers.Clear();
        }

        private void Redraw()
        {
            // Nothing is drawn before placement, or when the level is the same as the last draw.
            if (Area == null || Mathf.Approximately(appliedLevel, Level))
            {
                return;
            }
            appliedLevel = Level;
            switch (kind)
            {
                case FillKind.Water:
                    DrawWater();
                    break;
                case FillKind.Smoke:
                    DrawSmoke();
                    break;
                // Objects, and any other kind, take the pile path.
                default:
                    DrawObjects();
                    break;
            }
        }

        private void DrawWater()
        {
            if (surface == null)
            {
                surface = Layer("Water Surface", 0f);
            }
            // Hidden at 1 mm or less, so an empty fill shows no plane on the floor.
            surface.SetActive(Level > 0.001f);
            // The mesh lies at floor height; the level only moves the object up in local y.
            surface.transform.localPosition = new Vector3(0f, Level, 0f);
        }

        private void DrawSmoke()
        {
            int wanted = Level <= 0.001f
                ? 0
                : Mathf.Min(MaxSmokeLayers, Mathf.CeilToInt(Level / SmokeLayerSpacing));
            // Layers are only added here; the ones beyond the wanted count are hidden below, not
            // destroyed.
            while (smokeLayers.Count < wanted)
            {
                smokeLayers.Add(Layer("Smoke Layer " + (smokeLayers.Count + 1), 1f));
            }
            for (int i = 0; i < smokeLayers.Count; i++)
            {
                bool on = i < wanted;
                smokeLayers[i].SetActive(on);
                if (on)
                {
                    // Layers spread evenly up to the level: at 0.6 m with 3 layers they sit at
                    // 0.2, 0.4 and 0.6 m.
                    smokeLayers[i].transform.localPosition = new Vector3(0f, Level * (i + 1) / wanted, 0f);
                }
            }
        }

        private void DrawObjects()
        {
            // Created on the first draw from the prefab, the fill color and the theme.
            if (pile == null)
            {
                pile = ObjectPileRenderer.Create(transform, objectPrefab, color,
                    Manager != null ? Manager.Theme : null);
            }
            // At least 2 cm, so a flat mesh still stacks.
            float height = Mathf.Max(0.02f, pile.Height);
            // Spacing is at least one object's footprint so neighbors do not overlap; IsBlocked
            // skips spots over scanned obstacles, the seed makes the pile repeatable, and the
            // count is capped at ObjectPile.MaxCount.
            ObjectPile.Layout(Area, Mathf.Max(objectSpacing, pile.Footprint), height, Level,
                IsBlocked, pileSeed, positions, yaws, ObjectPile.MaxCount);
            pile.Show(positions, yaws);
        }

        /// <summary>True where the scanned room has something, so a bottle does not fall through a table.</summary>
        private bool IsBlocked(Vector2 local)
        {
            RoomScanner scanner = IsAR && Manager != null ? Manager.RoomScanner : null;
            // Without a scanner or a scanned model, nothing blocks.
            if (scanner == null || !scanner.HasModel)
            {
                return false;
            }
            // The local floor point is turned into a world point at this object's floor height,
            // and only its XZ is tested, with a 5 cm margin.
            Vector3 world = transform.TransformPoint(new Vector3(local.x, 0f, local.y));
            foreach (ObstacleVolume obstacle in scanner.Obstacles)
            {
                if (obstacle.ContainsXZ(world, 0.05f))
                {
                    return true;
                }
            }
            return false;
        }

        private GameObject Layer(string name, float smoke)
        {
            // The first layer creates the material: a copy of the theme's fill material, or one
            // made from the toolkit's fill shader.
            if (material == null)
            {
                ToolkitTheme theme = Manager != null ? Manager.Theme : null;
                Material shared = theme != null ? theme.FillMaterial : null;
                material = shared != null
                    ? new Material(shared)
                    : new Material(Shader.Find("Gallator AR Toolkit/Fill"));
                material.name = "Room Fill";
                material.SetColor(BaseColorId, color);
                material.SetFloat(SmokeId, kind == FillKind.Smoke ? 1f : 0f);
            }

            // Each layer is a child object that draws the shared area mesh with the shared
            // material.
            GameObject layer = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            layer.transform.SetParent(transform, false);
            layer.GetComponent<MeshFilter>().sharedMesh = surfaceMesh;
            MeshRenderer renderer = layer.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Fill layers neither cast nor receive shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return layer;
        }

        private void RefreshHud()
        {
            // Before the mode is ready there is no HUD to update.
            if (!IsModeReady)
            {
                return;
            }
            if (startButton != null)
            {
                startButton.text = FillText.StartButton(IsRunning);
                startButton.EnableInClassList(ARToolkitHUD.ActiveButtonClass, IsRunning);
            }
            // Set without notify, so the slider's callback does not pause a running fill.
            slider?.SetValueWithoutNotify(FillLevel.Fraction(Level, maxLevel));
            // The info line appears only after placement and is cleared otherwise.
            SetInfoLine(Placement.IsPlaced ? FillText.Line(label, Level) : null);
        }
    }

    /// <summary>Strings of the fill panel.</summary>
    public static class FillText
    {
        /// <summary>The start button's label.</summary>
        public static string StartButton(bool running)
        {
            return running ? "Pause" : "Start";
        }

        /// <summary>The info line: "Water · 45 cm".</summary>
        public static string Line(string label, float level)
        {
            // A blank label falls back to "Level".
            string name = string.IsNullOrWhiteSpace(label) ? "Level" : label.Trim();
            // Meters become whole centimeters: 0.454 gives 45 cm.
            return $"{name} · {Mathf.RoundToInt(level * 100f)} cm";
        }
    }

    /// <summary>
    /// Draws a pile with instancing - the same object many times in a few draw calls, not a few
    /// hundred. Built from the prefab's mesh and material, or from a capsule and the theme.
    /// </summary>
    public sealed class ObjectPileRenderer : MonoBehaviour
    {
        /// <summary>
        /// Each RenderMeshInstanced call takes at most this many instances; the batch array is
        /// reused every frame.
        /// </summary>
        private const int BatchSize = 1023;
        /// <summary>
        /// Matrices are in the pile object's local space; the world transform is applied each frame
        /// in Update.
        /// </summary>
        private readonly List<Matrix4x4> matrices = new List<Matrix4x4>();
        private readonly Matrix4x4[] batch = new Matrix4x4[BatchSize];
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// Takes the mesh into one object's space and is applied after each instance's position and
        /// yaw.
        /// </summary>
        private Matrix4x4 meshMatrix = Matrix4x4.identity;
        private bool ownsMesh;

        /// <summary>The height of one object, in meters.</summary>
        public float Height { get; private set; } = 0.2f;

        /// <summary>The width of one object, in meters.</summary>
        public float Footprint { get; private set; } = 0.1f;

        /// <summary>The drawn objects.</summary>
        public int Count => matrices.Count;

        /// <summary>Builds a pile renderer under a parent.</summary>
        public static ObjectPileRenderer Create(Transform parent, GameObject prefab, Color color,
            ToolkitTheme theme)
        {
            // The holder is a child of the fill, so instance positions are relative to it.
            GameObject holder = new GameObject("Object Pile");
            holder.transform.SetParent(parent, false);
            ObjectPileRenderer renderer = holder.AddComponent<ObjectPileRenderer>();
            renderer.Build(prefab, color, theme);
            return renderer;
        }

        /// <summary>Shows one matrix per position and yaw.</summary>
        public void Show(List<Vector3> positions, List<float> yaws)
        {
            matrices.Clear();
            for (int i = 0; i < positions.Count; i++)
            {
                // A missing yaw defaults to zero.
                float yaw = i < yaws.Count ? yaws[i] : 0f;
                matrices.Add(Matrix4x4.TRS(positions[i], Quaternion.Euler(0f, yaw, 0f), Vector3.one) * meshMatrix);
            }
        }

        private void Build(GameObject prefab, Color color, ToolkitTheme theme)
        {
            // Uses the first MeshFilter found in the prefab's children.
            MeshFilter filter = prefab != null ? prefab.GetComponentInChildren<MeshFilter>() : null;
            MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            // The prefab path needs both a mesh and a material; anything less falls back to the
            // capsule.
            if (filter != null && filter.sharedMesh != null && renderer != null && renderer.sharedMaterial != null)
            {
                mesh = filter.sharedMesh;
                material = new Material(renderer.sharedMaterial);
                // Keeps the child's offset, rotation and scale relative to the prefab root.
                meshMatrix = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            }
            else
            {
                // No object: a small capsule in the fill color - it still says "objects".
                GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // The primitive is created only for its built-in mesh, then destroyed.
                mesh = probe.GetComponent<MeshFilter>().sharedMesh;
                ObjectUtility.SafeDestroy(probe);
                Material shared = theme != null ? theme.ImageTargetMaterial : null;
                material = shared != null
                    ? new Material(shared)
                    : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                // The texture is dropped and the color made opaque, so each capsule shows the
                // plain fill color.
                material.mainTexture = null;
                material.color = new Color(color.r, color.g, color.b, 1f);
                // Unity's capsule is 1 m wide and 2 m tall, so this gives a footprint of 0.07 m
                // and a height of 0.18 m.
                meshMatrix = Matrix4x4.Scale(new Vector3(0.07f, 0.09f, 0.07f));
            }

            // RenderMeshInstanced needs instancing enabled on the material.
            material.enableInstancing = true;
            material.renderQueue = (int)RenderQueue.Geometry;

            // Lift the mesh so its center sits on the fill plane, and measure it.
            Bounds bounds = mesh.bounds;
            // Size is measured after the mesh matrix; Abs covers axes flipped by rotation or
            // negative scale.
            Vector3 size = meshMatrix.MultiplyVector(bounds.size);
            Height = Mathf.Max(0.02f, Mathf.Abs(size.y));
            Footprint = Mathf.Max(0.02f, Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.z)));
            // The translation is multiplied on the left, so it applies after the mesh matrix, in
            // object space.
            meshMatrix = Matrix4x4.Translate(new Vector3(0f, -meshMatrix.MultiplyPoint3x4(bounds.center).y, 0f))
                         * meshMatrix;
        }

        private void Update()
        {
            if (mesh == null || material == null || matrices.Count == 0)
            {
                return;
            }
            // Culling uses a 50 m cube around the pile rather than the exact extent.
            RenderParams parameters = new RenderParams(material)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                layer = gameObject.layer,
                worldBounds = new Bounds(transform.position, Vector3.one * 50f)
            };
            // Read every frame, so moving the fill moves the drawn objects too.
            Matrix4x4 localToWorld = transform.localToWorldMatrix;
            for (int start = 0; start < matrices.Count; start += BatchSize)
            {
                // 2,500 matrices draw as batches of 1,023, 1,023 and 454.
                int count = Mathf.Min(BatchSize, matrices.Count - start);
                for (int i = 0; i < count; i++)
                {
                    batch[i] = localToWorld * matrices[start + i];
                }
                Graphics.RenderMeshInstanced(parameters, mesh, 0, batch, count, 0);
            }
        }

        private void OnDestroy()
        {
            // The material is this renderer's own copy.
            ObjectUtility.SafeDestroy(material);
            if (ownsMesh)
            {
                ObjectUtility.SafeDestroy(mesh);
            }
        }
    }
}
