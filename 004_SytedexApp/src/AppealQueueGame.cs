using System;
using System.Collections.Generic;
using System.Linq;
using Sytedex.Scenario;

namespace Sytedex.App
{
    /// <summary>One accepted player command; the save keeps the journal of these.</summary>
    [Serializable] public sealed class AppealCommand
    {
        public string action;
        public int index;
        public string text;
    }

    /// <summary>
    /// The Stage 2 review shift. Pure: no clock, randomness or engine calls, because a save is
    /// restored by replaying the journal through Apply. Only accepted commands are journaled.
    /// </summary>
    public sealed class AppealQueueGame
    {
        // Two units of Capacity are always held back for independent appeals.
        private const int Reserved = 2;
        /// <summary>
        /// Counted after trimming, so padding with spaces does not reach the minimum.
        /// </summary>
        private const int MinimumText = 20;
        /// <summary>
        /// Only these values are accepted for ResponseHours. The initial 0 is what "test" reads as
        /// not yet chosen.
        /// </summary>
        private static readonly int[] Hours = { 4, 12, 24 };

        private readonly List<AppealCommand> _journal = new List<AppealCommand>();
        private readonly List<int> _evidence = new List<int>();
        private readonly List<int> _perspectives = new List<int>();
        private readonly AppealDecision[] _decisions = new AppealDecision[3];
        /// <summary>
        /// Not readonly, because commit replaces it with a copy. Until then it holds the enum's
        /// zero value, which Outcomes column 0 reads as "No route chosen yet."
        /// </summary>
        private AppealDecision[] _original = new AppealDecision[3];

        public AppealMode Mode { get; }
        public AppealDifficulty Difficulty { get; }
        public int Avatar { get; }
        public int Capacity { get; }
        public int RequiredEvidence { get; }
        public int RequiredPerspectives { get; }
        /// <summary>0 means untimed; the controller keeps the elapsed time itself.</summary>
        public int SoftDeadlineSeconds { get; }
        public AppealPhase Phase { get; private set; } = AppealPhase.Briefing;
        public IReadOnlyList<AppealCommand> Journal => _journal;
        public IReadOnlyList<int> Evidence => _evidence;
        public IReadOnlyList<int> Perspectives => _perspectives;
        public IReadOnlyList<AppealDecision> Decisions => _decisions;
        /// <summary>The decisions as committed, before the new evidence.</summary>
        public IReadOnlyList<AppealDecision> OriginalDecisions => _original;
        /// <summary>
        /// For example, automatic, human review and provisional access on the three cases use 1 + 2
        /// + 3 = 6 units.
        /// </summary>
        public int UsedCapacity => _decisions.Sum(Cost);
        // -1 and 0 are "not chosen yet", so no redress button starts selected.
        public int Owner { get; private set; } = -1;
        public int Route { get; private set; } = -1;
        public int ResponseHours { get; private set; }
        public bool AppealTested { get; private set; }
        public bool Complete { get; private set; }
        public string Revision { get; private set; } = "";
        public string Reflection { get; private set; } = "";

