// Stand-in for the Unity engine (xr): not Unity's code. Written from the toolkit's calls; AR data types, images the host supplies.
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.XR.ARSubsystems
{
    public enum TrackingState { None, Limited, Tracking }
    public enum PlaneAlignment { None, HorizontalUp, HorizontalDown, Vertical }
    [System.Flags] public enum PlaneDetectionMode { Horizontal = 1, Vertical = 2 }
    public enum TrackableType { PlaneWithinPolygon = 1 }
    public enum Supported { Unknown, Unsupported, Supported }
    public enum EnvironmentDepthMode { Disabled, Fastest }
    public enum OcclusionPreferenceMode { PreferEnvironmentOcclusion }
    public enum XRCameraBackgroundRenderingMode { None, BeforeOpaques, AfterOpaques }

    public static class PlaneAlignmentExtensions
    {
        public static bool IsHorizontal(this PlaneAlignment alignment) =>
            alignment == PlaneAlignment.HorizontalUp || alignment == PlaneAlignment.HorizontalDown;
    }

    public readonly record struct TrackableId(ulong subId1, ulong subId2)
    {
        public override string ToString() => $"{subId1:X16}-{subId2:X16}";
    }

    public class XROcclusionSubsystemDescriptor
    {
        internal XROcclusionSubsystemDescriptor(Supported depth) { environmentDepthImageSupported = depth; }

        public Supported environmentDepthImageSupported { get; }
    }

    /// One single-plane image whose bytes the host gives.
    public struct XRCpuImage : System.IDisposable
    {
        public enum Format { Unknown, OneComponent8, DepthFloat32, DepthUint16 }

        public struct Plane
        {
            public NativeArray<byte> data { get; internal set; }
            public int rowStride { get; internal set; }
            public int pixelStride { get; internal set; }
        }

        Plane plane;

        internal XRCpuImage(int width, int height, Format format, double timestamp, byte[] bytes)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            this.timestamp = timestamp;
            int stride = bytes.Length / (width * height);
            plane = new Plane { data = new NativeArray<byte>(bytes, Allocator.Persistent), rowStride = width * stride, pixelStride = stride };
        }

        public int width { get; }
        public int height { get; }
        public Format format { get; }
        public double timestamp { get; }
        public bool valid => plane.data.IsCreated;
        public int planeCount => valid ? 1 : 0;
        public Plane GetPlane(int planeIndex) => planeIndex == 0 && valid ? plane : throw new System.ArgumentOutOfRangeException(nameof(planeIndex));
        /// <summary>
        /// Releases nothing here, so the image remains valid afterward, whereas ARFoundation's
        /// Dispose frees the native image.
        /// </summary>
        public void Dispose() { }
    }

    public struct XRReferenceImage
    {
        internal XRReferenceImage(string name) { this.name = name; }

        public string name { get; }
    }

    public interface IReferenceImageLibrary { }

    public class XRReferenceImageLibrary : ScriptableObject, IReferenceImageLibrary
    {
        internal readonly List<XRReferenceImage> images = new List<XRReferenceImage>();
    }
}
