// Stand-in for UnityEngine.Application, Screen and the start-up attributes. Settings:
// UNITY_PERSISTENT_DATA_PATH (else PlayerData under the working folder), UNITY_APP_VERSION.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum SystemLanguage { Chinese = 6, English = 10, Japanese = 22, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Directory.GetCurrentDirectory(), "PlayerData");
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string version
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("UNITY_APP_VERSION");
                return string.IsNullOrEmpty(v) ? "1.0" : v;
            }
        }

        /// <summary>
        /// Fixed at true and false here; in Unity both depend on whether the code runs in the
        /// editor and whether play mode is on.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;

        /// <summary>
        /// Only ChineseSimplified or English can come back here, chosen from the UI culture's
        /// two-letter code; Unity maps the operating system's language to the whole SystemLanguage
        /// range.
        /// </summary>
        public static SystemLanguage systemLanguage
            => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? SystemLanguage.ChineseSimplified : SystemLanguage.English;

        /// <summary>Ends the host's loop after this frame.</summary>
        public static void Quit()
        {
            quitting?.Invoke();
            Player.QuitRequested = true;
        }

        /// <summary>No browser here: the URL is printed.</summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable and start at 1920 by 1080 here; Unity's Screen.width and
        /// Screen.height are read-only and report the real window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
