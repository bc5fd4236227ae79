using System;
using System.Collections.Generic;

namespace Sytedex.Ethics
{
    /// <summary>
    /// Stored as an int in checkpoints. A faithful paraphrase is the verified state itself, so
    /// VerifiedFaithful counts wherever Verified is counted.
    /// </summary>
    public enum PerspectiveVerificationStatus
    {
        Unverified = 0,
        Verified = 1,
        VerifiedFaithful = Verified,
        Reductionist = 2,
    }

    /// <summary>
    /// The learner's paraphrase of one stakeholder's view. Property names match the command's
    /// constructor arguments, because checkpoints read the arguments back from them.
    /// </summary>
    public sealed class PerspectiveSummary
    {
        public string AgentId { get; }
        public string Paraphrase { get; }
        public PerspectiveVerificationStatus VerificationStatus { get; }
        public IReadOnlyList<string> PropositionIds { get; }

        public PerspectiveSummary(string agentId, string paraphrase, PerspectiveVerificationStatus verificationStatus, IEnumerable<string> propositionIds)
        {
            AgentId = agentId?.Trim() ?? string.Empty;
            Paraphrase = paraphrase?.Trim() ?? string.Empty;
            VerificationStatus = verificationStatus;
            PropositionIds = new List<string>(propositionIds ?? Array.Empty<string>());
        }
    }

    /// <summary>
    /// One summary per stakeholder, in the order stakeholders were first recorded.
    /// </summary>
    public sealed class PerspectiveMap
    {
        private readonly List<PerspectiveSummary> _summaries = new List<PerspectiveSummary>();

        public IReadOnlyList<PerspectiveSummary> Summaries => _summaries;

        /// <summary>
        /// A later summary for the same agent id (ordinal) replaces the earlier one, so a
        /// rejected paraphrase can be followed by a verified one and vice versa.
        /// </summary>
        public void Upsert(PerspectiveSummary summary)
        {
            int index = _summaries.FindIndex(s => StringComparer.Ordinal.Equals(s.AgentId, summary.AgentId));
            if (index >= 0) _summaries[index] = summary;
            else _summaries.Add(summary);
        }
    }
}