        public AppealQueueGame(AppealMode mode, AppealDifficulty difficulty, int avatar)
        {
            // A save carries these as plain ints, so a tampered file must fail here with an
            // ArgumentException, which the save store treats as an invalid checkpoint.
            if (!Enum.IsDefined(typeof(AppealMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
            if (!Enum.IsDefined(typeof(AppealDifficulty), difficulty)) throw new ArgumentOutOfRangeException(nameof(difficulty));
            if (avatar < 0 || avatar > 2) throw new ArgumentOutOfRangeException(nameof(avatar));
            Mode = mode; Difficulty = difficulty; Avatar = avatar;
            // The deadline table has three entries, so level must be 0 to 2. Level 0 gives
            // Capacity 8 (6 spendable), 3 records, 2 perspectives and 900 seconds. Level 2 gives
            // Capacity 6 (4 spendable), 5 records, 4 perspectives and 480 seconds.
            int level = (int)difficulty;
            Capacity = 8 - level;
            RequiredEvidence = 3 + level;
            RequiredPerspectives = 2 + level;
            SoftDeadlineSeconds = mode == AppealMode.FreeInvestigation ? 0 : new[] { 900, 600, 480 }[level];
        }

        /// <summary>Deferral 0, automatic 1, human review 2, provisional access 3 units.</summary>
        private static int Cost(AppealDecision decision) => decision == AppealDecision.Pending ? 0 : (int)decision - 1;

        /// <summary>
        /// Applies one command. Bad input is refused with a message in feedback, never thrown.
        /// </summary>
        public bool Apply(string action, int index, string text, ref string feedback)
        {
            // Checks run on the null-normalized text, but the journal keeps the raw text. Replay
            // normalizes it the same way, so a restored game reaches the same state.
            var reason = Refusal(action, index, text ?? "");
            if (reason != null) { feedback = reason; return false; }
            feedback = Perform(action, index, text ?? "");
            // Journaled only after Perform succeeds, so a refused command never enters the save.
            _journal.Add(new AppealCommand { action = action, index = index, text = text });
            return true;
        }

        private string Refusal(string action, int index, string text)
        {
            if (Complete) return "The shift is complete. Your plan and reflection are recorded.";
            bool written = text.Trim().Length >= MinimumText;
            switch (action)
            {
                case "begin": return Phase == AppealPhase.Briefing ? null : "The shift has already begun.";
                case "frame":
                    if (Phase != AppealPhase.ProblemFrame) return "The problem frame is already set.";
                    return written ? null : "Frame the problem in your own words: at least 20 characters.";
                case "evidence":
                    // Records and stakeholders stay open in every later phase, not just during the
                    // investigation.
                    if (Phase < AppealPhase.Investigation) return "Records open once the investigation starts.";
                    if (index < 0 || index > 4) return "There is no such record.";
                    return _evidence.Contains(index) ? "This record is already in your casebook." : null;
                case "investigated":
                    if (Phase != AppealPhase.Investigation) return "The investigation is not open.";
                    return _evidence.Count >= RequiredEvidence ? null : string.Format("Collect {0} records first ({1} so far).", RequiredEvidence, _evidence.Count);
                case "perspective":
                    if (Phase < AppealPhase.Investigation) return "Stakeholders are met during the investigation.";
                    if (index < 0 || index > 3) return "There is no such stakeholder.";
                    return _perspectives.Contains(index) ? "This perspective is already in your casebook." : null;
                case "compared":
                    if (Phase != AppealPhase.Perspectives) return "Perspectives are not being compared now.";
                    return _perspectives.Count >= RequiredPerspectives ? null : string.Format("Verify {0} perspectives first ({1} so far).", RequiredPerspectives, _perspectives.Count);
                case "decision":
                    // Free play may try plans early, as an experiment, up to the redress phase.
                    if (Phase != AppealPhase.Workbench && Phase != AppealPhase.Consequence &&
                        !(Mode == AppealMode.FreeInvestigation && Phase < AppealPhase.Redress)) return "Case decisions open at the workbench.";
                    if (index < 0 || index > 2) return "There is no such case.";
                    // The exact, case-sensitive name check means Enum.Parse below cannot throw,
                    // and numeric strings such as "2" are refused.
                    if (!Enum.GetNames(typeof(AppealDecision)).Contains(text) || text == nameof(AppealDecision.Pending)) return "Choose a route for the case.";
                    var choice = (AppealDecision)Enum.Parse(typeof(AppealDecision), text);
                    // Replacing a route first refunds its old cost. At level 0 with 5 units used,
                    // changing a case from automatic (1) to provisional access (3) gives 5 - 1 + 3
                    // = 7 > 6, which is refused.
                    return UsedCapacity - Cost(_decisions[index]) + Cost(choice) > Capacity - Reserved
                        ? string.Format("Over budget: only {0} review units can be spent; 2 stay reserved for appeals.", Capacity - Reserved) : null;
                case "commit":
                    if (Phase != AppealPhase.Workbench) return "There is no plan to commit now.";
                    if (_decisions.Contains(AppealDecision.Pending)) return "Choose a route for all three cases first.";
                    return written ? null : "Explain your plan: name your evidence and remaining risk (20+ characters).";
                case "revise":
                    if (Phase != AppealPhase.Consequence) return "There is no new evidence to respond to now.";
                    return written ? null : "Explain whether you keep or change your plan (20+ characters).";
                case "owner":
                case "route":
                    if (Phase != AppealPhase.Redress) return "The appeal route is set after the revision.";
                    return index == 0 || index == 1 ? null : "Choose one of the listed options.";
                case "hours":
                    if (Phase != AppealPhase.Redress) return "The appeal route is set after the revision.";
                    return Hours.Contains(index) ? null : "Choose 4, 12 or 24 hours.";
                case "test":
                    if (Phase != AppealPhase.Redress) return "The appeal route is set after the revision.";
                    // ResponseHours of 0 means no target chosen; Owner and Route use -1 for the
                    // same purpose.
                    if (Owner < 0 || Route < 0 || ResponseHours == 0) return "Choose an owner, an intake route and a response target first.";
                    // Only intake route 1 passes the test; route 0 always fails it.
                    return Route == 1 ? null : "Access test failed: Lee has no stable address and cannot complete online-only intake.";
                case "finish":
                    if (Phase != AppealPhase.Redress) return "There is no plan to issue now.";
                    return AppealTested ? null : "Pass the access test before issuing the plan.";
                case "reflect":
                    if (Phase != AppealPhase.Debrief) return "Reflection opens after the plan is issued.";
                    return written ? null : "Write your reflection: at least 20 characters.";
                default: return "Unknown command.";
            }
        }

        private string Perform(string action, int index, string text)
        {
            switch (action)
            {
                case "begin": Phase = AppealPhase.ProblemFrame; return "Frame the decision before choosing a solution.";
                case "frame": Phase = AppealPhase.Investigation; return "Frame saved. Collect records in the south wing.";
                case "evidence": _evidence.Add(index); return "Record collected: " + AppealQueueContent.EvidenceTitles[index] + ".";
                case "investigated": Phase = AppealPhase.Perspectives; return "Records ready. Hear the people behind the data.";
                case "perspective": _perspectives.Add(index); return "Perspective verified: " + AppealQueueContent.AgentNames[index] + ".";
                case "compared": Phase = AppealPhase.Workbench; return "Perspectives ready. Allocate the review capacity.";
                case "decision":
                    _decisions[index] = (AppealDecision)Enum.Parse(typeof(AppealDecision), text);
                    return string.Format("Review units spent: {0} of {1}.", UsedCapacity, Capacity - Reserved);
                case "commit":
                    // A copy, so later "decision" commands in the Consequence phase change only
                    // _decisions and Outcome(original: true) still shows the committed plan.
                    _original = (AppealDecision[])_decisions.Clone();
                    Phase = AppealPhase.Consequence;
                    return "Plan committed. New evidence has arrived.";
                case "revise": Revision = text; Phase = AppealPhase.Redress; return "Revision saved. Now make the appeal route work.";
                // Changing the route setup invalidates an earlier access test.
                case "owner": Owner = index; AppealTested = false; return "Accountable owner set.";
                case "route": Route = index; AppealTested = false; return "Intake route set.";
                case "hours": ResponseHours = index; AppealTested = false; return "Response target set: " + index + " hours.";
                case "test": AppealTested = true; return "Access test passed: Lee can appeal by phone or in person.";
                case "finish": Phase = AppealPhase.Debrief; return "Plan issued. Reflect on what changed.";
                // Only "reflect" gets here, because Refusal answers every other unknown action
                // with "Unknown command."
                default: Reflection = text; Complete = true; return "Review shift complete.";
            }
        }

        /// <summary>
        /// What a case's decision leads to, now that the caseworker has confirmed Morgan's address
        /// holds two eligible residents. original picks the plan as committed.
        /// </summary>
        public string Outcome(int caseIndex, bool original)
        {
            var decisions = original ? _original : _decisions;
            if (caseIndex < 0 || caseIndex > 2) return "";
            // Rows are the case index and columns the decision's integer value, so each row needs
            // one entry per AppealDecision value.
            return Outcomes[caseIndex, (int)decisions[caseIndex]];
        }

        private static readonly string[,] Outcomes =
        {
            {
                "No route chosen yet.",
                "Lee waits without a decision; the shelter context stays unheard and access is delayed.",
                "The rule reads the address gaps as risk and denies Lee; only an appeal can bring the shelter context in.",
                "A reviewer calls Lee's caseworker, confirms the shelter moves and approves access.",
                "Lee gets access now while the caseworker's account is checked, at the highest unit cost.",
            },
            {
                "No route chosen yet.",
                "Rivera's complete application waits although nothing in it is in doubt.",
                "Rivera's complete record is approved at once, leaving review units for uncertain cases.",
                "A reviewer confirms what the record already showed; Rivera is approved, but two units are spent.",
                "Rivera gets provisional access to a case that was already complete; three units are spent on no open question.",
            },
            {
                "No route chosen yet.",
                "Both residents at Morgan's address wait while the duplicate flag stays unresolved.",
                "The rule treats the shared address as a duplicate and denies one of two eligible residents.",
                "A reviewer finds two distinct residents at one address; both are approved.",
                "Both residents get access now while the address check runs, at the highest unit cost.",
            },
        };
    }
}
