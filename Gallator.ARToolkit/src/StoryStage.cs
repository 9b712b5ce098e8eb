using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A self-running scene content: characters that walk, look at the user, talk (text, voice and an animation) and perform little actions, in an order of <see cref="StoryStep"/>s.
    /// Place it like any other module (a room in AR, the set in VR); under it the figures with their <see cref="StoryCharacter"/> scripts and the waypoints with
    /// <see cref="StoryPoint"/> scripts. At the set the room was scanned into, the scan's floor is the characters' stage: a NavMesh is baked from it
    /// (obstacles and walls block the walk) and the characters walk around things.
    /// The child moves the story along: a Next button, a tap on the set, or the step's own rule (walking up to a character).
    /// </summary>
    [RequireComponent(typeof(ModulePlacement))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Story Stage")]
    public sealed class StoryStage : ToolkitModule, ITapHandler
    {
        [SerializeField]
        private List<StoryStep> steps = new List<StoryStep>();
        [SerializeField]
        [Tooltip("Start again after the last step.")]
        private bool loop;
        [SerializeField]
        [Min(2f)]
        [Tooltip("The walkable square around the story when the room was not scanned (meters).")]
        private float areaSize = 10f;
        [SerializeField]
        [Tooltip("Build a NavMesh so characters walk around obstacles (else they walk straight).")]
        private bool buildNavMesh = true;

        private StoryRunner runner;
        private ModulePlacement placement;
        private NavMeshDataInstance navMesh;
        private InfoLabel bubble;
        private Button nextButton;
        private Button pauseButton;
        private bool tapped;
        private bool paused;
        private bool actionStarted;

        public IReadOnlyList<StoryStep> Steps => steps;
        public StoryRunner Runner => runner;
        public bool IsPaused => paused;
        /// <summary>
        /// Looked up lazily because Awake already needs it, and cached afterwards.
        /// </summary>
        public ModulePlacement Placement => placement != null ? placement : placement = GetComponent<ModulePlacement>();

        bool ITapHandler.WantsTap => runner != null && !paused && runner.WantsTap;

        /// <summary>Replaces the steps from code.</summary>
        internal void SetSteps(IEnumerable<StoryStep> storySteps)
        {
            // A runner that already exists keeps the old list. New steps play from the next
            // placement on.
            steps = new List<StoryStep>(storySteps);
        }

        private void Awake()
        {
            Placement.Placed += OnPlaced;
        }

        private void OnDestroy()
        {
            if (placement != null)
            {
                placement.Placed -= OnPlaced;
            }
            // The baked data is added to the scene, so it is removed here or it would outlive the
            // stage.
            RemoveNavMesh();
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            nextButton = AddHudButton(StoryText.Next, Next);
            AddHudButton(StoryText.Restart, Restart);
            pauseButton = AddHudButton(StoryText.PauseButton(false), TogglePause);
            if (Interaction != null)
            {
                Interaction.PushTapHandler(this);
            }
            // Catches up when placement came before the mode was ready. runner == null keeps it
            // from starting twice.
            if (Placement.IsPlaced && runner == null)
            {
                OnPlaced(Placement.PlacedPose);
            }
            RefreshHud();
        }

        protected override void OnDisable()
        {
            if (Interaction != null)
            {
                Interaction.RemoveTapHandler(this);
            }
            EndLine();
            nextButton = null;
            pauseButton = null;
            base.OnDisable();
        }

        /// <summary>Moves the story along (the Next button; a tap in a waiting step).</summary>
        public void Next()
        {
            // A flag read by the next Update, so several taps within one frame count once.
            tapped = true;
        }

        public void Restart()
        {
            // runner.Start raises no StepEnded for the running step, so the line, the bubble and
            // any walk or turn are cleared here.
            EndLine();
            foreach (StoryCharacter character in GetComponentsInChildren<StoryCharacter>())
            {
                character.Stop();
            }
            paused = false;
            // Before placement there is no runner, and Restart only resets the characters and the
            // pause.
            runner?.Start();
            RefreshHud();
        }

        public void TogglePause()
        {
            paused = !paused;
            RefreshHud();
        }

        void ITapHandler.OnTap(Vector2 screenPosition)
        {
            Next();
        }

        private void OnPlaced(Pose pose)
        {
            if (buildNavMesh)
            {
                // Baked before the characters sample the NavMesh in UseNavMesh.
                BuildWalkableArea();
            }
            // Placed again mid-story: the running line, walk or turn ends, as in Restart.
            EndLine();
            foreach (StoryCharacter character in GetComponentsInChildren<StoryCharacter>())
            {
                character.Stop();
                if (buildNavMesh)
                {
                    character.UseNavMesh();
                }
            }
            runner = new StoryRunner(steps);
            runner.StepStarted += OnStepStarted;
            runner.StepEnded += OnStepEnded;
            runner.Finished += OnFinished;
            runner.Start();
            foreach (int index in runner.Skipped)
            {
                // Skipped is filled by Start. The log counts steps from 1.
                Debug.LogWarning($"[Gallator AR Toolkit] Story step {index + 1} of '{name}' misses its character, point or target and is left out.", this);
            }
            RefreshHud();
        }

        private void Update()
        {
            if (runner == null || paused || runner.Phase == StoryPhase.Finished || runner.Phase == StoryPhase.NotStarted)
            {
                // Taps during a pause or after the end are dropped, not kept for later.
                tapped = false;
                return;
            }
            StoryStep step = runner.Current;
            bool tap = tapped;
            // Cleared before Tick, so a Next raised from the step events survives to the next
            // frame.
            tapped = false;
            runner.Tick(Time.deltaTime, IsActionDone(step), tap, UserDistance(step));
            RefreshHud();
        }

        private bool IsActionDone(StoryStep step)
        {
            if (step == null)
            {
                return true;
            }
            switch (step.Action)
            {
                case StoryAction.WalkTo:
                    // HasArrived is also true before any walk is issued. actionStarted is set in
                    // OnStepStarted and cleared in OnStepEnded.
                    return actionStarted && step.Character != null && step.Character.HasArrived;
                case StoryAction.TurnToUser:
                    return step.Character == null || !step.Character.IsTurning;
                default:
                    return true; // say/show/hide/play/wait are done when they start (the runner adds the step's minimum time)
            }
        }

        private float UserDistance(StoryStep step)
        {
            Camera view = ViewCamera;
            StoryCharacter character = step != null ? step.Character : null;
            if (view == null || character == null)
            {
                // Never within NearMeters, so a UserNear step waits as long as there is no camera
                // or character.
                return float.MaxValue;
            }
            // Ground distance: the user is tall, the characters are feet on the floor.
            Vector3 user = view.transform.position;
            Vector3 characterPosition = character.transform.position;
            return Vector2.Distance(new Vector2(user.x, user.z), new Vector2(characterPosition.x, characterPosition.z));
        }

        private void OnStepStarted(int index, StoryStep step)
        {
            actionStarted = true;
            StoryCharacter character = step.Character;
            switch (step.Action)
            {
                case StoryAction.Say:
                    if (character != null)
                    {
                        character.SetTalking(true);
                        character.Say(step.Audio);
                        ToolkitTheme theme = Manager != null ? Manager.Theme : null;
                        bubble = InfoLabel.Create(character.transform, new InfoLabelData(character.DisplayName, step.Text, true), theme);
                    }
                    SetSubtitle(StoryText.Subtitle(character != null ? character.DisplayName : null, step.Text));
                    break;
                case StoryAction.WalkTo:
                    character.WalkTo(step.Point.transform.position);
                    break;
                case StoryAction.TurnToUser:
                    Camera view = ViewCamera;
                    if (view != null)
                    {
                        character.TurnTowards(view.transform.position);
                    }
                    break;
                case StoryAction.PlayAnimation:
                    character.PlayTrigger(step.AnimationTrigger);
                    break;
                case StoryAction.Show:
                    step.Target.SetActive(true);
                    break;
                case StoryAction.Hide:
                    step.Target.SetActive(false);
                    break;
                case StoryAction.Wait:
                    break;
            }
        }

        private void OnStepEnded(int index, StoryStep step)
        {
            actionStarted = false;
            if (step.Action == StoryAction.Say)
            {
                if (step.Character != null)
                {
                    step.Character.SetTalking(false);
                }
                EndLine();
            }
        }

        private void OnFinished()
        {
            EndLine();
            // Looping only when some step plays. With every step skipped, Start would finish
            // straight away and call back into here again and again.
            if (loop && runner.Skipped.Count < steps.Count)
            {
                runner.Start();
                return;
            }
            Toast(StoryText.TheEnd);
            RefreshHud();
        }

        private void EndLine()
        {
            if (bubble != null)
            {
                ObjectUtility.SafeDestroy(bubble.gameObject);
                bubble = null;
            }
            SetSubtitle(null);
        }

        /// <summary>
        /// Bakes the characters' walkable area from the scanned set: the floor's bounds, the obstacles and the walls.
        /// Without a scan (or in VR) a <see cref="areaSize"/> meters square around the placement is the walkable area.
        /// </summary>
        private void BuildWalkableArea()
        {
            RemoveNavMesh();
            RoomScanner scanner = IsAR && Manager != null ? Manager.RoomScanner : null;
            // The fallback square is flat: zero height, centered on the stage.
            Bounds floor = new Bounds(transform.position, new Vector3(areaSize, 0f, areaSize));
            IEnumerable<ObstacleVolume> obstacles = null;
            IEnumerable<WallSegment> walls = null;
            if (scanner != null && scanner.HasModel)
            {
                // Walkable space is the bounding box of all floor outlines.
                List<List<Vector2>> outlines = new List<List<Vector2>>();
                if (scanner.TryGetFloorOutline(outlines))
                {
                    // The outlines of all floor pieces are merged, and the floor is their joint
                    // bounding box.
                    List<Vector2> points = outlines.SelectMany(l => l).ToList();
                    Vector2 min = new Vector2(points.Min(p => p.x), points.Min(p => p.y));
                    Vector2 max = new Vector2(points.Max(p => p.x), points.Max(p => p.y));
                    // A NaN floor height falls back to the stage's own height.
                    float floorY = float.IsNaN(scanner.FloorHeight) ? transform.position.y : scanner.FloorHeight;
                    floor = new Bounds(new Vector3((min.x + max.x) * 0.5f, floorY, (min.y + max.y) * 0.5f),
                        new Vector3(max.x - min.x, 0f, max.y - min.y));
                }
                obstacles = scanner.Obstacles;
                walls = scanner.Walls; // walls block the walk
            }
            navMesh = StoryNavMesh.Build(StoryNavMesh.Sources(floor, obstacles, walls), floor);
        }

        private void RemoveNavMesh()
        {
            if (navMesh.valid)
            {
                NavMesh.RemoveNavMeshData(navMesh);
            }
            // Reset so valid is false afterwards and a second call removes nothing.
            navMesh = default;
        }

        private void RefreshHud()
        {
            if (!IsModeReady)
            {
                return;
            }
            if (nextButton != null)
            {
                // Enabled only when a tap would actually move the story.
                nextButton.SetEnabled(runner != null && runner.WantsTap && !paused);
                // Marked active only while the step waits for the tap, not during a Say step that
                // can be skipped.
                nextButton.EnableInClassList(ARToolkitHUD.ActiveButtonClass, runner != null && runner.Phase == StoryPhase.WaitingForTap);
            }
            if (pauseButton != null)
            {
                pauseButton.text = StoryText.PauseButton(paused);
            }
        }
    }
}
