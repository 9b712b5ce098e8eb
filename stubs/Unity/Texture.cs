// Stand-in for the Unity engine (textures, webcams): not Unity's code. Written from the toolkit's calls; pixels are real, rows bottom first.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear }
    public enum TextureWrapMode { Repeat }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal Color32[] px;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal virtual Color32[] Pixels => px;

        internal void Size(int w, int h) { width = w; height = h; px = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored here, so every texture holds one level of
        /// Color32 pixels. Unity allocates storage for the given format and for mip levels when
        /// asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Size(width, height);

        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length; i++) px[i] = colors[i]; }
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies a rectangle of RenderTexture.active (or of the blank screen) to destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sw = rt != null ? rt.width : Screen.width;
            Color32[] src = rt != null ? rt.px : ScreenCapture.Blank(Screen.width, Screen.height);
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    px[(destY + y) * width + destX + x] = src[((int)source.yMin + y) * sw + (int)source.xMin + x];
        }

        /// <summary>An 8-bit RGBA PNG, top row first.</summary>
        public byte[] EncodeToPNG()
        {
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = px[y * width + x];
                        row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(), n = new byte[4];
            BigEndian(n, 0, (uint)data.Length);
            s.Write(n, 0, 4);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(n, 0, ~crc);
            s.Write(n, 0, 4);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (24 - 8 * i));
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depthBuffer, format and readWrite arguments are ignored, and a new texture is made
        /// on every call. Unity may hand back a pooled texture of matching description.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture();
            rt.Size(width, height);
            return rt;
        }

        /// <summary>
        /// Nothing is released or returned to a pool here, while Unity makes the texture available
        /// for reuse by later GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the screen is opaque black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.px = Blank(Screen.width, Screen.height);
            return t;
        }

        internal static Color32[] Blank(int w, int h) => Enumerable.Repeat(new Color32(0, 0, 0, 255), w * h).ToArray();
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>A host camera (UnityStandIn.Webcams). Frames arrive from the frame after Play; until then it is 16x16.</summary>
    public sealed class WebCamTexture : Texture
    {
        int playFrame = -1;

        /// <summary>
        /// The requested size and frame rate are ignored, and the size comes only from the matching
        /// host device once frames arrive.
        /// </summary>
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) => this.deviceName = deviceName;

        public static WebCamDevice[] devices => UnityStandIn.Webcams.list.Select(d => d.info).ToArray();
        public string deviceName { get; }
        public bool isPlaying => playFrame >= 0;
        public override int width => Feed?.w ?? 16;
        public override int height => Feed?.h ?? 16;
        public int videoRotationAngle => Feed?.rotation ?? 0;
        public bool videoVerticallyMirrored => Feed?.mirrored ?? false;
        internal override Color32[] Pixels => Feed?.frame ?? new Color32[16 * 16];

        UnityStandIn.Webcams.Device Feed =>
            isPlaying && Time.frameCount > playFrame ? UnityStandIn.Webcams.list.Find(d => d.info.name == deviceName && !d.fails) : null;

        public void Play() { if (playFrame < 0) playFrame = Time.frameCount; }
        public void Stop() => playFrame = -1;

        public Color32[] GetPixels32(Color32[] colors)
        {
            Color32[] p = Pixels;
            if (colors == null || colors.Length != p.Length) colors = new Color32[p.Length];
            Array.Copy(p, colors, p.Length);
            return colors;
        }
    }
}

namespace UnityStandIn
{
    /// <summary>The device's cameras, as WebCamTexture.devices lists them, and the frames they deliver.</summary>
    public static class Webcams
    {
        internal class Device
        {
            internal WebCamDevice info;
            internal int w, h;
            internal bool fails;
            internal Color32[] frame;
            internal int rotation;
            internal bool mirrored;
        }

        internal static readonly List<Device> list = new List<Device>();

        static Webcams() => Engine.Resetting += list.Clear;

        /// <summary>A camera; one that fails is listed but never delivers a frame. Frames are black until SetFrame.</summary>
        public static void AddDevice(string name, bool isFrontFacing, int width, int height, bool fails = false) =>
            list.Add(new Device
            {
                info = new WebCamDevice { name = name, isFrontFacing = isFrontFacing },
                w = width, h = height, fails = fails,
                frame = new Color32[width * height]
            });

        /// <summary>
        /// How the camera's picture comes, as a phone's camera reports it when the device turns: turned
        /// clockwise by 0, 90, 180 or 270 degrees, and mirrored vertically or not.
        /// </summary>
        public static void SetOrientation(string name, int rotationAngle, bool verticallyMirrored)
        {
            Device device = list.Find(d => d.info.name == name);
            device.rotation = rotationAngle;
            device.mirrored = verticallyMirrored;
        }

        /// <summary>The camera's current picture: width * height pixels, bottom row first.</summary>
        public static void SetFrame(string name, Color32[] pixels) => list.Find(d => d.info.name == name).frame = pixels;
    }
}
