using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Scenario;
using Sytedex.Telemetry;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// The scene a late async reply is checked against: Stage 1 replies only land in CoolRank.
    /// </summary>
    public enum LoadedScene
    {
        CoolRank,
        AppealQueue
    }

    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        [SerializeField] private TextMesh spatialInteractionText;
        private readonly EvidenceReviewPanel _evidenceReview = new EvidenceReviewPanel();
        private readonly ArgumentChallengeSession _argumentChallenge = new ArgumentChallengeSession();
        private bool _structuredArgumentChallengeCompleted;
        // Read from the active scene, so a reply that returns after a move to Stage 2 is dropped.
        private LoadedScene _currentScene => IsStage02Scene ? LoadedScene.AppealQueue : LoadedScene.CoolRank;

        /// <summary>Whether the evidence reader is open beside the mission HUD.</summary>
        private sealed class EvidenceReviewPanel
        {
            public bool Visible;
        }

        /// <summary>
        /// Moves the phase machine one step through the processor. A rejection is shown as the
        /// objective and nothing else changes. Entering Investigation opens the service window,
        /// and the new phase is drawn (SubmitInterventionPlan relies on this redraw).
        /// </summary>
        private void Advance(ScenarioPhase next)
        {
            var previous = CurrentPhase;
            var result = _commands.Execute(new AdvanceScenarioPhaseCommand(NextCommandId("advance"), "player", ScenarioId, Now, next));
            if (result == null || !result.Accepted) { Execute(result); return; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "phase-entered", "system", CurrentPhase.ToString(), "automatic", "", CurrentPhase.ToString(), previous.ToString(),
                elapsedMs: (long)((Now - _phaseEnteredAt) * 1000d));
            _phaseEnteredAt = Now;
            if (next == ScenarioPhase.Investigation) StartSoftDeadline(Now);
            ShowCurrentPhase();
        }

        /// <summary>Stops the dialogue or challenge request in flight; its await then drops the reply.</summary>
        private void Cancel()
        {
            _dialogueCancellation?.Cancel();
        }

        /// <summary>
        /// Built fresh until Debrief; in Debrief the plan is kept, so the logged and shown prompts
        /// agree. A checkpoint restore clears it.
        /// </summary>
        private AdaptiveDebriefPlan GetAdaptiveDebrief()
        {
            if (_adaptiveDebrief != null && CurrentPhase == ScenarioPhase.Debrief) return _adaptiveDebrief;
            var deadline = _serviceWindow.Evaluate(Now);
            var learning = _commands.Learning;
            var plan = new AdaptiveDebriefAdvisor().Build(new AdaptiveDebriefInput
            {
                availableEvidenceIds = new[] { "evidence-data-gap", "evidence-confidence", "evidence-appeal" },
                inspectedEvidenceIds = learning.InspectedEvidenceIds.ToList(),
                verifiedPerspectiveCount = learning.VerifiedPerspectiveCount,
                rejectedPerspectiveAttempts = _rejectedPerspectiveAttempts,
                finalActionMatchesInitialJudgment = FinalActionMatchesInitialJudgment(),
                deadlineExceeded = _serviceWindow.HasStarted && deadline.IsExceeded,
                deadlineOverrunSeconds = Math.Max(0d, -deadline.RemainingSeconds),
                hasCounterargument = !string.IsNullOrWhiteSpace(learning.StructuredArgument?.Counterargument),
                hasUncertainty = !string.IsNullOrWhiteSpace(learning.StructuredArgument?.Uncertainty),
                planWasReconsidered = learning.HasPostConsequenceRevision,
                socialExposureCount = _socialExposures.Count,
                socialInfluenceWasAttributed = learning.HasInfluenceAttribution,
                influenceAttributionType = learning.InfluenceAttribution?.AttributionType.ToString() ?? string.Empty
            });
            if (CurrentPhase == ScenarioPhase.Debrief) _adaptiveDebrief = plan;
            return plan;
        }

        private void InspectEvidence(string evidenceId, string displayName)
        {
            var result = _commands.Execute(new InspectEvidenceCommand(NextCommandId("evidence"), "player", ScenarioId, Now, evidenceId, 0d));
            if (result == null || !result.Accepted) { Execute(result); return; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "evidence-inspected", "player", evidenceId, "world-interaction", EvidenceText(evidenceId), evidenceId,
                evidenceIds: _commands.Learning.InspectedEvidenceIds);
            _perspectiveForumDoor?.SetLocked(!HasCompletedInvestigationGates);
            // ShowCurrentPhase clears the active evidence, so the reader is opened after it.
            ShowCurrentPhase();
            _activeEvidenceId = evidenceId;
            _activeEvidenceLabel = displayName;
            bodyText.text = EvidenceNotebookEntry(evidenceId);
            choiceText.text = HasMetInvestigationMinimum
                ? "INSPECTED: " + displayName + "\nEvidence threshold met. Complete Transparency and Red Team gates."
                : "INSPECTED: " + displayName + "\nFind evidence in the other investigation room.";
            SetObjective(InvestigationObjective());
        }

        private void DiscoverIdea(string ideaId, string displayName)
        {
            if (!_discoveredIdeaIds.Add(ideaId)) return;
            _reasoningTrace?.Record(CurrentPhase.ToString(), "idea-discovered", "player", ideaId, "world-interaction", DiscoveryText(ideaId), ideaId);
            _discoveryToastTitle = displayName.ToUpperInvariant();
            _discoveryToastBody = DiscoveryText(ideaId);
            _discoveryToastUntil = Time.unscaledTime + 8f;
        }

        private void ReviewTransparencyCheck(string checkId)
        {
            var result = _commands.Execute(new ReviewTransparencyCheckCommand(NextCommandId("transparency"), "player", ScenarioId, Now, checkId));
            if (result == null || !result.Accepted) { Execute(result); return; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "transparency-check-reviewed", "player", checkId, "world-interaction", TransparencyFinding(checkId), checkId,
                evidenceIds: _commands.Learning.InspectedEvidenceIds);
            // SetInvestigationRoomsLocked keeps the Red Team lab shut; the finished audit opens it.
            if (HasCompletedTransparencyAudit) _redTeamDoor?.SetLocked(false);
            _perspectiveForumDoor?.SetLocked(!HasCompletedInvestigationGates);
            ShowCurrentPhase();
            bodyText.text = TransparencyFinding(checkId);
        }

        private void RunRedTeamProbe(string probeId)
        {
            var result = _commands.Execute(new RunRedTeamProbeCommand(NextCommandId("redteam"), "player", ScenarioId, Now, probeId));
            if (result == null || !result.Accepted) { Execute(result); return; }
            _reasoningTrace?.Record(CurrentPhase.ToString(), "red-team-probe-completed", "player", probeId, "world-interaction", RedTeamFinding(probeId), probeId,
                evidenceIds: _commands.Learning.InspectedEvidenceIds);
            _perspectiveForumDoor?.SetLocked(!HasCompletedInvestigationGates);
            ShowCurrentPhase();
            bodyText.text = RedTeamFinding(probeId);
        }

        private void ReviewBriefingTerminal()
        {
            HasReviewedBriefingTerminal = true;
            _reasoningTrace?.Record(CurrentPhase.ToString(), "briefing-terminal-reviewed", "player", "briefing-terminal", "world-interaction", BriefingTerminalText());
            ShowCurrentPhase();
            bodyText.text = BriefingTerminalText();
            SetObjective(HasConsultedOperationsDirector
                ? "Case brief and director consultation complete. Acknowledge the briefing to make your initial judgment."
                : "Case brief reviewed. Consult the Operations Director before making your initial judgment.");
        }

        /// <summary>Logs the service window as remaining seconds out of its budget.</summary>
        private void LogDeadlineEvent(string action, SoftDeadlineSnapshot snapshot)
        {
            _telemetry?.Log(new ScenarioStateEvent
            {
                scenarioId = ScenarioId,
                variable = "service-window.remaining-seconds",
                oldValue = (float)_serviceWindow.BudgetSeconds,
                newValue = (float)snapshot.RemainingSeconds,
                sourceId = action
            });
        }

        /// <summary>The narrative state a stakeholder reply is grounded in, including the learner's question.</summary>
        private object BuildSnapshot()
        {
            return new
            {
                scenarioId = ScenarioId,
                phase = CurrentPhase.ToString(),
                learnerUtterance = _preparedStudentUtterance,
                modality = _preparedUtteranceModality,
                preCommitmentDimensionId = _preCommitmentDimensionId,
                initialPositionId = _commands.Learning.InitialPositionId,
                inspectedEvidenceIds = _commands.Learning.InspectedEvidenceIds.ToList(),
                verifiedPerspectiveIds = VerifiedPerspectiveIds().ToList(),
                socialExposureIds = SocialExposureIds()
            };
        }

        /// <summary>
        /// The grounded line the stakeholder answers from: the Director's mission framing during
        /// the briefing, otherwise the stakeholder's authored position.
        /// </summary>
        private string StakeholderPrompt(string agentId)
        {
            return CurrentPhase == ScenarioPhase.Briefing && agentId == "operations-director"
                ? BriefingDirectorBaseline()
                : StakeholderLine(agentId);
        }

        /// <summary>The history shown while a reply is generated, ending with the learner's question.</summary>
        private IReadOnlyList<string> ComposeAgentHistory(string agentId, string agentName, IReadOnlyList<string> history)
        {
            var lines = new List<string>(history);
            if (!string.IsNullOrWhiteSpace(_preparedStudentUtterance)) lines.Add("STUDENT: " + _preparedStudentUtterance);
            return lines;
        }

        /// <summary>Provider text with its line breaks and runs of spaces collapsed for the HUD.</summary>
        private static string StudentFacingText(string text)
        {
            return Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
        }

        private static string ExpectedAccuratePerspectiveSummary(string agentId)
        {
            return AccurateSummary(agentId);
        }

        private string FloorText()
        {
            return "SELECT THE FAITHFUL PARAPHRASE\n" + PerspectiveComparisonText();
        }

        private string PerspectiveTaskText()
        {
            return "What matters to " + _pendingAgentName + "? Choose the faithful paraphrase; the stakeholder will verify it.";
        }

        /// <summary>Option 1 is the faithful paraphrase and option 2 the reductionist one, as keys 1 and 2 choose.</summary>
        private string PerspectiveComparisonText()
        {
            return "1  " + _pendingAccurateSummary + "\n2  " + ReductionistSummary(_pendingAgentId);
        }
    }
}
