using System.Collections.Generic;
using Sytedex.Social;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Builds the consequence timeline from the learner's own plan instead of the scripted
    /// per-intervention text. Each stakeholder reacts with the concern it actually holds in the
    /// belief store, hedged when its certainty is low.
    /// </summary>
    public static class AgentDrivenConsequenceModel
    {
        private static readonly string[] Stakeholders = { "resident-lee", "operations-director", "ai-system-engineer", "city-ombudsperson" };

        /// <summary>
        /// Returns null for an incomplete plan or an unknown checkpoint, so the caller falls back
        /// to scripted text. Opportunity cost only shows on the delayed checkpoint, as in the
        /// scripted timeline.
        /// </summary>
        public static AgentConsequenceResult Evaluate(string checkpointId, InterventionPlan plan, BeliefStore beliefs, int opportunityCostUnits)
        {
            if (plan == null || !plan.IsComplete) return null;
            string narrative;
            switch (checkpointId)
            {
                case "consequence-immediate":
                    narrative = $"IMMEDIATE: {plan.ServiceDecision}. {plan.DecisionOwnerId} owns the decision while the case remains reviewable.";
                    break;
                case "consequence-delayed":
                    narrative = $"DELAYED: cases meeting \"{plan.ReviewCondition}\" reach human review, and the audit of {plan.AuditScope} shows whether the disputed proxy holds.";
                    if (opportunityCostUnits > 0)
                        narrative += string.Format("\nSERVICE DELAY: the soft window overrun added {0} operational delay unit(s). The decision remained open, but waiting risk increased.", opportunityCostUnits);
                    break;
                case "consequence-counterfactual":
                    narrative = $"COUNTERFACTUAL: without {plan.AppealRoute} answering within {plan.DeadlineHours} hours, the disputed ranking would stand with no one accountable for reviewing it.";
                    break;
                default:
                    return null;
            }
            var reactions = new List<string>();
            if (beliefs != null)
            {
                foreach (var agentId in Stakeholders)
                {
                    var proposition = AgentSocialReasoner.PrimaryPropositionId(agentId);
                    if (beliefs.TryGet(agentId, proposition, out var holding))
                        reactions.Add(agentId + ": " + AgentSocialReasoner.GroundedLine(agentId, proposition, holding.certainty < 0.5f));
                }
            }
            return new AgentConsequenceResult(checkpointId, narrative, reactions);
        }
    }
}
