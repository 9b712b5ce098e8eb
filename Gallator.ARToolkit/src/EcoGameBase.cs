using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Behaviour shared by the eco games, so each game only has to describe its own area, story
    /// and win/lose rules.
    /// 
    /// What the base class provides:
    /// - a floating interface built from UI Toolkit elements (labels, boxes, logos) that the
    ///   subclass fills in with its own readouts;
    /// - tapping scene objects, found by raycasting from the view camera;
    /// - round restart, toast messages and shared fog helpers.
    ///
    /// Subclasses implement <see cref="BuildInterface"/> and <see cref="Tapped"/>.
    /// </summary>
    [RequireComponent(typeof(ModulePlacement))]
    public abstract class EcoGameBase : ToolkitModule, ITapHandler
    {
        [Tooltip("TorveRen logo shown in the game.")]
        [SerializeField] protected Texture2D projectLogo;
        [Tooltip("'Co-funded by the European Union' logo shown in the game.")]
        [SerializeField] protected Texture2D euLogo;
        [Tooltip("The main light of the scene (optional).")]
        [SerializeField] protected Light sun;

        #region Lifecycle

        /// <summary>Where the round is up to.</summary>
        public RoundState State { get; private set; } = RoundState.Waiting;
        /// <summary>
        /// The component is fetched lazily and cached, because Awake needs it before anything else
        /// runs.
        /// </summary>
        public ModulePlacement Placement => placement != null ? placement : placement = GetComponent<ModulePlacement>();
        protected bool IsPlaying => State == RoundState.Playing && IsModeReady && Placement.IsPlaced;

        /// <summary>Seconds since the round started; freezes when the round ends.</summary>
        public float Elapsed { get; private set; }

        /// <summary>The page this game draws into while active; subclasses build their interface here.</summary>
        protected VisualElement Layer { get; private set; }

        /// <summary>Sets the two logos and the main light of the scene.</summary>
        internal void SetBranding(Texture2D project, Texture2D eu, Light mainLight)
        {
            projectLogo = project;
            euLogo = eu;
            sun = mainLight;
        }

        private ModulePlacement placement;

        protected virtual void Awake()
        {
            Placement.Placed += OnPlaced;
        }

        protected virtual void OnDestroy()
        {
            // Unsubscribing is only needed if the cached component was ever fetched.
            if (placement != null) placement.Placed -= OnPlaced;
        }

        /// <summary>
        /// Builds this game's interface into the HUD document, hides the toolkit's own controls,
        /// adds a Restart button, takes over taps, saves the fog and opens a round if the game
        /// has already been placed.
        /// </summary>
        protected override void OnModeReady(ToolkitMode mode)
        {
            UIDocument doc = Hud != null ? Hud.GetComponent<UIDocument>() : null;
            if (doc != null && doc.rootVisualElement != null)
            {
                Layer = new VisualElement { name = GetType().Name, pickingMode = PickingMode.Ignore };
                Layer.style.position = Position.Absolute;
                Layer.style.top = Layer.style.left = Layer.style.right = Layer.style.bottom = 0;
                // Index 0 draws the layer beneath the toolkit's own HUD elements. Ignored picking
                // lets taps pass through it.
                doc.rootVisualElement.Insert(0, Layer);
                BuildInterface(Layer);
                HideToolkitControls(doc.rootVisualElement, mode);
            }
            AddHudButton("Restart", Restart);
            AddControls();
            Interaction?.PushTapHandler(this);
            // Fog is saved before any SetFog, because SetFog does nothing until the original is
            // saved.
            SaveFog();
            // If placement happened before the mode was ready, the Placed event has already fired,
            // so the round is opened here instead.
            if (Placement.IsPlaced) OnPlaced(Placement.PlacedPose);
        }

        // Hide the toolkit's actions, placeables and help panel, and on a computer its status too.
        private readonly List<VisualElement> hiddenHud = new();
        private void HideToolkitControls(VisualElement root, ToolkitMode mode)
        {
            foreach (string part in new[] { "actions", "placeables", "help-panel" })
                HideHud(root.Q(part));
            if (mode == ToolkitMode.Desktop)
                HideHud(root.Q("status"));
        }
        private void HideHud(VisualElement element)
        {
            // Duplicates are skipped so each element is recorded once for restoring.
            if (element == null || hiddenHud.Contains(element)) return;
            element.style.visibility = Visibility.Hidden;
            hiddenHud.Add(element);
        }
        protected override void OnDisable()
        {
            // StyleKeyword.Null hands visibility back to the stylesheet instead of forcing
            // Visible.
            foreach (VisualElement element in hiddenHud) element.style.visibility = StyleKeyword.Null;
            hiddenHud.Clear();
            Interaction?.RemoveTapHandler(this);
            Layer?.RemoveFromHierarchy();
            Layer = null;
            RestoreFog();
            base.OnDisable();
        }
        #endregion

        #region Round

        /// <summary>The subclass's game interface goes into the given (full screen, non-interactive) layer.</summary>
        protected abstract void BuildInterface(VisualElement layer);

        private void OnPlaced(Pose pose)
        {
            // State returns to Waiting nowhere in this class, so only the first placement starts a
            // round. Moving the game later keeps the round going.
            if (State == RoundState.Waiting) Restart();
        }

        /// <summary>Starts (or restarts) a round.</summary>
        public void Restart()
        {
            Elapsed = 0f;
            // State is Playing before ResetRound and Refresh run, so both see a live round.
            State = RoundState.Playing;
            ResetRound();
            Refresh();
        }

        /// <summary>Put collectables, air supplies etc. back in their starting state.</summary>
        protected abstract void ResetRound();

        /// <summary>Ongoing simulation while a round is being played.</summary>
        protected virtual void Update()
        {
            if (!IsPlaying) return;
            Elapsed += Time.deltaTime;
            Tick(Time.deltaTime);
            // If Tick ended the round, Finish has already refreshed, so it is skipped here.
            if (State == RoundState.Playing) Refresh();
        }

        protected abstract void Tick(float deltaTime);

        /// <summary>Ends the round. Subclasses call this when there is a winner or a timeout.</summary>
        protected void Finish(bool won, string message)
        {
            // Only the first outcome of a round counts.
            if (State != RoundState.Playing) return;
            State = won ? RoundState.Won : RoundState.Lost;
            Toast(message);
            OnFinished(won, message);
            Refresh();
        }

        /// <summary>Extra buttons a game adds to the HUD.</summary>
        protected virtual void AddControls()
        {
        }

        /// <summary>Called once the round has ended.</summary>
        protected virtual void OnFinished(bool won, string message)
        {
        }

        /// <summary>Update the collected pieces, timers, energy bars, gauges etc.</summary>
        protected abstract void Refresh();
        #endregion

        #region Tapping

        /// <summary>Return the scene component the <paramref name="collider"/> belongs to, or null if it is not tappable.</summary>
        protected abstract Component Pick(Collider collider);

        /// <summary>A scene object has been tapped (<see cref="Pick"/>).</summary>
        protected abstract void Tapped(Component target, Vector3 point);

        bool ITapHandler.WantsTap
        {
            get
            {
                // While placement is waiting for a tap, the tap is left to it.
                if (!IsPlaying || Placement.IsAwaitingTap) return false;
                // With no pointer device the tap is always claimed. With one, it is claimed only
                // when a tappable object of this game lies under the pointer.
                return !TryGetPointer(out Vector2 screen) || PickAt(screen, out _, out _) != null;
            }
        }

        void ITapHandler.OnTap(Vector2 screenPosition)
        {
            Component target = PickAt(screenPosition, out Vector3 point, out _);
            // The round may have ended between WantsTap and the tap itself.
            if (target != null && IsPlaying)
            {
                Tapped(target, point);
                Refresh();
            }
        }

        /// <summary>Casts from the view camera and returns the nearest tappable object of this game.</summary>
        private Component PickAt(Vector2 screenPosition, out Vector3 point, out float distance)
        {
            point = default;
            distance = 0f;
            Camera cam = ViewCamera;
            if (cam == null) return null;
            hits.Clear();
            // RaycastAll returns hits in no order, hence the sort. The reach is 60 m, and trigger
            // colliders count as tappable.
            hits.AddRange(Physics.RaycastAll(cam.ScreenPointToRay(screenPosition), 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide));
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // IsChildOf also accepts the game's own transform.
                if (!hit.collider.transform.IsChildOf(transform)) continue;   // another game in the same scene
                Component target = Pick(hit.collider);
                // Own colliders that aren't tappable don't block objects behind them.
                if (target == null) continue;
                point = hit.point;
                distance = hit.distance;
                return target;
            }
            return null;
        }

        private readonly List<RaycastHit> hits = new();

        private static bool TryGetPointer(out Vector2 position)
        {
            Pointer pointer = Pointer.current;
            if (pointer != null)
            {
                position = pointer.position.ReadValue();
                return true;
            }
            position = default;
            return false;
        }
        #endregion

        #region Helpers

        /// <summary>Where the player (camera) is.</summary>
        protected Vector3 PlayerPosition
        {
            get
            {
                Camera cam = ViewCamera;
                // Without a camera the player is taken to stand at the game's origin.
                return cam != null ? cam.transform.position : transform.position;
            }
        }

        /// <summary>Distance to the player on the ground.</summary>
        protected float FlatDistanceToPlayer(Vector3 world)
        {
            Vector3 offset = world - PlayerPosition;
            // Height is dropped so the phone's height above the ground doesn't matter.
            offset.y = 0f;
            return offset.magnitude;
        }

        /// <summary>Sets the scene fog; the original fog comes back when the game is disabled.</summary>
        protected void SetFog(bool on, Color color, float density)
        {
            if (!fogSaved) return;
            // A density of about 0 switches fog off rather than leaving it barely on.
            RenderSettings.fog = on && density > 0.0001f;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = color;
            RenderSettings.fogDensity = density;
        }

        private bool fogSaved;
        private bool savedFog;
        private Color savedFogColor;
        private float savedFogDensity;
        private FogMode savedFogMode;

        private void SaveFog()
        {
            // A second save would overwrite the original fog with the game's own.
            if (fogSaved) return;
            fogSaved = true;
            savedFog = RenderSettings.fog;
            savedFogColor = RenderSettings.fogColor;
            savedFogDensity = RenderSettings.fogDensity;
            savedFogMode = RenderSettings.fogMode;
        }

        private void RestoreFog()
        {
            if (!fogSaved) return;
            // Clearing the flag stops later SetFog calls until fog is saved again.
            fogSaved = false;
            RenderSettings.fog = savedFog;
            RenderSettings.fogColor = savedFogColor;
            RenderSettings.fogDensity = savedFogDensity;
            RenderSettings.fogMode = savedFogMode;
        }
        #endregion

        #region Interface helpers

        protected static VisualElement Box(VisualElement parent, Color background, float radius = 0f, float padding = 0f)
        {
            // Ignored picking keeps HUD boxes from swallowing scene taps.
            VisualElement box = new() { pickingMode = PickingMode.Ignore };
            box.style.backgroundColor = background;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = radius;
            box.style.paddingTop = box.style.paddingBottom = box.style.paddingLeft = box.style.paddingRight = padding;
            parent?.Add(box);
            return box;
        }

        protected static Label Text(VisualElement parent, string text, float size, Color color, bool bold = false)
        {
            Label label = new(text) { pickingMode = PickingMode.Ignore };
            label.style.fontSize = size;
            label.style.color = color;
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            label.style.marginTop = label.style.marginBottom = label.style.marginLeft = label.style.marginRight = 0f;
            label.style.paddingTop = label.style.paddingBottom = label.style.paddingLeft = label.style.paddingRight = 0f;
            parent?.Add(label);
            return label;
        }

        /// <summary>Pins an element at (x, y) from an absolute container; negative coordinates measure from the right/bottom.</summary>
        protected static void Pin(VisualElement element, float x, float y)
        {
            element.style.position = Position.Absolute;
            // For example, Pin(e, -18, -165) sets right 18 and bottom 165.
            if (x >= 0) element.style.left = x; else element.style.right = -x;
            if (y >= 0) element.style.top = y; else element.style.bottom = -y;
        }

        /// <summary>The two workshop logos (project + EU) side by side; vertical stacks them.</summary>
        protected VisualElement Logos(VisualElement parent, float height, bool vertical = false)
        {
            VisualElement row = new() { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = vertical ? FlexDirection.Column : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            AddLogo(row, projectLogo, height, vertical);
            // The EU logo is drawn at 90% of the given height.
            AddLogo(row, euLogo, height * 0.9f, vertical);
            parent?.Add(row);
            return row;
        }

        private static void AddLogo(VisualElement row, Texture2D texture, float height, bool vertical)
        {
            if (texture == null) return;
            Image image = new() { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            image.style.height = height;
            // The width keeps the texture's aspect: a 200×100 logo at height 24 is 48 wide. Max(1)
            // guards against a zero height.
            image.style.width = height * texture.width / Mathf.Max(1, texture.height);
            if (vertical) image.style.marginBottom = height * 0.3f;
            else image.style.marginRight = height * 0.4f;
            row.Add(image);
        }

        protected static void Show(VisualElement element, bool visible)
        {
            // DisplayStyle.None also takes the element out of the layout, unlike visibility.
            if (element != null) element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        protected static void Tint(Button button, Color background, Color text)
        {
            if (button == null) return;
            button.style.backgroundColor = background;
            button.style.color = text;
        }

        #endregion
    }
}
