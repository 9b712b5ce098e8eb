/*
 * Copies one depth image and its confidence image from AR CPU images into reusable native buffers,
 * stored as millimetres, and answers per-pixel depth queries in metres. CopyFrom validates both
 * images, sizes the buffers through Resize, then converts row by row using each plane's own
 * strides. Queries return 0 for pixels out of range or below the requested confidence, so 0 means
 * no usable depth. The buffers persist across frames while the size is unchanged, and Dispose
 * releases them.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One depth frame copied off the sensor, with its confidence alongside. 32-bit float
    /// and 16-bit depth images are both normalised here to millimetres.
    /// </summary>
    internal sealed class DepthSnapshot : IDisposable
    {
        const float MetersToMillimeters = 1000f;
        const float MillimetersToMeters = 1f / 1000f;

        // millimetres, row-major
        NativeArray<ushort> depth;
        // confidence, one byte per pixel
        NativeArray<byte> confidence;
        public int Width { get; private set; }
        public int Height { get; private set; }

        public bool Ready { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public Matrix4x4 Projection { get; set; }
        public Matrix4x4 Display { get; set; }
        public double FrameTime { get; set; }
        public double DepthTime { get; set; }

        public NativeArray<ushort> Depth => depth;
        public NativeArray<byte> Confidence => confidence;

        public void Dispose()
        {
            Ready = false;
            Width = Height = 0;
            if (depth.IsCreated) depth.Dispose();
            if (confidence.IsCreated) confidence.Dispose();
        }

        public bool CopyFrom(XRCpuImage depthImage, XRCpuImage confidenceImage)
        {
            Ready = false;
            // Ready is cleared first and this method never sets it true, so every early return
            // below leaves the snapshot marked not ready.
            if (!depthImage.valid || depthImage.planeCount < 1 || !confidenceImage.valid || confidenceImage.planeCount < 1) return false;
            if (confidenceImage.format != XRCpuImage.Format.OneComponent8) return false;
            if (confidenceImage.width != depthImage.width || confidenceImage.height != depthImage.height) return false;

            // DepthFloat32 is metres, DepthUint16 is millimetres
            bool metres = depthImage.format == XRCpuImage.Format.DepthFloat32;
            if (!metres && depthImage.format != XRCpuImage.Format.DepthUint16) return false;

            int width = depthImage.width;
            int height = depthImage.height;
            // Resize allocates uninitialised memory, so the loop below must write every
            // destination pixel.
            Resize(width, height);

            var dPlane = depthImage.GetPlane(0);
            var cPlane = confidenceImage.GetPlane(0);
            var dData = dPlane.data;
            var cData = cPlane.data;

            for (int y = 0; y < height; y++)
            {
                int dRow = y * dPlane.rowStride;
                int cRow = y * cPlane.rowStride;
                // The destination is packed with a stride of Width, while source rows advance by
                // the plane's rowStride, which can include padding.
                int destRow = y * Width;
                for (int x = 0; x < width; x++)
                {
                    int dIndex = dRow + x * dPlane.pixelStride;
                    // 16-bit samples are read low byte first; float samples are reinterpreted from
                    // four bytes and converted, so 1.2345 m becomes 1234 mm.
                    depth[destRow + x] = metres
                        ? ToMillimeters(dData.GetSubArray(dIndex, 4).Reinterpret<float>(1)[0])
                        : (ushort)(dData[dIndex] | (dData[dIndex + 1] << 8));
                    confidence[destRow + x] = cData[cRow + x * cPlane.pixelStride];
                }
            }

            return true;
        }

        internal void CopyFrom(ushort[] millimeters, byte[] confidences, int width, int height)
        {
            Resize(width, height);
            // NativeArray.CopyFrom needs each array's length to equal width times height; Ready is
            // left untouched here.
            depth.CopyFrom(millimeters);
            confidence.CopyFrom(confidences);
        }

        public byte ConfidenceAt(int x, int y)
        {
            return x < 0 || y < 0 || x >= Width || y >= Height ? (byte)0 : confidence[y * Width + x];
        }

        /// <summary>Metres at a pixel, at or above one confidence level.</summary>
        public float MetersAt(int x, int y, byte minConfidence)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return 0f;
            int index = y * Width + x;
            return confidence[index] >= minConfidence ? depth[index] * MillimetersToMeters : 0f;
        }

        /// <summary>Metres at a pixel, widening to a small patch if that pixel has no confident depth.</summary>
        public float MetersNear(int x, int y, int radius, byte minConfidence)
        {
            float value = MetersAt(x, y, minConfidence);
            // Each ring scans its whole square, inner pixels included, and stops at the first
            // confident pixel in row order rather than the nearest one. With radius 2 that is at
            // most 1 + 9 + 25 lookups; 0 comes back if none qualifies.
            for (int ring = 1; ring <= radius && value <= 0f; ring++)
            {
                for (int dy = -ring; dy <= ring && value <= 0f; dy++)
                {
                    for (int dx = -ring; dx <= ring && value <= 0f; dx++)
                    {
                        value = MetersAt(x + dx, y + dy, minConfidence);
                    }
                }
            }
            return value;
        }

        public float ConfidentShare(byte minConfidence)
        {
            int total = Width * Height;
            if (total == 0) return 0f;

            int count = 0;
            for (int i = 0; i < total; i++)
            {
                // A stored depth of 0 counts as no depth, even where the confidence is high.
                if (depth[i] > 0 && confidence[i] >= minConfidence) count++;
            }
            return (float)count / total;
        }

        void Resize(int width, int height)
        {
            // Same size keeps the buffers, so repeated frames do not reallocate.
            if (depth.IsCreated && Width == width && Height == height) return;
            // Dispose also clears Ready and zeroes Width and Height, which are set again just
            // below.
            Dispose();
            Width = width;
            Height = height;
            depth = new NativeArray<ushort>(width * height, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            confidence = new NativeArray<byte>(width * height, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        }

        static ushort ToMillimeters(float meters)
        {
            // The negated comparison sends NaN as well as zero and negative metres to 0.
            if (!(meters > 0f)) return 0;
            // Values are clamped at 65535 mm, about 65.5 m, and the cast truncates rather than
            // rounds.
            return (ushort)Mathf.Min(meters * MetersToMillimeters, ushort.MaxValue);
        }
    }
}
