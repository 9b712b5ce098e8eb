using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Makes a poster play its video over the image.
    ///
    /// The video goes on a flat child over the picture, just above it, with the scale
    /// that makes it cover the image. A poster with sound alone plays it on the
    /// content itself.
    /// </summary>
    public static class PosterPlayer
    {
        /// <summary>Name of the video's GameObject.</summary>
        public const string VideoObjectName = "Poster Video";

        /// <summary>How far above the image the video floats, in meters.</summary>
        public const float HeightAboveImage = 0.002f;

        /// <summary>
        /// Gives the content a VideoSurface when its media has video, and puts the
        /// surface on the content itself when it has sound alone.
        /// </summary>
        public static VideoSurface Attach(
            GameObject content, PosterMedia media, Vector2 imageSize, ToolkitTheme theme)
        {
            // Returns null when there is no content or when the media has neither video nor sound.
            if (content == null || media == null || !media.HasAny) return null;

            GameObject target;

            // Video takes precedence. Its audio plays through the same surface on the quad.
            if (media.HasVideo)
            {
                target = GameObject.CreatePrimitive(PrimitiveType.Quad);
                target.name = VideoObjectName;

                // The quad must not steal taps or draw shadows.
                ObjectUtility.SafeDestroy(target.GetComponent<Collider>());

                // The content's scale, captured so the quad and its offset can cancel it.
                Vector3 parentScale = content.transform.localScale;
                target.transform.SetParent(content.transform, false);
                // Unity's quad faces -z. A 90° turn about X lays it flat in the image's XZ plane
                // with its visible side up.
                target.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // Divided by the parent's y scale so the gap is 2 mm in world terms. For example,
                // a parent y of 0.5 gives a local 0.004.
                target.transform.localPosition =
                    new Vector3(0f, HeightAboveImage / SafeScale(parentScale.y), 0f);
                target.transform.localScale = PosterLayout.QuadScale(imageSize, parentScale);

                var renderer = target.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = CreateMaterial(theme);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            else
            {
                // Sound without picture: the surface lives on the already-shown content.
                target = content;
            }

            var surface = target.AddComponent<VideoSurface>();
            surface.Configure(media.Video, media.Audio, media.Loop, media.Volume);
            // Starts playing as soon as it is attached.
            surface.Play();
            return surface;
        }

        private static Material CreateMaterial(ToolkitTheme theme)
        {
            Material source = theme != null ? theme.ImageTargetMaterial : null;
            Material material = source != null
                ? new Material(source)
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));

            material.name = VideoObjectName;
            material.renderQueue = (int)RenderQueue.Geometry;
            material.color = Color.white;
            return material;
        }

        private static float SafeScale(float value)
        {
            // A near-zero scale is treated as 1 to avoid dividing by zero. The sign of other
            // values is kept.
            return Mathf.Abs(value) < 0.0001f ? 1f : value;
        }
    }
}
