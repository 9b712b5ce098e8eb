using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Creates the line-grid texture of the Desktop virtual ground.
    /// </summary>
    public static class GridTextureFactory
    {
        public static Texture2D Create(int size, int lineWidth, Color lineColor, Color fillColor)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "ARToolkit Grid",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };

            // With size 128 and lineWidth 2, as the ground uses, columns and rows 0 and 1 are line
            // pixels and the other 126 are fill.
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // One line along each edge makes the texture tile into a grid without a seam shift.
                    bool isLine = x < lineWidth || y < lineWidth;
                    pixels[y * size + x] = isLine ? lineColor : fillColor;
                }
            }

            texture.SetPixels(pixels);
            // Apply(true) rebuilds the mipmaps the texture was created with. Trilinear filtering
            // reads them when the grid is seen at a distance.
            texture.Apply(true);
            return texture;
        }
    }
}
