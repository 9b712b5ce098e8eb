using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// "Living poster" media for a recognised image: a video that plays on top of
    /// the image and/or a sound, while the image is seen.
    /// </summary>
    [Serializable]
    public sealed class PosterMedia
    {
        [SerializeField]
        [Tooltip("Plays on top of the printed image, at its size. H.264 MP4 works on every phone.")]
        UnityEngine.Video.VideoClip video = null;

        [SerializeField]
        [Tooltip("Plays when the image is seen (a narration, music).")]
        AudioClip audio = null;

        /// <summary>
        /// Looping is on by default.
        /// </summary>
        [SerializeField]
        bool loop = true;

        /// <summary>
        /// Range only limits Inspector input. The getter clamps again, so a stored 1.5 reads as 1.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        float volume = 1f;

        public PosterMedia()
        {
        }

        public PosterMedia(UnityEngine.Video.VideoClip video, AudioClip audio,
            bool loop = true, float volume = 1f)
        {
            this.video = video;
            this.audio = audio;
            this.loop = loop;
            this.volume = Mathf.Clamp01(volume);
        }

        public UnityEngine.Video.VideoClip Video => video;
        public AudioClip Audio => audio;
        public bool Loop => loop;
        public float Volume => Mathf.Clamp01(volume);

        public bool HasVideo => video != null;
        public bool HasAudio => audio != null;
        /// <summary>
        /// ConfigValidator accepts an image target whose only content is media.
        /// </summary>
        public bool HasAny => HasVideo || HasAudio;
    }
}
