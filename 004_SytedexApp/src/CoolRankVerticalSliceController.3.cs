/*
 * Draws the controller's immediate-mode HUD: forms, input composers, a left icon rail, pop-up
 * cards and the debrief summary. Because every method calls Unity GUI functions, they only work
 * while an OnGUI pass is running, and they run again on each GUI event. Layout is stacked by hand.
 * Methods that take `ref float y` draw at y and then move it down past what they drew, so the
 * caller can chain them. User input goes into draft string fields and selection fields, and Submit
 * methods defined elsewhere are called on button clicks. Several composers recompute
 * `_isEditingUtterance` from the name of the focused control, so the flag tracks whichever named
 * text control drew last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Telemetry;
using UnityEngine;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        private void DrawSolutionRevisionFields(float x, ref float y, float width, float scale)
        {
            // The prompt box grows to fit the wrapped question, using the text width minus 24
            // scaled units of inset plus 12 units of padding, and never gets shorter than 54
            // scaled units.
            float fieldHeight = Mathf.Max(54f * scale, _hudBodyStyle.CalcHeight(new GUIContent("After reviewing all three effects, what happens to your plan?"), width - 24f * scale) + 12f * scale);
            Rect questionRect = new Rect(x, y, width, fieldHeight);
            DrawHudSurface(questionRect, _hudTextHighlight);
            LocalizedGUI.Label(Inset(questionRect, 12f * scale, 5f * scale), "After reviewing all three effects, what happens to your plan?", _hudBodyStyle);
            // Moves the caller's cursor past the prompt plus a 10-unit gap, so the disposition
            // buttons start below it.
            y += fieldHeight + 10f * scale;

            float gap = 7f * scale;
            // Four buttons share the row with three gaps between them. For example, a width of 400
            // at scale 1 gives (400 - 21) / 4 = 94.75 per button.
            float buttonWidth = (width - gap * 3f) / 4f;
            // The order of this array fixes the left-to-right order of the buttons.
            SolutionDisposition[] dispositions = {
                SolutionDisposition.Retain,
                SolutionDisposition.Revise,
                SolutionDisposition.Replace,
                SolutionDisposition.Defer
            };
            for (int i = 0; i < dispositions.Length; i++)
            {
                // Only the button that matches the current `_selectedDisposition` gets the
                // selected style. The other three use the submit style.
                GUIStyle style = dispositions[i] == _selectedDisposition ? _hudSelectedStyle : _hudSubmitStyle;
                // Each label is the enum name in upper case. A click only changes the selection
                // and submits nothing.
                if (LocalizedGUI.Button(new Rect(x + i * (buttonWidth + gap), y, buttonWidth, 38f * scale), dispositions[i].ToString().ToUpperInvariant(), style)) _selectedDisposition = dispositions[i];
            }
            // The buttons are 38 units tall, so advancing by 52 leaves a 14-unit gap before the
            // label.
            y += 52f * scale;

            // The pill label repeats the current selection, and its returned height moves y down
            // to the rationale area.
            y += DrawHighlightedFieldLabel("SELECTED  //  " + _selectedDisposition.ToString().ToUpperInvariant(), x, y, width, scale);
            // The rationale draft is passed in and read back on every pass, with a length argument
            // of 500.
            _revisionRationaleDraft = LocalizedGUI.TextArea(new Rect(x, y, width, 96f * scale), _revisionRationaleDraft, 500, _hudInputStyle);
            y += 112f * scale;
            // Saving hands off to `SubmitSolutionRevision`, which can read `_selectedDisposition`
            // and `_revisionRationaleDraft` as they stand after this pass.
            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "SAVE CONSEQUENCE RESPONSE", ActionIconUv(0, 2), _hudPrimaryStyle, scale)) SubmitSolutionRevision();
        }

        /// <summary>
        /// Draws a pill label and a 58-unit text area under it, then moves y past both plus a
        /// 10-unit gap. A null value comes back as an empty string, not null.
        /// </summary>
        private void DrawLabeledTextArea(string label, ref string value, float x, ref float y, float width, float scale)
        {
            y += DrawHighlightedFieldLabel(label, x, y, width, scale);
            value = LocalizedGUI.TextArea(new Rect(x, y, width, 58f * scale), value ?? string.Empty, 420, _hudInputStyle);
            y += 68f * scale;
        }

        /// <summary>
        /// Works like `DrawLabeledTextArea`, but uses a shorter 46-unit box and a length argument
        /// of 280, and also draws through `LocalizedGUI.TextArea`.
        /// </summary>
        private void DrawLabeledTextField(string label, ref string value, float x, ref float y, float width, float scale)
        {
            y += DrawHighlightedFieldLabel(label, x, y, width, scale);
            value = LocalizedGUI.TextArea(new Rect(x, y, width, 46f * scale), value ?? string.Empty, 280, _hudInputStyle);
            y += 56f * scale;
        }

        /// <summary>
        /// Draws a highlighted label pill at (x, y) and returns the vertical space it takes, so
        /// callers can add the result to their cursor.
        /// </summary>
        private float DrawHighlightedFieldLabel(string label, float x, float y, float width, float scale)
        {
            float pillX = 10f * scale;
            float textWidth = _hudProgressStyle.CalcSize(new GUIContent(label)).x;
            // The pill is the text width plus 36 units, at least 144 units and at most the
            // available width. At scale 1, a 100-unit label gives max(144, 136) = 144.
            float pillWidth = Mathf.Min(width, Mathf.Max(144f * scale, textWidth + 36f * scale));
            // The wrap width removes the 10-unit horizontal inset on both sides and 6 more units.
            // A 144-unit pill wraps text at 144 - 20 - 6 = 118.
            float innerWidth = pillWidth - pillX * 2f - 6f * scale;
            // A long label that wraps inside a narrow pill makes the pill taller. It is never
            // shorter than 24 units.
            float height = Mathf.Max(24f * scale, _hudProgressStyle.CalcHeight(new GUIContent(label), innerWidth) + 6f * scale);
            // The surface is drawn 2 units shorter than the height returned, which leaves a small
            // gap before the next element.
            Rect pill = new Rect(x, y, pillWidth, height - 2f * scale);
            DrawHudSurface(pill, _hudTextHighlight);
            LocalizedGUI.Label(Inset(pill, pillX, 2f * scale), label, _hudProgressStyle);
            return height;
        }

        /// <summary>
        /// Shows five fixed tab names and lights each one whose bracketed name appears anywhere in
        /// the route string.
        /// </summary>
        private void DrawMissionRouteTabs(Rect rect, string route, float scale)
        {
            // Spaces are removed first, so a route written as "[ JUDGE ]" still matches "[JUDGE]".
            // A null route lights no tab.
            string normalized = (route ?? string.Empty).Replace(" ", string.Empty);
            string[] tabs = { "BRIEF", "JUDGE", "EVIDENCE", "VOICES", "ACTION" };
            // The tabs split the rect evenly after the four 4-unit gaps are removed.
            float gap = 4f * scale; float width = (rect.width - gap * (tabs.Length - 1)) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                // The match ignores case and is a substring test, so several tabs can be active at
                // once, or none.
                bool active = normalized.IndexOf("[" + tabs[i] + "]", StringComparison.OrdinalIgnoreCase) >= 0;
                LocalizedGUI.Label(new Rect(rect.x + i * (width + gap), rect.y, width, rect.height), tabs[i], active ? _hudActiveTabStyle : _hudInactiveTabStyle);
            }
        }

        private void DrawFeatureRail(float scale)
        {
            // Without the feature atlas, nothing in the rail is drawn, including the tooltip.
            if (_featureIconAtlas == null) return;
            // `&&` binds tighter than `||`, so the flag is true during Investigation, or during
            // Briefing only while the briefing conversation is active.
            bool inIdeaSearch = CurrentPhase == ScenarioPhase.Investigation || CurrentPhase == ScenarioPhase.Briefing && _briefingConversationActive;
            float size = 56f * scale; float gap = 9f * scale; float left = 8f * scale;
            // The four-button stack is centred vertically but never starts above 170 scaled units.
            // At scale 1 and a screen height of 1080, the stack is 4*56 + 3*9 = 251, so top =
            // (1080 - 251) / 2 = 414.5.
            float top = Mathf.Max(170f * scale, (Screen.height - (size * 4f + gap * 3f)) * 0.5f);
            // The mission button is always enabled. When the HUD is hidden, a click shows the HUD
            // and opens the window instead of toggling it, so the first click always reveals
            // something.
            DrawFeatureButton(new Rect(left, top, size, size), new Rect(0f, 0.5f, 0.5f, 0.5f), "Mission window", _hudVisible && _missionWindowVisible, true, () =>
            {
                if (!_hudVisible)
                {
                    SetHudVisible(true);
                    _missionWindowVisible = true;
                    return;
                }
                _missionWindowVisible = !_missionWindowVisible;
            }, scale);
            top += size + gap;
            // This button and the two below it are enabled only while `inIdeaSearch` holds. They
            // show as active only when `_spatialConversation` exists and the matching panel is
            // open.
            DrawFeatureButton(new Rect(left, top, size, size), new Rect(0.5f, 0.5f, 0.5f, 0.5f), "Dialogue windows", inIdeaSearch && _spatialConversation != null && _spatialConversation.IsConversationWindowVisible, inIdeaSearch, () =>
            {
                // Each conversation callback does nothing when there is no spatial conversation,
                // even though the button can still be clicked.
                if (_spatialConversation == null) return;
                if (!_hudVisible)
                {
                    SetHudVisible(true);
                    _spatialConversation.SetConversationWindowVisible(true);
                    return;
                }
                _spatialConversation.SetConversationWindowVisible(!_spatialConversation.IsConversationWindowVisible);
            }, scale);
            top += size + gap;
            // The four UV rects pick the quadrants of a 2x2 atlas, using Unity's texture
            // coordinates, whose origin is at the bottom left.
            DrawFeatureButton(new Rect(left, top, size, size), new Rect(0f, 0f, 0.5f, 0.5f), "Typing and voice input", inIdeaSearch && _spatialConversation != null && _spatialConversation.IsInputDockVisible, inIdeaSearch, () =>
            {
                if (_spatialConversation == null) return;
                if (!_hudVisible)
                {
                    SetHudVisible(true);
                    _spatialConversation.SetInputDockVisible(true);
                    return;
                }
                _spatialConversation.SetInputDockVisible(!_spatialConversation.IsInputDockVisible);
            }, scale);
            top += size + gap;
            DrawFeatureButton(new Rect(left, top, size, size), new Rect(0.5f, 0f, 0.5f, 0.5f), "Conversation history", inIdeaSearch && _spatialConversation != null && _spatialConversation.IsHistoryOpen, inIdeaSearch, () =>
            {
                if (_spatialConversation == null) return;
                if (!_hudVisible)
                {
                    SetHudVisible(true);
                    _spatialConversation.SetHistoryOpen(true);
                    return;
                }
                _spatialConversation.SetHistoryOpen(!_spatialConversation.IsHistoryOpen);
            }, scale);
            // `GUI.tooltip` holds the tooltip of the control under the mouse from the hit buttons
            // drawn above, so the label appears only while hovering one of them.
            if (!string.IsNullOrWhiteSpace(GUI.tooltip))
            {
                // The label sits just right of the rail and is centred on the mouse's y position:
                // it starts 18 units above the mouse and is 36 units tall.
                Rect labelRect = new Rect(left + size + 8f * scale, Event.current.mousePosition.y - 18f * scale, 210f * scale, 36f * scale);
                DrawHudSurface(labelRect, _hudPanel);
                LocalizedGUI.Label(labelRect, GUI.tooltip.ToUpperInvariant(), _hudHintStyle);
            }
        }

        /// <summary>
        /// Draws a tinted atlas icon, an orange marker when active, and then an invisible button
        /// over it that carries the tooltip and handles the click.
        /// </summary>
        private void DrawFeatureButton(Rect rect, Rect atlasUv, string tooltip, bool active, bool enabled, Action onClick, float scale)
        {
            Color previous = GUI.color;
            // Alpha marks the state: 1 when active, 0.62 when enabled but inactive, and 0.28 when
            // disabled.
            GUI.color = new Color(1f, 1f, 1f, enabled ? (active ? 1f : 0.62f) : 0.28f);
            GUI.DrawTextureWithTexCoords(rect, _featureIconAtlas, atlasUv, true);
            // Restores the previous tint so later controls are not faded.
            GUI.color = previous;
            // The marker bar straddles the icon's left edge and is 11 units shorter than the icon
            // at the top and at the bottom.
            if (active) DrawSolidRect(new Rect(rect.x - 2f * scale, rect.y + 11f * scale, 4f * scale, rect.height - 22f * scale), new Color(1f, 0.66f, 0.16f, 0.94f));
            bool oldEnabled = GUI.enabled;
            // With `GUI.enabled` false, the hit button does not report clicks, so disabled buttons
            // never run `onClick`. The old value is restored afterwards.
            GUI.enabled = enabled;
            // The button's text is empty, so `_railHitStyle` decides what the hit area looks like,
            // and the tooltip text feeds the hover label in `DrawFeatureRail`.
            if (LocalizedGUI.Button(rect, new GUIContent(string.Empty, tooltip), _railHitStyle)) onClick?.Invoke();
            GUI.enabled = oldEnabled;
        }

        private bool DrawIconButton(Rect rect, string label, Rect atlasUv, GUIStyle style, float scale)
        {
            // If `SytedexControlIcons.TryCompact` gives a shorter label, it is shown instead. The
            // full label is kept as the button's tooltip either way.
            bool compact = SytedexControlIcons.TryCompact(label, out string compactLabel, out SytedexControlIcon _);
            bool clicked = LocalizedGUI.Button(rect, new GUIContent(compact ? compactLabel : label, label), style);
            // The button is drawn first, so the icon lands on top of it. When the atlas is
            // missing, the button still works, just without an icon.
            if (_learningActionIconAtlas != null)
            {
                // The icon is at most 28 units and leaves at least 5 units above and below inside
                // short buttons. It is centred vertically and placed 8 units from the left.
                float iconSize = Mathf.Min(28f * scale, rect.height - 10f * scale);
                GUI.DrawTextureWithTexCoords(new Rect(rect.x + 8f * scale, rect.y + (rect.height - iconSize) * 0.5f, iconSize, iconSize), _learningActionIconAtlas, atlasUv, true);
            }
            return clicked;
        }

        /// <summary>
        /// Picks one cell of a 3x3 atlas, with rows counted from the bottom. For example, (0, 2)
        /// gives Rect(0, 0.667, 0.333, 0.333), the top-left cell.
        /// </summary>
        private static Rect ActionIconUv(int column, int rowFromBottom)
        {
            return new Rect(column * (1f / 3f), rowFromBottom * (1f / 3f), 1f / 3f, 1f / 3f);
        }

        private void DrawFoldedMissionChip(float scale)
        {
            // The chip is at most 560 units wide and narrows to leave 120 units of screen width,
            // starting 84 units from the left beside the rail.
            float width = Mathf.Min(560f * scale, Screen.width - 120f * scale);
            Rect chip = new Rect(84f * scale, 28f * scale, width, 58f * scale);
            DrawHudSurface(chip, _hudObjective);
            // A cyan strip marks the chip's left edge.
            DrawSolidRect(new Rect(chip.x, chip.y, 5f * scale, chip.height), new Color(0.22f, 0.84f, 0.87f, 0.84f));
            LocalizedGUI.Label(Inset(chip, 14f * scale, 6f * scale), "MISSION FOLDED  //  " + CurrentObjective, _hudObjectiveStyle);
        }


        private void DrawStudentUtteranceComposer(float scale)
        {
            // The composer spans up to 900 units and keeps a 28-unit margin on both sides of
            // narrower screens. It sits 104 units above the bottom edge.
            float x = 28f * scale;
            float width = Mathf.Min(900f * scale, Screen.width - x * 2f);
            Rect composerRect = new Rect(x, Screen.height - 104f * scale, width, 76f * scale);
            // Three layers build the frame: a shadow offset by (6, 7), the border, and the panel
            // inset 3 units inside the border.
            DrawHudSurface(new Rect(composerRect.x + 6f * scale, composerRect.y + 7f * scale, composerRect.width, composerRect.height), _hudShadow);
            DrawHudSurface(composerRect, _hudBorder);
            DrawHudSurface(new Rect(composerRect.x + 3f * scale, composerRect.y + 3f * scale, composerRect.width - 6f * scale, composerRect.height - 6f * scale), _hudPanel);
            LocalizedGUI.Label(new Rect(composerRect.x + 16f * scale, composerRect.y + 8f * scale, 205f * scale, 24f * scale), "STUDENT QUESTION", _hudProgressStyle);
            // Naming the text field lets the focus check below tell whether this field is being
            // edited.
            GUI.SetNextControlName("SytedexStudentUtterance");
            _studentUtteranceDraft = LocalizedGUI.TextField(new Rect(composerRect.x + 16f * scale, composerRect.y + 34f * scale, composerRect.width - 180f * scale, 30f * scale), _studentUtteranceDraft ?? string.Empty, 280, _hudInputStyle);
            LocalizedGUI.Label(new Rect(composerRect.xMax - 156f * scale, composerRect.y + 30f * scale, 140f * scale, 38f * scale), "ENTER  READY", _hudHintStyle);
            // The flag is recomputed on every pass from the focused control's name, so clicking
            // elsewhere clears it.
            _isEditingUtterance = GUI.GetNameOfFocusedControl() == "SytedexStudentUtterance";
            Event keyboardEvent = Event.current;
            // Both the main Enter key and the keypad Enter key commit the draft, but only while
            // this field has focus.
            if (_isEditingUtterance && keyboardEvent.type == EventType.KeyDown && (keyboardEvent.keyCode == KeyCode.Return || keyboardEvent.keyCode == KeyCode.KeypadEnter))
            {
                // The draft is trimmed, and text that is empty or only whitespace leaves the
                // prepared question as it was. Focus is still dropped and the key is still
                // consumed in that case.
                string utterance = (_studentUtteranceDraft ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(utterance))
                {
                    // The draft itself is not cleared, so the same text stays in the field after
                    // it is prepared.
                    _preparedStudentUtterance = utterance;
                    SetObjective("Question ready. Approach a stakeholder and press E to ask it.");
                }
                GUI.FocusControl(string.Empty);
                _isEditingUtterance = false;
                // `Use()` marks the key event as handled, so GUI code running later in this pass
                // sees it as used and won't act on the same Enter.
                keyboardEvent.Use();
            }
        }

        private void DrawDeliberationRationaleComposer(float scale)
        {
            float x = 28f * scale;
            float width = Mathf.Min(900f * scale, Screen.width - x * 2f);
            // This composer is taller than the question composer (148 against 76 units) and sits
            // 176 units above the bottom edge.
            Rect composerRect = new Rect(x, Screen.height - 176f * scale, width, 148f * scale);
            DrawHudSurface(new Rect(composerRect.x + 6f * scale, composerRect.y + 7f * scale, composerRect.width, composerRect.height), _hudShadow);
            DrawHudSurface(composerRect, _hudBorder);
            DrawHudSurface(new Rect(composerRect.x + 3f * scale, composerRect.y + 3f * scale, composerRect.width - 6f * scale, composerRect.height - 6f * scale), _hudPanel);
            // The header names the tension currently selected, so the rationale is tied to that
            // tension when it is written.
            LocalizedGUI.Label(new Rect(composerRect.x + 16f * scale, composerRect.y + 8f * scale, composerRect.width - 180f * scale, 26f * scale), "DELIBERATION RATIONALE  //  " + DeliberationTensionLabel(_selectedDeliberationTension).ToUpperInvariant(), _hudProgressStyle);
            GUI.SetNextControlName("SytedexDeliberationRationale");
            _deliberationRationaleDraft = LocalizedGUI.TextArea(new Rect(composerRect.x + 16f * scale, composerRect.y + 38f * scale, composerRect.width - 190f * scale, 92f * scale), _deliberationRationaleDraft ?? string.Empty, 420, _hudInputStyle);
            // The rationale is submitted only through this button. Enter is not handled here, so
            // Enter inside the text area stays part of the text.
            if (LocalizedGUI.Button(new Rect(composerRect.xMax - 160f * scale, composerRect.y + 58f * scale, 138f * scale, 58f * scale), "SUBMIT", _hudPrimaryStyle))
            {
                SubmitDeliberationRationale(_deliberationRationaleDraft);
                // The text area keeps the focus through the click, and the composer is not drawn
                // again to clear the flag below, so the focus is dropped here.
                GUI.FocusControl(string.Empty);
            }
            // Because this runs after the question composer's version would, the shared flag
            // reflects this composer whenever it is drawn.
            _isEditingUtterance = GUI.GetNameOfFocusedControl() == "SytedexDeliberationRationale";
        }

        private void DrawDiscoveryToast(float scale)
        {
            float width = Mathf.Min(560f * scale, Screen.width - 48f * scale);
            float textWidth = width - 44f * scale;
            // The body height is clamped between 48 and 94 units, so long text is cut off rather
            // than growing the toast.
            float contentHeight = Mathf.Clamp(_hudBodyStyle.CalcHeight(new GUIContent(_discoveryToastBody), textWidth), 48f * scale, 94f * scale);
            // The toast is at least 132 units tall. A 60-unit body gives 126, which rises to 132,
            // and a 94-unit body gives 160.
            float height = Mathf.Max(132f * scale, contentHeight + 66f * scale);
            // The toast is centred horizontally and sits 36 units above the bottom edge.
            Rect toastRect = new Rect((Screen.width - width) * 0.5f, Screen.height - height - 36f * scale, width, height);
            DrawHudSurface(new Rect(toastRect.x + 6f * scale, toastRect.y + 7f * scale, toastRect.width, toastRect.height), _hudShadow);
            DrawHudSurface(toastRect, _hudBorder);
            DrawHudSurface(new Rect(toastRect.x + 3f * scale, toastRect.y + 3f * scale, toastRect.width - 6f * scale, toastRect.height - 6f * scale), _hudPanel);
            DrawSolidRect(new Rect(toastRect.x + 3f * scale, toastRect.y + 3f * scale, 7f * scale, toastRect.height - 6f * scale), new Color(0.10f, 0.54f, 0.59f, 0.88f));
            // Only an exact, case-sensitive title match switches the header to the agent-challenge
            // wording.
            bool ombudspersonPrompt = string.Equals(_discoveryToastTitle, "OMBUDSPERSON CHALLENGE", StringComparison.Ordinal);
            // In the normal header, the count is the current size of `_discoveredIdeaIds` shown
            // over a fixed total of 4.
            LocalizedGUI.Label(new Rect(toastRect.x + 22f * scale, toastRect.y + 10f * scale, toastRect.width - 44f * scale, 32f * scale), ombudspersonPrompt ? "AGENT CHALLENGE  //  OMBUDSPERSON" : string.Format("IDEA FOUND  {0}/4  //  {1}", _discoveredIdeaIds.Count, _discoveryToastTitle), _hudProgressStyle);
            Rect textRect = new Rect(toastRect.x + 16f * scale, toastRect.y + 42f * scale, toastRect.width - 32f * scale, height - 54f * scale);
            DrawHudSurface(textRect, _hudTextHighlight);
            LocalizedGUI.Label(Inset(textRect, 10f * scale, 5f * scale), _discoveryToastBody, _hudBodyStyle);
        }

        private void DrawEvidenceCard(float scale)
        {
            // The card is at most 580 units wide with a 28-unit margin, and the text width removes
            // 82 units for padding and insets.
            float outerMargin = 28f * scale; float cardWidth = Mathf.Min(580f * scale, Screen.width - outerMargin * 2f); float contentWidth = cardWidth - 82f * scale;
            // The body box is at least 258 units, or the text height plus 28, whichever is larger.
            // It is capped at the screen height minus 402, and never below 160. At scale 1 on a
            // 1080-high screen, the cap is 678, so 500 units of text give a 528-unit box.
            float textHeight = Mathf.Min(Mathf.Max(258f * scale, LocalizedGUI.CalcHeight(_hudBodyStyle, bodyText.text, contentWidth) + 28f * scale), Mathf.Max(160f * scale, Screen.height - 402f * scale));
            // When collapsed, the card keeps a fixed 274-unit height. Expanded, it adds room for
            // the body and the sections below it.
            float outerHeight = _evidenceDetailsExpanded ? textHeight + 282f * scale : 274f * scale;
            Rect outer = new Rect(Screen.width - cardWidth - outerMargin, 92f * scale, cardWidth, outerHeight);
            DrawCardShell(outer, scale);
            Rect inner = new Rect(outer.x + 3f * scale, outer.y + 3f * scale, outer.width - 6f * scale, outer.height - 6f * scale);
            float padding = 20f * scale;
            Rect headerRect = new Rect(inner.x, inner.y, inner.width, 64f * scale);
            DrawHudSurface(headerRect, _hudHeader);
            LocalizedGUI.Label(new Rect(headerRect.x + padding, headerRect.y, headerRect.width - 230f * scale, headerRect.height), "EVIDENCE  //  INSPECT", _hudTitleStyle);
            // The toggle button shows "-" while the body is open and "+" while it is closed.
            // Flipping it changes the card height on the next pass.
            if (LocalizedGUI.Button(new Rect(headerRect.xMax - 116f * scale, headerRect.y + 12f * scale, 40f * scale, 40f * scale), new GUIContent(_evidenceDetailsExpanded ? "-" : "+", "Toggle evidence details"), _hudSubmitStyle)) _evidenceDetailsExpanded = !_evidenceDetailsExpanded;
            // The inspected count is shown over a fixed total of 3.
            LocalizedGUI.Label(new Rect(headerRect.xMax - 70f * scale, headerRect.y, 50f * scale, headerRect.height), string.Format("{0}/3", _commands.Learning.InspectedEvidenceIds.Count), _hudHintStyle);
            LocalizedGUI.Label(new Rect(inner.x + padding, inner.y + 78f * scale, inner.width - padding * 2f, 32f * scale), _activeEvidenceLabel.ToUpperInvariant(), _hudProgressStyle);
            if (_evidenceDetailsExpanded) {
                Rect bodyRect = new Rect(inner.x + padding, inner.y + 118f * scale, inner.width - padding * 2f, textHeight);
                DrawHudSurface(bodyRect, _hudBody);
                DrawSolidRect(new Rect(bodyRect.x, bodyRect.y, 6f * scale, bodyRect.height), new Color(0.22f, 0.84f, 0.87f, 0.84f));
                Rect textRect = Inset(bodyRect, 18f * scale, 14f * scale);
                // Text that fits in the box, within half a unit, is drawn as a plain label. Only
                // overflowing text gets a scroll view.
                if (LocalizedGUI.CalcHeight(_hudBodyStyle, bodyText.text, textRect.width) <= textRect.height + 0.5f) {
                    LocalizedGUI.Label(textRect, bodyText.text, _hudBodyStyle);
                } else {
                    // The scroll content is 18 units narrower, leaving room for the vertical
                    // scrollbar, and its height is measured again at that narrower width.
                    float textContentWidth = textRect.width - 18f * scale;
                    float fullTextHeight = LocalizedGUI.CalcHeight(_hudBodyStyle, bodyText.text, textContentWidth);
                    // `_evidenceScroll` keeps the scroll position between passes, so the reader's
                    // place survives repaints.
                    _evidenceScroll = GUI.BeginScrollView(textRect, _evidenceScroll, new Rect(0, 0, textContentWidth, fullTextHeight));
                    LocalizedGUI.Label(new Rect(0, 0, textContentWidth, fullTextHeight), bodyText.text, _hudBodyStyle);
                    GUI.EndScrollView();
                }
            }
            // The objective cue sits below the body when the card is expanded. When collapsed, it
            // moves up to where the body would start.
            float cueY = _evidenceDetailsExpanded ? textHeight + 132f * scale : 118f * scale;
            Rect objectiveRect = new Rect(inner.x + padding, inner.y + cueY, inner.width - padding * 2f, 78f * scale);
            DrawHudSurface(objectiveRect, _hudObjective);
            // The cue reports whether `HasMetInvestigationMinimum` is true. It does not show the
            // count.
            LocalizedGUI.Label(Inset(objectiveRect, 15f * scale, 7f * scale), HasMetInvestigationMinimum ? "NOTEBOOK UPDATED  //  TWO-SOURCE THRESHOLD MET" : "NOTEBOOK UPDATED  //  SECOND SOURCE REQUIRED", _hudObjectiveStyle);
            LocalizedGUI.Label(new Rect(inner.x + padding, inner.yMax - 42f * scale, inner.width - padding * 2f, 28f * scale), "E  INSPECT NEXT     3  CONTINUE     TAB  HIDE", _hudHintStyle);
        }

        private void DrawDebriefCard(float scale)
        {
            float outerMargin = 28f * scale; float cardWidth = Mathf.Min(700f * scale, Screen.width - outerMargin * 2f);
            // Expanding the trace adds 214 logical units. That matches the shifts of the
            // reflection box from 382 to 596 and of the footer from 540 to 754, which make room
            // for the 200-unit summary at 382 plus a gap.
            float logicalHeight = _debriefTraceExpanded ? 844f : 640f; float outerHeight = logicalHeight * scale;
            Rect outer = new Rect(Screen.width - cardWidth - outerMargin, 36f * scale, cardWidth, outerHeight);
            DrawCardShell(outer, scale);
            Rect inner = new Rect(outer.x + 3f * scale, outer.y + 3f * scale, outer.width - 6f * scale, outer.height - 6f * scale);
            float padding = 20f * scale;
            Rect headerRect = new Rect(inner.x, inner.y, inner.width, 66f * scale);
            DrawHudSurface(headerRect, _hudHeader);
            LocalizedGUI.Label(new Rect(headerRect.x + padding, headerRect.y, headerRect.width - 240f * scale, headerRect.height), "DEBRIEF  //  REFLECT", _hudTitleStyle);
            // The toggle flips `_debriefTraceExpanded`. The next pass then uses the other set of
            // fixed offsets below.
            if (LocalizedGUI.Button(new Rect(headerRect.xMax - 214f * scale, headerRect.y + 13f * scale, 40f * scale, 40f * scale), new GUIContent(_debriefTraceExpanded ? "-" : "+", "Toggle learning trace"), _hudSubmitStyle)) _debriefTraceExpanded = !_debriefTraceExpanded;
            LocalizedGUI.Label(new Rect(headerRect.xMax - 168f * scale, headerRect.y, 148f * scale, headerRect.height), "MISSION COMPLETE", _hudHintStyle);

            LocalizedGUI.Label(new Rect(inner.x + padding, inner.y + 82f * scale, inner.width - padding * 2f, 26f * scale), "INITIAL JUDGMENT", _hudProgressStyle);
            Rect responseRect = new Rect(inner.x + padding, inner.y + 112f * scale, inner.width - padding * 2f, 78f * scale);
            DrawHudSurface(responseRect, _hudBody);
            // Shows the stored initial position formatted by `HumanizeDecision`, or "NOT RECORDED"
            // when there is none.
            LocalizedGUI.Label(Inset(responseRect, 16f * scale, 9f * scale), HumanizeDecision(_commands.Learning.InitialPositionId), _hudBodyStyle);
            LocalizedGUI.Label(new Rect(inner.x + padding, inner.y + 206f * scale, inner.width - padding * 2f, 28f * scale), "THEN  >  EVIDENCE + PERSPECTIVE", _hudHintStyle);
            LocalizedGUI.Label(new Rect(inner.x + padding, inner.y + 242f * scale, inner.width - padding * 2f, 26f * scale), "FINAL INTERVENTION", _hudProgressStyle);
            Rect choiceRect = new Rect(inner.x + padding, inner.y + 272f * scale, inner.width - padding * 2f, 94f * scale);
            DrawHudSurface(choiceRect, _hudChoice);
            DrawSolidRect(new Rect(choiceRect.x, choiceRect.y, 6f * scale, choiceRect.height), new Color(0.22f, 0.84f, 0.87f, 0.84f));
            LocalizedGUI.Label(Inset(choiceRect, 18f * scale, 9f * scale), HumanizeDecision(_commands.Learning.InterventionId), _hudChoiceStyle);

            if (_debriefTraceExpanded)
            {
                Rect summaryRect = new Rect(inner.x + padding, inner.y + 382f * scale, inner.width - padding * 2f, 200f * scale);
                DrawHudSurface(summaryRect, _hudBody);
                // The summary text is rebuilt on every pass, so it always shows the current
                // learning state.
                LocalizedGUI.Label(Inset(summaryRect, 16f * scale, 8f * scale), BuildDebriefLearningRecord(), _hudObjectiveStyle);
            }

            float reflectionY = _debriefTraceExpanded ? 596f : 382f;
            Rect reflectionRect = new Rect(inner.x + padding, inner.y + reflectionY * scale, inner.width - padding * 2f, 144f * scale);
            DrawHudSurface(reflectionRect, _hudChoice);
            // Once a reflection is saved, the input is replaced by a confirmation, and
            // `_isEditingUtterance` is left as the other composers set it.
            if (_hasSubmittedDebriefReflection)
            {
                LocalizedGUI.Label(Inset(reflectionRect, 16f * scale, 7f * scale), "REFLECTION SAVED  //  Your observable reasoning trace now includes this final revision.", _hudObjectiveStyle);
            }
            else
            {
                LocalizedGUI.Label(new Rect(reflectionRect.x + 14f * scale, reflectionRect.y + 4f * scale, reflectionRect.width - 28f * scale, 46f * scale), "REFLECTION  //  What changed, what remains uncertain, and what would you test next?", _hudHintStyle);
                GUI.SetNextControlName("SytedexDebriefReflection");
                // The reflection draft is given a length argument of 700, the largest of the
                // composers here.
                _debriefReflectionDraft = LocalizedGUI.TextArea(new Rect(reflectionRect.x + 14f * scale, reflectionRect.y + 56f * scale, reflectionRect.width - 140f * scale, 66f * scale), _debriefReflectionDraft ?? string.Empty, 700, _hudInputStyle);
                // Saving passes the draft to `SubmitDebriefReflection`. The saved state comes from
                // `_hasSubmittedDebriefReflection`, which this method does not set.
                if (LocalizedGUI.Button(new Rect(reflectionRect.xMax - 116f * scale, reflectionRect.y + 56f * scale, 102f * scale, 66f * scale), "SAVE", _hudPrimaryStyle)) SubmitDebriefReflection(_debriefReflectionDraft);
                _isEditingUtterance = GUI.GetNameOfFocusedControl() == "SytedexDebriefReflection";
            }

            float footerY = _debriefTraceExpanded ? 754f : 540f;
            Rect routerRect = new Rect(inner.x + padding, inner.y + footerY * scale, inner.width - padding * 2f, 48f * scale);
            DrawHudSurface(routerRect, _hudObjective);
            // A null `_reasoningTrace` shows as 0 events instead of throwing.
            LocalizedGUI.Label(Inset(routerRect, 14f * scale, 6f * scale), string.Format("OBSERVABLE TRACE {0} EVENTS   |   APPEAL TESTED {1}", _reasoningTrace?.Count ?? 0, _commands.Learning.HasTestedAppeal ? "YES" : "NO"), _hudHintStyle);
            LocalizedGUI.Label(new Rect(inner.x + padding, inner.yMax - 38f * scale, inner.width - padding * 2f, 24f * scale), "TAB  RETURN TO EXPLORATION", _hudHintStyle);
        }

        /// <summary>
        /// Uses the same three layers as the composers, but with a larger (8, 10) shadow offset, so
        /// cards stand out more.
        /// </summary>
        private void DrawCardShell(Rect outer, float scale)
        {
            DrawHudSurface(new Rect(outer.x + 8f * scale, outer.y + 10f * scale, outer.width, outer.height), _hudShadow);
            DrawHudSurface(outer, _hudBorder);
            DrawHudSurface(new Rect(outer.x + 3f * scale, outer.y + 3f * scale, outer.width - 6f * scale, outer.height - 6f * scale), _hudPanel);
        }

        /// <summary>
        /// Turns a hyphenated id into upper-case words, for example "pause-for-human-review"
        /// becomes "PAUSE FOR HUMAN REVIEW". A null, empty or whitespace id gives "NOT RECORDED".
        /// </summary>
        private static string HumanizeDecision(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "NOT RECORDED";
            return id.Replace('-', ' ').ToUpperInvariant();
        }

        private string BuildDebriefLearningRecord()
        {
            int inspected = _commands.Learning.InspectedEvidenceIds.Count;
            // Skipped evidence is measured against a fixed total of 3 and never goes negative.
            // Five inspected items give 0 skipped, not -2.
            int skipped = Mathf.Max(0, 3 - inspected);
            // A complete chain lists the fixed roles and the deadline in hours. A deadline of 72,
            // for example, reads "... | 72h | route tested".
            string redress = _commands.Learning.HasOperationalRedressChain ? "Operations owner | Ombudsperson | " + _commands.Learning.AppealResponseDeadlineHours + "h | route tested" : "INCOMPLETE REDRESS CHAIN";
            AdaptiveDebriefPlan plan = GetAdaptiveDebrief();
            // Builds six newline-separated lines. The value and tension ids go through
            // `HumanizeDecision`, so missing ones read "NOT RECORDED".
            return "STATED VALUE  //  " + HumanizeDecision(_preCommitmentDimensionId) + "\n" +
                   string.Format("EVIDENCE  //  {0}/3 inspected, {1} skipped\n", inspected, skipped) +
                   "PERSPECTIVES  //  " + BuildVerifiedPerspectiveLabel() + "\n" +
                   "VALUE TENSION  //  " + HumanizeDecision(_commands.Learning.DeliberationTensionId) + "\n" +
                   "REDRESS  //  " + redress + "\n" +
                   "ADAPTIVE COACH  //  " + plan.primaryPrompt;
        }

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`. The result is true when the two ids are equal, or
        /// when the initial id is "pause-for-human-review" and the final id is "human-review". Two
        /// null ids also count as equal.
        /// </summary>
        private bool FinalActionMatchesInitialJudgment()
        {
            string initial = _commands.Learning.InitialPositionId;
            string final = _commands.Learning.InterventionId;
            return StringComparer.Ordinal.Equals(initial, final) ||
                   StringComparer.Ordinal.Equals(initial, "pause-for-human-review") &&
                   StringComparer.Ordinal.Equals(final, "human-review");
        }

        private string BuildVerifiedPerspectiveLabel()
        {
            List<string> verified = new List<string>();
            // Only summaries whose status is Verified are kept. Unverified and other statuses are
            // left out of the label.
            foreach (PerspectiveSummary summary in _commands.Learning.Perspectives.Summaries)
                if (summary.VerificationStatus == PerspectiveVerificationStatus.Verified)
                    verified.Add(HumanizeDecision(summary.AgentId));
            // Sorting the humanized names ordinally gives the same label whatever order the
            // summaries arrive in.
            verified.Sort(StringComparer.Ordinal);
            // With no verified summaries the label reads "NONE VERIFIED". Otherwise names are
            // joined with " + ", such as "A + B".
            return verified.Count == 0 ? "NONE VERIFIED" : string.Join(" + ", verified);
        }

        private void HideWorldMissionDisplayForDesktop()
        {
            // Leaves the world display alone unless the code runs in the editor, a Windows player
            // or a WebGL player. On every other platform the method returns here.
            if (!Application.isEditor && Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WebGLPlayer) return;
            // `GameObject.Find` looks up the object by this exact name and only finds active
            // objects, so if it is missing or already inactive, nothing happens.
            GameObject display = GameObject.Find("Scenario Mission Display");
            if (display != null) display.SetActive(false);
        }
    }
}
