/*
 * Holds one serializable story step: the character, the action, and the per-action settings named
 * in the tooltips. The parameterless constructor is for Unity serialization. The full one maps
 * null strings to empty and clamps seconds to at least 0 and nearMeters to at least 0.3, matching
 * the Min attributes. IsPlayable and MinimumSeconds switch on action to decide which fields
 * matter. Audio has no constructor parameter, so only serialized data sets it.
 */
using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One beat of a story.
    /// </summary>
    [Serializable]
    public sealed class StoryStep
    {
        [SerializeField] private StoryCharacter character;
        [SerializeField] private StoryAction action;

        [SerializeField][TextArea(1, 4)]
        [Tooltip("Say: what the character says.")]
        private string text = string.Empty;

        [SerializeField]
        [Tooltip("Say: a recorded voice (optional).")]
        private AudioClip audio;

        [SerializeField]
        [Tooltip("Walk To: where the character goes.")]
        private StoryPoint point;

        [SerializeField] private StoryAdvance advance;

        [SerializeField][Min(0f)]
        [Tooltip("Say: how long the text stays at least (0: by its length). Wait / Play Animation: seconds.")]
        private float seconds;

        [SerializeField]
        [Tooltip("Show / Hide: the object.")]
        private GameObject target;

        [SerializeField]
        [Tooltip("Play Animation: the trigger of the character's Animator.")]
        private string animationTrigger = string.Empty;

        [SerializeField][Min(0.3f)]
        [Tooltip("User Near: how close (meters) the user comes.")]
        private float nearMeters = 1.5f;

        public StoryStep()
        {
        }

        /// <summary>
        /// Leaves audio null and repeats the Inspector's floors, because code-built steps never
        /// pass through the Min attributes.
        /// </summary>
        public StoryStep(
            StoryCharacter character,
            StoryAction action,
            string text = "",
            StoryAdvance advance = StoryAdvance.Auto,
            StoryPoint point = null,
            float seconds = 0f,
            GameObject target = null,
            string animationTrigger = "",
            float nearMeters = 1.5f)
        {
            this.character = character;
            this.action = action;
            this.text = text ?? string.Empty;
            this.advance = advance;
            this.point = point;
            this.seconds = Mathf.Max(0f, seconds);
            this.target = target;
            this.animationTrigger = animationTrigger ?? string.Empty;
            this.nearMeters = Mathf.Max(0.3f, nearMeters);
        }

        public StoryCharacter Character => character;
        public StoryAction Action => action;
        /// <summary>
        /// Serialized data can still hold null strings, so both getters map them to empty.
        /// </summary>
        public string Text => text ?? string.Empty;
        public AudioClip Audio => audio;
        public StoryPoint Point => point;
        public string AnimationTrigger => animationTrigger ?? string.Empty;
        public float Seconds => seconds;
        public StoryAdvance Advance => advance;
        public float NearMeters => nearMeters;
        public GameObject Target => target;

        /// <summary>True when the step has what it needs to run.</summary>
        public bool IsPlayable
        {
            get
            {
                // Wait needs nothing, Show and Hide need only a target, and WalkTo needs a
                // character and a point. Every other action, Say and PlayAnimation included, needs
                // only a character; an empty animationTrigger does not make a step unplayable.
                switch (action)
                {
                    case StoryAction.Wait:     return true;
                    case StoryAction.Show:
                    case StoryAction.Hide:     return target != null;
                    case StoryAction.WalkTo:   return character != null && point != null;
                    default:                   return character != null;
                }
            }
        }

        /// <summary>
        /// The least time the step lasts before it may move on.
        /// </summary>
        public float MinimumSeconds
        {
            get
            {
                // Say with seconds at 0 falls back to reading time, for example 40 characters
                // gives 1.5 + 0.05 × 40 = 3.5 s, capped at 8 s from 130 characters on. Wait and
                // PlayAnimation return seconds, which may be 0. Other actions have no minimum.
                switch (action)
                {
                    case StoryAction.Say:
                        // Reads the raw field, which may be null; ReadingSeconds treats null as
                        // empty and returns 1.5 s.
                        return seconds > 0f ? seconds : StoryTiming.ReadingSeconds(text);

                    case StoryAction.Wait:
                    case StoryAction.PlayAnimation:
                        return seconds;

                    default:
                        return 0f;
                }
            }
        }
    }
}
