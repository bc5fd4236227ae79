/*
 * Defines the player commands for a scenario. Each one passes command id, actor, scenario and
 * issue time to the PlayerCommand base and adds one payload through get-only properties, so its
 * content is fixed once it is built. One group builds a value object (attribution, problem frame,
 * case analysis, argument, intervention plan, revision, perspective summary) straight from the raw
 * constructor arguments. The other group holds plain ids and numbers and normalizes them in the
 * constructor: strings are trimmed with null turned into an empty string, and numbers are clamped.
 * The payloads line up with the record methods of ScenarioLearningState and the fields of the
 * matching domain events.
 */
using System;
using System.Collections.Generic;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Ethics;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Records a learner attribution linking a social exposure to a proposition.
    /// </summary>
    public sealed class RecordInfluenceAttributionCommand : PlayerCommand
    {
        /// <summary>
        /// Built once in the constructor. Unlike the id-only commands below, nothing is trimmed or
        /// null-checked here; the raw strings go straight to the SocialInfluenceAttribution
        /// constructor.
        /// </summary>
        public SocialInfluenceAttribution Attribution { get; }

        public RecordInfluenceAttributionCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string socialExposureId,
            string sourceAgentId,
            string propositionId,
            InfluenceAttributionType attributionType,
            string rationale)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            Attribution = new SocialInfluenceAttribution(
                socialExposureId,
                sourceAgentId,
                propositionId,
                attributionType,
                rationale);
        }
    }

    /// <summary>
    /// Commits the learner-owned problem framing.
    /// </summary>
    public sealed class DefineProblemFrameCommand : PlayerCommand
    {
        public ProblemFrame Frame { get; }

        public DefineProblemFrameCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string decision,
            IEnumerable<string> stakeholderIds,
            string unknowns,
            string valueConflict)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // The stakeholder sequence is handed to ProblemFrame as given and is not enumerated
            // here. Completeness is judged later through ProblemFrame.IsComplete by
            // ScenarioLearningState.HasProblemFrame.
            Frame = new ProblemFrame(decision, stakeholderIds, unknowns, valueConflict);
        }
    }

    /// <summary>
    /// Records one case comparison with explicit similarity, difference, and transfer judgment.
    /// </summary>
    public sealed class AnalyzeComparativeCaseCommand : PlayerCommand
    {
        public ComparativeCaseAnalysis Analysis { get; }

        public AnalyzeComparativeCaseCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string caseId,
            string similarity,
            string difference,
            string transferJudgment)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // CaseId becomes the key in ScenarioLearningState's comparison map, so a second
            // command for the same case replaces the first rather than adding to the required
            // count.
            Analysis = new ComparativeCaseAnalysis(caseId, similarity, difference, transferJudgment);
        }
    }

    /// <summary>
    /// Records a claim-evidence-warrant-counterargument position with its uncertainty.
    /// </summary>
    public sealed class RecordStructuredArgumentCommand : PlayerCommand
    {
        public StructuredArgument Argument { get; }

        public RecordStructuredArgumentCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string claim,
            IEnumerable<string> evidenceIds,
            string warrant,
            string counterargument,
            string uncertainty)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // Evidence ids are passed through without being checked against inspected evidence;
            // HasStructuredArgument later depends only on StructuredArgument.IsComplete.
            Argument = new StructuredArgument(claim, evidenceIds, warrant, counterargument, uncertainty);
        }
    }

    /// <summary>
    /// Commits a versioned intervention plan with service, review, audit, ownership, and appeal fields.
    /// </summary>
    public sealed class CommitInterventionPlanCommand : PlayerCommand
    {
        public InterventionPlan Plan { get; }

        public CommitInterventionPlanCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string planId,
            int version,
            string serviceDecision,
            string reviewCondition,
            string auditScope,
            string decisionOwnerId,
            string appealRoute,
            int deadlineHours)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // Version and deadline hours are forwarded unclamped, unlike AssignRedressCommand,
            // which floors a negative deadline at zero. Committing this plan through
            // ScenarioLearningState also replaces its InterventionId with the plan id.
            Plan = new InterventionPlan(
                planId,
                version,
                serviceDecision,
                reviewCondition,
                auditScope,
                decisionOwnerId,
                appealRoute,
                deadlineHours);
        }
    }

    /// <summary>
    /// Records a post-consequence disposition with a revised plan if needed.
    /// </summary>
    public sealed class RecordSolutionRevisionCommand : PlayerCommand
    {
        public SolutionRevision Revision { get; }

        /// <summary>
        /// revisedPlan defaults to null. ScenarioLearningState.RecordSolutionRevision commits a
        /// plan only when one is present, so a revision without a plan keeps the current plan and
        /// intervention id in place.
        /// </summary>
        public RecordSolutionRevisionCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            SolutionDisposition disposition,
            string rationale,
            InterventionPlan revisedPlan = null)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            Revision = new SolutionRevision(disposition, rationale, revisedPlan);
        }
    }

    /// <summary>
    /// Requests a move to a named phase. The command holds only the target, while the phase-changed
    /// event also carries a previous phase that this command does not supply.
    /// </summary>
    public sealed class AdvanceScenarioPhaseCommand : PlayerCommand
    {
        public ScenarioPhase NextPhase { get; }

        public AdvanceScenarioPhaseCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            ScenarioPhase nextPhase)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            NextPhase = nextPhase;
        }
    }

    /// <summary>
    /// Reports that a piece of evidence was looked at and for how long.
    /// </summary>
    public sealed class InspectEvidenceCommand : PlayerCommand
    {
        public string EvidenceId { get; }
        public double DwellSeconds { get; }

        public InspectEvidenceCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string evidenceId,
            double dwellSeconds)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // Trimming matters here because ScenarioLearningState.RecordEvidence stores ids as
            // given; " e1" and "e1" would otherwise be two different entries. A null id becomes an
            // empty string.
            EvidenceId = evidenceId?.Trim() ?? string.Empty;
            // Negative dwell times are floored at zero, e.g. -2.5 becomes 0 and 4.0 stays 4.0.
            // There is no upper bound, and NaN fails the comparison and is kept.
            DwellSeconds = dwellSeconds < 0d ? 0d : dwellSeconds;
        }
    }

    /// <summary>
    /// Captures the learner's first stance with its reasoning and a self-rated confidence.
    /// </summary>
    public sealed class CommitInitialPositionCommand : PlayerCommand
    {
        public string PositionId { get; }
        public string Rationale { get; }
        public float Confidence { get; }

        public CommitInitialPositionCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string positionId,
            string rationale,
            float confidence)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            PositionId = positionId?.Trim() ?? string.Empty;
            Rationale = rationale?.Trim() ?? string.Empty;
            // Confidence is clamped into 0..1: 1.4 becomes 1, -0.2 becomes 0 and 0.65 is kept. NaN
            // fails both comparisons and passes through unchanged.
            Confidence = confidence < 0f ? 0f : confidence > 1f ? 1f : confidence;
        }
    }

    public sealed class RecordPerspectiveCommand : PlayerCommand
    {
        public PerspectiveSummary Summary { get; }

        public RecordPerspectiveCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string stakeholderAgentId,
            string paraphrase,
            PerspectiveVerificationStatus verificationStatus,
            IEnumerable<string> propositionIds)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // The caller sets the verification status. ScenarioLearningState counts only summaries
            // marked Verified toward HasVerifiedPerspective and VerifiedPerspectiveCount.
            Summary = new PerspectiveSummary(
                stakeholderAgentId,
                paraphrase,
                verificationStatus,
                propositionIds);
        }
    }

    /// <summary>
    /// Names the chosen intervention by id only. ScenarioLearningState.CommitInterventionPlan
    /// writes the same InterventionId with a plan id, so whichever of the two calls comes last
    /// wins.
    /// </summary>
    public sealed class CommitInterventionCommand : PlayerCommand
    {
        public string InterventionId { get; }

        public CommitInterventionCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string interventionId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            InterventionId = interventionId?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Marks an intervention as reviewed; repeated reviews of the same trimmed id add nothing to
    /// ScenarioLearningState's reviewed set.
    /// </summary>
    public sealed class ReviewInterventionCommand : PlayerCommand
    {
        public string InterventionId { get; }

        public ReviewInterventionCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string interventionId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            InterventionId = interventionId?.Trim() ?? string.Empty;
        }
    }

    public sealed class RecordDeliberationCommand : PlayerCommand
    {
        public string TensionId { get; }
        public string Rationale { get; }

        public RecordDeliberationCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string tensionId,
            string rationale)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // Both fields are trimmed, so a whitespace-only entry becomes empty and fails
            // ScenarioLearningState.HasDeliberationArtifact, which needs both to be non-blank.
            TensionId = tensionId?.Trim() ?? string.Empty;
            Rationale = rationale?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Names who owns a decision, who handles appeals and how fast a response is due.
    /// </summary>
    public sealed class AssignRedressCommand : PlayerCommand
    {
        public string DecisionOwnerId { get; }
        public string AppealContactId { get; }
        public int ResponseDeadlineHours { get; }

        public AssignRedressCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string decisionOwnerId,
            string appealContactId,
            int responseDeadlineHours = 0)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            DecisionOwnerId = decisionOwnerId?.Trim() ?? string.Empty;
            AppealContactId = appealContactId?.Trim() ?? string.Empty;
            // The deadline defaults to 0, and negatives are floored at 0: -5 becomes 0 and 48
            // stays 48. A 0 deadline leaves ScenarioLearningState.HasOperationalRedressChain
            // false, since that check needs more than zero hours.
            ResponseDeadlineHours = responseDeadlineHours < 0 ? 0 : responseDeadlineHours;
        }
    }

    /// <summary>
    /// Runs an appeal against a named case. ScenarioLearningState.MarkAppealTested takes no id, so
    /// only the fact of a test reaches that state, not the case.
    /// </summary>
    public sealed class TestAppealCommand : PlayerCommand
    {
        public string CaseId { get; }

        public TestAppealCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string caseId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            CaseId = caseId?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Each distinct trimmed checkpoint id counts once in ScenarioLearningState's
    /// reviewed-consequence set.
    /// </summary>
    public sealed class ReviewConsequenceCommand : PlayerCommand
    {
        public string CheckpointId { get; }

        public ReviewConsequenceCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string checkpointId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            CheckpointId = checkpointId?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Reviewed check ids feed HasCompletedTransparencyAudit, which needs three distinct ids;
    /// repeating one id does not advance it.
    /// </summary>
    public sealed class ReviewTransparencyCheckCommand : PlayerCommand
    {
        public string CheckId { get; }

        public ReviewTransparencyCheckCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string checkId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            CheckId = checkId?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Completed probe ids feed HasCompletedRedTeamChallenge, which needs two distinct ids.
    /// </summary>
    public sealed class RunRedTeamProbeCommand : PlayerCommand
    {
        public string ProbeId { get; }

        public RunRedTeamProbeCommand(
            string commandId,
            string actorId,
            string scenarioId,
            double issuedAtSeconds,
            string probeId)
            : base(commandId, actorId, scenarioId, issuedAtSeconds)
        {
            // A null or blank probe id becomes an empty string, which the state's set still
            // accepts as one id.
            ProbeId = probeId?.Trim() ?? string.Empty;
        }
    }
}
