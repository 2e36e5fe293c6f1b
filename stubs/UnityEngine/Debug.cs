// Stand-in for Unity's Debug, Application, Screen, SystemInfo and Gizmos: logs go to the console, the rest answers fixed host values.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => Host.Headless;
        public static bool isFocused => true;
        public static string version => "1.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "Game";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity_stand_in");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static void Quit() { }
        public static void Quit(int exitCode) { }
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived { add { } remove { } }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Host.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => Host.Headless ? "Null Device" : "Stand-in GPU";
        public static int graphicsMemorySize => Host.Headless ? 0 : 4096;
        public static int systemMemorySize => 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceUniqueIdentifier => "stand-in";
    }
}
