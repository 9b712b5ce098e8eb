using System;
using System.Collections.Generic;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// The play model of the story as plain code, with no Unity mode. Steps are signals, not callbacks: the caller raises "the action is done",
    /// "the child tapped" or reports the user's distance, and the runner advances (or waits for a tap / the user walking up, when a step asks for it).
    /// </summary>
    public sealed class StoryRunner
    {
        /// <summary>
        /// Null entries and steps that are not playable are never played. They are only passed over
        /// and listed in skipped.
        /// </summary>
        private readonly IReadOnlyList<StoryStep> steps;
        /// <summary>
        /// Filled by Start with every step that cannot play, so a restart does not list the same
        /// index twice.
        /// </summary>
        private readonly List<int> skipped = new List<int>();

        public StoryRunner(IReadOnlyList<StoryStep> storySteps)
        {
            // A null list plays as an empty story: Start then finishes at once, with Index at 0.
            steps = storySteps ?? Array.Empty<StoryStep>();
        }

        /// <summary>0 is the first step; equal to the count when the story is over (or empty).</summary>
        public int Index { get; private set; } = -1;

        public StoryPhase Phase { get; private set; }

        /// <summary>Seconds the current step is into its <see cref="StoryPhase.Acting"/> phase (the minimum time, when there is one).</summary>
        public float Elapsed { get; private set; }

        public StoryStep Current => Index >= 0 && Index < steps.Count ? steps[Index] : null;

        /// <summary>Step indexes that <see cref="StoryStep.IsPlayable"/> left out when the run started.</summary>
        public IReadOnlyList<int> Skipped => skipped;

        public event Action<int, StoryStep> StepStarted;
        public event Action<int, StoryStep> StepEnded;
        public event Action Finished;

        /// <summary>Whether a tap from the child moves the story: the <see cref="StoryPhase.WaitingForTap"/> phase, or a Say step that needs no tap of its own.</summary>
        public bool WantsTap => Phase == StoryPhase.WaitingForTap
                                || (Phase == StoryPhase.Acting && Current != null && Current.Advance == StoryAdvance.Tap && Current.Action == StoryAction.Say);

        /// <summary>Starts from the beginning: the playable steps go by, the rest are remembered in <see cref="Skipped"/>.</summary>
        public void Start()
        {
            // -1 so the first increment in MoveNext lands on 0. Current is then null, so a restart
            // raises no StepEnded for the step that was still running.
            Index = -1;
            skipped.Clear();
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i] == null || !steps[i].IsPlayable) skipped.Add(i);
            }
            Phase = StoryPhase.Acting;
            MoveNext();
        }

        /// <summary>
        /// One signal from the scene: <paramref name="deltaSeconds"/> of playtime, whether the current action finished
        /// (the character arrived, finished talking, turned, the animation ended), a child's tap, and how far the child stands from the set (meters, for <see cref="StoryAdvance.UserNear"/>).
        /// Does nothing once the story is over.
        /// </summary>
        public void Tick(float deltaSeconds, bool actionDone, bool tapped, float userDistance)
        {
            StoryStep step = Current;
            if (step == null)
            {
                return;
            }
            switch (Phase)
            {
                case StoryPhase.Acting:
                    Elapsed += deltaSeconds;
                    // The tap is checked before the action and the minimum time, so a tap can cut
                    // a Say step short. WantsTap lets this happen only for Say steps that advance
                    // by tap.
                    if (tapped && WantsTap)
                    {
                        MoveNext();
                        return;
                    }
                    // Elapsed grows only while Acting. With MinimumSeconds 2 and the action done
                    // after 0.5 s, the step still waits until Elapsed reaches 2.
                    if (!actionDone || Elapsed < step.MinimumSeconds)
                    {
                        return;
                    }
                    switch (step.Advance)
                    {
                        case StoryAdvance.Tap:
                            Phase = StoryPhase.WaitingForTap;
                            return;
                        case StoryAdvance.UserNear:
                            Phase = StoryPhase.WaitingForUser;
                            // Re-enters in the WaitingForUser branch with 0 seconds. The phase has
                            // already changed, so this recurses only one level and does not touch
                            // Elapsed.
                            Tick(0f, true, false, userDistance); // the child might already stand by the character
                            return;
                        default:
                            MoveNext();
                            return;
                    }
                case StoryPhase.WaitingForTap:
                    if (tapped)
                    {
                        MoveNext();
                    }
                    return;
                case StoryPhase.WaitingForUser:
                    if (userDistance <= step.NearMeters)
                    {
                        MoveNext();
                    }
                    return;
                default:
                    return; // finished
            }
        }

        private void MoveNext()
        {
            if (Current != null)
            {
                // Raised before Index moves, so handlers see the step that is ending.
                StepEnded?.Invoke(Index, Current);
            }
            while (true)
            {
                Index += 1;
                Elapsed = 0f;
                if (Index >= steps.Count)
                {
                    // Clamped to the count so Current turns null and later Ticks return at once.
                    Index = steps.Count;
                    Phase = StoryPhase.Finished;
                    Finished?.Invoke();
                    return;
                }
                StoryStep step = steps[Index];
                if (step != null && step.IsPlayable)
                {
                    Phase = StoryPhase.Acting;
                    StepStarted?.Invoke(Index, step);
                    return;
                }
                // If every remaining step is skipped, the loop runs on to Finished within the same
                // call.
            }
        }
    }
}
