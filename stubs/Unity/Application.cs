// Stand-in for the Unity engine (core): not Unity's code. Written from the toolkit's calls; platform flags, folders, permission, logging.
using System;
using System.IO;
using UnityStandIn;

namespace UnityEngine
{
    public enum UserAuthorization { WebCam = 1 }

    public static partial class Application
    {
        internal static bool authorized = true;
        public static bool isMobilePlatform { get; internal set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Both folders are created under the system temp folder on each read, rather than being
        /// the player's real data paths.
        /// </summary>
        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("Persistent");

        static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UnityStandIn", name)).FullName;

        /// <summary>
        /// The mode is ignored here, and the host's single flag answers for every mode.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => authorized;

        /// Completes on the next frame; the answer is the host's (Engine.SetAuthorization).
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => new AsyncOperation { readyFrame = Time.frameCount + 1 };
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public enum LogType { Error, Warning, Log, Exception }
    public enum LogOption { NoStacktrace }

    public static class Debug
    {
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) =>
            Write(logType, string.Format(format, args));

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + type + "] " + text);
            Engine.Log(text, type);
        }
    }
}
