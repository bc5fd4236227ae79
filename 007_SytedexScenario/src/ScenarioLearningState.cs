/*
 * Accumulates a learner's work in one scenario and answers the readiness questions built on it.
 * Repeatable reviews go into ordinal, case-sensitive id sets, and the Add result tells the caller
 * whether an id was new. Comparisons go into a map keyed by case id. Single artifacts such as the
 * frame, argument, plan and revision are simply replaced by the latest call. Every Has* property
 * is computed on each read from this state, and ScaffoldLevel sets how many comparisons and
 * template reviews are required.
 */
using System;
using System.Collections.Generic;
using Sytedex.Ethics;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Tracks learner artifacts that make positions revisable.
    /// </summary>
    public sealed class ScenarioLearningState
    {
        /// <summary>
        /// Ordinal matching means "Ev1" and "ev1" are distinct entries. The review methods below
        /// trim first, so surrounding spaces do not create duplicates.
        /// </summary>
        private readonly HashSet<string> _inspectedEvidenceIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _reviewedInterventionIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _reviewedConsequenceCheckpointIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _reviewedTransparencyCheckIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _completedRedTeamProbeIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by CaseId, so analysing the same case again replaces the earlier analysis and
        /// still counts once toward HasComparedCases.
        /// </summary>
        private readonly Dictionary<string, ComparativeCaseAnalysis> _comparativeCases =
            new Dictionary<string, ComparativeCaseAnalysis>(StringComparer.Ordinal);

        public PerspectiveMap Perspectives { get; } = new PerspectiveMap();
        public AccountabilityAssignment Accountability { get; } = new AccountabilityAssignment();
        public string InitialPositionId { get; private set; } = string.Empty;
        public string InitialRationale { get; private set; } = string.Empty;
        public string InterventionId { get; private set; } = string.Empty;
        public string DeliberationTensionId { get; private set; } = string.Empty;
        public string DeliberationRationale { get; private set; } = string.Empty;
        /// <summary>
        /// Holds the enum's default value until SetScaffoldLevel runs, and that value drives both
        /// required counts below.
        /// </summary>
        public ScaffoldLevel ScaffoldLevel { get; private set; }
        public ProblemFrame ProblemFrame { get; private set; }
        public StructuredArgument StructuredArgument { get; private set; }
        public InterventionPlan InterventionPlan { get; private set; }
        public SolutionRevision SolutionRevision { get; private set; }
        public SocialInfluenceAttribution InfluenceAttribution { get; private set; }
        public bool HasProblemFrame => ProblemFrame != null && ProblemFrame.IsComplete;
        /// <summary>
        /// Guided needs 3 cases, Supported 2 and any other level 1. At Supported, for example,
        /// analyses for cases A and B make HasComparedCases true, while A twice does not.
        /// </summary>
        public int RequiredComparisonCaseCount =>
            ScaffoldLevel == ScaffoldLevel.Guided ? 3 :
            ScaffoldLevel == ScaffoldLevel.Supported ? 2 : 1;
        /// <summary>
        /// Guided needs 3, Supported 1 and any other level 0; nothing in this class reads this
        /// count.
        /// </summary>
        public int RequiredTemplateReviewCount =>
            ScaffoldLevel == ScaffoldLevel.Guided ? 3 :
            ScaffoldLevel == ScaffoldLevel.Supported ? 1 : 0;
        public bool HasComparedCases => _comparativeCases.Count >= RequiredComparisonCaseCount;
        public bool HasStructuredArgument => StructuredArgument != null && StructuredArgument.IsComplete;
        public bool HasComposableIntervention => InterventionPlan != null && InterventionPlan.IsComplete;
        public bool HasPostConsequenceRevision => SolutionRevision != null && SolutionRevision.IsComplete;
        public bool HasInfluenceAttribution => InfluenceAttribution != null && InfluenceAttribution.IsComplete;
        public IReadOnlyCollection<string> InspectedEvidenceIds => _inspectedEvidenceIds;
        public IReadOnlyCollection<string> ReviewedInterventionIds => _reviewedInterventionIds;
        public IReadOnlyCollection<string> ReviewedConsequenceCheckpointIds => _reviewedConsequenceCheckpointIds;
        public IReadOnlyCollection<string> ReviewedTransparencyCheckIds => _reviewedTransparencyCheckIds;
        public IReadOnlyCollection<string> CompletedRedTeamProbeIds => _completedRedTeamProbeIds;
        public IReadOnlyCollection<ComparativeCaseAnalysis> ComparativeCases => _comparativeCases.Values;
        /// <summary>
        /// Needs three distinct trimmed ids. Reviewing c1, c1, c2 gives a count of 2, which is not
        /// enough. A null or blank id counts once, as the empty string.
        /// </summary>
        public bool HasCompletedTransparencyAudit => _reviewedTransparencyCheckIds.Count >= 3;
        /// <summary>
        /// Needs two distinct trimmed probe ids, counted the same way as transparency checks.
        /// </summary>
        public bool HasCompletedRedTeamChallenge => _completedRedTeamProbeIds.Count >= 2;
        public int AppealResponseDeadlineHours { get; private set; }
        public bool HasTestedAppeal { get; private set; }
        public bool HasDeliberationArtifact =>
            !string.IsNullOrWhiteSpace(DeliberationTensionId) &&
            !string.IsNullOrWhiteSpace(DeliberationRationale);
        /// <summary>
        /// All three must hold: the accountability chain, a deadline above zero and a tested
        /// appeal. A deadline left at 0 keeps this false even after MarkAppealTested.
        /// </summary>
        public bool HasOperationalRedressChain =>
            Accountability.HasMinimumRedressChain && AppealResponseDeadlineHours > 0 && HasTestedAppeal;
        /// <summary>
        /// Returns at the first Verified summary, so an empty map gives false.
        /// </summary>
        public bool HasVerifiedPerspective
        {
            get
            {
                foreach (PerspectiveSummary summary in Perspectives.Summaries)
                {
                    if (summary.VerificationStatus == PerspectiveVerificationStatus.Verified)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        public int VerifiedPerspectiveCount
        {
            get
            {
                int count = 0;
                foreach (PerspectiveSummary summary in Perspectives.Summaries)
                {
                    if (summary.VerificationStatus == PerspectiveVerificationStatus.Verified)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Unlike the review methods, this stores the id untrimmed, so " e1" and "e1" are separate
        /// entries. It returns false when the exact id is already present.
        /// </summary>
        public bool RecordEvidence(string evidenceId) => _inspectedEvidenceIds.Add(evidenceId);

        public void RecordPerspective(PerspectiveSummary summary) => Perspectives.Upsert(summary);

        public void CommitInitialPosition(string positionId, string rationale)
        {
            InitialPositionId = positionId?.Trim() ?? string.Empty;
            InitialRationale = rationale?.Trim() ?? string.Empty;
        }

        public void CommitIntervention(string interventionId)
        {
            InterventionId = interventionId?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns true only the first time a trimmed id is seen. Blank or null ids become the
        /// empty string and are stored as one entry.
        /// </summary>
        public bool ReviewIntervention(string interventionId)
        {
            return _reviewedInterventionIds.Add(interventionId?.Trim() ?? string.Empty);
        }

        public bool ReviewConsequence(string checkpointId)
        {
            return _reviewedConsequenceCheckpointIds.Add(checkpointId?.Trim() ?? string.Empty);
        }

        public bool ReviewTransparencyCheck(string checkId)
        {
            return _reviewedTransparencyCheckIds.Add(checkId?.Trim() ?? string.Empty);
        }

        public bool CompleteRedTeamProbe(string probeId)
        {
            return _completedRedTeamProbeIds.Add(probeId?.Trim() ?? string.Empty);
        }

        public void RecordDeliberation(string tensionId, string rationale)
        {
            DeliberationTensionId = tensionId?.Trim() ?? string.Empty;
            DeliberationRationale = rationale?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Negative hours are floored at 0, so -3 becomes 0 and 24 is stored as is.
        /// </summary>
        public void SetAppealResponseDeadline(int hours) =>
            AppealResponseDeadlineHours = hours < 0 ? 0 : hours;

        /// <summary>
        /// A one-way flag: nothing in this class clears it.
        /// </summary>
        public void MarkAppealTested() => HasTestedAppeal = true;

        public void SetScaffoldLevel(ScaffoldLevel level) => ScaffoldLevel = level;

        /// <summary>
        /// Stores the frame even if it is incomplete or null; HasProblemFrame checks completeness
        /// on each read.
        /// </summary>
        public void RecordProblemFrame(ProblemFrame frame) => ProblemFrame = frame;

        public void RecordComparativeCase(ComparativeCaseAnalysis analysis)
        {
            // A null analysis or a blank case id is dropped without notice, so it never counts
            // toward the required comparisons.
            if (analysis != null && !string.IsNullOrWhiteSpace(analysis.CaseId))
            {
                _comparativeCases[analysis.CaseId] = analysis;
            }
        }

        public void RecordStructuredArgument(StructuredArgument argument) =>
            StructuredArgument = argument;

        public void CommitInterventionPlan(InterventionPlan plan)
        {
            InterventionPlan = plan;
            // Keeps InterventionId in step with the plan; a null plan sets the plan to null and
            // the id to an empty string.
            InterventionId = plan?.PlanId ?? string.Empty;
        }

        public void RecordSolutionRevision(SolutionRevision revision)
        {
            SolutionRevision = revision;
            // Only a revision carrying a plan replaces the committed plan; otherwise the earlier
            // plan and InterventionId stay. A null revision clears only SolutionRevision.
            if (revision?.RevisedPlan != null)
            {
                CommitInterventionPlan(revision.RevisedPlan);
            }
        }

        public void RecordInfluenceAttribution(SocialInfluenceAttribution attribution) =>
            InfluenceAttribution = attribution;
    }
}
