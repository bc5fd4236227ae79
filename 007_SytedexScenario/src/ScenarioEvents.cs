/*
 * Domain events, one type per scenario command, each holding the same payload as its command. The
 * commands expose get-only properties, but each event uses public mutable fields, so values are
 * assigned after construction and any holder can change them.
 */
using Sytedex.Core;
using Sytedex.Ethics;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Domain event for a learner-owned social influence attribution.
    /// </summary>
    public sealed class InfluenceAttributionRecordedDomainEvent : DomainEvent
    {
        public SocialInfluenceAttribution attribution;
    }

    public sealed class ProblemFrameDefinedDomainEvent : DomainEvent
    {
        public ProblemFrame frame;
    }

    public sealed class ComparativeCaseAnalyzedDomainEvent : DomainEvent
    {
        public ComparativeCaseAnalysis analysis;
    }

    public sealed class StructuredArgumentRecordedDomainEvent : DomainEvent
    {
        public StructuredArgument argument;
    }

    public sealed class InterventionPlanCommittedDomainEvent : DomainEvent
    {
        public InterventionPlan plan;
    }

    public sealed class SolutionRevisionRecordedDomainEvent : DomainEvent
    {
        public SolutionRevision revision;
    }

    public sealed class ScenarioPhaseChangedDomainEvent : DomainEvent
    {
        /// <summary>
        /// Carries both phases, unlike AdvanceScenarioPhaseCommand, which names only the target, so
        /// the previous phase must be filled in by whoever raises the event.
        /// </summary>
        public ScenarioPhase previousPhase;
        public ScenarioPhase nextPhase;
    }

    public sealed class EvidenceInspectedDomainEvent : DomainEvent
    {
        public string evidenceId;
        /// <summary>
        /// Nothing here clamps the value; the floor at zero exists only in InspectEvidenceCommand.
        /// </summary>
        public double dwellSeconds;
    }

    public sealed class InitialPositionCommittedDomainEvent : DomainEvent
    {
        public string positionId;
        public string rationale;
        /// <summary>
        /// No clamp here either; the 0..1 range is enforced only by CommitInitialPositionCommand.
        /// </summary>
        public float confidence;
    }

    public sealed class PerspectiveRecordedDomainEvent : DomainEvent
    {
        public PerspectiveSummary summary;
    }

    public sealed class InterventionCommittedDomainEvent : DomainEvent
    {
        public string interventionId;
    }

    public sealed class InterventionReviewedDomainEvent : DomainEvent
    {
        public string interventionId;
    }

    public sealed class DeliberationRecordedDomainEvent : DomainEvent
    {
        public string tensionId;
        public string rationale;
    }

    public sealed class RedressAssignedDomainEvent : DomainEvent
    {
        public string decisionOwnerId;
        public string appealContactId;
        /// <summary>
        /// Any int is accepted here; only AssignRedressCommand and
        /// ScenarioLearningState.SetAppealResponseDeadline floor negatives at zero.
        /// </summary>
        public int responseDeadlineHours;
    }

    public sealed class AppealTestedDomainEvent : DomainEvent
    {
        public string caseId;
    }

    public sealed class ConsequenceReviewedDomainEvent : DomainEvent
    {
        public string checkpointId;
    }

    public sealed class TransparencyCheckReviewedDomainEvent : DomainEvent
    {
        public string checkId;
    }

    public sealed class RedTeamProbeCompletedDomainEvent : DomainEvent
    {
        public string probeId;
    }
}
