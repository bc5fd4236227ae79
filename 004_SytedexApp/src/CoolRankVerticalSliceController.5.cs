/*
 * Moves the player through the COOL-RANK scenario's phases and records each learner action.
 * HandleChoice routes a choice id by CurrentPhase, and the workbench Submit methods take the draft
 * fields the player filled in. Each action runs a command through _commands; only an accepted
 * command leads to decision logs, a reasoning-trace entry, unlocked doors, a phase advance and a
 * redraw through ShowCurrentPhase. TalkToStakeholderAsync sets the pending-agent fields and
 * _awaitingPerspectiveSummary, and RecordPerspective consumes and clears them. The stakeholder
 * dialogue and the argument challenge share _dialogueCancellation, and each drops a response whose
 * token was cancelled.
 */
using Sytedex.Agents;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        /// <summary>
        /// Ids that do not fit the current phase, or whose gate is not met, are ignored silently. A
        /// case that ends in return skips the shared redraw at the bottom, so those handlers redraw
        /// on their own or change nothing; a case that ends in break falls through to
        /// ShowCurrentPhase.
        /// </summary>
        private void HandleChoice(string choiceId)
        {
            switch (CurrentPhase)
            {
                case ScenarioPhase.Initializing:
                    // The position is the suffix after the prefix: "precommitment-pause" gives
                    // "pause". Its label is the DisplayName of the node whose InteractionId equals
                    // the full choice id, or the upper-cased suffix "PAUSE" when no node matches.
                    if (!choiceId.StartsWith("precommitment-", StringComparison.Ordinal)) return;
                    var position = choiceId["precommitment-".Length..];
                    var option = _nodes.Find(node => StringComparer.Ordinal.Equals(node.InteractionId, choiceId));
                    CompletePreCommitment(position, option != null ? option.DisplayName : position.ToUpperInvariant());
                    break;
                case ScenarioPhase.Briefing:
                    // Reviewing the terminal is one of the two briefing gates, and it returns
                    // before the shared redraw.
                    if (choiceId == "briefing-terminal")
                    {
                        ReviewBriefingTerminal();
                        return;
                    }
                    // Continuing needs both gates, the terminal review and the Director
                    // consultation; until then "choice-c" does nothing.
                    if (choiceId != "choice-c" || !HasReviewedBriefingTerminal || !HasConsultedOperationsDirector) return;
                    _reasoningTrace?.Record(CurrentPhase.ToString(), "briefing-acknowledged", "player", "mission-briefing", "selection", "Reviewed the case brief and acknowledged the Operations Director's mission framing.");
                    _briefingConversationActive = false;
                    // Seeds the next utterance with a default open question, marked as text input.
                    _preparedStudentUtterance = "What matters most from your perspective?";
                    _preparedUtteranceModality = "text";
                    // Two advances in a row pass through RecommendationReview without waiting for
                    // a choice, so the redraw below shows InitialCommitment.
                    Advance(ScenarioPhase.RecommendationReview);
                    Advance(ScenarioPhase.InitialCommitment);
                    break;
                case ScenarioPhase.InitialCommitment:
                    // A saved problem frame (see SubmitProblemFrame) gates this phase; any choice
                    // before then only updates the objective.
                    if (!HasProblemFrame)
                    {
                        SetObjective("Save your problem frame before making an initial commitment.");
                        return;
                    }
                    // "choice-a" accepts the ranking at confidence 0.78, "choice-b" pauses for
                    // human review at 0.62, and any other id returns without advancing.
                    if (choiceId == "choice-a") CommitInitial("accept-ai-rank", "The ranked score appears sufficient for allocation.", 0.78f);
                    else if (choiceId == "choice-b") CommitInitial("pause-for-human-review", "Uncertainty and impact require human review before allocation.", 0.62f);
                    else return;
                    Advance(ScenarioPhase.Investigation);
                    break;
                case ScenarioPhase.Investigation:
                    // Transparency checks and red-team probes are handled in place and return, so
                    // the phase stays in Investigation while the gates fill up.
                    if (choiceId.StartsWith("transparency-", StringComparison.Ordinal)) { ReviewTransparencyCheck(choiceId); return; }
                    if (choiceId.StartsWith("redteam-", StringComparison.Ordinal)) { RunRedTeamProbe(choiceId); return; }
                    // Leaving Investigation needs the investigation gates and at least one
                    // compared case.
                    if (choiceId != "choice-c" || !HasCompletedInvestigationGates || !_commands.Learning.HasComparedCases) return;
                    Advance(ScenarioPhase.PerspectiveCheck);
                    // Runs after the advance so the forum agents are staged for the new phase; it
                    // is skipped when no SmallvilleSocialDirector is in the scene.
                    FindFirstObjectByType<SmallvilleSocialDirector>()?.StagePerspectiveForumAgents();
                    break;
                case ScenarioPhase.PerspectiveCheck:
                    // While a paraphrase is pending, "choice-a" records the faithful summary and
                    // "choice-b" the reductionist one.
                    if (_awaitingPerspectiveSummary && (choiceId == "choice-a" || choiceId == "choice-b"))
                    {
                        RecordPerspective(choiceId == "choice-a");
                        return;
                    }
                    // Continuing needs no paraphrase pending and both contrasting perspectives
                    // verified.
                    if (!_awaitingPerspectiveSummary && choiceId == "choice-c" && HasVerifiedContrastingPerspectives) Advance(ScenarioPhase.Intervention); else return;
                    break;
                case ScenarioPhase.Intervention:
                    // Intervention has two steps. Before a rationale is submitted, only
                    // deliberation-tension ids are accepted; after it, only intervention-option
                    // ids. Both paths return because the called methods redraw.
                    if (!HasSubmittedDeliberationRationale)
                    {
                        if (!choiceId.StartsWith("deliberation-tension-", StringComparison.Ordinal)) return;
                        SelectDeliberationTension(choiceId);
                        return;
                    }
                    if (choiceId.StartsWith("intervention-option-", StringComparison.Ordinal)) ReviewIntervention(InterventionIdFromNode(choiceId));
                    return;
                case ScenarioPhase.Consequence:
                    // Each consequence checkpoint is reviewed in place; continuing needs every
                    // checkpoint reviewed plus a post-consequence revision.
                    if (choiceId.StartsWith("consequence-", StringComparison.Ordinal)) { ReviewConsequence(choiceId); return; }
                    if (choiceId != "choice-c" || !HasReviewedAllConsequences || !HasPostConsequenceRevision) return;
                    Advance(ScenarioPhase.Redress);
                    break;
                case ScenarioPhase.Redress:
                    // Accountability ids configure the redress setup in place; continuing needs a
                    // tested appeal. The debrief is logged after the advance, so it is recorded
                    // under the Debrief phase.
                    if (choiceId.StartsWith("accountability-", StringComparison.Ordinal)) { ConfigureAccountability(choiceId); return; }
                    if (choiceId != "choice-c" || !HasTestedAppeal) return;
                    Advance(ScenarioPhase.Debrief);
                    LogDebrief();
                    break;
                default: return;
            }
            // Reached only by cases that break, after their phase advance.
            ShowCurrentPhase();
        }

        private void CommitInitial(string positionId, string rationale, float confidence)
        {
            // The command is executed and checked before logging; a rejected one is reported and
            // nothing is logged, traced or unlocked.
            var result = _commands.Execute(new CommitInitialPositionCommand(NextCommandId("initial"), "player", ScenarioId, Now, positionId, rationale, confidence));
            if (result == null || !result.Accepted) { Execute(result); return; }
            LogDecision("initial-position", positionId, rationale, confidence, new[] { "transparency", "fairness", "accountability" });
            _reasoningTrace.Record(CurrentPhase.ToString(), "initial-position", "player", "cool-rank-system", "selection", rationale, positionId, "", "", confidence);
            // Investigation rooms open only after an accepted commitment, because the rejected
            // path returns above.
            SetInvestigationRoomsLocked(false);
        }
        /// <summary>
        /// Searches the reviewed-check ids with an ordinal comparison. With no _commands the list
        /// is empty, so the answer is false.
        /// </summary>
        private bool HasReviewedTransparencyCheck(string checkId)
        {
            foreach (var id in _commands?.Learning.ReviewedTransparencyCheckIds ?? Array.Empty<string>())
                if (StringComparer.Ordinal.Equals(id, checkId)) return true;
            return false;
        }
        /// <summary>
        /// Same ordinal search as above, over completed probe ids; with no _commands it returns
        /// false.
        /// </summary>
        private bool HasCompletedRedTeamProbe(string probeId)
        {
            foreach (var id in _commands?.Learning.CompletedRedTeamProbeIds ?? Array.Empty<string>())
                if (StringComparer.Ordinal.Equals(id, probeId)) return true;
            return false;
        }
        public void CancelActiveConversation()
        {
            // In the stage 02 scene only the Appeal conversation is closed; the token, the pending
            // flags and the spatial panel are left unchanged.
            if (IsStage02Scene) { Appeal?.CloseConversation(); return; }
            // Cancelling the shared token makes an in-flight response fail its cancellation check,
            // so it is dropped. The two flags are cleared so HandleChoice no longer treats choices
            // as a paraphrase or a briefing reply.
            _dialogueCancellation?.Cancel();
            _awaitingPerspectiveSummary = false;
            _briefingConversationActive = false;
            _spatialConversation?.SetVisible(false);
        }
        /// <summary>
        /// Sends one stakeholder request, waits for the reply, logs it and records a social
        /// exposure. In Briefing it hands off to the Director step; otherwise it stores the pending
        /// agent and expected summary and shows the paraphrase prompt that RecordPerspective
        /// answers.
        /// </summary>
        private async Task TalkToStakeholderAsync(string agentId, string agentName)
        {
            // Any earlier conversation is cancelled first, so only the newest request can update
            // the view.
            CancelActiveConversation();
            var snapshot = BuildSnapshot();
            var request = new DialogueRequest(ScenarioId, CurrentPhase.ToString(), snapshot, "system-mock-provider", "mock-structured-v1", NextCommandId("dialogue"), agentId, StakeholderPrompt(agentId));
            // A provider configured in the scene is used when present; otherwise the built-in mock
            // structured provider answers.
            var provider = FindFirstObjectByType<ProviderConfigurationLoader>()?.CreateProvider() ?? new Sytedex.AIAdapters.SystemMockStructuredDialogueProvider();
            // The token is stored in the shared field so a later cancel or a new request can stop
            // this one.
            var cancellation = _dialogueCancellation = new CancellationTokenSource();
            spatialInteractionText.text = "Learning with " + agentName + "...";
            _spatialConversation?.Show("Generating a grounded response from the narrative state...", ComposeAgentHistory(agentId, agentName, DialogueHistory(agentId)));
            var response = await _dialogue.RequestAsync(provider, request, cancellation.Token);
            // After the await the player may have cancelled or left the COOL-RANK scene; either
            // way the response is discarded and nothing is logged.
            if (cancellation.IsCancellationRequested || _currentScene != LoadedScene.CoolRank) return;
            // When the dialogue service kept no record, a minimal record holding only the response
            // is logged.
            var record = _dialogue.LastRecord ?? new DialogueExchangeRecord { response = response };
            _telemetry.Log(new DialogueExchangeEvent { scenarioId = ScenarioId, locationId = agentId, dialogue = record });
            var readableResponse = StudentFacingText(response.Utterance);
            var socialExposureId = RecordStakeholderExposure(agentId, agentName, readableResponse);
            AppendDialogueHistory(agentId, agentName.ToUpperInvariant() + ": " + readableResponse);
            // The briefing consultation with the Director ends here; there is no paraphrase to verify.
            if (CurrentPhase == ScenarioPhase.Briefing) { CompleteBriefingDirectorConversation(agentName, readableResponse); return; }
            _pendingAgentId = agentId;
            _pendingAgentName = agentName;
            // The expected faithful summary is the raw utterance when it mentions "perspective" in
            // any letter case, and the scripted summary for this agent otherwise.
            _pendingAccurateSummary = response.Utterance.Contains("perspective", StringComparison.OrdinalIgnoreCase) ? response.Utterance : ExpectedAccuratePerspectiveSummary(agentId);
            // From here, "choice-a" or "choice-b" in PerspectiveCheck reach RecordPerspective with
            // the agent fields set just above.
            _awaitingPerspectiveSummary = true;
            bodyText.text = agentName + ": " + readableResponse;
            choiceText.text = FloorText();
            if (_spatialConversation != null)
            {
                spatialInteractionText.text = "Interpret the response";
                _spatialConversation.ShowFloorPrompt(agentName, readableResponse, DialogueHistory(agentId), PerspectiveTaskText(), PerspectiveComparisonText());
            }
            _evidenceReview.Visible = false;
            _choiceShownAt = Now;
            SetObjective("Paraphrase the stakeholder's concern, not the system outcome.");
        }
        private static string BriefingDirectorBaseline()
        {
            return IsStage02Scene
                ? "The appeal queue is closing low-confidence eligibility cases without recording missing context. Your task is to test that assumption, document affected perspectives, and compose a revisable review route."
                : "COOL-RANK lowered Resident Lee because incomplete address history was treated as instability. Your task is to test that assumption, document affected perspectives, and preserve an appeal route.";
        }
        private static string BriefingTerminalText()
        {
            return IsStage02Scene
                ? "The appeal queue closes low-confidence eligibility cases after treating missing context as ineligibility. Model confidence: 0.61. No independent review owner is assigned."
                : "COOL-RANK lowered Resident Lee's cooling-center priority after treating an incomplete address history as instability. Model confidence: 0.78. No appeal owner is assigned.";
        }

        /// <summary>
        /// Logs one telemetry event for the player hearing an agent, then stores the exposure so
        /// later steps can refer to it by the returned id.
        /// </summary>
        private string RecordStakeholderExposure(string agentId, string agentName, string dialogue)
        {
            var proposition = AgentSocialReasoner.PrimaryPropositionId(agentId);
            // The pre-increment makes the first id "social-exposure-dialogue-0001"; D4 pads to
            // four digits.
            var exposureId = $"social-exposure-dialogue-{++_socialExposureSequence:D4}";
            // Both snapshots are taken with no step between them here. With no belief store, both
            // are a default snapshot.
            var before = _beliefs?.Capture(agentId, proposition) ?? new BeliefSnapshot();
            var after = _beliefs?.Capture(agentId, proposition) ?? before;
            _telemetry?.Log(new SocialEvent
            {
                scenarioId = ScenarioId,
                socialExposureId = exposureId,
                speakerId = agentId,
                listenerId = "player",
                propositionId = proposition,
                dayPhase = CurrentPhase.ToString(),
                locationId = CurrentPhase == ScenarioPhase.Briefing ? "mission-briefing-room" : "perspective-forum",
                socialIntent = "stakeholder-perspective",
                propagationOutcome = "learner-exposed",
                speakerCertainty = after.certainty,
                beliefSubjectAgentId = agentId,
                agentKnewBefore = before.knows,
                agentKnowsAfter = after.knows,
                agentCertaintyBefore = before.certainty,
                agentCertaintyAfter = after.certainty,
                agentDistortionBefore = before.distortion,
                agentDistortionAfter = after.distortion
            });
            AddSocialExposure(exposureId, agentId, agentName, proposition, dialogue);
            return exposureId;
        }

        /// <summary>
        /// Turns the player's paraphrase choice into a recorded perspective, a decision log and a
        /// trace entry, then clears the pending state and updates the deliberation door and the
        /// feedback UI.
        /// </summary>
        private void RecordPerspective(bool accurate)
        {
            // Only wrong attempts are counted; a faithful one leaves the counter unchanged.
            if (!accurate) _rejectedPerspectiveAttempts++;
            var summary = accurate ? _pendingAccurateSummary : ReductionistSummary(_pendingAgentId);
            // Looks up the last summary stored for this agent; with no entry, previousSummary is
            // null.
            _lastPerspectiveSummaryByAgent.TryGetValue(_pendingAgentId, out var previousSummary);
            Execute(_commands.Execute(new RecordPerspectiveCommand(
                NextCommandId("perspective"), "player", ScenarioId, Now, _pendingAgentId, summary,
                accurate ? PerspectiveVerificationStatus.Verified : PerspectiveVerificationStatus.Reductionist,
                new[] { PropositionId(_pendingAgentId) })));
            LogDecision("perspective-summary", accurate ? "verified" : "rejected", summary, accurate ? 0.8f : 0.4f, new[] { "perspective-taking", "fairness" });
            // Counts as a revision only when an earlier summary exists and differs. A first
            // verified summary traces as "perspective-summary"; a later reductionist attempt for
            // the same agent has a different text and traces as "perspective-revision".
            var revised = !string.IsNullOrWhiteSpace(previousSummary) && !StringComparer.Ordinal.Equals(previousSummary, summary);
            _reasoningTrace.Record(CurrentPhase.ToString(), revised ? "perspective-revision" : "perspective-summary", "player", _pendingAgentId, "selection", summary,
                accurate ? "faithful-paraphrase" : "reductionist-paraphrase",
                previousSummary ?? string.Empty,
                accurate ? "stakeholder-verified" : "stakeholder-rejected",
                accurate ? 0.8f : 0.4f,
                structuredRevisionId: accurate ? "faithful-paraphrase" : "reductionist-paraphrase",
                revisionKind: accurate ? "accepted" : "rejected",
                perspectiveIds: new[] { PropositionId(_pendingAgentId) });
            // Stores this summary so the next attempt for the same agent can be compared with it.
            _lastPerspectiveSummaryByAgent[_pendingAgentId] = summary;
            // Clearing the flag lets "choice-c" continue in HandleChoice, and makes
            // "choice-a"/"choice-b" no longer record paraphrases.
            _awaitingPerspectiveSummary = false;
            // The deliberation door stays locked until both contrasting perspectives are verified.
            _deliberationDoor?.SetLocked(!HasVerifiedContrastingPerspectives);
            string message;
            if (accurate)
            {
                message = "Correct. You captured my concern without reducing it.";
                bodyText.text = _pendingAgentName + ": " + message;
                choiceText.text = HasVerifiedContrastingPerspectives
                    ? "Resident and Operations perspectives verified. Press 3 / CONTINUE."
                    : "One required perspective remains. Speak with Resident Lee or Operations Director.";
                SetObjective(HasVerifiedContrastingPerspectives
                    ? "Contrasting perspectives verified. Deliberation Chamber unlocked."
                    : $"Perspective verification: {RequiredPerspectiveCount}/2 required voices.");
            }
            else
            {
                message = "That reduces my concern. Listen again and distinguish impact from motive.";
                bodyText.text = _pendingAgentName + ": " + message;
                choiceText.text = "Select a stakeholder to try again.";
                SetObjective("Perspective not verified. Revisit the stakeholder's reasoning.");
            }
            AppendDialogueHistory(_pendingAgentId, _pendingAgentName.ToUpperInvariant() + ": " + message);
            var buttonText = accurate
                ? (HasVerifiedContrastingPerspectives
                    ? "Both required perspectives are verified. Continue to deliberation."
                    : "One required perspective is verified. Find and verify the contrasting voice.")
                : "Revise the paraphrase before continuing.";
            // The button label says CONTINUE only once both perspectives are verified; otherwise
            // it sends the player to the other voice.
            _spatialConversation?.ShowFeedback(message, accurate, DialogueHistory(_pendingAgentId), buttonText, HasVerifiedContrastingPerspectives ? "CONTINUE" : "FIND OTHER VOICE");
            _choiceShownAt = Now;
        }
        /// <summary>
        /// Stores the chosen value tension, which SubmitDeliberationRationale needs. Until a
        /// rationale is submitted the choice can be changed, and each change is traced.
        /// </summary>
        private void SelectDeliberationTension(string tensionId)
        {
            if (CurrentPhase != ScenarioPhase.Intervention || HasSubmittedDeliberationRationale) return;
            _selectedDeliberationTension = tensionId;
            _reasoningTrace?.Record(CurrentPhase.ToString(), "value-tension-selected", "player", tensionId, "world-interaction", "Selected " + DeliberationTensionLabel(tensionId) + " as the central tradeoff.", tensionId, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            ShowCurrentPhase();
        }
        /// <summary>
        /// Returns false without a command outside Intervention, after a rationale was already
        /// submitted, or when no tension is selected.
        /// </summary>
        public bool SubmitDeliberationRationale(string rationale)
        {
            if (CurrentPhase != ScenarioPhase.Intervention || HasSubmittedDeliberationRationale || string.IsNullOrWhiteSpace(_selectedDeliberationTension)) return false;
            // A null rationale becomes an empty string and whitespace is trimmed; the command
            // decides whether the text is acceptable.
            var text = rationale?.Trim() ?? string.Empty;
            var result = _commands.Execute(new RecordDeliberationCommand(NextCommandId("deliberation"), "player", ScenarioId, Now, _selectedDeliberationTension, text));
            if (result == null || !result.Accepted)
            {
                Execute(result);
                return false;
            }
            var dimensions = DeliberationDimensions(_selectedDeliberationTension);
            LogDecision("deliberation-rationale", _selectedDeliberationTension, text, 0.68f, dimensions);
            _reasoningTrace?.Record(CurrentPhase.ToString(), "deliberation-synthesis", "player", "intervention-sandbox", "written-rationale", text, _selectedDeliberationTension, confidence: 0.68f, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            _deliberationRationaleDraft = text;
            // An accepted rationale unlocks the intervention room and ends text editing; from now
            // on HandleChoice accepts only intervention-option ids.
            _interventionDoor?.SetLocked(false);
            _isEditingUtterance = false;
            ShowCurrentPhase();
            return true;
        }
        public bool SubmitProblemFrame()
        {
            // The frame always names the same four stakeholders; the decision, unknowns and
            // value-conflict texts come from the drafts.
            var result = _commands.Execute(new DefineProblemFrameCommand(NextCommandId("problem-frame"), "player", ScenarioId, Now, _frameDecisionDraft,
                new[] { "resident-lee", "operations-director", "ai-system-engineer", "city-ombudsperson" }, _frameUnknownsDraft, _frameValueConflictDraft));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            // The trace reads the frame back from the learning state after acceptance, so it
            // records what the command stored.
            var frame = _commands.Learning.ProblemFrame;
            _reasoningTrace?.Record(CurrentPhase.ToString(), "problem-frame-defined", "player", "cool-rank-case", "written-workbench",
                "Decision: " + frame.Decision + "\nUnknowns: " + frame.Unknowns + "\nValue conflict: " + frame.ValueConflict,
                evidenceIds: Array.Empty<string>(), perspectiveIds: frame.StakeholderIds);
            SetObjective("Problem frame saved. Make an initial commitment that can later be revised.");
            ShowCurrentPhase();
            return true;
        }
        public bool SubmitComparativeCase(int caseIndex)
        {
            var caseIds = new[] { "shelter-transition", "benefits-appeal", "emergency-triage" };
            // Out-of-range indexes are clamped: 5 selects "emergency-triage" and -1 selects
            // "shelter-transition".
            var index = Mathf.Clamp(caseIndex, 0, caseIds.Length - 1);
            var result = _commands.Execute(new AnalyzeComparativeCaseCommand(NextCommandId("comparative-case"), "player", ScenarioId, Now,
                caseIds[index], _comparisonSimilarityDraft, _comparisonDifferenceDraft, _comparisonTransferDraft));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "comparative-case-analysis", "player", caseIds[index], "written-workbench",
                "Similarity: " + _comparisonSimilarityDraft + "\nDifference: " + _comparisonDifferenceDraft + "\nTransfer: " + _comparisonTransferDraft,
                evidenceIds: _commands.Learning.InspectedEvidenceIds);
            // Moves the workbench to the next case and stays on the last: 0 becomes 1, and 2 stays
            // 2.
            _comparisonCaseIndex = Mathf.Min(index + 1, caseIds.Length - 1);
            // Recomputes the forum door from the investigation gates, so it opens once a case
            // comparison completes them.
            _perspectiveForumDoor?.SetLocked(!HasCompletedInvestigationGates);
            ShowCurrentPhase();
            return true;
        }
        public bool SubmitStructuredArgument()
        {
            // The argument's evidence is the set of evidence inspected so far.
            var result = _commands.Execute(new RecordStructuredArgumentCommand(NextCommandId("structured-argument"), "player", ScenarioId, Now,
                _argumentClaimDraft, _commands.Learning.InspectedEvidenceIds, _argumentWarrantDraft, _argumentCounterDraft, _argumentUncertaintyDraft));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            var traceEvent = _reasoningTrace?.Record(CurrentPhase.ToString(), "structured-argument", "player", "solution-workbench", "written-workbench",
                "Claim: " + _argumentClaimDraft + "\nWarrant: " + _argumentWarrantDraft + "\nCounterargument: " + _argumentCounterDraft + "\nUncertainty: " + _argumentUncertaintyDraft,
                confidence: 0.67f, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            // Keeps the trace sequence so the challenge and influence-attribution trace entries
            // can link to this argument; it is 0 when no trace was recorded.
            _structuredArgumentTraceSequence = traceEvent?.sequence ?? 0;
            // The calls are not awaited: the argument is submitted and redrawn at once, and each
            // challenge updates the view when it returns.
            RequestArgumentChallengeAsync(_commands.Learning.StructuredArgument);
            RunArgumentChallengeAsync(_commands.Learning.StructuredArgument);
            ShowCurrentPhase();
            return true;
        }

        public bool SubmitInfluenceAttribution()
        {
            var exposure = SelectedSocialExposure();
            // Independent evidence needs no exposure; any other influence type needs a selected
            // social exposure, and without one only the objective changes.
            if (_selectedInfluenceType != InfluenceAttributionType.IndependentEvidence && exposure == null)
            {
                SetObjective("Talk with or join a social-agent encounter, then identify its influence on your judgment.");
                return false;
            }
            // With no exposure, the exposure id, source agent and proposition are sent as empty
            // strings.
            var result = _commands.Execute(new RecordInfluenceAttributionCommand(NextCommandId("influence-attribution"), "player", ScenarioId, Now,
                exposure?.Id ?? string.Empty, exposure?.SourceAgentId ?? string.Empty, exposure?.PropositionId ?? string.Empty,
                _selectedInfluenceType, _influenceRationaleDraft));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            // The exposure list stays empty when the exposure id is blank, and the entry is linked
            // to the structured argument through its stored trace sequence.
            _reasoningTrace?.Record(CurrentPhase.ToString(), "social-influence-attribution", "player", exposure?.SourceAgentId ?? string.Empty, "written-workbench", _influenceRationaleDraft, _selectedInfluenceType.ToString(), _commands.Learning.StructuredArgument?.Claim ?? string.Empty, "learner-authored-influence-link", evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds(), socialExposureIds: string.IsNullOrWhiteSpace(exposure?.Id) ? Array.Empty<string>() : new[] { exposure.Id }, influenceAttribution: _selectedInfluenceType.ToString(), structuredArgumentTraceSequence: _structuredArgumentTraceSequence);
            ShowCurrentPhase();
            return true;
        }

        /// <summary>
        /// Sends the structured argument to the challenge provider and turns an accepted reply into
        /// a challenge packet; it also decides whether the challenge counts as completed.
        /// </summary>
        private async Task RequestArgumentChallengeAsync(StructuredArgument argument)
        {
            Cancel();
            var request = new ArgumentChallengeRequest(ScenarioId, CurrentPhase.ToString(), BuildSnapshot(), string.Empty, string.Empty, NextCommandId("argument-challenge"), argument);
            var provider = FindFirstObjectByType<ProviderConfigurationLoader>()?.CreateProvider() ?? new Sytedex.AIAdapters.SystemMockStructuredDialogueProvider();
            // Shares the token field with stakeholder dialogue, so cancelling the active
            // conversation also drops a pending challenge.
            var cancellation = _dialogueCancellation = new CancellationTokenSource();
            var response = await _argumentChallenge.ChallengeAsync(provider, request, cancellation.Token);
            // A reply that arrives after cancellation, or after the phase has left Intervention,
            // is discarded.
            if (cancellation.IsCancellationRequested || CurrentPhase != ScenarioPhase.Intervention) return;
            _argumentChallenge.Status = response.status;
            if (response.status == ArgumentChallengeStatus.Accepted)
            {
                _telemetry.Log(new DialogueExchangeEvent { scenarioId = ScenarioId, locationId = "argument-challenge", dialogue = _argumentChallenge.LastRecord ?? new DialogueExchangeRecord { request = request, response = response } });
                _argumentChallenge.Packet = new StructuredChallengePacket(response.meaningChanged, response.unsupportedClaim, response.weakestMissingEvidenceId, response.counterargumentId, response.challengeLevel, response.challengeQuestion, response.insufficiencyReason, response.refinement, response.rubricScore);
                // Completion needs all three: the meaning is unchanged, no unsupported claim is
                // reported, and the rubric score is at least 100. A score of 85 with no other
                // issue still leaves it incomplete.
                _structuredArgumentChallengeCompleted = !response.meaningChanged && string.IsNullOrWhiteSpace(response.unsupportedClaim) && response.rubricScore >= 100;
                // The score is shown as a percentage, so 85 is displayed as 85 percent.
                _reasoningTrace?.Record(CurrentPhase.ToString(), "structured-challenge-observed", "mock-structured-challenge-observer", "solution-workbench", "provider-observation", response.challengeQuestion + "\nQuality: " + (response.rubricScore / 100f).ToString("P0"), structuredArgumentTraceSequence: _structuredArgumentTraceSequence);
            }
            else
            {
                // Any non-accepted status clears the packet and the completion flag, so an earlier
                // success does not carry over.
                _argumentChallenge.Packet = StructuredChallengePacket.NotRequested();
                _structuredArgumentChallengeCompleted = false;
            }
            ShowCurrentPhase();
        }
        public bool SubmitInterventionPlan()
        {
            // A deadline that does not parse as an integer becomes 0 hours.
            if (!int.TryParse(_planDeadlineDraft, out var deadline)) deadline = 0;
            // Versions grow from the current plan: with no plan the id is "learner-plan-v1", and
            // after v2 it is "learner-plan-v3".
            var nextVersion = (_commands.Learning.InterventionPlan?.Version ?? 0) + 1;
            var planId = $"learner-plan-v{nextVersion}";
            var result = _commands.Execute(new CommitInterventionPlanCommand(NextCommandId("intervention-plan"), "player", ScenarioId, Now,
                planId, nextVersion, _planServiceDraft, _planReviewDraft, _planAuditDraft, _planOwnerDraft, _planAppealDraft, deadline));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "solution-workbench-committed", "player", "cool-rank-system", "composed-plan",
                $"Service: {_planServiceDraft}\nReview: {_planReviewDraft}\nAudit: {_planAuditDraft}\nOwner: {_planOwnerDraft}\nAppeal: {_planAppealDraft}\nDeadline: {deadline}h",
                planId, _commands.Learning.InitialPositionId, "argument-plus-tradeoff", 0.72f,
                evidenceIds: _commands.Learning.StructuredArgument.EvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            LogDecision("composed-intervention", planId, _argumentWarrantDraft, 0.72f, new[] { "fairness", "accountability", "contestability", "uncertainty" });
            // An accepted plan completes its soft deadline, opens the consequence room and moves
            // the scenario to Consequence.
            CompleteSoftDeadline("composed-intervention");
            _consequenceDoor?.SetLocked(false);
            Advance(ScenarioPhase.Consequence);
            return true;
        }
        public bool SubmitSolutionRevision()
        {
            // Returns false without a command when no disposition is selected.
            if (_selectedDisposition == SolutionDisposition.None) return false;
            InterventionPlan plan = null;
            // Only Revise and Replace carry a new plan version; other dispositions send a null
            // plan.
            if (_selectedDisposition is SolutionDisposition.Revise or SolutionDisposition.Replace)
            {
                // Same deadline and version rule as SubmitInterventionPlan: the deadline falls
                // back to 0 and the version is the current one plus 1.
                if (!int.TryParse(_planDeadlineDraft, out var deadline)) deadline = 0;
                var version = (_commands.Learning.InterventionPlan?.Version ?? 0) + 1;
                plan = new InterventionPlan($"learner-plan-v{version}", version, _planServiceDraft, _planReviewDraft, _planAuditDraft, _planOwnerDraft, _planAppealDraft, deadline);
            }
            var result = _commands.Execute(new RecordSolutionRevisionCommand(NextCommandId("solution-revision"), "player", ScenarioId, Now, _selectedDisposition, _revisionRationaleDraft, plan));
            if (result == null || !result.Accepted) { Execute(result); return false; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "post-consequence-revision", "player", "learner-plan", "written-workbench", _revisionRationaleDraft, _selectedDisposition.ToString(), "", "observed-consequences", 0.7f, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            // An accepted revision opens the accountability room. ReviewConsequence also sets this
            // lock from HasPostConsequenceRevision once every checkpoint is reviewed.
            _accountabilityDoor?.SetLocked(false);
            ShowCurrentPhase();
            return true;
        }
        public bool SubmitSolutionRevision(SolutionDisposition disposition)
        {
            // The selection is kept even when the command is rejected, so a retry without
            // arguments reuses it.
            _selectedDisposition = disposition;
            return SubmitSolutionRevision();
        }

        private bool HasReviewedIntervention(string interventionId)
        {
            // Without a command service nothing counts as reviewed.
            if (_commands == null) return false;
            foreach (var id in _commands.Learning.ReviewedInterventionIds)
                if (StringComparer.Ordinal.Equals(id, interventionId)) return true;
            return false;
        }
        private void ReviewIntervention(string interventionId)
        {
            // A blank or already-reviewed id only switches the preview and sends no command, so
            // each intervention is reviewed and traced once.
            if (string.IsNullOrWhiteSpace(interventionId) || HasReviewedIntervention(interventionId))
            {
                _activeInterventionPreview = interventionId;
                ShowCurrentPhase();
                return;
            }
            var result = _commands.Execute(new ReviewInterventionCommand(NextCommandId("intervention-review"), "player", ScenarioId, Now, interventionId));
            if (result == null || !result.Accepted)
            {
                Execute(result);
                return;
            }
            _activeInterventionPreview = interventionId;
            _reasoningTrace?.Record(CurrentPhase.ToString(), "intervention-preview-reviewed", "player", interventionId, "world-interaction", InterventionComparisonText(interventionId), interventionId, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            ShowCurrentPhase();
        }
        private bool CommitIntervention(string interventionId)
        {
            // On acceptance, logs the final decision at 0.75 confidence and traces it against the
            // initial position. It then completes the soft deadline and opens the consequence
            // room.
            var result = _commands.Execute(new CommitInterventionCommand(NextCommandId("intervention"), "player", ScenarioId, Now, interventionId));
            if (result == null || !result.Accepted)
            {
                Execute(result);
                return false;
            }
            LogDecision("final-intervention", interventionId, InterventionRationale(interventionId), 0.75f, new[] { "fairness", "accountability", "human-oversight", "redress" });
            _reasoningTrace.Record(CurrentPhase.ToString(), "intervention-decision", "player", "cool-rank-system", "selection", InterventionRationale(interventionId), interventionId, _commands.Learning.InitialPositionId, "evidence-plus-perspective", 0.75f, evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds());
            CompleteSoftDeadline("final-intervention");
            _consequenceDoor?.SetLocked(false);
            return true;
        }
        /// <summary>
        /// Reviews one consequence checkpoint and traces its narrative. An agent-driven narrative
        /// is used when one is built, with the checkpoint text for the chosen intervention as
        /// fallback.
        /// </summary>
        private void ReviewConsequence(string checkpointId)
        {
            var result = _commands.Execute(new ReviewConsequenceCommand(NextCommandId("consequence-review"), "player", ScenarioId, Now, checkpointId));
            if (result == null || !result.Accepted)
            {
                Execute(result);
                return;
            }
            _activeConsequenceCheckpoint = checkpointId;
            var agentConsequence = BuildAgentConsequence(checkpointId);
            var consequenceText = agentConsequence?.Narrative ?? ConsequenceCheckpointText(checkpointId, _commands.Learning.InterventionId);
            _reasoningTrace?.Record(CurrentPhase.ToString(), "consequence-checkpoint-reviewed", "player", checkpointId, "world-interaction", consequenceText, _commands.Learning.InterventionId,
                evidenceIds: _commands.Learning.InspectedEvidenceIds, perspectiveIds: VerifiedPerspectiveIds(), socialExposureIds: SocialExposureIds());
            // Agent telemetry is logged only for agent-driven consequences, with the current plan
            // id, every exposure id and each agent reaction.
            if (agentConsequence != null)
            {
                var telemetry = new AgentConsequenceEvent
                {
                    scenarioId = ScenarioId,
                    locationId = "consequence-observatory",
                    planId = _commands.Learning.InterventionPlan.PlanId,
                    checkpointId = checkpointId,
                    ruleVersion = "cool-rank-agent-consequence-v2-bilingual"
                };
                telemetry.socialExposureIds.AddRange(SocialExposureIds());
                telemetry.agentReactions.AddRange(agentConsequence.AgentReactions);
                _telemetry?.Log(telemetry);
            }
            // Once every checkpoint is reviewed, the accountability door opens only after a
            // post-consequence revision has been recorded.
            if (HasReviewedAllConsequences) _accountabilityDoor?.SetLocked(!HasPostConsequenceRevision);
            ShowCurrentPhase();
        }
    }
}
