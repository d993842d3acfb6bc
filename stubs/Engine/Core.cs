// Stand-in for the engine's Debug log, Time, Application and Screen.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class Logger
    {
        public bool logEnabled = true;
    }

    /// <summary>The log goes to standard output.</summary>
    public static partial class Debug
    {
        static readonly Logger s_Logger = new Logger();
        public static Logger unityLogger { get { return s_Logger; } }

        static void Write(string prefix, object message)
        {
            if (!s_Logger.logEnabled) return;
            Console.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        }

        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception e) { Write("Exception: ", e); }
    }

    public static partial class Time
    {
        /// <summary>1 / Application.targetFrameRate (60 when unset), fixed for the frame in progress.</summary>
        public static float deltaTime { get { return Player.s_DeltaTime > 0f ? Player.s_DeltaTime : Player.FrameDelta(); } }
        public static float time { get { return (float)Player.s_Time; } }
        public static int frameCount { get { return Player.s_Frame; } }
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static partial class Application
    {
        static string s_DataPath = Path.Combine(Path.GetTempPath(), "Program", "data");

        public static int targetFrameRate { get; set; } = -1;
        public static bool isEditor { get { return false; } }
        /// <summary>
        /// Fixed here; Unity reports the device's real connection.
        /// </summary>
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }

        /// <summary>The data folder: a setting (the app's start may point it elsewhere); created when read.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(s_DataPath); return s_DataPath; }
            set { s_DataPath = value; }
        }

        /// <summary>
        /// Unity's Quit closes the player; here it only sets QuitRequested.
        /// </summary>
        public static void Quit() { Player.QuitRequested = true; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static void SetResolution(int w, int h, bool fullscreen)
        {
            // Applies at once and ignores fullscreen; Unity applies the change when the current
            // frame ends.
            width = w;
            height = h;
        }
    }
}
