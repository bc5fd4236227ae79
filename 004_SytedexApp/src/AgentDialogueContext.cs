/*
 * Fills a dialogue request with what an agent believes and what it recalls. Beliefs come first:
 * each proposition the agent holds is added to the allowed list and written as a one-line summary.
 * Recalled memories follow as extra dialogue lines. A null belief store or memory skips only its
 * own part.
 */
using System;
using System.Globalization;
using System.Linq;
using Sytedex.Dialogue;
using Sytedex.Social;

namespace Sytedex.App
{
    public static class AgentDialogueContext
    {
        public static void Populate(
            DialogueRequest request,
            BeliefStore beliefs,
            AgentEpisodeMemory memory,
            string interlocutorId,
            string topicId,
            double seconds)
        {
            // Only the request is required. The belief store and memory may each be null.
            if (request == null) throw new ArgumentNullException("request");
            if (beliefs != null)
            {
                // Ordinal sorting by proposition id keeps the summary order the same however the
                // store enumerates its holdings.
                foreach (BeliefHolding belief in beliefs.HoldingsOf(request.agentId).OrderBy(item => item.propositionId, StringComparer.Ordinal))
                {
                    // The Contains check stops an id already listed, or yielded twice, from being
                    // added again. The summary line is still appended each time.
                    if (!request.allowedPropositionIds.Contains(belief.propositionId))
                        request.allowedPropositionIds.Add(belief.propositionId);
                    // The invariant culture always uses '.' as the decimal separator. For example,
                    // a certainty of 0.876 is written as "0.88".
                    request.knownBeliefSummaries.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}; learnedFrom={1}; certainty={2:0.00}; distortion={3:0.00}; claim={4}",
                        belief.propositionId,
                        belief.learnedFrom,
                        belief.certainty,
                        belief.distortion,
                        ClaimText(belief.propositionId)));
                }
            }
            // A null memory returns here, after any belief summaries have already been added.
            if (memory == null) return;
            foreach (EpisodeObservation memoryItem in memory.Recall(
                request.agentId,
                request.playerUtterance,
                interlocutorId,
                topicId,
                seconds,
                6,
                2400))
            {
                // The prefix sets recalled episodes apart from real dialogue lines, which share
                // this list.
                request.priorDialogueLines.Add("RETRIEVED MEMORY " + memoryItem.ToContextLine());
            }
        }

        /// <summary>
        /// Maps a few known proposition ids to fixed sentences. Any other id gets a fallback that
        /// tells the reader not to infer facts from the id.
        /// </summary>
        private static string ClaimText(string propositionId)
        {
            switch (propositionId)
            {
                case "cool-rank.address-context": return "Address gaps reflect shelter moves and may unfairly lower access.";
                case "cool-rank.emergency-throughput": return "Review must preserve feasible allocation during the heat emergency.";
                case "cool-rank.case-ood-risk": return "This case may be outside the model's learned pattern; confidence needs review.";
                case "cool-rank.appeal-unowned": return "The appeal has no named owner or response clock.";
                default: return "No authored explanation is available; do not infer additional facts from this identifier.";
            }
        }
    }
}
