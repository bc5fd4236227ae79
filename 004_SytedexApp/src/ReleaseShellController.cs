using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sytedex.App
{
    /// <summary>
    /// The pause and release menu that Esc opens in both stages. Its labels are uGUI Text so the
    /// locale audit reads them; clicks are taken by invisible IMGUI buttons over the rows.
    /// Pausing sets Time.timeScale to 0, which the HUDs, the society and the player honour.
    /// </summary>
    public sealed class ReleaseShellController : MonoBehaviour
    {
        private static readonly string[] Items =
        {
            "RESUME SESSION", "RESTART", "HELP", "DATA", "ABOUT", "AUDIO", "GRAPHICS", "DISPLAY", "QUIT TO DESKTOP"
        };
        private const int AudioItem = 5;
        private const int GraphicsItem = 6;
        private const int DisplayItem = 7;

        private GameObject _canvasObject;
        private Text _pageText;
        private readonly Text[] _itemTexts = new Text[Items.Length];
        private Font _font;
        private float _previousScale = 1f;
        private bool _visualQaVisible;
        private DesktopThirdPersonController _player;
        private bool _playerWasInDialogue;

        public bool IsPaused { get; private set; }

        public static ReleaseShellController EnsureInstalled()
        {
            // One shell per scene; repeated calls reuse it.
            var existing = FindFirstObjectByType<ReleaseShellController>();
            if (existing != null) return existing;
            return new GameObject("Sytedex Release Shell").AddComponent<ReleaseShellController>();
        }

        private void Awake()
        {
            _font = SytedexHudTypography.CreateDynamicFont("NotoSansUI-Regular");
            _canvasObject = new GameObject("Release Shell Canvas", typeof(Canvas));
            _canvasObject.transform.SetParent(transform, false);
            var canvas = _canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the phase transition card (30000).
            canvas.sortingOrder = 31000;
            var veil = new GameObject("Release Shell Veil", typeof(RectTransform), typeof(Image));
            veil.transform.SetParent(_canvasObject.transform, false);
            var veilRect = veil.GetComponent<RectTransform>();
            veilRect.anchorMin = Vector2.zero;
            veilRect.anchorMax = Vector2.one;
            veilRect.offsetMin = veilRect.offsetMax = Vector2.zero;
            veil.GetComponent<Image>().color = new Color(0.018f, 0.055f, 0.072f, 0.9f);
            CreateText("Release Title", "SYTEDEX", new Rect(80f, 70f, 520f, 60f), 44, FontStyle.Bold);
            CreateText("Release Status", "SESSION PAUSED", new Rect(80f, 134f, 520f, 34f), 20, FontStyle.Normal);
            for (int i = 0; i < Items.Length; i++)
                _itemTexts[i] = CreateText("Release Item " + Items[i], Items[i], ItemRect(i), 20, FontStyle.Bold);
            _pageText = CreateText("Release Page", string.Empty, new Rect(480f, 200f, 720f, 420f), 18, FontStyle.Normal);
            UpdateSettingLabels();
            _canvasObject.SetActive(false);
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;
            // Esc belongs to the episode menu while it is open, and ends a conversation first.
            // The focus is read as it stood before this frame, since the player may already have
            // released it on the same key press.
            if (FindFirstObjectByType<EpisodeSelectionMenu>()?.Visible == true || _playerWasInDialogue) return;
            SetPaused(!IsPaused);
        }

        private void LateUpdate()
        {
            if (_player == null) _player = FindFirstObjectByType<DesktopThirdPersonController>();
            _playerWasInDialogue = _player != null && _player.IsDialogueFocused;
        }

        private void OnGUI()
        {
            if (!IsPaused) return;
            for (int i = 0; i < Items.Length; i++)
                if (GUI.Button(ItemRect(i), GUIContent.none, GUIStyle.none)) Choose(i);
        }

        private void OnDestroy()
        {
            // A shell destroyed while paused must not leave the next scene frozen.
            if (IsPaused) Time.timeScale = _previousScale;
            SytedexHudTypography.ReleaseRuntimeFont(_font);
        }

        public void SetPaused(bool paused)
        {
            if (paused == IsPaused) return;
            IsPaused = paused;
            var stage1 = FindFirstObjectByType<CoolRankVerticalSliceController>();
            if (paused)
            {
                _previousScale = Time.timeScale;
                Time.timeScale = 0f;
                ShowMainPage();
                stage1?.SetPresentationSuppressed(true);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Time.timeScale = _previousScale;
                stage1?.SetPresentationSuppressed(false);
                // As the episode menu does: the cursor stays free only while the Stage 1 HUD shows.
                var hud = stage1 != null && stage1.IsHudVisible;
                Cursor.lockState = hud ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = hud;
            }
            RefreshVisibility();
        }

        /// <summary>Shows the menu for a capture without pausing the session.</summary>
        public void SetVisualQaVisible(bool visible)
        {
            _visualQaVisible = visible;
            ShowMainPage();
            RefreshVisibility();
        }

        public void ShowMainPage() => SetPage(string.Empty);

        public void ShowControls() => SetPage(
            "HELP\nWASD  move  |  SHIFT  run  |  E  interact\nTAB  mission HUD  |  1 2 3  choices\n4 5 6 7  stakeholders  |  ESC  menu");

        public void ShowPrivacy() => SetPage(
            "DATA\nResearch telemetry and the reasoning trace are written on this computer, in the TelemetryOutput folder.\nCheckpoints are saved locally in the Saves folder.");

        public void ShowCredits() => SetPage(
            "ABOUT\nSYTEDEX\nMission 01  Cool-Rank  |  Mission 02  Appeal Queue\nAn ethics investigation simulation.");

        /// <summary>Writes the current sound, quality level and screen mode into the setting rows.</summary>
        public void UpdateSettingLabels()
        {
            var names = QualitySettings.names;
            int level = QualitySettings.GetQualityLevel();
            SetText(_itemTexts[AudioItem], AudioListener.volume > 0f ? "AUDIO  ON" : "AUDIO  OFF");
            SetText(_itemTexts[GraphicsItem], level >= 0 && level < names.Length ? "GRAPHICS  " + names[level].ToUpperInvariant() : "GRAPHICS");
            SetText(_itemTexts[DisplayItem], Screen.fullScreen ? "DISPLAY  FULL SCREEN" : "DISPLAY  WINDOWED");
        }

        private void Choose(int item)
        {
            switch (Items[item])
            {
                case "RESUME SESSION": SetPaused(false); break;
                case "RESTART":
                    SetPaused(false);
                    // The transition director shows the RESTARTING INCIDENT card, then reloads.
                    var transition = SytedexPhaseTransitionController.EnsureInstalled();
                    if (transition != null) transition.ReloadScenario();
                    else SceneManager.LoadScene(SceneManager.GetActiveScene().name);
                    break;
                case "HELP": ShowControls(); break;
                case "DATA": ShowPrivacy(); break;
                case "ABOUT": ShowCredits(); break;
                case "AUDIO":
                    // Sound is on or off for the whole game, through the global listener volume.
                    AudioListener.volume = AudioListener.volume > 0f ? 0f : 1f;
                    UpdateSettingLabels();
                    break;
                case "GRAPHICS":
                    // Cycles the quality levels in order and wraps to the first.
                    if (QualitySettings.names.Length > 0)
                        QualitySettings.SetQualityLevel((QualitySettings.GetQualityLevel() + 1) % QualitySettings.names.Length, true);
                    UpdateSettingLabels();
                    break;
                case "DISPLAY":
                    Screen.fullScreen = !Screen.fullScreen;
                    UpdateSettingLabels();
                    break;
                case "QUIT TO DESKTOP": Application.Quit(0); break;
            }
        }

        private void SetPage(string text) => SetText(_pageText, text);

        private void RefreshVisibility() => _canvasObject.SetActive(IsPaused || _visualQaVisible);

        private static Rect ItemRect(int index) => new Rect(80f, 200f + index * 44f, 360f, 38f);

        private void SetText(Text text, string value)
        {
            text.text = SytedexLanguage.T(value);
            text.font = SytedexLanguage.FontFor(text.text) ?? _font;
        }

        /// <summary>Places a label by a top-left screen rect, the same rect OnGUI hit-tests.</summary>
        private Text CreateText(string name, string value, Rect rect, int size, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(_canvasObject.transform, false);
            var rectTransform = go.GetComponent<RectTransform>();
            rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.pivot = new Vector2(0f, 1f);
            rectTransform.sizeDelta = new Vector2(rect.width, rect.height);
            rectTransform.anchoredPosition = new Vector2(rect.x, -rect.y);
            var text = go.GetComponent<Text>();
            SetText(text, value);
            text.fontSize = size;
            text.fontStyle = style;
            text.color = Color.white;
            text.alignment = TextAnchor.UpperLeft;
            text.raycastTarget = false;
            return text;
        }
    }
}
