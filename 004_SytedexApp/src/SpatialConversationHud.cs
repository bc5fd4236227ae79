/*
 * Draws the Stage 1 conversation panel on each IMGUI pass from state the controller pushes in, and
 * reports the learner's actions back only through its four events. A private mode picks what the
 * window, the bottom dock and the QA text carry. Waiting hides the dock. Floor swaps the dock for
 * ASK AGAIN and SUMMARIZE VIEW. Feedback and Completed add a note and a continue button. Each mode
 * change goes through SetMode, which clears the previous mode's extras before the caller fills its
 * own, and VisualQaVisibleText follows the same branches as OnGUI so a capture can check the text
 * drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// The NPC conversation panel of Stage 1, drawn with IMGUI: a conversation window (reply,
    /// paraphrase choices, feedback), the question input dock and the recent history. The
    /// controller decides what is shown; the panel only raises what the learner chose.
    /// </summary>
    public sealed class SpatialConversationHud : MonoBehaviour
    {
        /// <summary>
        /// The question field is named so that focus can be compared by name after drawing, and the
        /// same string must be used in SetNextControlName and in the focus check.
        /// </summary>
        private const string InputControl = "SytedexConversationInput";
        /// <summary>
        /// At most eight entries are shown, so with 12 entries RecentHistory yields indices 4 to
        /// 11.
        /// </summary>
        private const int HistoryLines = 8;

        /// <summary>
        /// Idle is only the starting value and no call sets it, so a panel made visible before any
        /// Show or Set call draws an empty window and the input dock.
        /// </summary>
        private enum Mode { Idle, Ready, Waiting, Floor, Feedback, Completed }

        private Camera _camera;
        private Transform _anchor;
        private Mode _mode;
        private bool _visible;
        private bool _windowVisible = true;
        private bool _inputDockVisible = true;
        private bool _historyOpen;
        private bool _voicePreview;
        private bool _editing;
        /// <summary>
        /// The panel keeps the caller's list reference rather than a copy, and reads it again on
        /// every pass.
        /// </summary>
        private IReadOnlyList<string> _history = Array.Empty<string>();
        private string _contextLabel = string.Empty;
        private string _speakerName = string.Empty;
        private string _message = string.Empty;
        private string _task = string.Empty;
        private string _comparison = string.Empty;
        private string _note = string.Empty;
        private string _buttonLabel = string.Empty;
        private string _prompt = string.Empty;
        private string _draft = string.Empty;

        /// <summary>
        /// Raised with the trimmed question and its input mode, "text" or "voice".
        /// </summary>
        public event Action<string, string> QuestionSubmitted;
        /// <summary>
        /// Carries "faithful" or "reductionist" from the Floor choice buttons, and "continue" from
        /// the Feedback or Completed button.
        /// </summary>
        public event Action<string> SummarySelected;
        public event Action HistoryOpened;
        /// <summary>
        /// Raised only after the panel has already switched itself to Ready.
        /// </summary>
        public event Action AskAgainRequested;

        /// <summary>True while the question field has keyboard focus, so typed keys are not shortcuts.</summary>
        public bool IsEditingText => _visible && _editing;
        public bool IsConversationWindowVisible => _windowVisible;
        public bool IsInputDockVisible => _inputDockVisible;
        public bool IsHistoryOpen => _historyOpen;
        public int HistoryCount => _history.Count;

        public void Initialize(Camera camera)
        {
            _camera = camera;
        }

        public void SetVisible(bool visible) => _visible = visible;
        public void SetConversationWindowVisible(bool visible) => _windowVisible = visible;
        public void SetInputDockVisible(bool visible) => _inputDockVisible = visible;
        public void SetVoicePreviewForPlaytest(bool preview) => _voicePreview = preview;

        public void SetHistoryOpen(bool open)
        {
            // Only a change from closed to open raises HistoryOpened, so repeated
            // SetHistoryOpen(true) calls report it once.
            bool opened = open && !_historyOpen;
            _historyOpen = open;
            if (opened) HistoryOpened?.Invoke();
        }

        /// <summary>Waits for a reply: the status line and the history so far.</summary>
        public void Show(string statusText, IReadOnlyList<string> history)
        {
            // Waiting hides the input dock, so the learner cannot send again until SetReady or a
            // reply mode follows.
            SetMode(Mode.Waiting, statusText, history);
            _visible = true;
        }

        /// <summary>The reply and the two paraphrases to choose from.</summary>
        public void ShowFloorPrompt(string agentName, string response, IReadOnlyList<string> history, string taskText, string comparisonText)
        {
            SetMode(Mode.Floor, response, history);
            // Overrides any label from SetSpeakerContext, and is set after SetMode because SetMode
            // clears task and comparison.
            _contextLabel = "PERSPECTIVE CHECK";
            _speakerName = agentName ?? string.Empty;
            _task = taskText ?? string.Empty;
            _comparison = comparisonText ?? string.Empty;
        }

        public void ShowFeedback(string message, bool accurate, IReadOnlyList<string> history, string buttonText, string continueLabel)
        {
            SetMode(Mode.Feedback, message, history);
            // For example, accurate with buttonText "Faithful summary" gives "VERIFIED  //
            // Faithful summary".
            _note = (accurate ? "VERIFIED  //  " : "NOT VERIFIED  //  ") + buttonText;
            _buttonLabel = continueLabel ?? string.Empty;
        }

        /// <summary>The learner's next question: the prompt and the prepared utterance in the dock.</summary>
        public void SetReady(string prompt, string preparedUtterance)
        {
            // Keeps the current history and clears the reply, so the window shows the prompt above
            // an empty message.
            SetMode(Mode.Ready, string.Empty, _history);
            _prompt = prompt ?? string.Empty;
            _draft = preparedUtterance ?? string.Empty;
        }

        public void SetSpeakerContext(string agentId, string agentName, Transform anchor, string contextLabel)
        {
            _speakerName = agentName ?? string.Empty;
            _anchor = anchor;
            _contextLabel = contextLabel ?? string.Empty;
        }

        public void ShowCompletedResponse(string response, string providerBadge, string continuation, string buttonLabel, IReadOnlyList<string> history)
        {
            SetMode(Mode.Completed, response, history);
            // The badge goes on the first line and the continuation on the second, and a null part
            // joins as empty text.
            _note = providerBadge + "\n" + continuation;
            _buttonLabel = buttonLabel ?? string.Empty;
        }

        /// <summary>The text the panel puts on screen now, in drawing order, for visual QA.</summary>
        public string VisualQaVisibleText
        {
            get
            {
                if (!_visible) return string.Empty;
                var lines = new List<string>();
                if (_windowVisible)
                {
                    lines.Add(Header());
                    if (_mode == Mode.Ready) lines.Add(_prompt);
                    lines.Add(_message);
                    if (_mode == Mode.Floor) { lines.Add(_task); lines.Add(_comparison); lines.Add("CHOOSE 1"); lines.Add("CHOOSE 2"); }
                    if (_mode == Mode.Feedback || _mode == Mode.Completed) { lines.Add(_note); lines.Add(_buttonLabel); }
                }
                if (_historyOpen) lines.Add(string.Join("\n", RecentHistory()));
                // The dock entries follow OnGUI's precedence: Floor actions win over the input
                // dock, and Waiting hides the dock.
                if (_mode == Mode.Floor) { lines.Add("ASK AGAIN"); lines.Add("SUMMARIZE VIEW"); }
                else if (_inputDockVisible && _mode != Mode.Waiting) { lines.Add(_voicePreview ? "VOICE INPUT" : _draft); lines.Add("SEND"); }
                // Drops empty slots such as an unset task or a blank button label, so only text
                // with content is listed.
                lines.RemoveAll(string.IsNullOrWhiteSpace);
                return string.Join("\n", lines);
            }
        }

        private void OnGUI()
        {
            if (!_visible)
            {
                _editing = false;
                return;
            }
            // The panel is right-aligned with a 24 px margin. On a 1920 px screen the width is 520
            // and x is 1376, while on a 400 px screen the width shrinks to 352 and x is 24.
            var width = Mathf.Min(520f, Screen.width - 48f);
            var x = Screen.width - width - 24f;
            DrawSpeakerTag();
            if (_windowVisible) DrawWindow(new Rect(x, 24f, width, 360f));
            // History sits 12 px below the 360 px window (24 + 360 + 12 = 396), in the same place
            // whether or not the window is shown.
            if (_historyOpen) DrawHistory(new Rect(x, 396f, width, 190f));
            var dock = new Rect(x, Screen.height - 76f, width, 52f);
            // Floor actions replace the dock even when the dock is hidden. Every branch that draws
            // no text field clears _editing, so typed keys act as shortcuts again.
            if (_mode == Mode.Floor) DrawFloorActions(dock);
            else if (_inputDockVisible && _mode != Mode.Waiting) DrawInputDock(dock);
            else _editing = false;
        }

        private void DrawWindow(Rect rect)
        {
            LocalizedGUI.Box(rect, string.Empty);
            // Layout runs down on inner.y (header, optional prompt, a 110 px message, then the
            // mode extras), while the buttons are pinned 46 px above the window's bottom edge.
            var inner = new Rect(rect.x + 14f, rect.y + 10f, rect.width - 28f, 26f);
            LocalizedGUI.Label(inner, Header());
            inner.y += 30f;
            if (_mode == Mode.Ready)
            {
                LocalizedGUI.Label(new Rect(inner.x, inner.y, inner.width, 26f), _prompt);
                inner.y += 30f;
            }
            LocalizedGUI.Label(new Rect(inner.x, inner.y, inner.width, 110f), _message);
            inner.y += 116f;
            switch (_mode)
            {
                case Mode.Floor:
                    LocalizedGUI.Label(new Rect(inner.x, inner.y, inner.width, 44f), _task);
                    LocalizedGUI.Label(new Rect(inner.x, inner.y + 46f, inner.width, 66f), _comparison);
                    // Option 1 is the faithful paraphrase and option 2 the reductionist one, as
                    // the controller's comparison text lists them.
                    var half = (inner.width - 8f) / 2f;
                    // In a 520 px window the inner width is 492, so each button is 242 px wide
                    // with an 8 px gap.
                    if (LocalizedGUI.Button(new Rect(inner.x, rect.yMax - 46f, half, 34f), "CHOOSE 1")) SummarySelected?.Invoke("faithful");
                    if (LocalizedGUI.Button(new Rect(inner.x + half + 8f, rect.yMax - 46f, half, 34f), "CHOOSE 2")) SummarySelected?.Invoke("reductionist");
                    break;
                case Mode.Feedback:
                case Mode.Completed:
                    LocalizedGUI.Label(new Rect(inner.x, inner.y, inner.width, 80f), _note);
                    // A blank label hides the continue button and leaves the note on its own.
                    if (!string.IsNullOrWhiteSpace(_buttonLabel) && LocalizedGUI.Button(new Rect(inner.x, rect.yMax - 46f, inner.width, 34f), _buttonLabel))
                        SummarySelected?.Invoke("continue");
                    break;
            }
        }

        private void DrawHistory(Rect rect)
        {
            LocalizedGUI.Box(rect, string.Empty);
            // History lines are what was said, so they are shown as written.
            GUI.Label(new Rect(rect.x + 14f, rect.y + 8f, rect.width - 28f, rect.height - 16f), string.Join("\n", RecentHistory()));
        }

        private void DrawFloorActions(Rect rect)
        {
            _editing = false;
            var half = (rect.width - 8f) / 2f;
            if (LocalizedGUI.Button(new Rect(rect.x, rect.y, half, rect.height), "ASK AGAIN"))
            {
                // The panel switches locally first, so the next pass already draws the input dock
                // with the earlier prompt and draft, whatever the handler does.
                SetMode(Mode.Ready, string.Empty, _history);
                AskAgainRequested?.Invoke();
            }
            // Only reopens a hidden conversation window, and raises no event.
            if (LocalizedGUI.Button(new Rect(rect.x + half + 8f, rect.y, half, rect.height), "SUMMARIZE VIEW")) _windowVisible = true;
        }

        private void DrawInputDock(Rect rect)
        {
            // 108 px leaves room for the 100 px SEND button and an 8 px gap.
            var fieldWidth = rect.width - 108f;
            if (_voicePreview)
            {
                LocalizedGUI.Box(new Rect(rect.x, rect.y, fieldWidth, rect.height), "VOICE INPUT");
            }
            else
            {
                // The Enter check runs before the field is drawn and so uses _editing from the
                // previous pass. Use() consumes the key event so no later control in this pass
                // handles it.
                var current = Event.current;
                // Enter in the field sends, like the SEND button.
                if (_editing && current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter))
                {
                    current.Use();
                    Submit();
                }
                GUI.SetNextControlName(InputControl);
                _draft = LocalizedGUI.TextField(new Rect(rect.x, rect.y, fieldWidth, rect.height), _draft, 300, GUI.skin.textField);
                // Focus is read right after the field, so a click elsewhere clears _editing on the
                // same pass.
                _editing = GUI.GetNameOfFocusedControl() == InputControl;
            }
            // SEND submits in both modes; in voice preview it sends the existing draft tagged
            // "voice".
            if (LocalizedGUI.Button(new Rect(rect.xMax - 100f, rect.y, 100f, rect.height), "SEND")) Submit();
        }

        private void DrawSpeakerTag()
        {
            if (_camera == null || _anchor == null || string.IsNullOrWhiteSpace(_speakerName)) return;
            var point = _camera.WorldToScreenPoint(_anchor.position + Vector3.up * 2.1f);
            // Behind the camera the projection mirrors, so nothing is drawn.
            if (point.z <= 0f) return;
            // Screen points count y from the bottom and GUI rects count from the top, so y is
            // flipped. The offsets centre the 180 by 28 box on the projected point, 2.1 units
            // above the anchor.
            LocalizedGUI.Box(new Rect(point.x - 90f, Screen.height - point.y - 14f, 180f, 28f), _speakerName.ToUpperInvariant());
        }

        private void Submit()
        {
            var text = _draft?.Trim() ?? string.Empty;
            // A draft that is only whitespace sends nothing and keeps focus.
            if (text.Length == 0) return;
            // Dropping focus ends editing so shortcuts work while the reply is awaited, and the
            // draft text itself stays in the field.
            GUI.FocusControl(null);
            _editing = false;
            QuestionSubmitted?.Invoke(text, _voicePreview ? "voice" : "text");
        }

        private void SetMode(Mode mode, string message, IReadOnlyList<string> history)
        {
            _mode = mode;
            _message = message ?? string.Empty;
            _history = history ?? Array.Empty<string>();
            // Clears the previous mode's extras, so callers that need them must set them after
            // this call.
            _task = _comparison = _note = _buttonLabel = string.Empty;
        }

        private string Header()
        {
            // With context "PERSPECTIVE CHECK" and speaker "Lee" the header reads "PERSPECTIVE
            // CHECK  //  LEE". With no speaker, only the context label shows, which may be empty.
            if (string.IsNullOrWhiteSpace(_speakerName)) return _contextLabel;
            return string.IsNullOrWhiteSpace(_contextLabel) ? _speakerName.ToUpperInvariant() : _contextLabel + "  //  " + _speakerName.ToUpperInvariant();
        }

        private IEnumerable<string> RecentHistory()
        {
            // Starts at Count - 8 clamped to 0, so a short history shows in full.
            for (int i = Math.Max(0, _history.Count - HistoryLines); i < _history.Count; i++) yield return _history[i];
        }
    }
}
