using UnityEngine;
using UnityEngine.Video;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Plays a video clip - or only its sound - with Unity's <see cref="VideoPlayer"/> and
    /// <see cref="AudioSource"/>.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Video Surface")]
    public sealed class VideoSurface : MonoBehaviour
    {
        private const string BaseMapProperty = "_BaseMap";

        [SerializeField] private VideoClip video;
        [SerializeField, Tooltip("Plays together with the video, or alone.")]
        private AudioClip audioClip;
        [SerializeField] private bool loop = true;
        [SerializeField, Range(0f, 1f)] private float volume = 1f;
        [SerializeField, Tooltip("Starts playing when the object appears.")]
        private bool playOnEnable = true;

        private VideoPlayer player;
        private AudioSource videoSound;
        private AudioSource sound;
        private bool wantsPlaying;

        /// <summary>The video shown here; null for plain audio.</summary>
        public VideoClip Video => video;

        /// <summary>The sound played; null for a silent video.</summary>
        public AudioClip AudioClip => audioClip;

        /// <summary>Whether it is playing right now.</summary>
        public bool IsPlaying =>
            (player != null && player.isPlaying) || (sound != null && sound.isPlaying);

        /// <summary>True while it should play; unlike <see cref="IsPlaying"/>, this holds while switched off.</summary>
        public bool WantsPlaying => wantsPlaying;

        /// <summary>
        /// Points the surface at a clip; the players are built when it first plays.
        /// </summary>
        public void Configure(VideoClip videoClip, AudioClip audio, bool loopPlayback, float soundVolume)
        {
            video = videoClip;
            audioClip = audio;
            loop = loopPlayback;
            volume = Mathf.Clamp01(soundVolume);
            // Destroying and dropping these makes the next Play build players for the new clips.
            ObjectUtility.SafeDestroy(player);
            ObjectUtility.SafeDestroy(videoSound);
            ObjectUtility.SafeDestroy(sound);
            player = null;
            sound = null;
            videoSound = null;
        }

        private void OnEnable()
        {
            if (playOnEnable || wantsPlaying)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            // The wish to play survives the disable, so OnEnable resumes. playOnEnable is cleared
            // so re-enabling does not start what was paused.
            bool playing = wantsPlaying;
            PauseOutputs();
            wantsPlaying = playing;
            playOnEnable = false;
        }

        /// <summary>Starts - or continues - playing; idempotent.</summary>
        public void Play()
        {
            wantsPlaying = true;
            EnsureOutputs();
            if (player != null)
            {
                player.Play();
            }
            if (sound != null && !sound.isPlaying)
            {
                // A time past zero means it was paused mid-clip: UnPause continues, while Play
                // would start over.
                if (sound.time > 0f)
                {
                    sound.UnPause();
                }
                else
                {
                    sound.Play();
                }
            }
        }

        /// <summary>Pauses; <see cref="Play"/> continues from this point.</summary>
        public void Pause()
        {
            PauseOutputs();
        }

        /// <summary>Toggles between playing and paused.</summary>
        public void TogglePlay()
        {
            if (wantsPlaying)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        private void PauseOutputs()
        {
            wantsPlaying = false;
            if (player != null && player.isPlaying)
            {
                player.Pause();
            }
            if (sound != null && sound.isPlaying)
            {
                sound.Pause();
            }
        }

        private void EnsureOutputs()
        {
            if (video != null && player == null)
            {
                player = gameObject.AddComponent<VideoPlayer>();
                player.playOnAwake = false;
                player.clip = video;
                player.isLooping = loop;
                player.renderMode = VideoRenderMode.MaterialOverride;
                // The video is drawn into _BaseMap of this object's renderer.
                player.targetMaterialRenderer = GetComponent<Renderer>();
                player.targetMaterialProperty = BaseMapProperty;
                player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // The video's own sound goes through its own source, so the volume applies and it
                // stays apart from the separate audio clip.
                videoSound = gameObject.AddComponent<AudioSource>();
                videoSound.playOnAwake = false;
                videoSound.volume = volume;
                player.SetTargetAudioSource(0, videoSound);
            }
            if (audioClip != null && sound == null)
            {
                sound = gameObject.AddComponent<AudioSource>();
                sound.playOnAwake = false;
                sound.clip = audioClip;
                sound.loop = loop;
                sound.volume = volume;
            }
        }
    }
}
