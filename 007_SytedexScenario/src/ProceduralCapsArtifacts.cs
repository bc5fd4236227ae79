using System;
using System.Collections.Generic;

namespace Sytedex.Scenario
{
    // The learner artefacts the procedural-caps commands carry. Each property is named after the
    // command's constructor argument, because checkpoints read the arguments back from these
    // properties and replay the command. Text is trimmed and null becomes empty, so a replayed
    // artefact is judged exactly as the first one was. Each IsComplete is the rule the command
    // processor's rejection message states.

    public sealed class ProblemFrame
    {
        public string Decision { get; }
        public IReadOnlyList<string> StakeholderIds { get; }
        public string Unknowns { get; }
        public string ValueConflict { get; }
        /// <summary>A decision, at least two stakeholders, unknowns and a value conflict.</summary>
        public bool IsComplete => Artifact.Filled(Decision) && Artifact.CountIds(StakeholderIds) >= 2 && Artifact.Filled(Unknowns) && Artifact.Filled(ValueConflict);

        public ProblemFrame(string decision, IEnumerable<string> stakeholderIds, string unknowns, string valueConflict)
        {
            Decision = Artifact.Text(decision);
            StakeholderIds = Artifact.Ids(stakeholderIds);
            Unknowns = Artifact.Text(unknowns);
            ValueConflict = Artifact.Text(valueConflict);
        }
    }

    public sealed class ComparativeCaseAnalysis
    {
        public string CaseId { get; }
        public string Similarity { get; }
        public string Difference { get; }
        public string TransferJudgment { get; }
        /// <summary>A similarity, a consequential difference and a transfer judgment.</summary>
        public bool IsComplete => Artifact.Filled(Similarity) && Artifact.Filled(Difference) && Artifact.Filled(TransferJudgment);

        public ComparativeCaseAnalysis(string caseId, string similarity, string difference, string transferJudgment)
        {
            CaseId = Artifact.Text(caseId);
            Similarity = Artifact.Text(similarity);
            Difference = Artifact.Text(difference);
            TransferJudgment = Artifact.Text(transferJudgment);
        }
    }

    public sealed class StructuredArgument
    {
        public string Claim { get; }
        public IReadOnlyList<string> EvidenceIds { get; }
        public string Warrant { get; }
        public string Counterargument { get; }
        public string Uncertainty { get; }
        /// <summary>A claim, at least two evidence links, a warrant, a counterargument and an uncertainty.</summary>
        public bool IsComplete => Artifact.Filled(Claim) && Artifact.CountIds(EvidenceIds) >= 2 && Artifact.Filled(Warrant) && Artifact.Filled(Counterargument) && Artifact.Filled(Uncertainty);

        public StructuredArgument(string claim, IEnumerable<string> evidenceIds, string warrant, string counterargument, string uncertainty)
        {
            Claim = Artifact.Text(claim);
            EvidenceIds = Artifact.Ids(evidenceIds);
            Warrant = Artifact.Text(warrant);
            Counterargument = Artifact.Text(counterargument);
            Uncertainty = Artifact.Text(uncertainty);
        }
    }

    public sealed class SocialInfluenceAttribution
    {
        public string SocialExposureId { get; }
        public string SourceAgentId { get; }
        public string PropositionId { get; }
        public InfluenceAttributionType AttributionType { get; }
        public string Rationale { get; }
        /// <summary>A known influence relationship, explained in at least 16 characters.</summary>
        public bool IsComplete => Enum.IsDefined(typeof(InfluenceAttributionType), AttributionType) && Rationale.Length >= 16;

        public SocialInfluenceAttribution(string socialExposureId, string sourceAgentId, string propositionId, InfluenceAttributionType attributionType, string rationale)
        {
            SocialExposureId = Artifact.Text(socialExposureId);
            SourceAgentId = Artifact.Text(sourceAgentId);
            PropositionId = Artifact.Text(propositionId);
            AttributionType = attributionType;
            Rationale = Artifact.Text(rationale);
        }
    }

    public sealed class InterventionPlan
    {
        public string PlanId { get; }
        public int Version { get; }
        public string ServiceDecision { get; }
        public string ReviewCondition { get; }
        public string AuditScope { get; }
        public string DecisionOwnerId { get; }
        public string AppealRoute { get; }
        public int DeadlineHours { get; }
        /// <summary>Every Solution Workbench component, including owner, appeal route and a deadline above zero hours.</summary>
        public bool IsComplete => Artifact.Filled(ServiceDecision) && Artifact.Filled(ReviewCondition) && Artifact.Filled(AuditScope) && Artifact.Filled(DecisionOwnerId) && Artifact.Filled(AppealRoute) && DeadlineHours > 0;

        public InterventionPlan(string planId, int version, string serviceDecision, string reviewCondition, string auditScope, string decisionOwnerId, string appealRoute, int deadlineHours)
        {
            PlanId = Artifact.Text(planId);
            Version = version;
            ServiceDecision = Artifact.Text(serviceDecision);
            ReviewCondition = Artifact.Text(reviewCondition);
            AuditScope = Artifact.Text(auditScope);
            DecisionOwnerId = Artifact.Text(decisionOwnerId);
            AppealRoute = Artifact.Text(appealRoute);
            DeadlineHours = deadlineHours;
        }
    }

    public sealed class SolutionRevision
    {
        public SolutionDisposition Disposition { get; }
        public string Rationale { get; }
        /// <summary>Null keeps the current plan; a plan here replaces it.</summary>
        public InterventionPlan RevisedPlan { get; }
        /// <summary>Retain, revise, replace or defer, with a reason; a revised plan must itself be complete.</summary>
        public bool IsComplete => Disposition != SolutionDisposition.None && Enum.IsDefined(typeof(SolutionDisposition), Disposition) && Artifact.Filled(Rationale) && (RevisedPlan == null || RevisedPlan.IsComplete);

        public SolutionRevision(SolutionDisposition disposition, string rationale, InterventionPlan revisedPlan)
        {
            Disposition = disposition;
            Rationale = Artifact.Text(rationale);
            RevisedPlan = revisedPlan;
        }
    }

    internal static class Artifact
    {
        public static string Text(string value) => value?.Trim() ?? string.Empty;

        public static bool Filled(string value) => !string.IsNullOrWhiteSpace(value);

        public static IReadOnlyList<string> Ids(IEnumerable<string> ids)
        {
            var list = new List<string>();
            if (ids != null) foreach (var id in ids) list.Add(Text(id));
            return list;
        }

        /// <summary>Distinct non-blank ids, so naming one stakeholder twice counts once.</summary>
        public static int CountIds(IReadOnlyList<string> ids)
        {
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in ids) if (Filled(id)) distinct.Add(id);
            return distinct.Count;
        }
    }
}
