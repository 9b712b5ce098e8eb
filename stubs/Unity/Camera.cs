// Stand-in for the Unity engine (camera, screen): not Unity's code. Written from the toolkit's calls; real projection maths.
using UnityEngine;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public partial class Camera : Behaviour
    {
        Matrix4x4? projectionSet;

        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
        public float aspect => (float)pixelWidth / pixelHeight;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public Matrix4x4 projectionMatrix
        {
            get => projectionSet ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => projectionSet = value;
        }

        /// <summary>View space is right-handed: the camera looks down -Z, scale is left out.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public static Camera main
        {
            get
            {
                foreach (Camera c in Live<Camera>())
                {
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        /// <summary>Ray from the near plane through a pixel, unprojected through projectionMatrix.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Matrix4x4 p = projectionMatrix;
            float x = (2f * pos.x / pixelWidth - 1f + p.m02) / p.m00;
            float y = (2f * pos.y / pixelHeight - 1f + p.m12) / p.m11;
            Vector3 local = new Vector3(x, y, 1f) * nearClipPlane;
            return new Ray(transform.position + transform.rotation * local, transform.rotation * local);
        }
    }

    public static partial class Screen
    {
        static Rect? safe;

        static Screen() => UnityStandIn.Engine.Resetting += () => { width = 1280; height = 720; safe = null; sleepTimeout = SleepTimeout.SystemSetting; };

        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static Rect safeArea => safe ?? new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        internal static void Set(int w, int h, Rect? area) { width = w; height = h; safe = area; }
    }
}

namespace UnityStandIn
{
    /// <summary>The device screen: its size in pixels and its safe area (full screen unless set).</summary>
    public static class Display
    {
        public static void SetScreen(int w, int h) => Screen.Set(w, h, null);
        public static void SetSafeArea(Rect area) => Screen.Set(Screen.width, Screen.height, area);
    }
}
