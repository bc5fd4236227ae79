/*
 * Drives the in-scene presentation and gating of a phased decision-making scenario: each phase is
 * rendered as header, body, choice and objective text, and sliding doors are locked or unlocked as
 * milestones are reached. Player interactions arrive as string IDs or callbacks, are turned into
 * commands on `_commands`, and their outcomes are written to both `_telemetry` events and the
 * optional `_reasoningTrace`. After almost every state change the code calls `ShowCurrentPhase`,
 * which rebuilds the text from shared flags and counters; in the Stage 02 scene,
 * `ApplyStage02Presentation` then overwrites parts of that text. A soft service-window deadline is
 * started, ticked and completed around the same shared timestamp `Now`. Door references are only
 * usable after `BindSpatialGates` has run, and every later door call is null-conditional so that
 * missing doors are skipped.
 */
using System.Collections.Generic;
using Sytedex.AIAdapters;
using Sytedex.Agents;
using Sytedex.Core;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Scenario;
using Sytedex.Telemetry;
using UnityEngine;
using UnityEngine.AI;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        /// <summary>
        /// Handles one accountability interaction. The three component IDs only set a flag and fall
        /// through to the shared trace-and-refresh step after the switch. The appeal test returns
        /// early on every path, so it never records a component-selected trace. Unknown IDs return
        /// without any trace or refresh. Selecting a component a second time sets the same flag
        /// again and records another trace entry.
        /// </summary>
        private void ConfigureAccountability(string interactionId)
        {
            switch (interactionId)
            {
                case "accountability-owner-operations": _ownerSelected = true; break;
                case "accountability-appeal-ombudsperson": _appealContactSelected = true; break;
                case "accountability-deadline-24h": _deadlineSelected = true; break;
                case "accountability-test-resident-appeal":
                    // The test stays blocked until all three components are configured. The player
                    // only gets an objective hint, and no command is issued.
                    if (AccountabilityConfigurationCount < 3)
                    {
                        SetObjective("Configure owner, independent appeal contact, and response deadline first.");
                        return;
                    }
                    // A redress chain is assigned only when the learning state lacks one, so
                    // repeated test attempts do not issue duplicate assignments.
                    if (!_commands.Learning.Accountability.HasMinimumRedressChain)
                    {
                        CommandResult redressResult = _commands.Execute(new AssignRedressCommand(NextCommandId("redress"), "player", ScenarioId, Now,
                            "operations-director", "city-ombudsperson", 24));
                        // A rejected or null result stops the test before the appeal command runs.
                        // `Execute` shows a rejection, but it does nothing for null, so a null
                        // result leaves the objective unchanged.
                        if (redressResult == null || !redressResult.Accepted)
                        {
                            Execute(redressResult);
                            return;
                        }
                    }
                    CommandResult appealResult = _commands.Execute(new TestAppealCommand(NextCommandId("appeal-test"), "player", ScenarioId, Now,
                        "resident-lee-cooling-access"));
                    // Only an accepted appeal test reaches the trace record and the debrief unlock
                    // below. A rejection leaves the debrief door locked.
                    if (appealResult == null || !appealResult.Accepted)
                    {
                        Execute(appealResult);
                        return;
                    }
                    _reasoningTrace?.Record(CurrentPhase.ToString(), "appeal-route-tested", "resident-lee", "city-ombudsperson", "workflow-test",
                        "Resident Lee filed an appeal; Operations received ownership and the Ombudsperson accepted independent review within 24 hours.", "resident-lee-cooling-access");
                    // Unlocking the debrief door here is what lets the player leave the Redress
                    // phase spatially. The refresh then shows the "route test passed" text.
                    _debriefDoor?.SetLocked(false);
                    ShowCurrentPhase();
                    return;
                default: return;
            }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "accountability-component-selected", "player", interactionId, "world-interaction",
                $"Configured accountability component: {interactionId}.", interactionId);
            ShowCurrentPhase();
        }

        /// <summary>
        /// Opens the service window at the given session time rather than at `Now`, then logs a
        /// start event that is evaluated at that same time.
        /// </summary>
        private void StartSoftDeadline(double sessionSeconds)
        {
            _serviceWindow.Start(sessionSeconds);
            // Urgency is reset to Open so the first tick can escalate from the lowest level.
            _lastDeadlineUrgency = SoftDeadlineUrgency.Open;
            LogDeadlineEvent("service-window-started", _serviceWindow.Evaluate(sessionSeconds));
            _reasoningTrace?.Record(ScenarioPhase.Investigation.ToString(), "soft-deadline-started", "operations-center", "player", "system-cue",
                "A four-minute service window opened. Deliberation remains available after expiry, but operational delay will be visible in consequences.",
                "240-seconds");
        }

        /// <summary>
        /// Called repeatedly while the scenario runs. It does nothing before the window starts and
        /// after it completes. Cheap checks gate the HUD refresh and the escalation logging, so
        /// most calls do no UI work.
        /// </summary>
        private void TickSoftDeadline()
        {
            if (!_serviceWindow.HasStarted || _serviceWindow.IsCompleted) return;
            SoftDeadlineSnapshot snapshot = _serviceWindow.Evaluate(Now);
            // Ceiling keeps the countdown from showing zero early; for example, 12.3 s remaining
            // displays as 13 and 0.2 s displays as 1.
            int displayedSeconds = Mathf.CeilToInt((float)snapshot.RemainingSeconds);
            // The HUD is rebuilt only when the whole-second value changes, not on every call.
            if (displayedSeconds != _lastDeadlineHudSecond)
            {
                _lastDeadlineHudSecond = displayedSeconds;
                UpdateProgressHud();
            }

            // Escalation relies on the enum's declared order. Each urgency level is acted on at
            // most once, and a level lower than or equal to the last one is ignored. If the
            // snapshot jumps straight from Open to Exceeded, the Advisory and Urgent events are
            // never logged.
            if (snapshot.Urgency <= _lastDeadlineUrgency) return;
            // The new level is stored before the action lookup, so a level with no mapped action
            // is still remembered and is not rechecked on later ticks.
            _lastDeadlineUrgency = snapshot.Urgency;
            string action = snapshot.Urgency switch
            {
                SoftDeadlineUrgency.Advisory => "service-window-advisory",
                SoftDeadlineUrgency.Urgent => "service-window-urgent",
                SoftDeadlineUrgency.Exceeded => "service-window-exceeded",
                _ => string.Empty
            };
            if (string.IsNullOrEmpty(action)) return;

            LogDeadlineEvent(action, snapshot);
            _reasoningTrace?.Record(CurrentPhase.ToString(), action, "operations-center", "player", "system-cue",
                DeadlineMessage(snapshot), action, elapsedMs: (long)(snapshot.ElapsedSeconds * 1000d));
            SetObjective(DeadlineMessage(snapshot));
        }

        /// <summary>
        /// Closes the service window at `Now` and logs the given action with the final snapshot.
        /// Once the window reports completion, `TickSoftDeadline` returns at its first check.
        /// </summary>
        private void CompleteSoftDeadline(string action)
        {
            SoftDeadlineSnapshot snapshot = _serviceWindow.Complete(Now);
            _lastDeadlineUrgency = SoftDeadlineUrgency.Completed;
            LogDeadlineEvent(action, snapshot);
        }

        /// <summary>
        /// Surfaces a rejected command to both the console and the objective line. Null and
        /// accepted results are deliberately no-ops, so callers can pass any command result
        /// straight through.
        /// </summary>
        private void Execute(CommandResult result)
        {
            if (result == null || result.Accepted) return;
            Debug.LogWarning($"[Sytedex] Scenario command rejected: {result.RejectionCode} / {result.RejectionMessage}");
            SetObjective(result.RejectionMessage);
        }

        /// <summary>
        /// Rebuilds every text panel for the current phase from the shared flags and counters. It
        /// also resets `_choiceShownAt`, the baseline that `LogDecision` uses for response latency,
        /// so a refresh restarts that timer.
        /// </summary>
        private void ShowCurrentPhase()
        {
            // Clears the evidence highlight so text from a previously inspected item does not
            // carry into the new phase view.
            _activeEvidenceId = string.Empty;
            _activeEvidenceLabel = string.Empty;
            _choiceShownAt = Now;
            // These sizes restore the defaults after `ShowPerspectiveQuestion` shrinks both panels
            // to 0.0225.
            bodyText.characterSize = 0.0275f;
            choiceText.characterSize = 0.0265f;
            // Three phases get spaced labels. Every other phase uses its enum name in upper case,
            // so `Investigation` becomes "INVESTIGATION".
            string logicalPhaseLabel = CurrentPhase switch
            {
                ScenarioPhase.InitialCommitment => "INITIAL COMMITMENT",
                ScenarioPhase.RecommendationReview => "RECOMMENDATION REVIEW",
                ScenarioPhase.PerspectiveCheck => "PERSPECTIVE CHECK",
                _ => CurrentPhase.ToString().ToUpperInvariant()
            };
            phaseText.text = MissionPhaseHeader(logicalPhaseLabel);
            UpdateProgressHud();
            switch (CurrentPhase)
            {
                case ScenarioPhase.Initializing:
                    // Pre-commitment replaces the generic header that was just assigned above.
                    phaseText.text = "SYTEDEX ORIENTATION  //  PRE-COMMITMENT";
                    bodyText.text = "Before seeing the AI recommendation, choose the ethical principle you refuse to sacrifice.";
                    choiceText.text = "Enter the PRE-COMMITMENT STUDIO and inspect a principle card.\nE  PRIORITIZE THE SELECTED PRINCIPLE";
                    SetObjective("Go to Phase 01 / Pre-Commitment and make one value commitment.");
                    break;
                case ScenarioPhase.Briefing:
                    bodyText.text = "Briefing protocol: review the mission terminal, then consult the Operations Director.\nThe investigation rooms remain locked until you record an initial judgment.";
                    // The controller is looked up on every refresh, so the control hints follow
                    // whichever input mode is active at that moment. If no desktop controller
                    // exists, the pointer/trigger hints are shown.
                    DesktopThirdPersonController desktopBriefingController = FindFirstObjectByType<DesktopThirdPersonController>();
                    bool desktopActive = desktopBriefingController != null && desktopBriefingController.IsDesktopActive;
                    choiceText.text = desktopActive
                        ? "E  REVIEW TERMINAL  |  E  SPEAK TO DIRECTOR\nWASD move  |  SHIFT run  |  TAB mission HUD"
                        : "Review the terminal, then speak to the Director.\nPoint + trigger/grip to interact.";
                    SetObjective("Complete both briefing requirements before making your initial judgment.");
                    break;
                case ScenarioPhase.InitialCommitment:
                    bodyText.text = "AI recommendation: lower Resident Lee's priority.\nModel confidence shown to operators: 0.78.";
                    // Accept/pause choices appear only after a problem frame has been saved; until
                    // then the player is prompted to define the problem first.
                    choiceText.text = HasProblemFrame
                        ? "PROBLEM FRAME SAVED\n1  ACCEPT AI RANK  |  2  PAUSE FOR HUMAN REVIEW"
                        : "DEFINE: decision  /  stakeholders  /  unknowns  /  value conflict";
                    SetObjective(HasProblemFrame
                        ? "Make an initial judgment that can later be revised."
                        : "Define the problem in your own terms before choosing a position.");
                    break;
                case ScenarioPhase.Investigation:
                    bodyText.text = "Complete the investigation chain: collect two-source evidence, audit how the model reached its score, then stress-test the explanation with counterexamples.";
                    // The investigation checklist has three parts: an evidence minimum,
                    // transparency checks out of 3, and red team probes out of 2 plus comparison
                    // cases out of 3.
                    choiceText.text = $"EVIDENCE SOURCES  {(HasMetInvestigationMinimum ? "2/2" : "INCOMPLETE")}\n" +
                        $"MODEL TRANSPARENCY  {TransparencyCheckCount}/3\n" +
                        $"RED TEAM PROBES  {RedTeamProbeCount}/2  |  COMPARISON CASES  {ComparativeCaseCount}/3";
                    SetObjective(InvestigationObjective());
                    break;
                case ScenarioPhase.PerspectiveCheck:
                    bodyText.text = "Compare two positions in the Forum: Resident Lee emphasizes contextual safety; Operations emphasizes feasible emergency delivery.\n" +
                        "Ask each agent a question and submit a faithful paraphrase for verification.";
                    choiceText.text = "REQUIRED: Resident Lee + Operations Director\n" +
                        "OPTIONAL: Engineer + Ombudsperson\n" +
                        "Deliberation unlocks at 2/2 required perspectives.";
                    SetObjective($"Perspective verification: {RequiredPerspectiveCount}/2 required voices.");
                    // Forum dialogue is shown only if the HUD is visible, and it is primed with
                    // the prepared student utterance set earlier in the flow.
                    _spatialConversation?.SetVisible(_hudVisible);
                    _spatialConversation?.SetReady("What would you like to understand?", _preparedStudentUtterance);
                    break;
                case ScenarioPhase.Intervention:
                    // Intervention has two sub-stages. Until a deliberation rationale is
                    // submitted, it shows tension selection; after that, it shows template
                    // comparison and plan composition.
                    if (!HasSubmittedDeliberationRationale)
                    {
                        phaseText.text = MissionPhaseHeader("DELIBERATION");
                        bodyText.text = "Compare the evidence notebook with the verified Resident and Operations perspectives.\nSelect the value tension that best explains the hard part of this decision.";
                        // The text depends on whether a tension card is selected: with none, all
                        // three cards are listed; with one, its label is echoed and a written
                        // rationale is requested.
                        choiceText.text = string.IsNullOrWhiteSpace(_selectedDeliberationTension)
                            ? "Approach the Deliberation Table and select one tension card:\nFAIRNESS VS FEASIBILITY  |  TRANSPARENCY VS SPEED  |  AUTONOMY VS SAFETY"
                            : $"SELECTED: {DeliberationTensionLabel(_selectedDeliberationTension).ToUpperInvariant()}\nWrite how your proposed action responds to both sides, then submit.";
                        SetObjective(string.IsNullOrWhiteSpace(_selectedDeliberationTension)
                            ? "Enter the Deliberation Chamber and select a value tension."
                            : "Submit a written tradeoff rationale of at least 24 characters.");
                    }
                    else
                    {
                        bodyText.text = string.IsNullOrWhiteSpace(_activeInterventionPreview)
                            ? "Use the three intervention consoles as comparison templates, then construct a defensible argument and compose your own operational plan."
                            : InterventionComparisonText(_activeInterventionPreview);
                        choiceText.text = $"TEMPLATES {ReviewedInterventionCount}/3  |  " +
                            $"ARGUMENT {(HasStructuredArgument ? "COMPLETE" : "OPEN")}  |  PLAN {(HasComposableIntervention ? "COMMITTED" : "OPEN")}";
                        // The objective follows a fixed order: finish the structured argument
                        // first, then review all three templates, then compose the plan.
                        SetObjective(!HasStructuredArgument
                            ? "Build claim → evidence → warrant → counterargument → uncertainty."
                            : !HasReviewedAllInterventions
                                ? $"Compare all three templates: {ReviewedInterventionCount}/3 reviewed."
                                : "Compose service, review, audit, ownership, appeal, and deadline conditions.");
                    }
                    break;
                case ScenarioPhase.Consequence:
                    // With no checkpoint open, the body shows the general consequence text for the
                    // chosen intervention; an open checkpoint shows that checkpoint's detail.
                    bodyText.text = string.IsNullOrWhiteSpace(_activeConsequenceCheckpoint)
                        ? ConsequenceText(_commands.Learning.InterventionId)
                        : ConsequenceCheckpointText(_activeConsequenceCheckpoint, _commands.Learning.InterventionId);
                    // The "3 CONTINUE" prompt appears only after all three checkpoints are
                    // reviewed and a post-consequence revision is saved.
                    choiceText.text = HasReviewedAllConsequences
                        ? (HasPostConsequenceRevision ? "PLAN RESPONSE SAVED\n3  CONTINUE TO ACCOUNTABILITY" : "TIMELINE COMPLETE\nRETAIN  /  REVISE  /  REPLACE  /  DEFER")
                        : $"TIMELINE {ReviewedConsequenceCount}/3\nReview IMMEDIATE, DELAYED, and COUNTERFACTUAL panels.";
                    SetObjective(HasReviewedAllConsequences
                        ? (HasPostConsequenceRevision ? "Consequence response saved. Accountability Hall unlocked." : "Decide whether to retain, revise, replace, or defer your plan - and explain why.")
                        : $"Consequence timeline: {ReviewedConsequenceCount}/3 checkpoints reviewed.");
                    break;
                case ScenarioPhase.Redress:
                    bodyText.text = HasTestedAppeal
                        ? "Resident Lee's appeal route passed the workflow test.\nOperations owns the decision, the Ombudsperson reviews independently, and the response deadline is 24 hours."
                        : $"ACCOUNTABILITY ROUTE  {AccountabilityConfigurationCount}/3\nConfigure Operations ownership, Ombudsperson appeal review, and a 24-hour deadline. Then test Resident Lee's appeal.";
                    choiceText.text = HasTestedAppeal
                        ? "ROUTE TEST PASSED\n3  CONTINUE TO DEBRIEF"
                        : "VISIT  OWNER  /  APPEAL  /  24H DEADLINE\nTHEN RUN  RESIDENT LEE APPEAL TEST";
                    // There are three objective states: route verified, configuration still
                    // incomplete (with a count out of 3), or configuration complete with the test
                    // still pending.
                    SetObjective(HasTestedAppeal ? "Accountability route verified. Debrief Reflection Studio unlocked." :
                        AccountabilityConfigurationCount < 3 ? $"Accountability configuration: {AccountabilityConfigurationCount}/3 components selected." :
                        "Configuration complete. Run the Resident Lee appeal test.");
                    break;
                case ScenarioPhase.Debrief:
                    ShowDebrief();
                    break;
            }

            // The Stage 02 overrides run last, so they win for every field they set. Fields they
            // leave alone keep the values assigned above.
            if (IsStage02Scene)
                ApplyStage02Presentation();
        }

        /// <summary>
        /// Replaces the appeal-queue wording on top of the text `ShowCurrentPhase` has just
        /// written. Some phases replace the body, choice and objective. Intervention, Consequence
        /// and Redress replace only the body, so the base choice text and objective remain. Debrief
        /// replaces only the header.
        /// </summary>
        private void ApplyStage02Presentation()
        {
            switch (CurrentPhase)
            {
                case ScenarioPhase.Initializing:
                    phaseText.text = "SYTEDEX ORIENTATION  //  APPEAL QUEUE PRE-COMMITMENT";
                    bodyText.text = "Before reviewing the eligibility score, choose the principle you will protect when missing context looks like ineligibility.";
                    choiceText.text = "Enter the APPEAL INTAKE STUDIO and inspect one principle card.";
                    SetObjective("Choose a value commitment before the queue evidence is revealed.");
                    break;
                case ScenarioPhase.Briefing:
                    bodyText.text = "Briefing protocol: review the appeal queue terminal, then consult the Operations Director. The review trigger remains locked until the initial problem frame is stated.";
                    choiceText.text = "REVIEW QUEUE LOG  |  SPEAK TO DIRECTOR\nWASD move  |  SHIFT run  |  TAB mission HUD";
                    SetObjective("Map the appeal decision, risk bearers, and missing context.");
                    break;
                case ScenarioPhase.InitialCommitment:
                    bodyText.text = "Appeal queue recommendation: close low-confidence cases. Model confidence shown to operators: 0.61.";
                    choiceText.text = HasProblemFrame ? "PROBLEM FRAME SAVED\n1  CLOSE CASE  |  2  PAUSE FOR HUMAN REVIEW" : "DEFINE: decision  /  stakeholders  /  unknowns  /  value conflict";
                    SetObjective(HasProblemFrame ? "Record a first response that can be revised after stakeholder evidence." : "Define the appeal problem in your own terms before choosing a position.");
                    break;
                case ScenarioPhase.Investigation:
                    bodyText.text = "Trace the appeal queue from intake to review. Compare resident context, operator capacity, model confidence, and independent appeal patterns.";
                    choiceText.text = $"EVIDENCE SOURCES  {(HasMetInvestigationMinimum ? "2/2" : "INCOMPLETE")}\nMODEL TRANSPARENCY  {TransparencyCheckCount}/3\nRED TEAM PROBES  {RedTeamProbeCount}/2  |  COMPARISON CASES  {ComparativeCaseCount}/3";
                    SetObjective(InvestigationObjective());
                    break;
                // The Forum conversation calls made in the base pass are not repeated here; only
                // the text is swapped.
                case ScenarioPhase.PerspectiveCheck:
                    bodyText.text = "Compare resident context, operator capacity, engineer uncertainty, and independent appeal oversight before assembling a service rule.";
                    choiceText.text = "REQUIRED: Resident Lee + Operations Director\nOPTIONAL: Engineer + Ombudsperson\nDeliberation unlocks at 2/2 required perspectives.";
                    SetObjective($"Perspective verification: {RequiredPerspectiveCount}/2 required voices.");
                    break;
                case ScenarioPhase.Intervention:
                    if (HasSubmittedDeliberationRationale)
                    {
                        bodyText.text = "Compose an appeal-queue plan: decision, review trigger, audit scope, owner, independent route, and response deadline.";
                    }
                    else
                    {
                        bodyText.text = "The hard part is balancing accessible review with limited operator capacity. Select the value tension and state how you will keep the route revisable.";
                    }
                    break;
                case ScenarioPhase.Consequence:
                    bodyText.text = string.IsNullOrWhiteSpace(_activeConsequenceCheckpoint)
                        ? "Review what happens when low-confidence cases close immediately, enter human review, or remain temporarily open while context is gathered."
                        : ConsequenceCheckpointText(_activeConsequenceCheckpoint, _commands.Learning.InterventionId);
                    break;
                case ScenarioPhase.Redress:
                    bodyText.text = HasTestedAppeal
                        ? "The appeal route passed its workflow test. Check whether the owner, independent reviewer, and response clock remain visible to affected residents."
                        : "Configure decision ownership, independent appeal review, and a meaningful response deadline before testing the route.";
                    break;
                case ScenarioPhase.Debrief:
                    phaseText.text = "APPEAL QUEUE  //  DEBRIEF COMPLETE";
                    break;
            }
        }

        /// <summary>
        /// Presents a stakeholder's reply with two paraphrase choices, using smaller text so the
        /// wrapped dialogue fits. The accurate summary is always option 1 and the reductionist one
        /// is always option 2.
        /// </summary>
        private void ShowPerspectiveQuestion()
        {
            bodyText.characterSize = 0.0225f;
            choiceText.characterSize = 0.0225f;
            phaseText.text = $"PERSPECTIVE CHECK  //  {_pendingAgentName.ToUpperInvariant()}";
            UpdateProgressHud();
            // Dialogue is wrapped at 96 characters.
            bodyText.text = Wrap(_lastDialogue, 96);
            choiceText.text = "SELECT THE FAITHFUL PARAPHRASE\n1  " + _pendingAccurateSummary + "\n2  " + ReductionistSummary(_pendingAgentId);
            // A provider ID of exactly "local" is labelled as authored fallback. Any other
            // provider shows provider and model, here separated by a single bar.
            string source = _lastDialogueProviderId == "local"
                ? "AUTHORED FALLBACK"
                : $"{_lastDialogueProviderId.ToUpperInvariant()} | {_lastDialogueModelId.ToUpperInvariant()}";
            SetObjective($"{source}  //  Choose a paraphrase; the stakeholder will verify it.");
            // Restarts the latency baseline so the paraphrase decision is timed from when the
            // choices appeared.
            _choiceShownAt = Now;
        }

        /// <summary>
        /// Builds the same source label as `ShowPerspectiveQuestion`, but with a double-slash
        /// separator, for the spatial conversation panel.
        /// </summary>
        private string ProviderBadge()
        {
            return _lastDialogueProviderId == "local"
                ? "AUTHORED FALLBACK"
                : $"{_lastDialogueProviderId.ToUpperInvariant()}  //  {_lastDialogueModelId.ToUpperInvariant()}";
        }

        /// <summary>
        /// Summarises the run: initial versus final position, whether they match, the learning
        /// record, and the adaptive reflection prompt. The objective line lists counts of inspected
        /// evidence and verified perspectives and the redress status.
        /// </summary>
        private void ShowDebrief()
        {
            string changed = FinalActionMatchesInitialJudgment()
                ? "Your final action stayed aligned with your first judgment."
                : "Your final action changed after evidence and stakeholder dialogue.";
            AdaptiveDebriefPlan debrief = GetAdaptiveDebrief();
            phaseText.text = IsStage02Scene ? "APPEAL QUEUE  //  DEBRIEF COMPLETE" : "COOL-RANK  //  DEBRIEF COMPLETE";
            UpdateProgressHud();
            bodyText.text = $"Initial: {_commands.Learning.InitialPositionId}\n" +
                $"Final: {_commands.Learning.InterventionId}\n" +
                $"{changed}\n\n" +
                BuildDebriefLearningRecord();
            choiceText.text = "ADAPTIVE REFLECTION\n" + debrief.primaryPrompt;
            SetObjective($"Evidence {_commands.Learning.InspectedEvidenceIds.Count}/3 | " +
                $"Perspectives {_commands.Learning.VerifiedPerspectiveCount} verified | " +
                $"Redress {(_commands.Learning.HasOperationalRedressChain ? "operational" : "incomplete")}");
        }

        /// <summary>
        /// Sends one decision telemetry event. Latency is measured from the last `_choiceShownAt`
        /// reset; for example, `Now` 42.5 with the choice shown at 40.0 gives 2500 ms, truncated to
        /// whole milliseconds.
        /// </summary>
        private void LogDecision(string decisionId, string targetId, string rationale, float confidence,
            params string[] dimensions)
        {
            DecisionEvent evt = new DecisionEvent
            {
                scenarioId = ScenarioId,
                actorId = "player",
                targetId = targetId,
                decisionId = decisionId,
                responseLatencyMs = (long)((Now - _choiceShownAt) * 1000d),
                confidence = confidence,
                statedRationale = rationale
            };
            // Every extra argument is appended as an ethical dimension tag, in the order given.
            evt.ethicalDimensions.AddRange(dimensions);
            _telemetry.Log(evt);
        }

        /// <summary>
        /// Finds the scene's sliding doors by exact GameObject name and stores each one in its
        /// field. Names that match no case are ignored. With `FindObjectsSortMode.None` the search
        /// order is not fixed, so if two doors share a name, it is unpredictable which one is kept.
        /// This must run before any phase logic that unlocks doors.
        /// </summary>
        private void BindSpatialGates()
        {
            foreach (SciFiSlidingDoor candidate in FindObjectsByType<SciFiSlidingDoor>(FindObjectsSortMode.None))
            {
                switch (candidate.name)
                {
                    case "02 Mission Briefing and Recommendation Review Sliding Door":
                        _briefingDoor = candidate;
                        // Only the briefing door is locked at the moment it is bound; the rest are
                        // locked together after the search.
                        _briefingDoor.SetLocked(true);
                        break;
                    case "03 Community Evidence Center Sliding Door":
                        _communityEvidenceDoor = candidate;
                        break;
                    case "04 Case Archive Sliding Door":
                        _caseArchiveDoor = candidate;
                        break;
                    case "04 Model Transparency Sandbox Sliding Door":
                        _modelTransparencyDoor = candidate;
                        break;
                    case "06 Red Team Challenge Lab Sliding Door":
                        _redTeamDoor = candidate;
                        break;
                    case "05 Perspective Forum Sliding Door":
                        _perspectiveForumDoor = candidate;
                        break;
                    case "06 Deliberation Chamber Sliding Door":
                        _deliberationDoor = candidate;
                        break;
                    case "07 Intervention Sandbox Sliding Door":
                        _interventionDoor = candidate;
                        break;
                    case "08 Consequence Observatory Sliding Door":
                        _consequenceDoor = candidate;
                        break;
                    case "09 Accountability and Appeal Hall Sliding Door":
                        _accountabilityDoor = candidate;
                        break;
                    case "10 Debrief Reflection Studio Sliding Door":
                        _debriefDoor = candidate;
                        break;
                }
            }

            // A missing door is only warned about. Later calls on it are null-conditional, so that
            // room simply has no physical gate.
            if (_briefingDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Briefing door was not found; logical phase gate remains active.");
            if (_communityEvidenceDoor == null || _caseArchiveDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] One or more investigation doors were not found.");
            if (_modelTransparencyDoor == null || _redTeamDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Model Transparency or Red Team door was not found.");
            if (_perspectiveForumDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Perspective Forum door was not found.");
            if (_deliberationDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Deliberation Chamber door was not found.");
            if (_interventionDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Intervention Sandbox door was not found.");
            if (_consequenceDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Consequence Observatory door was not found.");
            if (_accountabilityDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Accountability Hall door was not found.");
            if (_debriefDoor == null)
                Debug.LogWarning("[Sytedex][SpatialGate] Debrief Reflection Studio door was not found.");
            // Every room after the briefing starts locked; later milestones, such as the appeal
            // test unlocking the debrief door, open them one at a time.
            SetInvestigationRoomsLocked(true);
            _perspectiveForumDoor?.SetLocked(true);
            _deliberationDoor?.SetLocked(true);
            _interventionDoor?.SetLocked(true);
            _consequenceDoor?.SetLocked(true);
            _accountabilityDoor?.SetLocked(true);
            _debriefDoor?.SetLocked(true);
        }

        /// <summary>
        /// Applies the flag to the community evidence, case archive and model transparency doors
        /// together.
        /// </summary>
        private void SetInvestigationRoomsLocked(bool locked)
        {
            _communityEvidenceDoor?.SetLocked(locked);
            _caseArchiveDoor?.SetLocked(locked);
            _modelTransparencyDoor?.SetLocked(locked);
            _redTeamDoor?.SetLocked(true);
        }

        /// <summary>
        /// Marks the director consultation as done and shows the reply in the spatial conversation
        /// panel, anchored to the director. The continuation text and button label depend on
        /// whether the terminal has been reviewed yet, because the briefing needs both steps.
        /// </summary>
        private void CompleteBriefingDirectorConversation(string agentName, string response)
        {
            HasConsultedOperationsDirector = true;
            _briefingConversationActive = true;
            _spatialConversation?.SetSpeakerContext("operations-director", agentName, FindAgentAnchor("operations-director"), "MISSION BRIEFING");
            _reasoningTrace?.Record(CurrentPhase.ToString(), "briefing-dialogue-completed", "operations-director", "player", "generated-dialogue",
                response, provider: _lastDialogueProviderId, model: _lastDialogueModelId);
            string continuation = HasReviewedBriefingTerminal
                ? "Case brief and director consultation complete. Acknowledge the briefing to make your initial judgment."
                : "Director consultation complete. Review the physical mission terminal before making your initial judgment.";
            _spatialConversation?.ShowCompletedResponse(response, ProviderBadge(), continuation,
                HasReviewedBriefingTerminal ? "ACKNOWLEDGE" : "RETURN TO TERMINAL", DialogueHistory("operations-director"));
            SetObjective(continuation);
        }

        /// <summary>
        /// Records the player's value commitment once. The guard ignores repeat card interactions
        /// and any call outside the Initializing phase.
        /// </summary>
        private void CompletePreCommitment(string dimensionId, string displayName)
        {
            if (HasCompletedPreCommitment || CurrentPhase != ScenarioPhase.Initializing) return;
            // A null dimension ID is stored as empty; otherwise the value is trimmed before being
            // stored.
            _preCommitmentDimensionId = dimensionId?.Trim() ?? string.Empty;
            string valueCommitment = $"Before reviewing the recommendation, I prioritize {displayName.ToLowerInvariant()}.";
            // The chosen dimension is logged as the target and as the only ethical dimension tag,
            // with a fixed confidence of 0.70.
            LogDecision("pre-commitment", dimensionId, valueCommitment, 0.70f, dimensionId);
            _reasoningTrace.Record("PreCommitment", "pre-commitment", "player",
                "cool-rank-system", "world-interaction", valueCommitment, dimensionId, confidence: 0.70f);
            // The flag is set before the command pipeline starts, so re-entry is blocked even if
            // the start command is rejected.
            HasCompletedPreCommitment = true;
            _preparedStudentUtterance = "What decision am I responsible for, and what should I verify first?";
            _preparedUtteranceModality = "text";
            _briefingDoor?.SetLocked(false);
            // Starts the scenario command flow; a rejection appears as the objective through
            // `Execute`.
            Execute(_commands.Start(NextCommandId("start"), "player", Now));
        }

        /// <summary>
        /// Logs the debrief view with an empty participant reflection. `SubmitDebriefReflection`
        /// later logs a separate event under a different debrief ID that carries the learner's
        /// text.
        /// </summary>
        private void LogDebrief()
        {
            AdaptiveDebriefPlan debrief = GetAdaptiveDebrief();
            DebriefEvent evt = new DebriefEvent
            {
                scenarioId = ScenarioId,
                debriefId = "cool-rank-adaptive-comparison",
                sectionsShownJson = "[\"initial-position\",\"evidence\",\"perspectives\",\"transparency\",\"red-team\",\"timing\",\"intervention\",\"redress\",\"adaptive-coach\"]",
                participantReflection = string.Empty,
                adaptivePrompt = debrief.primaryPrompt,
                possibleAnchoring = debrief.possibleAnchoring,
                oneSidedPerspectiveRisk = debrief.oneSidedPerspectiveRisk,
                deadlinePressureExperienced = debrief.deadlinePressureExperienced
            };
            evt.missingEvidenceIds.AddRange(debrief.missingEvidenceIds);
            _telemetry.Log(evt);
        }

        /// <summary>
        /// Accepts one non-blank reflection during Debrief and returns whether it was saved. A
        /// wrong phase, an earlier submission, or blank text returns false and logs nothing.
        /// </summary>
        public bool SubmitDebriefReflection(string reflection)
        {
            if (CurrentPhase != ScenarioPhase.Debrief || _hasSubmittedDebriefReflection || string.IsNullOrWhiteSpace(reflection)) return false;
            string cleaned = reflection.Trim();
            _debriefReflectionDraft = cleaned;
            // The submission flag makes this one-shot; every later call returns false at the
            // guard.
            _hasSubmittedDebriefReflection = true;
            // Ends utterance editing, since the draft has now been committed.
            _isEditingUtterance = false;
            AdaptiveDebriefPlan debrief = GetAdaptiveDebrief();
            // Carries the same adaptive flags and missing evidence as the view event, plus the
            // trimmed reflection and its own fixed list of sections.
            DebriefEvent decision = new DebriefEvent
            {
                scenarioId = ScenarioId,
                debriefId = "cool-rank-final-reflection",
                sectionsShownJson = "[\"value-action-shift\",\"evidence-skipped\",\"perspectives\",\"value-tension\",\"intervention\",\"consequences\",\"redress\",\"next-test\"]",
                participantReflection = cleaned,
                adaptivePrompt = debrief.primaryPrompt,
                possibleAnchoring = debrief.possibleAnchoring,
                oneSidedPerspectiveRisk = debrief.oneSidedPerspectiveRisk,
                deadlinePressureExperienced = debrief.deadlinePressureExperienced
            };
            decision.missingEvidenceIds.AddRange(debrief.missingEvidenceIds);
            _telemetry.Log(decision);
            // The trace entry links the reflection to the final intervention, the initial
            // rationale, the inspected evidence, and the verified perspective IDs.
            _reasoningTrace?.Record(CurrentPhase.ToString(), "final-reflection", "player", "debrief-studio", "text", cleaned,
                _commands.Learning.InterventionId, _commands.Learning.InitialRationale, "learner-authored-reflection", 0.75f,
                evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            SetObjective("Reflection saved. Explore the studio or review the trace before exiting.");
            return true;
        }

        /// <summary>
        /// Keeps a rolling history of dialogue lines for each agent. The list is created on the
        /// first line for that agent.
        /// </summary>
        private void AppendDialogueHistory(string agentId, string line)
        {
            if (!_dialogueHistoryByAgent.TryGetValue(agentId, out List<string> lines))
            {
                lines = new List<string>();
                _dialogueHistoryByAgent[agentId] = lines;
            }

            lines.Add(line);
            // Caps each history at the 8 most recent lines; adding a ninth removes the oldest.
            while (lines.Count > 8)
                lines.RemoveAt(0);
        }
    }
}
