using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>Converts color pixels into grayscale bytes.</summary>
    public static class GrayscaleConverter
    {
        /// <summary>
        /// Grayscale of a Color32 array, top row first. The webcam yields its
        /// rows bottom first, so <paramref name="flipVertical"/> reverses them.
        /// </summary>
        public static byte[] FromColor32(Color32[] pixels, int width, int height, int step, bool flipVertical)
        {
            // A step below 1 is treated as 1. Output sizes round down: width 641 with step 2 gives
            // 320 columns.
            step = Mathf.Max(1, step);
            int outWidth = width / step;
            int outHeight = height / step;
            var data = new byte[outWidth * outHeight];
            for (int row = 0; row < outHeight; row++)
            {
                // When flipped, output row r reads source row height - 1 - r * step, so the bottom
                // source row becomes row 0.
                int sourceRow = (flipVertical ? height - 1 - row * step : row * step) * width;
                int target = row * outWidth;
                for (int col = 0; col < outWidth; col++)
                {
                    var p = pixels[sourceRow + col * step];
                    // Weights sum to 256, so shifting by 8 keeps the result within 0..255.
                    data[target + col] = (byte)((77 * p.r + 150 * p.g + 29 * p.b) >> 8);
                }
            }
            return data;
        }
    }

    /// <summary>Reads pixels out of any texture, whatever its format, off screen.</summary>
    public static class TexturePixelReader
    {
        /// <summary>
        /// Grayscale bytes of any texture: its size is capped at
        /// <paramref name="maxSide"/>, it is drawn into a render texture and its
        /// pixels are read back whatever its format.
        /// </summary>
        public static byte[] ReadGray(Texture texture, int maxSide, out int width, out int height)
        {
            // Capped at 1, so textures are never upscaled. 1920x1080 with maxSide 640 becomes
            // 640x360.
            float scale = Mathf.Min(1f, (float)maxSide / Mathf.Max(texture.width, texture.height));
            // At least one pixel per side, even for extreme aspect ratios.
            width = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale));
            height = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));

            // Blitting into an ARGB32 render texture lets any source format be read back.
            var render = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved so the finally block restores it for other
            // rendering.
            var previous = RenderTexture.active;
            var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(texture, render);
                RenderTexture.active = render;
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                copy.Apply(false);
                // GetPixels32 yields the bottom row first, hence the flip to top row first.
                return GrayscaleConverter.FromColor32(copy.GetPixels32(), width, height, 1, flipVertical: true);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(render);
                // Both the temporary render texture and the copy are released on every call,
                // including when reading throws.
                ObjectUtility.SafeDestroy(copy);
            }
        }
    }
}
