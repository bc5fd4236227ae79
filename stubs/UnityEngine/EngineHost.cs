// Host API of the Unity stand-in (no Unity counterpart): the player program and tests start the
// engine, load scenes through SceneBuilder, run frames and read the quit request here.
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static int s_screenWidth = 1920;
        static int s_screenHeight = 1080;

        // Creates the root objects of the named scene; false when the scene is unknown.
        public static Func<string, bool> SceneBuilder { get; set; }

        // Supplies an asset for Resources.Load (path, type). When it gives null, engine types get a
        // blank placeholder and the game's own data assets (palette, locale tables) come back null.
        public static Func<string, Type, Object> ResourceProvider { get; set; }

        // Seconds each frame advances every clock by when Time.captureDeltaTime is 0; 0 = real clock.
        public static float FixedDeltaTime { get; set; } = 1f / 60f;

        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        public static RuntimePlatform Platform { get; set; } = RuntimePlatform.WindowsPlayer;

        public static int ScreenWidth
        {
            get => s_screenWidth;
            set => s_screenWidth = value;
        }

        public static int ScreenHeight
        {
            get => s_screenHeight;
            set => s_screenHeight = value;
        }

        // Resets all engine state: objects, time, prefs, scenes and the first-load flag.
        public static void Initialize(string persistentDataPath)
        {
            Directory.CreateDirectory(persistentDataPath);
            Application.Reset(Path.GetFullPath(persistentDataPath));
            Object.ResetAll();
            EngineLoop.Reset();
            Time.Reset();
            SceneManager.Reset();
            PlayerPrefs.Load();
            Cursor.Reset();
            Random.InitState(Environment.TickCount);
            QuitRequested = false;
            ExitCode = 0;
            ResetScreenState();
            ResetWorldState();
        }

        // Resets of the other parts of the stand-in, each in its own file: input, IMGUI and the
        // frame renderer; navigation, localization and XR.
        static partial void ResetScreenState();
        static partial void ResetWorldState();

        // Loads a scene at once (as the player does for its first scene).
        public static void LoadScene(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            SceneManager.ProcessPendingLoad();
        }

        public static void RunFrame()
        {
            EngineLoop.RunFrame();
        }
    }
}
