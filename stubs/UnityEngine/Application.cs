// Stand-in for Unity's Application: the data folder, platform, version and quitting.
namespace UnityEngine
{
    public class Application
    {
        static string s_persistentDataPath = ".";

        internal static bool QuitPending;
        internal static int QuitCode;

        public static string persistentDataPath => s_persistentDataPath;
        public static RuntimePlatform platform => EngineHost.Platform;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }

        public static string version
        {
            get
            {
                // Unity returns the project's bundle version string; this stub builds major.minor
                // from the entry assembly, or "1.0" when there is none.
                var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                return v == null ? "1.0" : v.Major + "." + v.Minor;
            }
        }

        // Quitting happens at the end of the frame, after the scripts' OnApplicationQuit.
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            QuitPending = true;
            QuitCode = exitCode;
        }

        internal static void Reset(string persistentDataPath)
        {
            s_persistentDataPath = persistentDataPath;
            QuitPending = false;
            QuitCode = 0;
            runInBackground = false;
        }
    }

    public class Screen
    {
        public static int width => EngineHost.ScreenWidth;
        public static int height => EngineHost.ScreenHeight;
        // Only a flag here: the frame renderer draws the same window either way.
        public static bool fullScreen { get; set; } = true;
    }

    public class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    public sealed class QualitySettings : Object
    {
        static int s_level;

        // The levels a new Unity project holds.
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => s_level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            s_level = System.Math.Clamp(index, 0, names.Length - 1);
        }
    }
}
