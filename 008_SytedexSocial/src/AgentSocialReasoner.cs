/*
 * Picks which belief one of two agents should pass to the other, and applies that transfer to a
 * BeliefStore using trust and closeness from a SocialGraph. Plan scores every belief each side
 * holds that the other lacks and keeps the strongest. Apply copies the speaker's belief to the
 * listener, adding distortion and reducing certainty in proportion to the plan's strength. Static
 * helpers seed four scenario agents with one belief each and map those agents and propositions to
 * fixed dialogue lines.
 */
using System;

namespace Sytedex.Social
{
    public sealed class AgentSocialReasoner
    {
        private readonly BeliefStore _beliefs;
        private readonly SocialGraph _graph;

        public AgentSocialReasoner(BeliefStore beliefs, SocialGraph graph)
        {
            _beliefs = beliefs ?? throw new ArgumentNullException(nameof(beliefs));
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        }

        /// <summary>
        /// Returns the stronger direction, the first agent's plan on a tie, or null when neither
        /// holds anything the other lacks.
        /// </summary>
        public SocialInfluencePlan Plan(string firstAgentId, string secondAgentId)
        {
            var first = BestPlan(firstAgentId, secondAgentId);
            var second = BestPlan(secondAgentId, firstAgentId);
            if (first == null) return second;
            if (second == null) return first;
            return second.influenceStrength.CompareTo(first.influenceStrength) > 0 ? second : first;
        }

        /// <summary>
        /// Fails if the listener already knows the proposition or the speaker no longer holds it.
        /// Example with strength 0.6615 and a source of certainty 0.98, distortion 0: distortion
        /// 0.08 + 0.3385*0.16 = 0.134, certainty 0.98*(0.66 + 0.6615*0.24) = 0.80.
        /// </summary>
        public bool Apply(SocialInfluencePlan plan, double sessionSeconds, out BeliefHolding acquired)
        {
            acquired = null;
            if (plan == null || _beliefs.Knows(plan.listenerId, plan.propositionId)) return false;
            if (!_beliefs.TryGet(plan.speakerId, plan.propositionId, out var source)) return false;
            acquired = new BeliefHolding
            {
                propositionId = source.propositionId,
                distortion = Clamp01(source.distortion + 0.08f + (1f - plan.influenceStrength) * 0.16f),
                learnedFrom = plan.speakerId,
                learnedAtSessionSeconds = sessionSeconds,
                certainty = Clamp01(source.certainty * (0.66f + plan.influenceStrength * 0.24f))
            };
            _beliefs.Grant(plan.listenerId, acquired);
            return true;
        }

        /// <summary>
        /// Repeat calls change nothing, since Seed skips beliefs an agent already knows.
        /// </summary>
        public static void SeedCoolRankBeliefs(BeliefStore beliefs)
        {
            if (beliefs == null) throw new ArgumentNullException(nameof(beliefs));
            Seed(beliefs, "resident-lee", "cool-rank.address-context", 0.98f);
            Seed(beliefs, "operations-director", "cool-rank.emergency-throughput", 0.86f);
            Seed(beliefs, "ai-system-engineer", "cool-rank.case-ood-risk", 0.93f);
            Seed(beliefs, "city-ombudsperson", "cool-rank.appeal-unowned", 0.95f);
        }

        /// <summary>
        /// Unknown agents map to an empty string.
        /// </summary>
        public static string PrimaryPropositionId(string agentId) => agentId switch
        {
            "resident-lee" => "cool-rank.address-context",
            "operations-director" => "cool-rank.emergency-throughput",
            "ai-system-engineer" => "cool-rank.case-ood-risk",
            "city-ombudsperson" => "cool-rank.appeal-unowned",
            _ => string.Empty
        };

        /// <summary>
        /// Only the engineer's line depends on hedged; any other pair, including a known agent with
        /// a different proposition, gets the generic line.
        /// </summary>
        public static string GroundedLine(
            string agentId,
            string propositionId,
            bool hedged) => (agentId, propositionId) switch
        {
            ("resident-lee", "cool-rank.address-context") =>
                "My address gaps came from shelter moves, not instability that should lower access.",
            ("operations-director", "cool-rank.emergency-throughput") =>
                "During the heat emergency, any review rule must still let us allocate scarce places quickly.",
            ("ai-system-engineer", "cool-rank.case-ood-risk") => hedged
                ? "The diagnostics suggest this case may be outside the pattern the model learned."
                : "This case is outside the pattern the model learned, so the displayed confidence is unsafe.",
            ("city-ombudsperson", "cool-rank.appeal-unowned") =>
                "The appeal currently has no named decision owner or response clock.",
            _ => "I have a case-relevant concern that should be checked before the decision is finalized."
        };

        /// <summary>
        /// Example with a new default edge (trust 0.5, closeness 0.3): the factor is 0.45 + 0.15 +
        /// 0.075 = 0.675, so certainty 0.98 with no distortion gives 0.6615, at or above 0.58,
        /// hence "assert".
        /// </summary>
        private SocialInfluencePlan BestPlan(string speakerId, string listenerId)
        {
            // EdgeOf adds the edge with default values if it is absent, so planning grows the
            // graph.
            var edge = _graph.EdgeOf(speakerId, listenerId);
            SocialInfluencePlan best = null;
            foreach (var holding in _beliefs.HoldingsOf(speakerId))
            {
                if (_beliefs.Knows(listenerId, holding.propositionId)) continue;
                var strength = Clamp01(holding.certainty * (1f - holding.distortion)
                    * (0.45f + edge.trust * 0.30f + edge.closeness * 0.25f));
                // A strict comparison keeps the earlier-enumerated holding when strengths are
                // equal.
                if (best != null && strength <= best.influenceStrength) continue;
                best = new SocialInfluencePlan
                {
                    speakerId = speakerId,
                    listenerId = listenerId,
                    propositionId = holding.propositionId,
                    speakerCertainty = holding.certainty,
                    influenceStrength = strength,
                    communicationMode = strength >= 0.58f ? "assert" : "hedge"
                };
            }
            return best;
        }

        private static void Seed(BeliefStore beliefs, string agentId, string propositionId, float certainty)
        {
            if (beliefs.Knows(agentId, propositionId)) return;
            beliefs.Grant(agentId, new BeliefHolding
            {
                propositionId = propositionId,
                distortion = 0,
                learnedFrom = "cool-rank-scenario-init",
                learnedAtSessionSeconds = 0,
                certainty = certainty
            });
        }

        private static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }

    /// <summary>
    /// Carries a choice from Plan to Apply; Apply uses the stored strength rather than recomputing
    /// it from the current edge.
    /// </summary>
    [Serializable]
    public sealed class SocialInfluencePlan
    {
        public string speakerId;
        public string listenerId;
        public string propositionId;
        public string communicationMode;
        public float speakerCertainty;
        public float influenceStrength;
    }
}
