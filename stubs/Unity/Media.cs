// Stand-in for the Unity engine (animation, audio, video, text): not Unity's code. Written from the toolkit's calls; state is stored, nothing plays.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperRight = 2 }
    public enum ScaleMode { ScaleToFit = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public sealed class Sprite : Object { }
    public sealed class AudioClip : Object { }
    public class RuntimeAnimatorController : Object { internal AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0]; }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Values are stored by hash; the parameters are the controller's (UnityStandIn.Animators).</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public static int StringToHash(string name) => Shader.PropertyToID(name);
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];
        internal object Value(string name) => values.TryGetValue(StringToHash(name), out object v) ? v : null;
        /// <summary>
        /// Any id is stored here, even one the controller lacks, while Unity only changes
        /// parameters the controller defines.
        /// </summary>
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        /// <summary>
        /// The trigger stays set to true until overwritten, while in Unity a transition that uses a
        /// trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => values[StringToHash(name)] = true;
    }

    public sealed class AudioSource : Behaviour
    {
        bool paused;

        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public float volume { get; set; } = 1f;

        public void Play() { isPlaying = clip != null; paused = false; time = 0f; }
        public void Stop() { isPlaying = paused = false; time = 0f; }
        public void Pause() { paused = isPlaying; isPlaying = false; }
        public void UnPause() { isPlaying = paused; paused = false; }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { MaterialOverride = 3 }
    public enum VideoAudioOutputMode { AudioSource = 1, Direct }

    public sealed class VideoClip : Object { }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        public void Play() => isPlaying = clip != null;
        public void Pause() => isPlaying = false;
        /// <summary>
        /// Both arguments are ignored and no track is routed, while Unity sends the given audio
        /// track to that AudioSource.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { BottomLeft = 1025 }
    public enum TextWrappingModes { Normal = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MonoBehaviour
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>
        /// World text (TextMeshPro, the only text the toolkit makes): a line is a tenth of its font size
        /// tall, in metres, per line of the text; no wrapping or layout is measured.
        /// </summary>
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 0.1f;

        /// <summary>
        /// Builds no mesh, while TextMeshPro regenerates its text geometry and text info here.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshPro : TMP_Text { }
}

namespace UnityStandIn
{
    public static class Animators
    {
        /// A controller holding these parameters, as one made in the editor.
        public static RuntimeAnimatorController Controller(params AnimatorControllerParameter[] parameters) =>
            new RuntimeAnimatorController { parameters = parameters };

        /// The value last set under a parameter or trigger name; null when none was set.
        public static object Value(Animator animator, string name) => animator.Value(name);
    }
}
