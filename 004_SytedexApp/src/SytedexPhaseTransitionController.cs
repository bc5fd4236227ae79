/*
 * Watches the scenario's current phase each frame and, whenever it changes, plays a full-screen
 * overlay card naming the new phase and its objective. The card fades and slides in, holds, then
 * fades out, all on unscaled time. While it shows, the desktop controller is disabled and the
 * scenario's presentation is suppressed. Paired flags keep those two side effects balanced, and
 * every hide path releases both. A static hook installs one director after each load of either
 * listed scene. A visual-QA command-line flag stops automatic transitions so ShowVisualQaPhase and
 * HideVisualQaPhase can drive the card instead, and ReloadScenario plays a restart card before
 * reloading the active scene.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Sytedex.Scenario;

namespace Sytedex.App
{
    /// <summary>
    /// A negative execution order runs this Update before scripts left at the default order of
    /// zero.
    /// </summary>
    [DefaultExecutionOrder(-8500)]
    public sealed class SytedexPhaseTransitionController : MonoBehaviour
    {
        private const string ScenarioScene = "CoolRankOperationsVR";
        private const string Stage02Scene = "Stage02AppealQueue";
        private static readonly Color Ink = new(0.018f, 0.055f, 0.072f, 1f);
        private static readonly Color Surface = new(0.035f, 0.115f, 0.145f, 0.97f);
        private static readonly Color Accent = new(0.16f, 0.86f, 0.9f, 1f);
        private static readonly Color Warm = new(1f, 0.68f, 0.18f, 1f);

        private Canvas _canvas;
        private CanvasGroup _group;
        private RectTransform _card;
        private Text _stepText;
        private Text _titleText;
        private Text _objectiveText;
        private Text _traceText;
        private Image _progressFill;
        private Font _font;
        private CoolRankVerticalSliceController _scenario;
        private DesktopThirdPersonController _desktop;
        private ScenarioPhase _observedPhase;
        private bool _hasObservedPhase;
        private bool _desktopWasEnabled;
        private bool _inputLocked;
        private bool _presentationSuppressed;
        private bool _visualQaVisible;
        private bool _automaticTransitionsDisabled;
        private Coroutine _transitionRoutine;

        /// <summary>
        /// Near-zero alpha counts as hidden, so the last frames of a fade-out already report false.
        /// </summary>
        public bool IsTransitionVisible => _group != null && _group.alpha > 0.01f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallAfterSceneLoad()
        {
            // Covers the scene that is already loaded when the hook fires; the subscription below
            // covers later loads.
            EnsureInstalled();
            // The director is a scene object: each later load (menu start, restart) needs its own.
            SceneManager.sceneLoaded += (scene, mode) => EnsureInstalled();
        }

        public static SytedexPhaseTransitionController EnsureInstalled()
        {
            // Other scenes get no director, and callers receive null there.
            if (!IsScenarioScene(SceneManager.GetActiveScene().name))
                return null;
            // A director already in the scene is reused, so repeated sceneLoaded callbacks never
            // stack duplicates.
            var existing = FindFirstObjectByType<SytedexPhaseTransitionController>();
            if (existing != null)
                return existing;

            var go = new GameObject("Sytedex Phase Transition Director");
            return go.AddComponent<SytedexPhaseTransitionController>();
        }

        private void Awake()
        {
            // Read once. With the flag set, Update never starts a transition on its own.
            _automaticTransitionsDisabled = HasCommandLineArgument("-sytedex-visual-qa");
            _font = SytedexHudTypography.CreateDynamicFont("NotoSansUI-Regular");
            SytedexHudTypography.Prewarm(_font, 14, 16, 18, 22, 34);
            BuildInterface();
            // Starts hidden; this also deactivates the canvas object, because the CanvasGroup sits
            // on it.
            SetImmediateVisible(false);
        }

        private void OnDestroy()
        {
            // A scene reload destroys the director mid-card, so this re-enables the desktop
            // controller that PlaySceneReload disabled.
            UnlockDesktopInput();
            SytedexHudTypography.ReleaseRuntimeFont(_font);
        }

        private void Update()
        {
            // Automatic transitions run only in the first listed scene; the Stage02 scene still
            // gets a director but never reaches the phase check.
            if (_visualQaVisible || _automaticTransitionsDisabled ||
                SceneManager.GetActiveScene().name == Stage02Scene)
                return;
            // While the episode menu is open the phase is not recorded, so a change made behind
            // the menu plays once the menu closes.
            if (FindFirstObjectByType<EpisodeSelectionMenu>()?.Visible == true)
                return;
            _scenario ??= FindFirstObjectByType<CoolRankVerticalSliceController>();
            if (_scenario == null)
                return;

            var phase = _scenario.CurrentPhase;
            // Before any phase is observed the check passes, so the first phase seen after load
            // also plays a card, for example Initializing at scene start.
            if (_hasObservedPhase && phase == _observedPhase)
                return;

            _observedPhase = phase;
            _hasObservedPhase = true;
            BeginTransition(phase);
        }

        /// <summary>
        /// Shows the card at its rest position without animation and without locking input. It
        /// stops any running transition, which may leave input locked until HideVisualQaPhase runs.
        /// </summary>
        public void ShowVisualQaPhase(ScenarioPhase phase)
        {
            _visualQaVisible = true;
            if (_transitionRoutine != null)
                StopCoroutine(_transitionRoutine);
            SuppressGameplayPresentation();
            Populate(phase);
            _card.anchoredPosition = new Vector2(0, 12);
            SetImmediateVisible(true);
        }

        public void HideVisualQaPhase()
        {
            _visualQaVisible = false;
            SetImmediateVisible(false);
            RestoreGameplayPresentation();
        }

        public void ReloadScenario()
        {
            _visualQaVisible = false;
            if (_transitionRoutine != null)
                StopCoroutine(_transitionRoutine);
            // Any running transition is stopped first, so two cards never animate the shared UI at
            // once.
            _transitionRoutine = StartCoroutine(PlaySceneReload());
        }

        private void BeginTransition(ScenarioPhase phase)
        {
            // Stopping a transition mid-flight skips its unlock. The new routine's lock call is
            // then a no-op because _inputLocked is still set, and its own end releases the lock,
            // so the pair stays balanced.
            if (_transitionRoutine != null)
                StopCoroutine(_transitionRoutine);
            _transitionRoutine = StartCoroutine(PlayTransition(phase));
        }

        private IEnumerator PlayTransition(ScenarioPhase phase)
        {
            Populate(phase);
            SuppressGameplayPresentation();
            LockDesktopInput();
            _group.gameObject.SetActive(true);
            _group.blocksRaycasts = true;
            _group.interactable = false;
            // The card starts 86 units right of its rest x of 0 and slides left into place.
            _card.anchoredPosition = new Vector2(86, 12);

            // With reduced motion the card takes 0.06 + 0.42 + 0.1 = 0.58 s in total; otherwise it
            // takes 0.18 + 0.78 + 0.28 = 1.24 s.
            var reducedMotion = PlayerPrefs.GetInt(
                "sytedex.accessibility.reduced-motion", 0) == 1;
            var enter = reducedMotion ? 0.06f : 0.18f;
            var hold = reducedMotion ? 0.42f : 0.78f;
            var exit = reducedMotion ? 0.1f : 0.28f;
            var elapsed = 0f;
            while (elapsed < enter)
            {
                // Unscaled time keeps the card moving even when Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                // Eased entry: halfway through, at 0.09 of 0.18 s, t is 0.5 and the eased value is
                // 0.875, so most of the fade happens early.
                var t = EaseOutCubic(Mathf.Clamp01(elapsed / enter));
                _group.alpha = t;
                _card.anchoredPosition = Vector2.Lerp(
                    new Vector2(86, 12), new Vector2(0, 12), t);
                yield return null;
            }
            // Pins the exact end state before the hold, whatever the last frame's step was.
            _group.alpha = 1f;
            _card.anchoredPosition = new Vector2(0, 12);

            elapsed = 0f;
            while (elapsed < hold)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            elapsed = 0f;
            // The exit is linear, not eased, and drifts the card 36 units left of rest while it
            // fades.
            while (elapsed < exit)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / exit);
                _group.alpha = 1f - t;
                _card.anchoredPosition = Vector2.Lerp(
                    new Vector2(0, 12), new Vector2(-36, 12), t);
                yield return null;
            }

            // Hiding already unlocks input and restores the presentation, so the next two calls
            // find their flags cleared and return.
            SetImmediateVisible(false);
            UnlockDesktopInput();
            RestoreGameplayPresentation();
            // Cleared so later callers do not stop a coroutine that has already finished.
            _transitionRoutine = null;
        }

        /// <summary>
        /// Never finishes on its own. The single-mode load below destroys this director, and
        /// OnDestroy then releases the input lock.
        /// </summary>
        private IEnumerator PlaySceneReload()
        {
            SuppressGameplayPresentation();
            LockDesktopInput();
            _stepText.text = "SESSION CONTROL";
            _titleText.text = "RESTARTING INCIDENT";
            _objectiveText.text =
                "Restoring the scenario, social agents, and reasoning trace baseline.";
            _traceText.text = "LOCAL SESSION DATA REMAINS ON THIS DEVICE";
            // An anchorMax x of 1 fills the whole progress track.
            _progressFill.rectTransform.anchorMax = new Vector2(1f, 1f);
            _group.gameObject.SetActive(true);
            _group.blocksRaycasts = true;
            _card.anchoredPosition = new Vector2(62, 12);
            _group.alpha = 0f;

            var elapsed = 0f;
            while (elapsed < 0.24f)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = EaseOutCubic(Mathf.Clamp01(elapsed / 0.24f));
                _group.alpha = t;
                _card.anchoredPosition = Vector2.Lerp(
                    new Vector2(62, 12), new Vector2(0, 12), t);
                yield return null;
            }
            _group.alpha = 1f;
            // A real-time wait holds the fully shown card for 0.28 s even if the game is paused.
            yield return new WaitForSecondsRealtime(0.28f);
            // Time.timeScale is global and survives scene loads, so a paused session would
            // otherwise restart frozen.
            Time.timeScale = 1f;
            SceneManager.LoadScene(
                SceneManager.GetActiveScene().name,
                LoadSceneMode.Single);
        }

        private void Populate(ScenarioPhase phase)
        {
            var presentation = PresentationFor(phase);
            _stepText.text = presentation.Step;
            _titleText.text = presentation.Title;
            _objectiveText.text = presentation.Objective;
            _traceText.text = presentation.Trace;
            // Progress is the fill's anchorMax x as a fraction of the track width. With zero
            // offsets, 0.5 fills the left half.
            _progressFill.rectTransform.anchorMax = new Vector2(presentation.Progress, 1f);
        }

        private void LockDesktopInput()
        {
            // Under the visual-QA flag the desktop controller is never disabled.
            if (HasCommandLineArgument("-sytedex-visual-qa"))
                return;
            _desktop ??= FindFirstObjectByType<DesktopThirdPersonController>();
            // The _inputLocked guard stops a second lock from overwriting _desktopWasEnabled with
            // false, which this method itself would have caused.
            if (_desktop == null || _inputLocked)
                return;
            // The prior state is remembered, so unlocking restores it instead of forcing the
            // controller on; a controller that was already disabled stays disabled.
            _desktopWasEnabled = _desktop.enabled;
            if (_desktopWasEnabled)
                _desktop.enabled = false;
            _inputLocked = true;
        }

        private void UnlockDesktopInput()
        {
            if (!_inputLocked)
                return;
            if (_desktop != null)
                _desktop.enabled = _desktopWasEnabled;
            _inputLocked = false;
        }

        private void SuppressGameplayPresentation()
        {
            _scenario ??= FindFirstObjectByType<CoolRankVerticalSliceController>();
            // Same single-entry guard as the input lock, so suppression is requested from the
            // scenario at most once until it is restored.
            if (_scenario == null || _presentationSuppressed)
                return;
            _scenario.SetPresentationSuppressed(true);
            _presentationSuppressed = true;
        }

        private void RestoreGameplayPresentation()
        {
            if (!_presentationSuppressed)
                return;
            if (_scenario != null)
                _scenario.SetPresentationSuppressed(false);
            _presentationSuppressed = false;
        }

        private void BuildInterface()
        {
            var canvasObject = new GameObject("Phase Transition Canvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster),
                typeof(CanvasGroup));
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            _canvas.sortingOrder = 30000;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            // With a 1600×900 reference and a match of 0.5, the layout scales from a blend of
            // width and height, so all positions below are reference units.
            scaler.matchWidthOrHeight = 0.5f;
            _group = canvasObject.GetComponent<CanvasGroup>();

            var veil = CreateImage("World Veil", canvasObject.transform,
                new Color(Ink.r, Ink.g, Ink.b, 0.62f));
            // The veil stretches across the whole screen and dims the world behind the band.
            Stretch(veil.rectTransform);

            var band = CreateImage(
                "Transition Band", canvasObject.transform,
                new Color(0.018f, 0.065f, 0.082f, 0.96f));
            band.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            band.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            band.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // A full-width band 306 units tall, centred 12 units above the screen middle;
            // everything else sits inside it.
            band.rectTransform.sizeDelta = new Vector2(0, 306);
            band.rectTransform.anchoredPosition = new Vector2(0, 12);
            var content = band.transform;

            _card = CreateImage("Mission State Card", content,
                Surface, new Vector2(1050, 222), new Vector2(-120, 0)).rectTransform;
            var cardOutline = _card.gameObject.AddComponent<Outline>();
            cardOutline.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.45f);
            cardOutline.effectDistance = new Vector2(2, -2);
            CreateImage("State Accent", _card, Accent, new Vector2(7, 186),
                new Vector2(-507, 0));
            // Each text box is 930 wide at x 12, spanning -453 to 477 inside the card, stacked
            // from y 75 down to y -69.
            _stepText = CreateText("", _card, 16, FontStyle.Bold, Accent,
                TextAnchor.MiddleLeft, new Vector2(930, 28), new Vector2(12, 75));
            _titleText = CreateText("", _card, 34, FontStyle.Bold, Color.white,
                TextAnchor.MiddleLeft, new Vector2(930, 52), new Vector2(12, 31));
            _objectiveText = CreateText("", _card, 19, FontStyle.Normal,
                new Color(0.8f, 0.9f, 0.93f), TextAnchor.MiddleLeft,
                new Vector2(930, 54), new Vector2(12, -22));
            _traceText = CreateText("", _card, 15, FontStyle.Bold, Warm,
                TextAnchor.MiddleLeft, new Vector2(930, 26), new Vector2(12, -69));

            var progressTrack = CreateImage(
                "Phase Progress Track", content,
                new Color(0.18f, 0.31f, 0.34f, 0.82f),
                new Vector2(1050, 4), new Vector2(-120, -129));
            _progressFill = CreateImage(
                "Phase Progress Fill", progressTrack.transform, Accent);
            _progressFill.rectTransform.anchorMin = Vector2.zero;
            // The fill is anchored to the track's left edge with zero offsets, so anchorMax x
            // alone sets its width; it starts empty.
            _progressFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            _progressFill.rectTransform.pivot = new Vector2(0f, 0.5f);
            _progressFill.rectTransform.offsetMin = Vector2.zero;
            _progressFill.rectTransform.offsetMax = Vector2.zero;

            CreateText(
                CoolRankVerticalSliceController.IsStage02Scene
                    ? "SYTEDEX  /  APPEAL QUEUE INCIDENT 02"
                    : "SYTEDEX  /  COOL-RANK INCIDENT 01",
                content, 14, FontStyle.Bold, new Color(0.56f, 0.72f, 0.76f),
                TextAnchor.MiddleRight, new Vector2(360, 26), new Vector2(570, -129));
        }

        /// <summary>
        /// Exact, case-sensitive match on the scene name.
        /// </summary>
        private static bool IsScenarioScene(string sceneName)
            => string.Equals(sceneName, ScenarioScene, StringComparison.Ordinal)
               || string.Equals(sceneName, Stage02Scene, StringComparison.Ordinal);

        private void SetImmediateVisible(bool visible)
        {
            // Guards calls made before the interface exists.
            if (_group == null)
                return;
            _group.alpha = visible ? 1f : 0f;
            _group.blocksRaycasts = visible;
            _group.gameObject.SetActive(visible);
            // Every hide path releases input and presentation here, so callers cannot leave
            // gameplay locked behind a hidden card.
            if (!visible)
            {
                UnlockDesktopInput();
                RestoreGameplayPresentation();
            }
        }

        private Text CreateText(
            string value,
            Transform parent,
            int size,
            FontStyle style,
            Color color,
            TextAnchor alignment,
            Vector2 dimensions,
            Vector2 position)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            SetRect(go.GetComponent<RectTransform>(), dimensions, position);
            var text = go.GetComponent<Text>();
            // The font is picked once here from the initial translated value; later text
            // assignments keep that font.
            text.text = SytedexLanguage.T(value);
            text.font = SytedexLanguage.FontFor(text.text) ?? _font;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = alignment;
            // Long lines wrap, and text past the box height is cut off rather than spilling out.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // None of the overlay graphics is a raycast target.
            text.raycastTarget = false;
            return text;
        }

        private static Image CreateImage(string name, Transform parent, Color color,
            Vector2? dimensions = null, Vector2? position = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            // Without dimensions the rect keeps its defaults, so callers such as the veil and the
            // progress fill lay it out themselves; the position defaults to the centre.
            if (dimensions.HasValue)
                SetRect(image.rectTransform, dimensions.Value, position ?? Vector2.zero);
            return image;
        }

        private static void SetRect(RectTransform rect, Vector2 dimensions,
            Vector2 position)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = dimensions;
            rect.anchoredPosition = position;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// 1 − (1 − v)³ maps 0→0 and 1→1, rising fast and settling slowly; for example, 0.5 maps to
        /// 0.875.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            return 1f - Mathf.Pow(1f - value, 3f);
        }

        private static bool HasCommandLineArgument(string argument)
        {
            // Scans every argument, including the executable path, and returns on the first match.
            foreach (var value in Environment.GetCommandLineArgs())
            {
                // Match ignores case, so "-Sytedex-Visual-QA" also counts.
                if (string.Equals(value, argument, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One card's texts plus a progress fraction from 0 to 1 that sets the fill width.
        /// </summary>
        private readonly struct PhasePresentation
        {
            public PhasePresentation(
                string step,
                string title,
                string objective,
                string trace,
                float progress)
            {
                Step = step;
                Title = title;
                Objective = objective;
                Trace = trace;
                Progress = progress;
            }

            public string Step { get; }
            public string Title { get; }
            public string Objective { get; }
            public string Trace { get; }
            public float Progress { get; }
        }

        private static PhasePresentation PresentationFor(ScenarioPhase phase)
        {
            // Progress is a fraction of six steps: 1/6 per step, with Consequence and Redress set
            // between step five and the full bar. Initializing and Briefing share step one,
            // Briefing and RecommendationReview share one card, and any unlisted phase shows its
            // own name upper-cased over a half-filled bar.
            return phase switch
            {
                ScenarioPhase.Initializing => new PhasePresentation(
                    "ORIENTATION  /  STEP 01 OF 06",
                    "DECLARE YOUR ETHICAL FLOOR",
                    "Choose the value you will not trade away before seeing the model recommendation.",
                    "REASONING TRACE  /  BASELINE COMMITMENT", 0.16666667f),
                ScenarioPhase.Briefing or ScenarioPhase.RecommendationReview => new PhasePresentation(
                    "BRIEFING  /  STEP 01 OF 06",
                    "ASSESS THE INCIDENT",
                    "Review the mission terminal and consult the Operations Director.",
                    "REASONING TRACE  /  CONTEXT OPENED", 0.16666667f),
                ScenarioPhase.InitialCommitment => new PhasePresentation(
                    "JUDGMENT  /  STEP 02 OF 06",
                    "FRAME THE PROBLEM FIRST",
                    "Define the decision, stakeholders, unknowns, and central value conflict.",
                    "REASONING TRACE  /  INITIAL POSITION", 0.33333334f),
                ScenarioPhase.Investigation => new PhasePresentation(
                    "EVIDENCE  /  STEP 03 OF 06",
                    "INVESTIGATE THE SYSTEM",
                    "Collect evidence, inspect model transparency, and run counterexamples.",
                    "REASONING TRACE  /  EVIDENCE WINDOW OPEN", 0.5f),
                ScenarioPhase.PerspectiveCheck => new PhasePresentation(
                    "PERSPECTIVES  /  STEP 04 OF 06",
                    "LISTEN, PARAPHRASE, VERIFY",
                    "Consult opposing stakeholders and submit a faithful account of each view.",
                    "REASONING TRACE  /  SOCIAL INFLUENCE ACTIVE", 0.6666667f),
                ScenarioPhase.Intervention => new PhasePresentation(
                    "ACTION  /  STEP 05 OF 06",
                    "BUILD A DEFENSIBLE RESPONSE",
                    "Connect claim, evidence, warrant, counterargument, and uncertainty.",
                    "REASONING TRACE  /  SOLUTION WORKBENCH", 0.8333333f),
                ScenarioPhase.Consequence => new PhasePresentation(
                    "CONSEQUENCES  /  STEP 05 OF 06",
                    "TEST WHAT YOUR PLAN CAUSES",
                    "Review immediate, delayed, and counterfactual outcomes before revising.",
                    "REASONING TRACE  /  REVISION CHECKPOINT", 0.9166667f),
                ScenarioPhase.Redress => new PhasePresentation(
                    "ACCOUNTABILITY  /  STEP 06 OF 06",
                    "ASSIGN OWNER, APPEAL, AND DEADLINE",
                    "Make redress operational and test whether the appeal route works.",
                    "REASONING TRACE  /  ACCOUNTABILITY LINK", 0.9583333f),
                ScenarioPhase.Debrief => new PhasePresentation(
                    "DEBRIEF  /  STEP 06 OF 06",
                    "EXPLAIN WHAT CHANGED YOUR MIND",
                    "Compare your initial and final judgment, including uncertainty that remains.",
                    "REASONING TRACE  /  REFLECTION READY", 1f),
                _ => new PhasePresentation(
                    "MISSION UPDATE",
                    phase.ToString().ToUpperInvariant(),
                    "Review the current objective and continue.",
                    "REASONING TRACE UPDATED", 0.5f)
            };
        }
    }
}
