/*
 * Starts only when the launch flag is present, on a persistent object, and runs one coroutine that
 * visits two scenes in turn. In each scene it closes the episode menu and starts an appeal game
 * where one exists. It checks that movement is allowed and that floor overlaps were repaired, then
 * drives the player with a synthetic W key while real keyboards and mice are disabled. It takes
 * screenshots from fixed views, waits for the robot fleet to travel, and photographs each robot.
 * Any failed Check quits with code 2 and aborts the run; finishing both scenes quits with code 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Sytedex.Scenario;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace Sytedex.App
{
    /// <summary>
    /// Focused regression for live keyboard input, floor/prop depth ordering,
    /// and operational robot travel. Launch with -sytedex-input-floor-test.
    /// </summary>
    public sealed class InputFloorPlaytest : MonoBehaviour
    {
        /// <summary>
        /// Capture folder under persistentDataPath. It is set in Start before the first Shot uses
        /// it.
        /// </summary>
        string _output;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!Environment.GetCommandLineArgs().Contains("-sytedex-input-floor-test")) return;
            // Skips adding a second probe if one already exists.
            if (FindFirstObjectByType<InputFloorPlaytest>() != null) return;
            GameObject probe = new GameObject("Input and floor regression");
            // Start loads other scenes, so without this the probe and its coroutine would be
            // destroyed by the first LoadSceneAsync.
            DontDestroyOnLoad(probe);
            probe.AddComponent<InputFloorPlaytest>();
        }

        IEnumerator Start()
        {
            // Keeps frames and the coroutine advancing when the player window loses focus.
            Application.runInBackground = true;
            _output = Path.Combine(Application.persistentDataPath, "InputFloorCaptures");
            Directory.CreateDirectory(_output);
            foreach (string sceneName in new[] { "CoolRankOperationsVR", "Stage02AppealQueue" })
            {
                // A scene that is already active is reused rather than reloaded.
                if (SceneManager.GetActiveScene().name != sceneName)
                {
                    AsyncOperation loading = SceneManager.LoadSceneAsync(sceneName);
                    while (!loading.isDone) yield return null;
                }
                // Real-time wait, so it still elapses if timeScale is zero.
                yield return new WaitForSecondsRealtime(5f);

                var gate = FindFirstObjectByType<EpisodeSelectionMenu>();
                gate?.CloseForPlaytest();
                var appeal = FindFirstObjectByType<AppealQueueController>();
                if (appeal != null) appeal.StartGame(AppealMode.Story, AppealDifficulty.Challenge, 0);
                yield return new WaitForSecondsRealtime(0.5f);

                var controller = FindFirstObjectByType<DesktopThirdPersonController>();
                var hud = FindFirstObjectByType<CoolRankVerticalSliceController>();
                // Both the controller and the HUD must exist in every tested scene, because they
                // are dereferenced without a null check.
                Check(Time.timeScale > 0f && controller.enabled && !hud.IsHudVisible, $"Fresh episode allows movement: {sceneName}");
                var floors = FindFirstObjectByType<CampusFloorSurfaces>();
                // Needs more than 20 overlap pairs found and at least one surface repaired.
                Check(floors != null && floors.OverlapPairs > 20 && floors.RepairedSurfaces > 0, $"Overlapping floor surfaces repaired: {sceneName}");
                // Spawn is recorded before any input so the later distance measures only the
                // injected movement.
                Vector3 spawn = controller.transform.position;
                yield return Shot($"{sceneName}-01-start");

                var originalKeyboard = Keyboard.current;
                var keyboard = InputSystem.AddDevice<Keyboard>("InputFloorProbe");
                // Every other enabled keyboard and mouse is disabled, so only the probe's
                // synthetic state can drive input.
                var removedDevices = InputSystem.devices.Where(d => d != keyboard && d.enabled &&
                    (d is Keyboard || d is Mouse)).ToArray();
                try
                {
                    foreach (var device in removedDevices) InputSystem.DisableDevice(device);
                    // Time.time is scaled time, so W is held for one second of game time.
                    float until = Time.time + 1.0f;
                    while (Time.time < until)
                    {
                        // Re-made current every frame so Keyboard.current keeps pointing at the
                        // probe.
                        keyboard.MakeCurrent();
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                        yield return null;
                    }
                    // An empty state releases all keys. The 0.2 s wait lets motion settle before
                    // distance is measured.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                    yield return new WaitForSecondsRealtime(0.2f);
                    float moved = Vector3.Distance(spawn, controller.transform.position);
                    Check(moved > 2.0f, $"First forward input moves from untouched spawn: {sceneName} distance={moved}");
                    Debug.Log($"[Sytedex][InputFloor] {sceneName} spawn={spawn} moved={controller.transform.position} distance={moved}");
                }
                finally
                {
                    // Runs even when Check throws inside the try. It removes the probe, re-enables
                    // the disabled devices and restores the previous current keyboard.
                    InputSystem.RemoveDevice(keyboard);
                    foreach (var device in removedDevices) InputSystem.EnableDevice(device);
                    originalKeyboard?.MakeCurrent();
                }
                yield return Shot($"{sceneName}-02-moved");

                // Fixed camera views for screenshots. The south connector view is taken only in
                // scenes with an appeal controller.
                controller.SetVisualQaView(new Vector3(-16f, 0f, -10f), 225f, 34f);
                yield return Shot($"{sceneName}-03-promenade-junction");
                controller.SetVisualQaView(new Vector3(-14f, 0f, 20f), -30f, 34f);
                yield return Shot($"{sceneName}-04-courtyard");

                if (appeal != null)
                {
                    controller.SetVisualQaView(new Vector3(0f, 0f, -24f), 0f, 34f);
                    yield return Shot($"{sceneName}-05-south-connector");
                }

                var fleet = FindFirstObjectByType<RobotCampusFleet>();
                // Polls for up to 20 real seconds. The loop ends early once three robots exist and
                // every travel distance is at least 1.
                float deadline = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < deadline &&
                       (fleet.RobotCount < 3 || fleet.TravelDistances.Any(d => d < 1f))) yield return null;
                // Requires exactly three robots, each having travelled more than 1 unit. Hitting
                // the deadline without that fails the run.
                Check(fleet.RobotCount == 3 && fleet.TravelDistances.All(d => d > 1f),
                    $"All three robot types navigate autonomously: {sceneName}");
                Debug.Log($"[Sytedex][InputFloor] Robot distances {sceneName} {string.Join(",", fleet.TravelDistances)}");
                for (int i = 0; i < fleet.RobotTransforms.Length; i++)
                {
                    Transform robot = fleet.RobotTransforms[i];
                    Camera camera = controller.GameplayCamera;
                    controller.enabled = false;
                    // The camera sits 3 units along the robot's forward and 1.45 up, looking back
                    // at 0.85 above its origin, so each shot faces the robot's front.
                    camera.transform.position = robot.position + robot.forward * 3.0f + Vector3.up * 1.45f;
                    camera.transform.LookAt(robot.position + Vector3.up * 0.85f);
                    yield return Shot($"{sceneName}-robot-{i}");
                    controller.enabled = true;
                }
            }
            Debug.Log("[Sytedex][InputFloor] COMPLETE");
            Application.Quit(0);
        }

        /// <summary>
        /// Waits 0.35 real seconds and then for end of frame, so the capture is of a fully rendered
        /// frame. One more frame passes before the caller continues.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_output, name + ".png"));
            yield return null;
        }

        /// <summary>
        /// Logs PASS on success. On failure it requests quit with code 2 and throws, which ends the
        /// Start coroutine so no later step runs.
        /// </summary>
        static void Check(bool condition, string message)
        {
            if (condition) { Debug.Log($"[Sytedex][InputFloor] PASS {message}"); return; }
            Debug.LogError($"[Sytedex][InputFloor] FAILED {message}");
            Application.Quit(2);
            throw new InvalidOperationException(message);
        }
    }
}
