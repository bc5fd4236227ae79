/*
 * Runs the desktop vertical slice of the COOL-RANK scenario as a Unity component. Start builds the
 * scenario services, either from a bootstrap object in the scene or from a local fallback, then
 * wires up the interaction nodes and the spatial conversation HUD and begins a playtest run, a
 * checkpoint restore or a normal session. Update handles per-frame ticks and keyboard shortcuts.
 * OnGUI draws the immediate-mode mission HUD plus one learning form chosen from the phase and the
 * learner's progress. OnDestroy undoes the subscriptions and frees what Start created. A Stage 02
 * scene skips nearly all of this, and every Unity callback checks for that first.
 */
#nullable enable
using System;
using System.IO;
using Sytedex.Agents;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Debrief;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        private void Start()
        {
            // In a Stage 02 scene this returns before any service field is assigned. Update and
            // OnGUI return early in that scene for the same reason, so they never touch the unset
            // fields.
            if (IsStage02Scene)
            {
                Stage02AppealQueueAdapter.EnsureInstalled();
                ReleaseShellController.EnsureInstalled();
                HideWorldMissionDisplayForDesktop();
                return;
            }

            // The release shell is installed in both the Stage 02 branch and the normal path, so
            // each scene type gets one.
            ReleaseShellController.EnsureInstalled();

            var scaffold = ResolveScaffoldLevel();
            var bootstrap = FindFirstObjectByType<SytedexBootstrap>();
            _clock = new SimulationClock();
            // The bootstrap is used only when it exists and exposes both a world and a telemetry
            // logger. A bootstrap with either one missing falls through to the local composition.
            // The social graph is assigned only in this branch.
            if (bootstrap != null && bootstrap.World != null && bootstrap.Telemetry != null)
            {
                _telemetry = bootstrap.Telemetry;
                // A bootstrap that has no dialogue provider still gets the authored local
                // provider, so _dialogue is never left null.
                _dialogue = bootstrap.DialogueProvider ?? new LocalDialogueProvider();
                _commands = new ScenarioCommandProcessor(bootstrap.World, _telemetry, ScenarioId, scaffold);
                _socialGraph = bootstrap.Graph;
                _beliefs = bootstrap.Beliefs;
                _episodeMemory = bootstrap.EpisodeMemory;
            }
            else
            {
                // Without a bootstrap, the controller builds its own logger under the persistent
                // data path. The session label is the fixed prefix followed by a UTC stamp in
                // yyyyMMdd-HHmmss form, so each launch writes to a distinct label.
                var telemetryDirectory = Path.Combine(Application.persistentDataPath, "TelemetryOutput");
                _telemetry = new TelemetryLogger(
                    _clock,
                    telemetryDirectory,
                    $"P000-{DateTime.UtcNow:yyyyMMdd-HHmmss}",
                    "P000",
                    true);
                _dialogue = new LocalDialogueProvider();
                // The fallback world is created with a fixed constructor argument instead of the
                // bootstrap's world, so all fallback runs start from the same world state.
                _commands = new ScenarioCommandProcessor(new WorldState(12345), _telemetry, ScenarioId, scaffold);
                _beliefs = new BeliefStore();
                _episodeMemory = new AgentEpisodeMemory(128);
                // The fresh belief store would otherwise start empty, so the scenario's starting
                // beliefs are seeded here. The bootstrap branch is assumed to provide its own
                // store.
                AgentSocialReasoner.SeedCoolRankBeliefs(_beliefs);
                // This flag records that the logger was created here, so OnDestroy disposes it. A
                // logger owned by the bootstrap is left for the bootstrap to close.
                _ownsTelemetry = true;
                Debug.LogWarning("[Sytedex] Bootstrap unavailable; COOL-RANK started with its local composition fallback.");
            }

            // The trace recorder wraps whichever logger the branch above chose, so it must be
            // created after that branch.
            _reasoningTrace = new ReasoningTraceRecorder(_telemetry, ScenarioId);
            // This hands over a method instead of a captured value, so context is read each time
            // the logger asks for it, not once at startup.
            _telemetry.EcdContextProvider = EcdRuntimeContext.Capture;
            // Drafts are cleared before the first trace record, so the recorded state matches what
            // the learner will actually see.
            ApplyScaffoldDefaults(scaffold);
            // This records one start-up event with most positional fields empty or zero. Its
            // payload stores the scaffold level and an outcome flag that is true for Guided and
            // Supported and false only for Open.
            _reasoningTrace.Record(
                CurrentPhase.ToString(),
                "scaffold-initialized",
                "system",
                "stage1",
                "automatic",
                "", "", "", "",
                0f,
                "", "", "",
                0L,
                null, null, null,
                "",
                0,
                "observed",
                "",
                null,
                new { scaffolding = scaffold.ToString(), outcome = scaffold != ScaffoldLevel.Open });
            // This starts the timer for the first phase, after setup is done, so setup time is not
            // counted against that phase.
            _phaseEnteredAt = Now;
            // The visual-QA flag replaces whatever provider was chosen, including one from the
            // bootstrap, with the deterministic local provider.
            if (HasCommandLineArgument("-sytedex-visual-qa"))
            {
                _dialogue = new LocalDialogueProvider();
                Debug.Log("[Sytedex][VisualQA] Deterministic authored dialogue provider enabled.");
            }

            // FindObjectsSortMode.None gives no order guarantee, so no code here depends on node
            // order. Each node is kept in _nodes so OnDestroy can unsubscribe it.
            foreach (var node in FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None))
            {
                node.Activated += OnNodeActivated;
                _nodes.Add(node);
            }

            // An existing HUD component on this GameObject is reused. One is added only when none
            // is present, which avoids duplicate HUDs.
            _spatialConversation = GetComponent<SpatialConversationHud>();
            if (_spatialConversation == null)
            {
                _spatialConversation = gameObject.AddComponent<SpatialConversationHud>();
            }
            var desktopPlayer = FindFirstObjectByType<DesktopThirdPersonController>();
            // The HUD follows the desktop player's gameplay camera when that controller exists.
            // Otherwise it uses Camera.main, which Unity returns as null when no camera is tagged
            // MainCamera.
            _spatialConversation.Initialize(desktopPlayer != null ? desktopPlayer.GameplayCamera : Camera.main);
            _spatialConversation.QuestionSubmitted += OnConversationQuestionSubmitted;
            _spatialConversation.SummarySelected += OnConversationSummarySelected;
            _spatialConversation.HistoryOpened += OnConversationHistoryOpened;
            _spatialConversation.AskAgainRequested += OnConversationAskAgain;

            // Gates are bound after the conversation HUD is initialized and before the first phase
            // is shown.
            BindSpatialGates();
            HideWorldMissionDisplayForDesktop();

            // A playtest keeps running without window focus, completes the pre-commitment choice
            // automatically, shows the phase, and then hands control to the automated coroutine.
            // No checkpoint is restored on this path.
            if (HasCommandLineArgument("-sytedex-playtest"))
            {
                Application.runInBackground = true;
                CompletePreCommitment(
                    "accountability",
                    "ACCOUNTABILITY");
                ShowCurrentPhase();
                Debug.Log("[Sytedex][Playtest] Automated desktop run requested.");
                StartCoroutine(RunAutomatedPlaytest());
            }
            else
            {
                // Because of the && short-circuit, PrepareCheckpointLoad runs only when the
                // diagnostic flag is present. If it fails, the app quits with exit code 2 and
                // returns before any phase is shown.
                if (HasCommandLineArgument("-sytedex-checkpoint-read") && !PrepareCheckpointLoad(out _))
                {
                    Debug.LogError("[Sytedex][Checkpoint] Diagnostic resume failed.");
                    Application.Quit(2);
                    return;
                }

                ShowCurrentPhase();
                // Restoring starts only after the current phase has been drawn once. Update skips
                // all ticks and input while _checkpointRestoring is set.
                StartCoroutine(RestorePendingCheckpoint());
            }
        }

        /// <summary>
        /// The first matching flag in argument order decides the level, so
        /// "-sytedex-scaffold-supported -sytedex-scaffold-open" resolves to Supported. With no flag
        /// the level is Guided.
        /// </summary>
        private static ScaffoldLevel ResolveScaffoldLevel()
        {
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                // The comparison ignores case, so "-SYTEDEX-SCAFFOLD-OPEN" also selects Open. The
                // first element of GetCommandLineArgs is normally the executable path, and it
                // matches neither flag.
                if (string.Equals(argument, "-sytedex-scaffold-open", StringComparison.OrdinalIgnoreCase))
                {
                    return ScaffoldLevel.Open;
                }

                if (string.Equals(argument, "-sytedex-scaffold-supported", StringComparison.OrdinalIgnoreCase))
                {
                    return ScaffoldLevel.Supported;
                }
            }

            return ScaffoldLevel.Guided;
        }

        private void ApplyScaffoldDefaults(ScaffoldLevel level)
        {
            // Guided (full) scaffolding keeps every pre-staged draft. Supported clears only the comparison
            // and argument drafts. Open also clears the frame, plan and revision drafts.
            if (level == ScaffoldLevel.Guided)
            {
                return;
            }

            // Supported and open runs begin with no pre-staged case wording.
            _comparisonSimilarityDraft = string.Empty;
            _comparisonDifferenceDraft = string.Empty;
            _comparisonTransferDraft = string.Empty;
            _argumentClaimDraft = string.Empty;
            _argumentWarrantDraft = string.Empty;
            _argumentCounterDraft = string.Empty;
            _argumentUncertaintyDraft = string.Empty;
            if (level != ScaffoldLevel.Open)
            {
                return;
            }

            _frameDecisionDraft = string.Empty;
            _frameUnknownsDraft = string.Empty;
            _frameValueConflictDraft = string.Empty;
            _planServiceDraft = string.Empty;
            _planReviewDraft = string.Empty;
            _planAuditDraft = string.Empty;
            _planOwnerDraft = string.Empty;
            _planAppealDraft = string.Empty;
            _planDeadlineDraft = string.Empty;
            _revisionRationaleDraft = string.Empty;
        }


        /// <summary>
        /// Stage 02 scenes and an active checkpoint restore skip all per-frame work. Otherwise both
        /// ticks run before the keyboard check, so deadlines and checkpoints still advance on a
        /// machine with no keyboard device.
        /// </summary>
        private void Update()
        {
            if (IsStage02Scene)
            {
                return;
            }

            if (_checkpointRestoring)
            {
                return;
            }

            TickCheckpoint();
            TickSoftDeadline();

            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Tab toggles the HUD only when neither Shift key is held. This check runs before the
            // text-editing guard, so Tab still toggles while a text field has focus.
            var shiftHeld = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            if (keyboard.tabKey.wasPressedThisFrame && !shiftHeld)
            {
                SetHudVisible(!_hudVisible);
            }

            // While the learner is typing, in this controller's composer or in the spatial HUD,
            // number keys and Enter belong to the text and must not trigger choices or activate
            // nodes.
            if ((_isEditingUtterance ||
                 (_spatialConversation != null && _spatialConversation.IsEditingText)))
            {
                return;
            }

            // Each key is tested on its own, so two keys pressed in the same frame both fire, in
            // this order. Enter is an alias for 3 and both send choice-c.
            if (keyboard.digit1Key.wasPressedThisFrame) HandleChoice("choice-a");
            if (keyboard.digit2Key.wasPressedThisFrame) HandleChoice("choice-b");
            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame) HandleChoice("choice-c");

            // Keys 4 to 7 activate the four interaction nodes by id, the same as activating those
            // nodes in the world.
            if (keyboard.digit4Key.wasPressedThisFrame) ActivateById("resident-lee");
            if (keyboard.digit5Key.wasPressedThisFrame) ActivateById("operations-director");
            if (keyboard.digit6Key.wasPressedThisFrame) ActivateById("ai-system-engineer");
            if (keyboard.digit7Key.wasPressedThisFrame) ActivateById("city-ombudsperson");
        }


        private void OnDestroy()
        {
            // Each token source is cancelled before it is disposed, so pending argument or
            // dialogue work sees the cancellation. The null-conditional covers sources that were
            // never created.
            _argumentCancellation?.Cancel();
            _argumentCancellation?.Dispose();
            _dialogueCancellation?.Cancel();
            _dialogueCancellation?.Dispose();
            foreach (var node in _nodes)
            {
                // This uses Unity's overloaded null check, so nodes already destroyed during scene
                // teardown are skipped.
                if (node != null)
                {
                    node.Activated -= OnNodeActivated;
                }
            }

            if (_spatialConversation != null)
            {
                _spatialConversation.QuestionSubmitted -= OnConversationQuestionSubmitted;
                _spatialConversation.SummarySelected -= OnConversationSummarySelected;
                _spatialConversation.HistoryOpened -= OnConversationHistoryOpened;
                _spatialConversation.AskAgainRequested -= OnConversationAskAgain;
            }

            // Only a logger this controller created is disposed. A shared bootstrap logger stays
            // open for its owner.
            if (_ownsTelemetry)
            {
                _telemetry?.Dispose();
            }

            DestroyHudTexture(_hudShadow);
            DestroyHudTexture(_hudBorder);
            DestroyHudTexture(_hudPanel);
            DestroyHudTexture(_hudHeader);
            DestroyHudTexture(_hudBody);
            DestroyHudTexture(_hudChoice);
            DestroyHudTexture(_hudSelected);
            DestroyHudTexture(_hudObjective);
            DestroyHudTexture(_hudTextHighlight);
            DestroyHudTexture(_badgeNotebook);
            DestroyHudTexture(_badgeSources);
            DestroyHudTexture(_badgeGate);
            SytedexHudTypography.ReleaseRuntimeFont(_hudFont);
        }

        /// <summary>
        /// OnGUI can run several times per frame, so every pass recomputes layout from the current
        /// state. The order of the early returns decides which single view wins.
        /// </summary>
        private void OnGUI()
        {
            if (IsStage02Scene)
            {
                return;
            }

            // Every pass needs all five text references. Without them, nothing is drawn, including
            // the feature rail.
            if (phaseText == null || progressText == null || bodyText == null || choiceText == null || objectiveText == null)
            {
                return;
            }

            // When presentation is suppressed, the conversation HUD is hidden too. Otherwise it
            // would stay on screen from an earlier pass.
            if (_presentationSuppressed)
            {
                _spatialConversation?.SetVisible(false);
                return;
            }

            // Scale fits a 1600x900 reference. At 1920x1080, min(1.2, 1.2) gives 1.2. At 800x600,
            // min(0.5, 0.67) gives 0.5, which is raised to 0.72. At 3840x2160, the result 2.4 is
            // capped at 1.45.
            var scale = Mathf.Clamp(Mathf.Min(Screen.width / 1600f, Screen.height / 900f), 0.72f, 1.45f);
            EnsureDesktopHudResources(scale);
            PrewarmDesktopHudGlyphs();
            DrawFeatureRail(scale);
            // The toast uses unscaled time, so pausing through timeScale does not stretch or
            // freeze it.
            if (Time.unscaledTime < _discoveryToastUntil)
            {
                DrawDiscoveryToast(scale);
            }
            // With the HUD closed, only an objective strip and a Tab hint are drawn. This branch
            // returns without changing the conversation HUD's visibility. At scale 1 on a
            // 1600-wide screen, the strip width is min(620, 1270), which is 620.
            if (!_hudVisible)
            {
                var compactWidth = Mathf.Min(620f * scale, Screen.width - 330f * scale);
                var compactRect = new Rect(24f * scale, 24f * scale, compactWidth, 52f * scale);
                DrawHudSurface(compactRect, _hudObjective);
                DrawSolidRect(
                    new Rect(compactRect.x, compactRect.y, 5f * scale, compactRect.height),
                    new Color(0.22f, 0.84f, 0.87f, 0.84f));
                LocalizedGUI.Label(
                    Inset(compactRect, 14f * scale, 5f * scale),
                    $"NEXT  //  {CurrentObjective}",
                    _hudObjectiveStyle);

                var compactHintWidth = 260f * scale;
                var compactHintRect = new Rect(Screen.width - compactHintWidth - 24f * scale, 24f * scale, compactHintWidth, 42f * scale);
                DrawHudSurface(compactHintRect, _hudPanel);
                LocalizedGUI.Label(
                    compactHintRect,
                    "TAB  OPEN MISSION HUD",
                    _hudHintStyle);
                return;
            }

            var activeConversationModal = CurrentPhase == ScenarioPhase.PerspectiveCheck ||
                                          (CurrentPhase == ScenarioPhase.Briefing &&
                                           _briefingConversationActive);
            // A closed mission window shows only the folded chip, unless a conversation is active,
            // which overrides the closed window.
            if (!_missionWindowVisible && !activeConversationModal)
            {
                DrawFoldedMissionChip(scale);
                _spatialConversation?.SetVisible(false);
                return;
            }

            // During an active conversation, the spatial HUD takes over and no mission panel is
            // drawn. If that HUD is missing, drawing falls through to the panel, which is the only
            // way the PerspectiveCheck composer below is reached.
            if (activeConversationModal && _spatialConversation != null)
            {
                _spatialConversation.SetVisible(true);
                return;
            }
            _spatialConversation?.SetVisible(false);

            // An open evidence item replaces the whole mission panel during Investigation. The
            // Debrief card likewise replaces it in the Debrief phase.
            if (CurrentPhase == ScenarioPhase.Investigation && !string.IsNullOrEmpty(_activeEvidenceId))
            {
                DrawEvidenceCard(scale);
                return;
            }

            if (CurrentPhase == ScenarioPhase.Debrief)
            {
                DrawDebriefCard(scale);
                return;
            }

            // Panel width is capped so the panel keeps a 76-unit left gap and a 24-unit right
            // margin. At scale 1 on a 1600-wide screen, the width is min(740, 1500), which is 740.
            // The text column is then 740 - 6 - 40, which is 694.
            var panelMargin = 24f * scale;
            var panelGap = 76f * scale;
            var width = Mathf.Min(740f * scale, Screen.width - panelGap - panelMargin);
            var pad = 20f * scale;
            var columnWidth = width - 6f * scale - pad * 2f;

            // The body block has height only when details are expanded. Its measured text height
            // is clamped between 84 and 126 scaled units, so long briefings are cut off instead of
            // growing the panel.
            var bodyHeight = _missionDetailsExpanded
                ? Mathf.Clamp(
                    LocalizedGUI.CalcHeight(_hudBodyStyle, bodyText.text, columnWidth - 30f * scale) + 20f * scale,
                    84f * scale,
                    126f * scale)
                : 0f;
            var choiceHeight = Mathf.Clamp(
                LocalizedGUI.CalcHeight(_hudChoiceStyle, choiceText.text, columnWidth - 36f * scale) + 22f * scale,
                78f * scale,
                138f * scale);
            var objectiveHeight = Mathf.Clamp(
                LocalizedGUI.CalcHeight(_hudObjectiveStyle, objectiveText.text, columnWidth - 30f * scale) + 16f * scale,
                56f * scale,
                78f * scale);
            if (CurrentPhase == ScenarioPhase.Investigation)
            {
                objectiveHeight = Mathf.Max(objectiveHeight, 76f * scale);
            }
            // The total height adds the 76 header, the 46 tab row, the choice and objective
            // blocks, the body plus a 12 gap when expanded, and 42 of bottom padding. Collapsed at
            // scale 1 with minimum blocks, this is 76 + 46 + 78 + 56 + 42, which is 298.
            var height = 76f * scale + 46f * scale + choiceHeight + objectiveHeight + (_missionDetailsExpanded ? bodyHeight + 12f * scale : 0f) + 42f * scale;

            var rect = new Rect(panelGap, panelMargin, width, height);
            // The shadow is drawn first, offset by (8, 10). The border and then the inner panel,
            // inset 3 units, are painted over it.
            DrawHudSurface(
                new Rect(rect.x + 8f * scale, rect.y + 10f * scale, rect.width, rect.height),
                _hudShadow);
            DrawHudSurface(rect, _hudBorder);
            var innerRect = new Rect(
                rect.x + 3f * scale,
                rect.y + 3f * scale,
                rect.width - 6f * scale,
                rect.height - 6f * scale);
            DrawHudSurface(innerRect, _hudPanel);

            var header = new Rect(innerRect.x, innerRect.y, innerRect.width, 76f * scale);
            DrawHudSurface(header, _hudHeader);
            // The eyebrow and title widths leave 154 scaled units on the right for the expand
            // toggle and the Tab hint.
            LocalizedGUI.Label(
                new Rect(header.x + pad, header.y + 7f * scale, header.width - pad * 2f - 154f * scale, 20f * scale),
                MissionHeader,
                _hudEyebrowStyle);
            LocalizedGUI.Label(
                new Rect(header.x + pad, header.y + 25f * scale, header.width - pad * 2f - 154f * scale, 43f * scale),
                MissionPhaseName(phaseText.text),
                _hudTitleStyle);
            // Heights were measured above, before this click is read. The toggled state therefore
            // changes the layout on the next OnGUI pass, not this one.
            if (LocalizedGUI.Button(
                new Rect(header.xMax - 148f * scale, header.y + 20f * scale, 36f * scale, 36f * scale),
                new GUIContent(_missionDetailsExpanded ? "-" : "+", "Toggle mission context"),
                _hudSubmitStyle))
            {
                _missionDetailsExpanded = !_missionDetailsExpanded;
            }
            LocalizedGUI.Label(
                new Rect(header.xMax - 106f * scale, header.y + 17f * scale, 90f * scale, 42f * scale),
                "TAB  CLOSE",
                _hudHintStyle);

            // The progress text is split into a route part, drawn as tabs, and a deadline part,
            // drawn in a fixed 104-wide box at the right.
            SplitMissionProgress(progressText.text, out var route, out var deadline);
            var tabY = innerRect.y + 84f * scale;
            var tabRect = new Rect(innerRect.x + pad, tabY - 3f * scale, innerRect.width - pad * 2f, 36f * scale);
            DrawHudSurface(tabRect, _hudTextHighlight);
            DrawMissionRouteTabs(
                new Rect(tabRect.x + 6f * scale, tabRect.y + 3f * scale, tabRect.width - 126f * scale, 30f * scale),
                route,
                scale);
            var deadlineRect = new Rect(innerRect.xMax - pad - 104f * scale, tabY, 104f * scale, 30f * scale);
            DrawHudSurface(deadlineRect, _hudBody);
            LocalizedGUI.Label(deadlineRect, deadline, _hudDeadlineStyle);

            // Content starts 122 units below the inner top, which clears the 76 header and the tab
            // row at offset 84 with its 30-unit height.
            var y = innerRect.y + 122f * scale;

            if (_missionDetailsExpanded)
            {
                var bodyRect = new Rect(innerRect.x + pad, y, innerRect.width - pad * 2f, bodyHeight);
                DrawHudSurface(bodyRect, _hudBody);
                LocalizedGUI.Label(Inset(bodyRect, 15f * scale, 9f * scale), bodyText.text, _hudBodyStyle);
                y = bodyRect.yMax + 12f * scale;
            }

            var choiceRect = new Rect(innerRect.x + pad, y, innerRect.width - pad * 2f, choiceHeight);
            DrawHudSurface(choiceRect, _hudChoice);
            DrawSolidRect(
                new Rect(choiceRect.x, choiceRect.y + 10f * scale, 5f * scale, choiceRect.height - 20f * scale),
                new Color(0.22f, 0.84f, 0.87f, 0.84f));
            LocalizedGUI.Label(Inset(choiceRect, 17f * scale, 9f * scale), choiceText.text, _hudChoiceStyle);

            var objectiveRect = new Rect(innerRect.x + pad, choiceRect.yMax + 12f * scale, innerRect.width - pad * 2f, objectiveHeight);
            DrawHudSurface(objectiveRect, _hudObjective);
            if (CurrentPhase == ScenarioPhase.Investigation)
            {
                DrawInvestigationObjectiveBadges(objectiveRect, scale);
            }
            else
            {
                LocalizedGUI.Label(Inset(objectiveRect, 14f * scale, 6f * scale), objectiveText.text, _hudObjectiveStyle);
            }

            // In PerspectiveCheck the conversation modal normally returned earlier. This composer
            // is only reached when the spatial HUD is missing.
            if (CurrentPhase == ScenarioPhase.PerspectiveCheck &&
                !_awaitingPerspectiveSummary)
            {
                DrawStudentUtteranceComposer(scale);
            }
            // The rationale composer appears only after a tension is selected. It disappears once
            // the rationale is submitted.
            if (CurrentPhase == ScenarioPhase.Intervention &&
                !HasSubmittedDeliberationRationale &&
                !string.IsNullOrWhiteSpace(_selectedDeliberationTension))
            {
                DrawDeliberationRationaleComposer(scale);
            }

            // The learning panel is drawn last, so it paints over the mission panel where they
            // overlap.
            DrawIllStructuredLearningPanel(scale);
        }

        /// <summary>
        /// At most one flag can be true. Problem framing, comparison and revision each belong to a
        /// different phase. Within Intervention, the argument form needs no structured argument,
        /// while influence and plan need one. Influence needs no attribution yet, while plan needs
        /// one.
        /// </summary>
        private void DrawIllStructuredLearningPanel(float scale)
        {
            var needsProblemFrame = CurrentPhase == ScenarioPhase.InitialCommitment && !HasProblemFrame;
            // Comparing cases unlocks only after at least two pieces of evidence have been
            // inspected.
            var needsComparativeCase = CurrentPhase == ScenarioPhase.Investigation &&
                                       _commands.Learning.InspectedEvidenceIds.Count >= 2 &&
                                       !_commands.Learning.HasComparedCases;
            var needsArgument = CurrentPhase == ScenarioPhase.Intervention &&
                                HasSubmittedDeliberationRationale &&
                                !HasStructuredArgument;
            var needsInfluence = CurrentPhase == ScenarioPhase.Intervention &&
                                 HasStructuredArgument &&
                                 !(_commands?.Learning.HasInfluenceAttribution ?? false);
            // The composed plan also waits until every intervention has been reviewed. Until then,
            // no form is shown between attribution and plan.
            var needsComposedPlan = CurrentPhase == ScenarioPhase.Intervention &&
                                    HasStructuredArgument &&
                                    (_commands?.Learning.HasInfluenceAttribution ?? false) &&
                                    HasReviewedAllInterventions &&
                                    !HasComposableIntervention;
            var needsRevision = CurrentPhase == ScenarioPhase.Consequence &&
                                HasReviewedAllConsequences &&
                                !HasPostConsequenceRevision;

            if (!needsProblemFrame && !needsComparativeCase && !needsArgument && !needsInfluence && !needsComposedPlan && !needsRevision)
            {
                return;
            }

            // The panel is anchored top-right at 42% of the screen width, capped at 590 scaled
            // units. At 1600x900 and scale 1, that gives a width of min(590, 672), which is 590,
            // and a height of min(650, 852), which is 650.
            var width = Mathf.Min(590f * scale, Screen.width * 0.42f);
            var height = Mathf.Min(650f * scale, Screen.height - 48f * scale);
            var rect = new Rect(Screen.width - width - 24f * scale, 24f * scale, width, height);

            DrawHudSurface(new Rect(rect.x + 7f * scale, rect.y + 8f * scale, rect.width, rect.height), _hudShadow);
            DrawHudSurface(rect, _hudBorder);
            var inner = new Rect(rect.x + 3f * scale, rect.y + 3f * scale, rect.width - 6f * scale, rect.height - 6f * scale);
            DrawHudSurface(inner, _hudPanel);

            // The title uses the same priority order as the dispatch below, so the heading always
            // matches the form drawn.
            LocalizedGUI.Label(
                new Rect(inner.x + 18f * scale, inner.y + 10f * scale, inner.width - 36f * scale, 22f * scale),
                needsProblemFrame
                    ? "PROBLEM FRAMING"
                    : needsComparativeCase
                        ? "COMPARISON CASE LAB"
                        : needsArgument
                        ? "ARGUMENT BUILDER"
                        : needsInfluence
                            ? "INFLUENCE CHECK"
                            : needsComposedPlan
                                ? "SOLUTION WORKBENCH"
                                : "CONSEQUENCE RESPONSE",
                _hudEyebrowStyle);

            // The vertical cursor is passed by ref, so each field helper advances it past what it
            // drew.
            var availableY = inner.y + 42f * scale;
            var x = inner.x + 18f * scale;
            var fieldWidth = inner.width - 36f * scale;
            if (needsProblemFrame)
            {
                DrawProblemFrameFields(x, ref availableY, fieldWidth, scale);
                return;
            }

            if (needsComparativeCase)
            {
                DrawComparisonCaseFields(x, ref availableY, fieldWidth, scale);
                return;
            }

            if (needsArgument)
            {
                DrawStructuredArgumentFields(x, ref availableY, fieldWidth, scale);
                return;
            }

            if (needsInfluence)
            {
                DrawInfluenceAttributionFields(x, ref availableY, fieldWidth, scale);
                return;
            }
            // Every earlier form returned, and the method returned when no flag was set, so this
            // else branch runs only when a revision is needed.
            if (needsComposedPlan)
            {
                DrawSolutionWorkbenchFields(x, ref availableY, fieldWidth, scale);
            }
            else
            {
                DrawSolutionRevisionFields(x, ref availableY, fieldWidth, scale);
            }
        }

        // P6: 問題の大枠を定める Problem Framing を集中入力する。
        private void DrawProblemFrameFields(float x, ref float y, float width, float scale)
        {
            // Each label helper returns its own height, which moves the cursor. TextArea returns
            // the edited string, and assigning it back each pass is what keeps typed text. Lengths
            // are capped at 300 or 360 characters.
            y += DrawHighlightedFieldLabel("WHAT DECISION MUST BE MADE?", x, y, width, scale);
            _frameDecisionDraft = LocalizedGUI.TextArea(new Rect(x, y, width, 58f * scale), _frameDecisionDraft, 300, _hudInputStyle);
            y += 68f * scale;

            y += DrawHighlightedFieldLabel("STAKEHOLDERS", x, y, width, scale);
            // The stakeholder row is fixed, read-only text. It is at least 56 scaled units high
            // and grows if the line wraps.
            var stakeholderHeight = Mathf.Max(56f * scale, _hudBodyStyle.CalcHeight(new GUIContent("Resident Lee  /  Operations  /  Engineer  /  Ombudsperson"), width - 24f * scale) + 12f * scale);
            var stakeholderRect = new Rect(x, y, width, stakeholderHeight);
            DrawHudSurface(stakeholderRect, _hudTextHighlight);
            LocalizedGUI.Label(Inset(stakeholderRect, 12f * scale, 5f * scale), "Resident Lee  /  Operations  /  Engineer  /  Ombudsperson", _hudBodyStyle);
            y += stakeholderHeight + 8f * scale;

            y += DrawHighlightedFieldLabel("WHAT IS STILL UNKNOWN?", x, y, width, scale);
            _frameUnknownsDraft = LocalizedGUI.TextArea(new Rect(x, y, width, 66f * scale), _frameUnknownsDraft, 360, _hudInputStyle);
            y += 76f * scale;

            y += DrawHighlightedFieldLabel("CENTRAL VALUE CONFLICT", x, y, width, scale);
            _frameValueConflictDraft = LocalizedGUI.TextArea(new Rect(x, y, width, 66f * scale), _frameValueConflictDraft, 360, _hudInputStyle);
            y += 82f * scale;

            // Saving hands the three drafts to SubmitProblemFrame. This form keeps showing while
            // HasProblemFrame is false.
            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "SAVE PROBLEM FRAME", ActionIconUv(0, 2), _hudPrimaryStyle, scale))
            {
                SubmitProblemFrame();
            }
        }

        private void DrawComparisonCaseFields(float x, ref float y, float width, float scale)
        {
            // The title array and the "/3" label assume _comparisonCaseIndex stays between 0 and
            // 2. With index 1, the header reads "CASE 2/3 // BENEFITS APPEAL".
            var titles = new[] { "Shelter transition", "Benefits appeal", "Emergency triage" };
            LocalizedGUI.Label(
                new Rect(x, y, width, 28f * scale),
                $"CASE {_comparisonCaseIndex + 1}/3  //  {titles[_comparisonCaseIndex].ToUpperInvariant()}",
                _hudTitleStyle);
            y += 40f * scale;
            // The three drafts are passed by ref, so the helper both shows and updates the fields
            // that ApplyScaffoldDefaults may have cleared.
            DrawLabeledTextArea("RELEVANT SIMILARITY", ref _comparisonSimilarityDraft, x, ref y, width, scale);
            DrawLabeledTextArea("CONSEQUENTIAL DIFFERENCE", ref _comparisonDifferenceDraft, x, ref y, width, scale);
            DrawLabeledTextArea("WHAT TRANSFERS - AND WHAT DOES NOT?", ref _comparisonTransferDraft, x, ref y, width, scale);

            // The save button submits the analysis for the current case index only.
            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "SAVE CASE ANALYSIS", ActionIconUv(0, 2), _hudPrimaryStyle, scale))
            {
                SubmitComparativeCase(_comparisonCaseIndex);
            }
        }

        private void DrawStructuredArgumentFields(float x, ref float y, float width, float scale)
        {
            DrawLabeledTextArea("CLAIM", ref _argumentClaimDraft, x, ref y, width, scale);

            // The evidence line lists inspected ids read-only, for example "EVIDENCE // a + b".
            // With no ids it shows only the prefix. Its height is at least 46 scaled units.
            var evidenceText = "EVIDENCE  //  " +
                               string.Join("  +  ", _commands.Learning.InspectedEvidenceIds);
            var evidenceHeight = Mathf.Max(46f * scale, _hudBodyStyle.CalcHeight(new GUIContent(evidenceText), width - 24f * scale) + 12f * scale);
            var evidenceRect = new Rect(x, y, width, evidenceHeight);
            DrawHudSurface(evidenceRect, _hudTextHighlight);
            LocalizedGUI.Label(Inset(evidenceRect, 12f * scale, 5f * scale), evidenceText, _hudBodyStyle);
            y += evidenceHeight + 8f * scale;

            DrawLabeledTextArea("WARRANT - WHY DOES THE EVIDENCE SUPPORT IT?", ref _argumentWarrantDraft, x, ref y, width, scale);
            DrawLabeledTextArea("COUNTERARGUMENT", ref _argumentCounterDraft, x, ref y, width, scale);
            DrawLabeledTextArea("REMAINING UNCERTAINTY", ref _argumentUncertaintyDraft, x, ref y, width, scale);

            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "SAVE DEFENSIBLE ARGUMENT", ActionIconUv(0, 2), _hudPrimaryStyle, scale))
            {
                SubmitStructuredArgument();
            }
        }

        private void DrawSolutionWorkbenchFields(float x, ref float y, float width, float scale)
        {
            // The six plan fields are single-line text, and the deadline in hours is also entered
            // as a string here. The fields are then drawn at fixed steps down the panel.
            DrawLabeledTextField("SERVICE DECISION", ref _planServiceDraft, x, ref y, width, scale);
            DrawLabeledTextField("REVIEW CONDITION", ref _planReviewDraft, x, ref y, width, scale);
            DrawLabeledTextField("AUDIT SCOPE", ref _planAuditDraft, x, ref y, width, scale);
            DrawLabeledTextField("DECISION OWNER", ref _planOwnerDraft, x, ref y, width, scale);
            DrawLabeledTextField("APPEAL ROUTE", ref _planAppealDraft, x, ref y, width, scale);
            DrawLabeledTextField("RESPONSE DEADLINE (HOURS)", ref _planDeadlineDraft, x, ref y, width, scale);
            // Committing sends all six drafts through SubmitInterventionPlan.
            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "COMMIT COMPOSED PLAN", ActionIconUv(1, 2), _hudPrimaryStyle, scale))
            {
                SubmitInterventionPlan();
            }
        }

        private void DrawInfluenceAttributionFields(float x, ref float y, float width, float scale)
        {
            var prompt = new Rect(x, y, width, 78f * scale);
            DrawHudSurface(prompt, _hudTextHighlight);
            LocalizedGUI.Label(
                Inset(prompt, 12f * scale, 6f * scale),
                "Identify how a specific social encounter shaped your written argument. This records your account, not an AI inference.",
                _hudBodyStyle);
            y += 88f * scale;

            // With no exposure selected, the form attributes the judgment to independently
            // inspected evidence and shows fixed fallback text instead of a source summary.
            var source = SelectedSocialExposure();
            var sourceLabel = source == null
                ? "INDEPENDENT EVIDENCE"
                : source.SourceName.ToUpperInvariant();
            var sourceText = source == null
                ? "No social encounter selected. Attribute the judgment to evidence you inspected independently."
                : source.Summary;
            // The source button does not submit anything. It only moves the selection to the next
            // social exposure.
            if (DrawIconButton(
                    new Rect(x, y, width, 42f * scale),
                    "SOURCE  //  " + sourceLabel + "   NEXT  >",
                    ActionIconUv(2, 2),
                    _hudSubmitStyle,
                    scale))
            {
                CycleSocialExposure();
            }
            y += 52f * scale;
            var sourceRect = new Rect(x, y, width, 94f * scale);
            DrawHudSurface(sourceRect, _hudTextHighlight);
            LocalizedGUI.Label(
                Inset(sourceRect, 12f * scale, 7f * scale),
                sourceText,
                _hudBodyStyle);
            y += 104f * scale;

            // The four relationship options form a 2x2 grid, with row = index / 2 and column =
            // index % 2. Index 2 (Changed) lands at row 1, column 0. The selected option is drawn
            // with the highlighted style.
            var relationshipValues = new[]
            {
                InfluenceAttributionType.Reinforced,
                InfluenceAttributionType.Resisted,
                InfluenceAttributionType.Changed,
                InfluenceAttributionType.IndependentEvidence
            };
            var gap = 7f * scale;
            var optionWidth = (width - gap) / 2f;
            for (var index = 0; index < relationshipValues.Length; index++)
            {
                var value = relationshipValues[index];
                var row = index / 2;
                var column = index % 2;
                var style = value == _selectedInfluenceType ? _hudSelectedStyle : _hudSubmitStyle;
                if (LocalizedGUI.Button(
                    new Rect(x + column * (optionWidth + gap), y + row * (42f * scale + gap), optionWidth, 42f * scale),
                    value == InfluenceAttributionType.IndependentEvidence
                        ? "INDEPENDENT"
                        : value.ToString().ToUpperInvariant(),
                    style))
                {
                    _selectedInfluenceType = value;
                }
            }
            // This skips past the grid: two 42-unit rows plus one 7-unit gap, which is 91 at scale
            // 1.
            y += 91f * scale;

            y += DrawHighlightedFieldLabel("RELATIONSHIP  //  " + _selectedInfluenceType.ToString().ToUpperInvariant(), x, y, width, scale);
            // The rationale is capped at 500 characters. It is saved together with the selected
            // source and relationship by SubmitInfluenceAttribution.
            _influenceRationaleDraft = LocalizedGUI.TextArea(new Rect(x, y, width, 96f * scale), _influenceRationaleDraft, 500, _hudInputStyle);
            y += 110f * scale;
            if (DrawIconButton(new Rect(x, y, width, 42f * scale), "SAVE INFLUENCE LINK", ActionIconUv(0, 2), _hudPrimaryStyle, scale))
            {
                SubmitInfluenceAttribution();
            }
        }
    }
}
