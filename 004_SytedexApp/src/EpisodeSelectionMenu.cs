/*
 * Opens a paused IMGUI menu for choosing Stage 1 or Stage 2, Stage 2's play style and difficulty,
 * and a jacket colour, then starting or resuming a stage. After each scene load, InstallScene adds
 * one menu and the campus dressing components to the two listed scenes. It then uses command-line
 * arguments and the static HasLaunch and ResumeLaunch flags to decide whether to open the menu.
 * The Launch fields are static, so a choice outlives the scene load that acts on it. Open freezes
 * time and frees the cursor, and Close restores both; each button that leaves the menu runs Close
 * first.
 */
using System.IO;
using System.Linq;
using Sytedex.Scenario;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>Desktop episode menu for Stage 1 and the Stage 2 vertical slice.</summary>
    public sealed class EpisodeSelectionMenu : MonoBehaviour
    {
        public static AppealMode LaunchMode = AppealMode.Story;
        public static AppealDifficulty LaunchDifficulty = AppealDifficulty.Standard;
        public static int LaunchAvatar;
        /// <summary>
        /// Set when a stage is started or resumed from here, so InstallScene keeps the menu shut in
        /// the scene that the load brings up.
        /// </summary>
        public static bool HasLaunch, ResumeLaunch;
        private AppealUi _ui;
        private bool _visible;
        /// <summary>
        /// 0 is Stage 1 and 1 is Stage 2; Stage 2 is selected first.
        /// </summary>
        private int _episode = 1;
        private string _loadError = "";
        /// <summary>
        /// Open saves the time scale here; Close puts it back, or OnDestroy does if the menu is
        /// still open.
        /// </summary>
        private float _previousScale = 1f;
        private DesktopAudioFeedback _sound;
        /// <summary>
        /// If the menu is already open, Open returns early, but the new message still shows.
        /// </summary>
        public void ShowLoadError(string message) { _loadError = message; Open(); }
        public bool Visible { get { return _visible; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Removing the handler before adding it keeps a single subscription if Install runs
            // again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Covers the scene already loaded; the existing-menu check stops a second menu if
            // sceneLoaded also reports that scene.
            InstallScene();
        }
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { InstallScene(); }
        private static void InstallScene()
        {
            if (!new[] { "CoolRankOperationsVR", "Stage02AppealQueue" }.Contains(SceneManager.GetActiveScene().name)) return;
            // Returning here means the dressing calls below run only when a new menu has just been
            // added.
            if (FindFirstObjectByType<EpisodeSelectionMenu>() != null) return;
            var menu = new GameObject("Episode Selection").AddComponent<EpisodeSelectionMenu>();
            Stage02AppealQueueAdapter.EnsureInstalled();
            if (FindFirstObjectByType<CampusGardenDressing>() == null) new GameObject("Campus Garden Dressing").AddComponent<CampusGardenDressing>().Build();
            CampusAssetDressing.EnsureInstalled();
            CampusSignage.EnsureInstalled();
            CampusHorizon.EnsureInstalled();
            CoastalBirdFlock.EnsureInstalled();
            CampusFloorSurfaces.EnsureInstalled();
            RobotCampusFleet.EnsureInstalled();
            var args = System.Environment.GetCommandLineArgs();
            // Any -sytedex-stage2- argument jumps to the Stage 2 scene. The menu opens there only
            // with -sytedex-stage2-manual.
            if (args.Any(a => a.StartsWith("-sytedex-stage2-", System.StringComparison.Ordinal)))
            {
                // From another scene this loads Stage02AppealQueue; sceneLoaded then runs
                // InstallScene there, and that run takes the manual-menu branch.
                if (SceneManager.GetActiveScene().name != "Stage02AppealQueue")
                    SceneManager.LoadScene("Stage02AppealQueue");
                else if (args.Contains("-sytedex-stage2-manual")) menu.Open();
                return;
            }
            // Any other -sytedex- argument, or a launch or resume already chosen, keeps the menu
            // shut.
            if (!args.Any(a => a.StartsWith("-sytedex-", System.StringComparison.Ordinal)) && !HasLaunch && !ResumeLaunch) menu.Open(); // editor: make the menu obvious instead of a bare campus
        }

        private void Awake() { _sound = gameObject.AddComponent<DesktopAudioFeedback>(); }
        public void Open()
        {
            if (_visible) return;
            // Time stops while the menu is open; OnGUI still runs and draws the menu.
            _previousScale = Time.timeScale; Time.timeScale = 0f; _visible = true;
            FindFirstObjectByType<CoolRankVerticalSliceController>()?.SetPresentationSuppressed(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        public void CloseForPlaytest() { Close(); }
        private void Close()
        {
            _loadError = ""; _visible = false; Time.timeScale = _previousScale;
            // Clears IMGUI keyboard focus.
            GUIUtility.keyboardControl = 0;
            var stage1 = FindFirstObjectByType<CoolRankVerticalSliceController>();
            stage1?.SetPresentationSuppressed(false);
            // If the Stage 1 HUD is showing, the cursor stays free and visible. Otherwise, and
            // also when there is no Stage 1 controller, it is locked and hidden.
            var hud = stage1 != null && stage1.IsHudVisible;
            Cursor.lockState = hud ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = hud;
        }
        private void OnDestroy() { if (_visible) Time.timeScale = _previousScale; _ui?.Dispose(); }
        private void OnGUI()
        {
            if (!_visible) return;
            if (_ui == null) _ui = new AppealUi();
            GUI.depth = -90;
            // Begin returns the GUI matrix that was in force; it is put back at the end of OnGUI.
            var original = AppealUi.Begin();
            _ui.Box(new Rect(90, 65, 1420, 770), AppealUi.Ink);
            _ui.Label(135, 99, 600, 30, "SYTEDEX VR  /  EPISODES", _ui.Heading);
            if (_ui.IconAction(1347, 87, SytedexControlIcon.Language, SytedexLanguage.IsKorean ? "English" : "Korean", false, true)) SytedexLanguage.Set(SytedexLanguage.IsKorean ? "en" : "ko");
            _ui.Label(135, 141, 1260, 66, "Every decision has a human context.", _ui.Title);
            _ui.Label(135, 216, 1300, 45, "Explore. Listen. Decide.", null);
            if (_ui.Action(135, 292, 570, "01   COOL-RANK / ORIGINAL CAMPUS", _episode == 0)) { _episode = 0; _sound.PlayConfirm(); }
            if (_ui.Action(135, 351, 570, "02   THE APPEAL QUEUE / NEW WING", _episode == 1)) { _episode = 1; _sound.PlayConfirm(); }
            _ui.Label(135, 417, 570, 97, _episode == 1 ? "3 cases. 5 records. A limited review budget." : "Explore the campus. Hear each perspective. Reconsider your plan.");

            _ui.Label(760, 292, 650, 30, "STAGE 2  /  PLAY STYLE", _ui.Heading);
            // The button index is cast to AppealMode, so the button order follows enum values 0
            // and 1.
            for (var i = 0; i < 2; i++) if (_ui.Action(760 + i * 310, 336, 295, i == 0 ? "STORY PROGRESSION" : "FREE INVESTIGATION", (int)LaunchMode == i, _episode == 1)) { LaunchMode = (AppealMode)i; _sound.PlayConfirm(); }
            _ui.Label(760, 398, 650, 26, "DIFFICULTY", _ui.Heading);
            var difficulty = new[] { "GUIDED", "STANDARD", "CHALLENGE" };
            for (var i = 0; i < 3; i++) if (_ui.Action(760 + i * 206, 438, 193, difficulty[i], (int)LaunchDifficulty == i, _episode == 1)) { LaunchDifficulty = (AppealDifficulty)i; _sound.PlayConfirm(); }
            // A fresh AppealQueueGame is built on each OnGUI call only to read the numbers for the
            // chosen setup. A SoftDeadlineSeconds of 600 reads as 10 min, and 0 gives the no-timer
            // text.
            var queue = new AppealQueueGame(LaunchMode, LaunchDifficulty, LaunchAvatar);
            _ui.Label(760, 504, 615, 94, string.Format("{0} review units · 2 reserved for appeals\n{1}/5 records · {2}/4 perspectives\n", queue.Capacity, queue.RequiredEvidence, queue.RequiredPerspectives) + (queue.SoftDeadlineSeconds == 0 ? "No timer. Free mode opens every record for experiments." : string.Format("{0} min soft target; play continues after time expires.", queue.SoftDeadlineSeconds / 60)), _ui.Small);
            // The last argument is whether the save file or its .bak copy exists; the button is
            // drawn only while Stage 2 is selected.
            if (_episode == 1 && _ui.Action(135, 520, 570, "CONTINUE STAGE 2 CHECKPOINT", false, File.Exists(AppealQueueController.SavePath) || File.Exists(AppealQueueController.SavePath + ".bak")))
            {
                Close();
                if (SceneManager.GetActiveScene().name == "Stage02AppealQueue")
                {
                    var controller = FindFirstObjectByType<AppealQueueController>();
                    // Inside Stage 2 the controller loads at once, and a failure reopens the menu
                    // with its message. Elsewhere, ResumeLaunch marks the load so the new scene
                    // keeps the menu shut.
                    if (controller != null && !controller.TryLoad(out var error)) ShowLoadError(error);
                }
                else { ResumeLaunch = true; SceneManager.LoadScene("Stage02AppealQueue"); }
            }
            // Stage 1's checkpoint is read here and restored by the controller when the scene it
            // names starts. A failure reopens the menu with the message, because Close ran first.
            if (_episode == 0 && _ui.Action(135, 520, 570, "CONTINUE STAGE 1 CHECKPOINT", false, CoolRankVerticalSliceController.HasCheckpoint))
            {
                Close();
                if (CoolRankVerticalSliceController.PrepareCheckpointLoad(out var message)) { ResumeLaunch = true; SceneManager.LoadScene(CoolRankVerticalSliceController.PendingCheckpointScene); }
                else ShowLoadError(message);
            }
            _ui.Label(135, 583, 570, 30, "PLAYER / JACKET COLOR", _ui.Heading);
            var names = new[] { "OCEAN", "CORAL", "AMBER" };
            Color[] colors = { new Color(0.08f, 0.57f, 0.66f), new Color(.91f, .31f, .27f), new Color(.94f, .65f, .14f) };
            for (var i = 0; i < 3; i++) if (_ui.Swatch(135 + i * 90, 628, colors[i], names[i], LaunchAvatar == i, _episode == 1)) { LaunchAvatar = i; _sound.PlayConfirm(); }
            _ui.Label(760, 626, 620, 56, "Jacket color is cosmetic.", _ui.Small);
            if (_ui.Action(760, 729, 615, _episode == 1 ? "START STAGE 2   >" : "PLAY STAGE 1   >", true, true))
            {
                _sound.PlayConfirm();
                Close();
                if (_episode == 1)
                {
                    // Set before the load so InstallScene in the loaded scene leaves the menu
                    // closed. Inside Stage 2, StartGame is called on the running controller with
                    // the chosen settings.
                    HasLaunch = true;
                    if (SceneManager.GetActiveScene().name == "Stage02AppealQueue")
                        FindFirstObjectByType<AppealQueueController>()?.StartGame(LaunchMode, LaunchDifficulty, LaunchAvatar);
                    else SceneManager.LoadScene("Stage02AppealQueue");
                }
                else { HasLaunch = true; SceneManager.LoadScene("CoolRankOperationsVR"); }
            }
            // Its last argument is true outside Stage 2, or inside Stage 2 once the controller's
            // Game is set.
            if (_ui.Action(135, 729, 570, "BACK TO CURRENT SESSION", false, SceneManager.GetActiveScene().name != "Stage02AppealQueue" || FindFirstObjectByType<AppealQueueController>()?.Game != null)) Close();
            // A load error stays on screen until Close clears it.
            if (!string.IsNullOrEmpty(_loadError)) _ui.Label(135, 690, 1240, 34, _loadError, _ui.Small);
            _ui.Tooltip();
            GUI.matrix = original;
        }
    }
}
