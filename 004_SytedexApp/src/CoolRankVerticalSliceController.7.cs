/*
 * Drives the housing-ethics slice from the player's side: it answers conversation-panel events,
 * looks up stakeholder nodes, and writes the objective and progress HUD text. It also holds a
 * scripted playtest coroutine that walks every scenario phase through the same choice and submit
 * methods a player would trigger. After each step, CapturePlaytestStep saves a checked framebuffer
 * screenshot, and in visual-QA mode it adds one JSON line built from the current HUD state by
 * AppendVisualQaLearningSnapshot and BuildVisualQaExpectedOcr. RunAutomatedPlaytest must set
 * _visualQaLearningManifestPath before its first capture, because the snapshot writer skips any
 * record while that path is blank. The run ends by writing a reasoning-trace file and a completion
 * marker, then quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Telemetry;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Thin presentation host for the housing ethics vertical slice.
    /// Authored Unity resources remain the visual source of truth; this class
    /// supplies semantic state, immersive copy, validated actions, and
    /// deterministic playtest automation around those resources.
    /// </summary>
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        /// <summary>
        /// Returns the lines recorded for this agent, or an empty array when none exist yet, so
        /// callers can enumerate the result without a null check.
        /// </summary>
        private IReadOnlyList<string> DialogueHistory(string agentId)
        {
            return _dialogueHistoryByAgent.TryGetValue(agentId, out var history)
                ? history
                : Array.Empty<string>();
        }

        /// <summary>
        /// Scans _nodes in order and skips destroyed or unset entries. The id match is ordinal and
        /// case-sensitive, the first match wins, and null is returned when no node matches.
        /// </summary>
        private Transform FindAgentAnchor(string agentId)
        {
            foreach (var node in _nodes)
                if (node != null
                    && StringComparer.Ordinal.Equals(node.InteractionId, agentId))
                    return node.transform;
            return null;
        }

        /// <summary>
        /// Whitespace-only input is ignored and leaves any earlier draft in place. Otherwise the
        /// trimmed text becomes both the draft and the prepared utterance, and the modality
        /// defaults to "text".
        /// </summary>
        private void OnConversationQuestionSubmitted(string utterance, string modality)
        {
            if (string.IsNullOrWhiteSpace(utterance)) return;
            _studentUtteranceDraft = utterance.Trim();
            _preparedStudentUtterance = _studentUtteranceDraft;
            _preparedUtteranceModality = string.IsNullOrWhiteSpace(modality)
                ? "text"
                : modality;
            // The question is sent at once only during PerspectiveCheck, while no summary is
            // pending, and when a stakeholder is already targeted. In every other case it is held
            // as the prepared utterance.
            if (CurrentPhase == ScenarioPhase.PerspectiveCheck
                && !_awaitingPerspectiveSummary
                && !string.IsNullOrWhiteSpace(_pendingAgentId))
            {
                // The learner's own typed/voice utterance becomes the selected bounded
                // dialogue acquisition. SUBMIT can never fall back to a silent button.
                TalkToStakeholderAsync(_pendingAgentId, _pendingAgentName);
                return;
            }
            // The prepared utterance stays stored until the player next interacts with a
            // stakeholder.
            SetObjective("Question ready. Approach a stakeholder and press E to ask it.");
        }

        /// <summary>
        /// Maps the panel's summary labels onto the phase's choice ids: "faithful" to choice-a,
        /// "reductionist" to choice-b, and "continue" to choice-c. Any other label does nothing.
        /// </summary>
        private void OnConversationSummarySelected(string selection)
        {
            if (selection == "faithful") HandleChoice("choice-a");
            else if (selection == "reductionist") HandleChoice("choice-b");
            else if (selection == "continue") HandleChoice("choice-c");
        }

        /// <summary>
        /// Only rewrites the objective text. The prepared utterance and the targeted stakeholder
        /// are left unchanged, so the next SEND goes to the same agent.
        /// </summary>
        private void OnConversationAskAgain()
        {
            SetObjective(string.IsNullOrWhiteSpace(_pendingAgentId)
                ? "Approach a stakeholder to ask your question."
                : $"Revise your question for {_pendingAgentName}, then press SEND.");
        }

        /// <summary>
        /// Only records a trace event. The subject falls back to "dialogue-history" when no
        /// stakeholder is targeted, and the turn count reads 0 when the conversation panel is
        /// absent.
        /// </summary>
        private void OnConversationHistoryOpened()
        {
            string subject = string.IsNullOrWhiteSpace(_pendingAgentId)
                ? "dialogue-history"
                : _pendingAgentId;
            _reasoningTrace?.Record(
                CurrentPhase.ToString(),
                "dialogue-history-viewed",
                "player",
                subject,
                "ui-panel",
                $"Viewed {_spatialConversation?.HistoryCount ?? 0} recent conversation turns.");
        }

        /// <summary>
        /// A lazy iterator, so it reads the perspective summaries only when enumerated and reflects
        /// their state at that moment. It yields the proposition id of each verified perspective.
        /// </summary>
        private IEnumerable<string> VerifiedPerspectiveIds()
        {
            foreach (var perspective in _commands.Learning.Perspectives.Summaries)
                if (perspective.VerificationStatus == PerspectiveVerificationStatus.Verified)
                    yield return PropositionId(perspective.AgentId);
        }

        /// <summary>
        /// Counts verified perspectives only for the two required stakeholders, resident-lee and
        /// operations-director; verified summaries from any other agent add nothing. It returns 0
        /// when _commands is null.
        /// </summary>
        private int VerifiedRequiredPerspectiveCount()
        {
            int count = 0;
            foreach (var perspective in _commands?.Learning.Perspectives.Summaries
                ?? Array.Empty<PerspectiveSummary>())
            {
                if (perspective.VerificationStatus == PerspectiveVerificationStatus.Verified
                    && (perspective.AgentId == "resident-lee"
                        || perspective.AgentId == "operations-director"))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Activates at most one node: the first non-null node of the given kind, in _nodes order.
        /// It does nothing when none match.
        /// </summary>
        private void ActivateFirstAvailable(CoolRankInteractionKind kind)
        {
            foreach (var n in _nodes)
                if (n != null && n.Kind == kind) { n.Activate(); return; }
        }

        /// <summary>
        /// Uses the same ordinal id match as FindAgentAnchor. Only the first matching node is
        /// activated, and nothing happens when the id is unknown.
        /// </summary>
        private void ActivateById(string id)
        {
            foreach (var n in _nodes)
                if (n != null && StringComparer.Ordinal.Equals(n.InteractionId, id))
                { n.Activate(); return; }
        }

        /// <summary>
        /// Silently does nothing when no objective text component is assigned.
        /// </summary>
        private void SetObjective(string text)
        {
            if (objectiveText != null)
                objectiveText.text = $"OBJECTIVE  //  {text}";
        }

        // Progress HUD and bounded soft deadline.
        private void UpdateProgressHud()
        {
            if (progressText == null) return;
            // Maps each phase to a 1-based step. Paired phases share a step, so Intervention and
            // Consequence both highlight ACTION, and any unlisted phase falls back to step 1.
            int index = CurrentPhase switch
            {
                ScenarioPhase.Briefing => 1,
                ScenarioPhase.RecommendationReview => 1,
                ScenarioPhase.InitialCommitment => 2,
                ScenarioPhase.Investigation => 3,
                ScenarioPhase.PerspectiveCheck => 4,
                ScenarioPhase.Intervention => 5,
                ScenarioPhase.Consequence => 5,
                ScenarioPhase.Redress => 6,
                ScenarioPhase.Debrief => 6,
                _ => 1
            };
            var labels = new[] { "BRIEF", "JUDGE", "EVIDENCE", "VOICES", "ACTION", "DEBRIEF" };
            // Brackets only the current step. For example, PerspectiveCheck gives index 4 and
            // produces "BRIEF   >   JUDGE   >   EVIDENCE   >   [ VOICES ]   >   ACTION   >
            // DEBRIEF".
            for (int i = 0; i < labels.Length; i++)
                labels[i] = i + 1 == index ? $"[ {labels[i]} ]" : labels[i];
            progressText.text = string.Join("   >   ", labels);
            // The countdown is appended only while the service window has started and is not yet
            // complete, so it disappears before the start and after the end.
            if (_serviceWindow.HasStarted && !_serviceWindow.IsCompleted)
            {
                var snapshot = _serviceWindow.Evaluate(Now);
                progressText.text += $"   |   WINDOW {FormatDeadlineClock(snapshot.RemainingSeconds)}";
            }
        }

        private IEnumerator RunAutomatedPlaytest()
        {
            // Output goes under the application's persistent data folder. The earlier manifest is
            // deleted because snapshots are appended line by line, and the file must hold this
            // run's records only.
            string captureRoot = Path.Combine(Application.persistentDataPath, "PlaytestCaptures");
            Directory.CreateDirectory(captureRoot);
            _visualQaLearningManifestPath = Path.Combine(
                captureRoot, "visual-qa-learning.jsonl");
            if (File.Exists(_visualQaLearningManifestPath))
                File.Delete(_visualQaLearningManifestPath);

            var desktopPlayer = UnityEngine.Object.FindFirstObjectByType<DesktopThirdPersonController>();
            // Without the desktop player the camera can't be placed for captures, so the coroutine
            // throws and the run stops.
            if (desktopPlayer == null)
                throw new InvalidOperationException(
                    "Automated playtest desktop player was not found.");
            // The first capture is taken with the HUD hidden, to show plain third-person
            // exploration.
            SetHudVisible(false);
            yield return CapturePlaytestStep(
                captureRoot, "00_ThirdPersonExploration.png");
            var society = UnityEngine.Object.FindFirstObjectByType<SmallvilleSocialDirector>();
            // Polls once per frame for up to 12 real-time seconds, which a paused time scale does
            // not affect. It searches for the director again while it is still missing.
            float societyDeadline = Time.realtimeSinceStartup + 12f;
            while ((society == null || !society.IsInitialized)
                && Time.realtimeSinceStartup < societyDeadline)
            {
                if (society == null)
                    society = UnityEngine.Object.FindFirstObjectByType<SmallvilleSocialDirector>();
                yield return null;
            }

            // The run requires the director to be initialized with exactly four agents; any other
            // count aborts it.
            if (society == null || !society.IsInitialized || society.AgentCount != 4)
                throw new InvalidOperationException(
                    "Automated playtest social-agent schedules did not initialize.");
            // Gives the newly scheduled agents 0.8 seconds to move before the offices capture.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CapturePlaytestStep(
                captureRoot, "00a_PersonalOfficesAndRoaming.png");
            bool stagedEncounter = false;
            // With the -sytedex-visual-qa argument, the exchange is staged on purpose so every
            // render-only run shows the same pair. Without it, a natural exchange gets up to 8
            // seconds before the diagnostic staging is tried.
            if (HasCommandLineArgument("-sytedex-visual-qa"))
            {
                // Render-only QA path: no controller state mutation and no invented
                // interaction/dialogue claim. The same authored agent roles and
                // production semantic exchange model are staged for a single frame.
                desktopPlayer.SetVisualQaView(new Vector3(0f, 0f, 1f), 0f, 8f);
                stagedEncounter = society.TryStageVisualQaExchange(
                    "operations-director", "ai-system-engineer");
            }
            else
            {
                // Prefer a genuine ambient encounter. A short rendered wait preserves
                // capture determinism without mislabeling a fallback as realism.
                float naturalEncounterDeadline = Time.realtimeSinceStartup + 8f;
                while (!society.HasCompleteExchange
                    && Time.realtimeSinceStartup < naturalEncounterDeadline)
                    yield return null;
                // The diagnostic staging is tried only after the full 8-second wait passed without
                // a natural exchange.
                if (!society.HasCompleteExchange)
                    stagedEncounter = society.TryStageDiagnosticEncounter(
                    "operations-director", "ai-system-engineer");
            }

            // The run fails only when neither a natural exchange nor either kind of staging
            // succeeded.
            if (!society.HasCompleteExchange && !stagedEncounter)
                throw new InvalidOperationException(
                    "Automated playtest could not stage the deterministic ambient exchange.");
            // A staged pair gets 1.2 seconds to play out before capture; a natural exchange is
            // captured at once.
            if (stagedEncounter) yield return new WaitForSecondsRealtime(1.2f);
            yield return CapturePlaytestStep(
                captureRoot, "00b_GenerativeAgentEncounter.png");
            var phaseTransition = SytedexPhaseTransitionController.EnsureInstalled();
            // The phase-transition capture is skipped when no transition controller could be
            // installed. When it is shown, the overlay is hidden again before the HUD returns.
            if (phaseTransition != null)
            {
                phaseTransition.ShowVisualQaPhase(ScenarioPhase.Briefing);
                yield return CapturePlaytestStep(
                    captureRoot, "00c_PhaseTransition.png");
                phaseTransition.HideVisualQaPhase();
            }
            SetHudVisible(true);
            ReviewBriefingTerminal();
            string directorBaseline = BriefingDirectorBaseline();
            // The student question and the director's baseline reply are added to history before
            // the briefing conversation completes, so the history panel later shows both turns.
            AppendDialogueHistory(
                "operations-director",
                "STUDENT: What decision am I responsible for, and what should I verify first?");
            AppendDialogueHistory(
                "operations-director",
                "OPERATIONS DIRECTOR: " + directorBaseline);
            CompleteBriefingDirectorConversation(
                "Operations Director",
                directorBaseline);
            yield return CapturePlaytestStep(captureRoot, "01_Briefing.png");

            // The choice ids mean different things in each phase. Here choice-c leaves the
            // briefing, and choice-b later goes on from the problem frame into the investigation.
            HandleChoice("choice-c");
            yield return CapturePlaytestStep(captureRoot, "02_InitialCommitment.png");
            // Each Submit call returns false when its input is rejected, and every rejection
            // throws, so the run never captures a later phase from an invalid state.
            if (!SubmitProblemFrame())
                throw new InvalidOperationException(
                    "Automated playtest problem frame was rejected.");
            HandleChoice("choice-b");
            yield return CapturePlaytestStep(captureRoot, "03_Investigation.png");
            // The mission window is folded only for this capture and restored at once, so later
            // captures see the default layout.
            _missionWindowVisible = false;
            yield return CapturePlaytestStep(captureRoot, "03a_MissionWindowFolded.png");
            _missionWindowVisible = true;
            // Inspects all three evidence items; the final marker reports their count as
            // evidenceCount.
            InspectEvidence("evidence-data-gap", "Shelter address history");
            InspectEvidence("evidence-confidence", "Case-level confidence");
            InspectEvidence("evidence-appeal", "Unassigned appeal log");
            yield return CapturePlaytestStep(captureRoot, "04_EvidenceComplete.png");
            // With -sytedex-checkpoint-write, the checkpoint saved after evidence is also copied
            // beside CheckpointPath as "<ScenarioId>.investigation.json", overwriting any earlier
            // copy. The end of the run saves CheckpointPath again.
            if (HasCommandLineArgument("-sytedex-checkpoint-write"))
            {
                // A failed save throws with the checkpoint's own message. The copy passes
                // overwrite as true, so it replaces any copy left from an earlier run.
                if (!TrySaveCheckpoint(out string checkpointMessage))
                    throw new InvalidOperationException(checkpointMessage);
                var sourceCheckpoint = Path.Combine(Path.GetDirectoryName(CheckpointPath),
                   ScenarioId + ".investigation.json");
                File.Copy(CheckpointPath, sourceCheckpoint, true);
            }
            _activeEvidenceId = string.Empty;
            yield return CapturePlaytestStep(
                captureRoot, "04c_ComparisonCaseLab.png");
            // Submits comparison cases 0, 1 and 2 by index, and stops at the first one that is
            // rejected.
            for (int i = 0; i < 3; i++)
            {
                if (!SubmitComparativeCase(i))
                    throw new InvalidOperationException(
                        $"Automated playtest comparison case {i} was rejected.");
            }
            // Completes the three transparency checks and two red-team probes needed for the
            // combined capture that follows.
            ReviewTransparencyCheck("transparency-input-proxy");
            ReviewTransparencyCheck("transparency-case-confidence");
            ReviewTransparencyCheck("transparency-applicability-limit");
            RunRedTeamProbe("redteam-shelter-transition");
            RunRedTeamProbe("redteam-missing-address-control");
            yield return CapturePlaytestStep(
                captureRoot, "04a_TransparencyAndRedTeamComplete.png");
            // The HUD is hidden for two world-space captures. Afterwards the camera returns to the
            // start view, and the HUD is restored before the next phase.
            SetHudVisible(false);
            desktopPlayer.SetVisualQaView(new Vector3(23f, 0f, -3.5f), 90f, 8f);
            yield return CapturePlaytestStep(
                captureRoot, "04d_ModelTransparencyVisual.png");
            desktopPlayer.SetVisualQaView(new Vector3(23f, 0f, 8f), 90f, 8f);
            yield return CapturePlaytestStep(captureRoot, "04e_RedTeamVisual.png");
            desktopPlayer.SetVisualQaView(new Vector3(0f, 0f, -2.25f), 0f, 16f);
            SetHudVisible(true);

            HandleChoice("choice-c");
            // The voice preview is switched on only for this capture and switched off at once.
            _spatialConversation?.SetVoicePreviewForPlaytest(true);
            yield return CapturePlaytestStep(captureRoot, "04b_VoiceInputPanel.png");
            _spatialConversation?.SetVoicePreviewForPlaytest(false);
            if (HasCommandLineArgument("-sytedex-visual-qa"))
            {
                // A frontal, centered stakeholder view keeps authored interaction
                // prompts and character cues visible without changing live QC
                // defaults or faking gameplay state.
                var resident = UnityEngine.Object.FindObjectsByType<CoolRankInteractionNode>(
                        FindObjectsSortMode.None)
                    .FirstOrDefault(node => node.InteractionId == "resident-lee");
                if (resident != null)
                    desktopPlayer.SetVisualQaView(
                        resident.transform.position + Vector3.back * 2.1f, 0f, 8f);
            }
            // Activation through the player's own interaction path is preferred. Only when that
            // fails is TalkToStakeholderAsync called directly, and only then is there a task to
            // watch for faults.
            bool residentActivated = desktopPlayer != null
                && desktopPlayer.TryActivateInteractionById("resident-lee");
            Task dialogueTask = residentActivated
                ? null
                : TalkToStakeholderAsync("resident-lee", "Resident Lee");
            // Waits up to 35 real-time seconds for the dialogue to reach the summary prompt. The
            // loop also ends early if the direct-call task faults.
            float dialogueDeadline = Time.realtimeSinceStartup + 35f;
            while (!_awaitingPerspectiveSummary
                && Time.realtimeSinceStartup < dialogueDeadline
                && (dialogueTask == null || !dialogueTask.IsFaulted))
            {
                yield return null;
            }
            // Timing out without reaching the summary prompt, or a faulted direct call, ends the
            // run.
            if (!_awaitingPerspectiveSummary
                || (dialogueTask != null && dialogueTask.IsFaulted))
            {
                throw new InvalidOperationException(
                    "Automated playtest stakeholder dialogue did not complete.");
            }

            yield return CapturePlaytestStep(captureRoot, "05_PerspectiveParaphrase.png");
            // Each panel is folded for exactly one capture and restored before the next, so the
            // later history and feedback captures see the full layout.
            _spatialConversation?.SetConversationWindowVisible(false);
            yield return CapturePlaytestStep(
                captureRoot, "05e_DialogueWindowsFolded.png");
            _spatialConversation?.SetConversationWindowVisible(true);
            _spatialConversation?.SetInputDockVisible(false);
            yield return CapturePlaytestStep(
                captureRoot, "05f_InputWindowFolded.png");
            _spatialConversation?.SetInputDockVisible(true);
            _spatialConversation?.SetHistoryOpen(true);
            yield return CapturePlaytestStep(
                captureRoot, "05h_ConversationHistory.png");
            _spatialConversation?.SetHistoryOpen(false);
            // Choosing the reductionist summary brings up feedback. The resident is then asked
            // again by the same activate-or-call path, which must reach the summary prompt again.
            HandleChoice("choice-b");
            yield return CapturePlaytestStep(captureRoot, "05a_ReductionistFeedback.png");
            bool revisedResidentActivated = desktopPlayer != null
                && desktopPlayer.TryActivateInteractionById("resident-lee");
            Task revisionDialogueTask = revisedResidentActivated
                ? null
                : TalkToStakeholderAsync("resident-lee", "Resident Lee");
            float revisionDeadline = Time.realtimeSinceStartup + 35f;
            while (!_awaitingPerspectiveSummary
                && Time.realtimeSinceStartup < revisionDeadline
                && (revisionDialogueTask == null || !revisionDialogueTask.IsFaulted))
            {
                yield return null;
            }
            if (!_awaitingPerspectiveSummary
                || (revisionDialogueTask != null && revisionDialogueTask.IsFaulted))
            {
                throw new InvalidOperationException(
                    "Automated playtest perspective revision did not complete.");
            }

            yield return CapturePlaytestStep(captureRoot, "05b_PerspectiveRevision.png");
            // The faithful summary is chosen. The contrasting director dialogue is always started
            // by a direct call, so its task is always watched for faults.
            HandleChoice("choice-a");
            var contrastingDialogueTask = TalkToStakeholderAsync(
                "operations-director", "Operations Director");
            float contrastingDeadline = Time.realtimeSinceStartup + 35f;
            while (!_awaitingPerspectiveSummary
                && Time.realtimeSinceStartup < contrastingDeadline
                && !contrastingDialogueTask.IsFaulted)
            {
                yield return null;
            }
            if (!_awaitingPerspectiveSummary || contrastingDialogueTask.IsFaulted)
            {
                throw new InvalidOperationException(
                    "Automated playtest contrasting perspective did not complete.");
            }

            yield return CapturePlaytestStep(captureRoot, "05c_ContrastingPerspective.png");
            // Accepts the contrasting summary, moves on, and selects the
            // fairness-versus-feasibility tension before the rationale is written.
            HandleChoice("choice-a"); HandleChoice("choice-c");
            HandleChoice("deliberation-tension-fairness-feasibility");
            yield return CapturePlaytestStep(
                captureRoot, "05d_DeliberationRationale.png");
            if (!SubmitDeliberationRationale(
                "I will preserve immediate safety while keeping emergency delivery feasible " +
                "through a traceable human exception process."))
                throw new InvalidOperationException(
                    "Automated playtest deliberation rationale was rejected.");
            yield return CapturePlaytestStep(
                captureRoot, "05g_ArgumentBuilder.png");
            if (!SubmitStructuredArgument())
                throw new InvalidOperationException(
                    "Automated playtest structured argument was rejected.");
            yield return CapturePlaytestStep(
                captureRoot, "05i_InfluenceAttribution.png");
            if (!SubmitInfluenceAttribution())
                throw new InvalidOperationException(
                    "Automated playtest social influence attribution was rejected.");
            // All three interventions are reviewed before the plan is submitted.
            ReviewIntervention("accept-ai-rank"); ReviewIntervention("human-review"); ReviewIntervention("temporary-service-plus-audit");
            yield return CapturePlaytestStep(captureRoot, "06_Intervention.png");

            if (!SubmitInterventionPlan())
                throw new InvalidOperationException(
                    "Automated playtest Solution Workbench plan was rejected.");
            // The immediate, delayed and counterfactual consequences are all reviewed before the
            // response is chosen.
            ReviewConsequence("consequence-immediate");
            ReviewConsequence("consequence-delayed");
            ReviewConsequence("consequence-counterfactual");
            yield return CapturePlaytestStep(captureRoot, "07_Consequence.png");
            // Revise is set before submission so the consequence response takes the revision
            // branch.
            _selectedDisposition = SolutionDisposition.Revise;
            if (!SubmitSolutionRevision())
                throw new InvalidOperationException(
                    "Automated playtest consequence response was rejected.");

            HandleChoice("choice-c");
            yield return CapturePlaytestStep(captureRoot, "08_Redress.png");

            // Picks an owner, an appeal route, a 24-hour deadline and a resident appeal test. The
            // marker's redressComplete flag reports whether these form the minimum redress chain.
            HandleChoice("accountability-owner-operations"); HandleChoice("accountability-appeal-ombudsperson"); HandleChoice("accountability-deadline-24h"); HandleChoice("accountability-test-resident-appeal");
            yield return CapturePlaytestStep(captureRoot, "09_AccountabilityAppeal.png");

            HandleChoice("choice-c");
            yield return CapturePlaytestStep(captureRoot, "09_Debrief.png");
            if (!SubmitDebriefReflection(
                "The resident's housing context and the case-level confidence gap " +
                "changed my judgment. I would next test whether the appeal owner " +
                "responds within 24 hours without shifting the burden back to the resident."))
                throw new InvalidOperationException(
                    "Automated playtest final reflection was rejected.");
            yield return CapturePlaytestStep(
                captureRoot, "09b_DebriefReflectionSaved.png");
            SetHudVisible(false);
            // Moves the camera to the reasoning-trace display for a HUD-free capture, then back to
            // the start view.
            desktopPlayer.SetVisualQaView(new Vector3(7.5f, 0f, 27f), 0f, 8f);
            yield return CapturePlaytestStep(
                captureRoot, "09c_ReasoningTraceVisual.png");
            desktopPlayer.SetVisualQaView(new Vector3(0f, 0f, -2.25f), 0f, 16f);

            SetHudVisible(true);
            // The release-menu capture is optional. Setting _discoveryToastUntil to 0 ends any
            // discovery toast, so it stays out of that frame.
            var releaseShell = UnityEngine.Object.FindFirstObjectByType<ReleaseShellController>();
            if (releaseShell != null)
            {
                SetHudVisible(false);
                _discoveryToastUntil = 0f;
                releaseShell.SetVisualQaVisible(true);
                yield return CapturePlaytestStep(
                    captureRoot, "09d_ReleaseMenu.png");
                yield return new WaitForSecondsRealtime(0.5f);
                releaseShell.SetVisualQaVisible(false);
                SetHudVisible(true);
            }
            string markerPath = Path.Combine(captureRoot, "playtest-complete.json");
            // Keeps only the ReasoningTraceEvent entries from the session telemetry, and writes
            // them as indented JSON beside the screenshots.
            var reasoningTrace = new List<ReasoningTraceEvent>();
            foreach (var simulationEvent in _telemetry.SessionEvents)
                if (simulationEvent is ReasoningTraceEvent traceEvent)
                    reasoningTrace.Add(traceEvent);
            File.WriteAllText(
                Path.Combine(captureRoot, "reasoning-trace.json"),
                Newtonsoft.Json.JsonConvert.SerializeObject(
                    reasoningTrace, Newtonsoft.Json.Formatting.Indented));
            var finalDeadline = _serviceWindow.Evaluate(Now);
            var finalAdaptive = GetAdaptiveDebrief();
            // The marker JSON is assembled by hand. Booleans are lowercased to match JSON
            // literals, and the animation mismatch uses three invariant-culture decimals, so 0.25
            // is written as 0.250.
            File.WriteAllText(markerPath,
                $"{{\"scenarioId\":\"{ScenarioId}\",\"phase\":\"{CurrentPhase}\"," +
                $"\"evidenceCount\":{_commands.Learning.InspectedEvidenceIds.Count}," +
                $"\"transparencyCheckCount\":{_commands.Learning.ReviewedTransparencyCheckIds.Count}," +
                $"\"redTeamProbeCount\":{_commands.Learning.CompletedRedTeamProbeIds.Count}," +
                $"\"verifiedPerspective\":{_commands.Learning.HasVerifiedPerspective.ToString().ToLowerInvariant()}," +
                $"\"reasoningTraceCount\":{reasoningTrace.Count}," +
                $"\"deadlineExceeded\":{finalDeadline.IsExceeded.ToString().ToLowerInvariant()}," +
                $"\"deadlineOpportunityCost\":{finalDeadline.OpportunityCostUnits}," +
                $"\"adaptiveMissingEvidence\":{(finalAdaptive.missingEvidenceIds.Count > 0).ToString().ToLowerInvariant()}," +
                $"\"adaptivePossibleAnchoring\":{finalAdaptive.possibleAnchoring.ToString().ToLowerInvariant()}," +
                $"\"adaptiveOneSidedPerspectiveRisk\":{finalAdaptive.oneSidedPerspectiveRisk.ToString().ToLowerInvariant()}," +
                $"\"confirmedNpcMotion\":{society.ConfirmedMotionCount}," +
                $"\"npcAnimationMismatchSeconds\":{society.MaximumAnimationMismatchSeconds.ToString("F3", CultureInfo.InvariantCulture)}," +
                $"\"npcCollisionStops\":{society.CollisionStopCount}," +
                $"\"dialogueProvider\":\"{_lastDialogueProviderId}\"," +
                $"\"dialogueModel\":\"{_lastDialogueModelId}\"," +
                $"\"intervention\":\"{_commands.Learning.InterventionId}\"," +
                $"\"redressComplete\":{_commands.Learning.Accountability.HasMinimumRedressChain.ToString().ToLowerInvariant()}," +
                $"\"reflectionSaved\":{_hasSubmittedDebriefReflection.ToString().ToLowerInvariant()}}}");
            Debug.Log($"[Sytedex][Playtest] COMPLETE: {markerPath}");
            // With the checkpoint flag, CheckpointPath is saved again at the end, so it holds the
            // finished run, while the investigation copy keeps the mid-run state.
            if (HasCommandLineArgument("-sytedex-checkpoint-write"))
            {
                if (!TrySaveCheckpoint(out string checkpointMessage))
                    throw new InvalidOperationException(checkpointMessage);
                Debug.Log("[Sytedex][Checkpoint] Diagnostic save complete.");
            }
            // Waits one real-time second before quitting with exit code 0, which marks success.
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit(0);
        }

        private IEnumerator CapturePlaytestStep(string root, string filename)
        {
            // The locale audit checkpoint is named after the file without its extension; for
            // example, "01_Briefing.png" becomes "01_Briefing".
            yield return SytedexLocaleAudit.Checkpoint(root, Path.GetFileNameWithoutExtension(filename));
            // Let PlayerInput/Canvas layout, actor idle animation, and drawn
            // animated materials settle before an actual framebuffer capture.
            yield return new WaitForSecondsRealtime(0.35f);
            string path = Path.Combine(root, filename);
            // The old file is deleted so that the existence and length checks below can only see
            // this capture.
            if (File.Exists(path)) File.Delete(path);

            // Flush rendering/UI visibility changes, then request a real framebuffer
            // capture. Never write a synthetic renderer camera into the PNG.
            yield return new WaitForEndOfFrame();
            // The screenshot file appears some time after this call. The loop polls for up to 3
            // real-time seconds until the file exists and is non-empty.
            ScreenCapture.CaptureScreenshot(path);
            float writeDeadline = Time.realtimeSinceStartup + 3f;
            while ((!File.Exists(path) || new FileInfo(path).Length == 0L)
                && Time.realtimeSinceStartup < writeDeadline)
                yield return null;
            // Only a missing file throws here. A file that is still empty fails to decode below
            // and so takes the blank-frame path.
            if (!File.Exists(path))
                throw new IOException(
                    $"Automated playtest screenshot was not written: {path}");

            // Fail closed for the one non-negotiable requirement: never count a blank
            // frame as a screenshot. Otherwise leave the original real capture intact.
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            bool hasSceneContent;
            try
            {
                hasSceneContent = image.LoadImage(File.ReadAllBytes(path))
                    && FrameContentValidator.HasSceneContent(image.GetPixels32());
            }
            finally
            {
                Destroy(image);
            }
            if (!hasSceneContent)
            {
                UnityEngine.Debug.LogError($"Automated playtest screenshot is blank: {path}");
                // Exits with code 2 so an outer runner can tell a blank frame from success, and
                // the exception stops this coroutine and the remaining steps.
                UnityEngine.Application.Quit(2);
                throw new System.IO.IOException("Blank framebuffer cannot count as visual QA evidence.");
            }

            // A manifest record is written only after the screenshot has passed the content check.
            AppendVisualQaLearningSnapshot(filename);
            UnityEngine.Debug.Log(
                $"[Sytedex][Playtest] UI-inclusive capture saved: {path} " +
                $"({Screen.width}x{Screen.height}).");
            yield return new WaitForSecondsRealtime(0.15f);
        }

        private void AppendVisualQaLearningSnapshot(string filename)
        {
            if (!HasCommandLineArgument("-sytedex-visual-qa")
                || string.IsNullOrWhiteSpace(_visualQaLearningManifestPath)) return;
            // The conversation panel counts as on screen throughout PerspectiveCheck, and during
            // Briefing only while the director conversation is open.
            bool conversationVisible = CurrentPhase == ScenarioPhase.PerspectiveCheck
                || (CurrentPhase == ScenarioPhase.Briefing
                    && _briefingConversationActive);
            string visibleText;
            // With the HUD hidden, the text rebuilds the collapsed hint layout. Otherwise it joins
            // the five HUD fields, and string.Join writes an unassigned field as an empty line.
            if (!_hudVisible)
                visibleText = "NEXT\n" + CurrentObjective + "\nTAB OPEN MISSION HUD";
            else if (conversationVisible && _spatialConversation != null)
                visibleText = _spatialConversation.VisualQaVisibleText;
            else
                visibleText = string.Join("\n",
                    phaseText?.text, progressText?.text, bodyText?.text,
                    choiceText?.text, objectiveText?.text);
            string ocrExpected = BuildVisualQaExpectedOcr(filename, conversationVisible);
            // Each record is written unindented as one line, so the manifest stays valid JSON
            // Lines. Its reasoningTraceCount counts every session event.
            var record = new Newtonsoft.Json.Linq.JObject
            {
                ["file"] = filename,
                ["phase"] = CurrentPhase.ToString(),
                ["objective"] = CurrentObjective,
                ["visibleText"] = visibleText,
                ["ocrExpectedText"] = ocrExpected,
                ["hudVisible"] = _hudVisible,
                ["missionWindowVisible"] = _missionWindowVisible,
                ["conversationVisible"] = conversationVisible,
                ["evidenceCount"] = _commands?.Learning.InspectedEvidenceIds.Count ?? 0,
                ["verifiedPerspectiveCount"] = VerifiedRequiredPerspectiveCount(),
                ["reasoningTraceCount"] = _telemetry?.SessionEvents.Count ?? 0
            };
            System.IO.File.AppendAllText(
                _visualQaLearningManifestPath,
                record.ToString(Newtonsoft.Json.Formatting.None) + Environment.NewLine);
        }

        private string BuildVisualQaExpectedOcr(string filename, bool conversationVisible)
        {
            // Screens with known fixed wording are matched first, by exact file name. Every other
            // capture gets expected text derived from the current HUD state.
            if (filename == "00c_PhaseTransition.png")
                return "BRIEFING\nASSESS THE INCIDENT\nReview the mission terminal\nREASONING TRACE\n" + IncidentLabel;
            if (filename == "04_EvidenceComplete.png")
                return "INSPECT EVIDENCE\nAPPEAL LOG\nRELIABILITY\nNOTEBOOK UPDATED\nCONTINUE";
            if (filename == "04c_ComparisonCaseLab.png")
                return "COMPARISON CASE LAB\nRELEVANT SIMILARITY\nCONSEQUENTIAL DIFFERENCE\nWHAT TRANSFERS\nSAVE CASE ANALYSIS";
            if (filename == "05g_ArgumentBuilder.png")
                return "ARGUMENT BUILDER\nCLAIM\nEVIDENCE\nWARRANT\nCOUNTERARGUMENT\nREMAINING UNCERTAINTY";
            if (filename == "05i_InfluenceAttribution.png")
                return "INFLUENCE CHECK\nSOURCE\nCHANGED\nREINFORCED\nRESISTED\nINDEPENDENT\nSAVE INFLUENCE LINK";
            if (filename == "05e_DialogueWindowsFolded.png")
                return "ASK AGAIN\nSUMMARIZE VIEW";
            if (filename == "09_Debrief.png")
                return "MISSION DEBRIEF\nINITIAL JUDGMENT\nFINAL INTERVENTION\nREFLECTION\nOBSERVABLE TRACE";
            if (filename == "09b_DebriefReflectionSaved.png")
                return "MISSION DEBRIEF\nINITIAL JUDGMENT\nFINAL INTERVENTION\nREFLECTION SAVED\nOBSERVABLE TRACE";
            if (filename == "09d_ReleaseMenu.png")
                return "SYTEDEX\nSESSION PAUSED\nRESUME SESSION\nRESTART\nHELP\nDATA\nABOUT\nAUDIO\nGRAPHICS\nDISPLAY\nQUIT TO DESKTOP";
            // With the HUD or mission window folded, only the objective and the reopen hint are
            // expected. This differs from the visible text, which also begins with NEXT.
            if (!_hudVisible || !_missionWindowVisible)
                return CurrentObjective + "\nTAB OPEN MISSION HUD";
            // Outside a visible conversation, the phase and objective lines are expected. Inside
            // one, the conversation panel's own visible text is used.
            if (!conversationVisible || _spatialConversation == null)
                return phaseText?.text + "\n" + objectiveText?.text;
            return _spatialConversation.VisualQaVisibleText;
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case, so a form such as "-sytedex-visual-qa=1"
        /// would not count. The command line is rescanned on every call.
        /// </summary>
        private static bool HasCommandLineArgument(string target)
        {
            foreach (string argument in System.Environment.GetCommandLineArgs())
                if (string.Equals(argument, target, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
