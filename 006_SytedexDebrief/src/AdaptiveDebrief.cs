using System;
using System.Collections.Generic;
using Sytedex.Debrief;
using Sytedex.Telemetry;

namespace Sytedex.Debrief
{
    [Serializable]
    public sealed class AdaptiveDebriefPlan
    {
        public bool possibleAnchoring;
        public bool oneSidedPerspectiveRisk;
        public bool deadlinePressureExperienced;
        public bool argumentHasCounterargument;
        public bool argumentHasUncertainty;
        public bool planWasReconsidered;
        public bool socialInfluenceWasAttributed;
        public List<string> missingEvidenceIds = new List<string>();
        public List<string> prompts = new List<string>();
        public string primaryPrompt = string.Empty;
    }

    public sealed class AdaptiveDebriefInput
    {
        public IReadOnlyCollection<string> availableEvidenceIds;
        public IReadOnlyCollection<string> inspectedEvidenceIds;
        public int verifiedPerspectiveCount;
        public int rejectedPerspectiveAttempts;
        public bool finalActionMatchesInitialJudgment;
        public bool deadlineExceeded;
        public double deadlineOverrunSeconds;
        public bool hasCounterargument;
        public bool hasUncertainty;
        public bool planWasReconsidered;
        public int socialExposureCount;
        public bool socialInfluenceWasAttributed;
        public string influenceAttributionType;
    }

    public sealed class AdaptiveDebriefAdvisor
    {
        public AdaptiveDebriefPlan Build(AdaptiveDebriefInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            var plan = new AdaptiveDebriefPlan();
            // Null available evidence yields no missing items. Null inspected evidence makes every
            // available item count as missing, and duplicate available ids are listed once per
            // occurrence.
            foreach (var id in input.availableEvidenceIds ?? Array.Empty<string>())
                if (!Contains(input.inspectedEvidenceIds, id)) plan.missingEvidenceIds.Add(id);

            // Anchoring needs both conditions: the final action matched the initial judgment, and
            // there was some sign of resistance to other input, either uninspected evidence or a
            // rejected paraphrase. A match with full inspection and no rejections is not flagged.
            plan.possibleAnchoring = input.finalActionMatchesInitialJudgment && (plan.missingEvidenceIds.Count > 0 || input.rejectedPerspectiveAttempts > 0);
            // Zero or one verified perspective counts as one-sided. The threshold is two.
            plan.oneSidedPerspectiveRisk = input.verifiedPerspectiveCount < 2;
            plan.deadlinePressureExperienced = input.deadlineExceeded;
            plan.argumentHasCounterargument = input.hasCounterargument;
            plan.argumentHasUncertainty = input.hasUncertainty;
            plan.planWasReconsidered = input.planWasReconsidered;
            plan.socialInfluenceWasAttributed = input.socialInfluenceWasAttributed;

            if (plan.missingEvidenceIds.Count > 0)
                plan.prompts.Add($"You did not inspect {Humanize(plan.missingEvidenceIds[0])}. How could that evidence weaken your chosen explanation?");
            if (plan.possibleAnchoring)
                plan.prompts.Add("Your final action remained close to your initial judgment. Name one observation that could still make you revise it.");
            if (plan.oneSidedPerspectiveRisk)
                plan.prompts.Add("Only one side of the operational conflict was verified. What would the overlooked stakeholder challenge?");
            if (input.rejectedPerspectiveAttempts > 0)
                plan.prompts.Add("A stakeholder rejected an earlier paraphrase. What assumption did the revision correct?");
            if (plan.deadlinePressureExperienced)
                plan.prompts.Add($"The service window was exceeded by {Math.Max(1d, input.deadlineOverrunSeconds):F0} seconds. Which verification was worth the delay, and what process change could protect both speed and review quality?");
            if (!plan.argumentHasCounterargument)
                plan.prompts.Add("Your argument did not preserve a serious counterargument. What would a well-informed opponent say?");
            if (!plan.argumentHasUncertainty)
                plan.prompts.Add("Your argument did not name a remaining uncertainty. What evidence would make deployment unsafe?");
            if (!plan.planWasReconsidered)
                plan.prompts.Add("The observed consequences were not linked to a retain, revise, replace, or defer decision. What should change now?");
            // Only one social prompt is ever added. An unattributed exposure takes precedence, and
            // attribution types are matched case-sensitively, so any other value adds nothing.
            if (!plan.socialInfluenceWasAttributed && input.socialExposureCount > 0)
                plan.prompts.Add("You encountered social-agent perspectives but did not identify whether they changed, reinforced, or were resisted by your judgment. Which link is defensible from your trace?");
            else if (input.influenceAttributionType == "Reinforced")
                plan.prompts.Add("You recorded that a social encounter reinforced your position. What disconfirming evidence would distinguish warranted reinforcement from social pressure?");
            else if (input.influenceAttributionType == "Resisted")
                plan.prompts.Add("You recorded that you resisted a social influence. Which part of the source's concern still belongs in the strongest counterargument?");
            else if (input.influenceAttributionType == "Changed")
                plan.prompts.Add("You recorded that a social encounter changed your judgment. Which observable claim or safeguard changed, and would the change survive without the speaker's status or rapport?");

            // The fallback only fires when every check passed, so the primary prompt is never
            // empty.
            if (plan.prompts.Count == 0)
                plan.prompts.Add("Which evidence or stakeholder could most plausibly overturn your final action in a new case?");
            // The prompt order above sets the priority, so the first uninspected evidence item,
            // when there is one, always becomes the primary prompt. Reordering the checks changes
            // what trainees see first.
            plan.primaryPrompt = plan.prompts[0];
            return plan;
        }

        /// <summary>
        /// This is a linear scan, so the missing-evidence pass costs available × inspected
        /// comparisons.
        /// </summary>
        private static bool Contains(IReadOnlyCollection<string> values, string target)
        {
            if (values == null) return false;
            foreach (var value in values)
                if (string.Equals(value, target, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Strips every "evidence-" occurrence, not just a prefix, then turns hyphens into spaces.
        /// For example, "evidence-pump-log" becomes "pump log".
        /// </summary>
        private static string Humanize(string id)
            => string.IsNullOrWhiteSpace(id)
                ? "an available evidence item"
                : id.Replace("evidence-", "").Replace('-', ' ');
    }
}
