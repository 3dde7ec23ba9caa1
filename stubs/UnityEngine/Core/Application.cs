// Stand-in for the game engine's Application/Debug/attributes (UnityEngine): batch-mode player, Quit ends the player loop, logs go to the console; see README.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }

    public static class Application
    {
        internal static bool s_QuitRequested, s_Quit;
        static bool s_Focused = true;

        /// <summary>
        /// Fixed at true here; in Unity, isPlaying is false in the Editor outside Play mode, and
        /// isBatchMode is true only when the player runs in batch mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string unityVersion => "6000.0.0f1";
        /// <summary>
        /// Both paths can be set here, unlike Unity, where dataPath and persistentDataPath are
        /// read-only.
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "PersistentData");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static bool isFocused => s_Focused;
        public static event Action<bool> focusChanged;

        // Ends the player loop after the current frame.
        public static void Quit() => s_QuitRequested = true;

        // Host side: changes the focus state and raises focusChanged.
        public static void SetFocus(bool focused)
        {
            if (s_Focused == focused) return;
            s_Focused = focused;
            focusChanged?.Invoke(focused);
        }

    }

    public static class Debug
    {
        static readonly object s_Lock = new();
        static void Write(LogType type, object message)
        {
            string text = message is null ? "Null" : message.ToString();
            string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Error => "[Error] ", LogType.Exception => "[Exception] ", _ => "" };
            lock (s_Lock)
            {
                // Messages go straight to the process console here; Unity sends them to its own
                // log and to the Editor's Console window.
                if (type == LogType.Log || type == LogType.Warning) Console.Out.WriteLine(prefix + text);
                else Console.Error.WriteLine(prefix + text);
            }
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }
}
