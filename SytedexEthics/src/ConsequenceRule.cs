using System;
using System.Collections.Generic;
using Sytedex.Core;

namespace Sytedex.Ethics
{
    /// <summary>
    /// What a committed decision changes in the school and between agents. The rule fires only
    /// when evidence quality at commit time lies in [minEvidenceQuality, maxEvidenceQuality);
    /// a delay above zero queues it until the session clock reaches commit time plus the delay.
    /// </summary>
    [Serializable]
    public sealed class ConsequenceRule
    {
        public string ruleId;
        public string decisionId;
        public float minEvidenceQuality;
        /// <summary>
        /// 1 or more disables the upper bound, so a new rule is bounded only by its minimum.
        /// </summary>
        public float maxEvidenceQuality = 1f;
        public double delaySeconds;
        public List<SchoolStateDelta> stateDeltas = new List<SchoolStateDelta>();
        public List<TrustDelta> trustDeltas = new List<TrustDelta>();
    }

    /// <summary>
    /// A change of one agent's trust in another, applied through the social graph.
    /// </summary>
    [Serializable]
    public sealed class TrustDelta
    {
        public string fromAgentId;
        public string toAgentId;
        public float amount;
    }
}
