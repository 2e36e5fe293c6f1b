// Stand-in for Unity's Debug and SystemInfo: logs go to the console, the rest answers fixed host values.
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
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Answers Vulkan whenever Host.Headless is false, on any machine, whereas Unity reports
        /// the graphics device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => Host.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
}
