// Stand-in for UnityEngine.Debug, Application and Input: log lines go to Application.logMessageReceived
// (the host forwards them to the BepInEx log), or to the console when nobody listens. There is no keyboard: only
// the key that the host presses for a frame is held.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Application.Emit(LogType.Log, message); }
        public static void LogWarning(object message) { Application.Emit(LogType.Warning, message); }
        public static void LogError(object message) { Application.Emit(LogType.Error, message); }
        public static void LogException(Exception exception, Object context) { Application.Emit(LogType.Exception, exception); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static bool isPlaying { get { return true; } }
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion { get { return "2022.3.62f2"; } }
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "persistent");

        internal static void Emit(LogType type, object message)
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            string trace = message is Exception ex ? ex.StackTrace ?? "" : "";
            logMessageReceivedThreaded?.Invoke(text, trace, type);
            if (logMessageReceived != null) logMessageReceived(text, trace, type);
            else Console.WriteLine(text);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        /// <summary>The key the host holds pressed during a frame (set before the frame, None after it).</summary>
        public static KeyCode Pressed { get; set; }

        public static bool GetKey(KeyCode key) { return key != KeyCode.None && key == Pressed; }
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Pressed; }
    }
}
