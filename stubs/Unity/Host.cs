// Stand-in for the Unity engine (core): not Unity's code. Written from the toolkit's calls; the host's part: boot the world, step frames.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityStandIn
{
    public static class Engine
    {
        static double elapsed;

        public static float FrameTime { get; set; } = 1f / 60f;
        public static event Action<string, LogType> Logged;
        internal static event Action Resetting, BeforeLateUpdate, FrameEnded;

        internal static void Log(string text, LogType type) => Logged?.Invoke(text, type);

        /// A fresh world: destroys every object, resets the clock and the host settings, then runs the
        /// [RuntimeInitializeOnLoadMethod] methods of the loaded assemblies.
        public static void Boot()
        {
            PlayerLoop.InFrame = false;
            UnityEngine.Object.DestroyAll();
            PlayerLoop.Clear();
            elapsed = 0;
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            FrameTime = 1f / 60f;
            SetPlatform(false);
            SetAuthorization(true);
            Resetting?.Invoke();
            string unity = typeof(UnityEngine.Object).Assembly.GetName().Name;
            // As Unity loads every assembly of the project, the program's assemblies beside it are loaded first.
            foreach (string file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                catch (BadImageFormatException) { }
            }
            var methods =
                from a in AppDomain.CurrentDomain.GetAssemblies()
                where a.GetReferencedAssemblies().Any(r => r.Name == unity)
                from t in a.GetTypes()
                from m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                where m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))
                select m;
            foreach (MethodInfo m in methods.ToList()) m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        /// Runs a frame: clock, Start, Update, coroutines, LateUpdate, end of frame, deferred Destroy.
        public static void Step()
        {
            PlayerLoop.InFrame = true;
            try
            {
                elapsed += FrameTime;
                Time.frameCount++;
                Time.deltaTime = FrameTime;
                Time.time = (float)elapsed;
                PlayerLoop.Update();
                BeforeLateUpdate?.Invoke();
                PlayerLoop.LateUpdate();
                FrameEnded?.Invoke();
            }
            finally { PlayerLoop.InFrame = false; }
        }

        public static void SetPlatform(bool isMobile) => Application.isMobilePlatform = isMobile;

        /// The user's answer to Application.RequestUserAuthorization (webcam permission); true by default.
        public static void SetAuthorization(bool granted) => Application.authorized = granted;
    }
}
