using System.Linq;
using Sytedex.Scenario;

namespace Sytedex.App
{
    /// <summary>
    /// Snapshot of the next step for the exploration HUD: a title, a hint, progress, and the
    /// interaction ids the route should lead to.
    /// </summary>
    internal sealed class AppealMissionGuide
    {
        /// <summary>
        /// These are the default route targets for any phase that sets no targets of its own.
        /// </summary>
        private static readonly string[] Workbenches = { "appeal-workbench-1", "appeal-workbench-2" };

        public string Title { get; }
        public string Hint { get; }
        public int Count { get; }
        /// <summary>
        /// Count defaults to 0 and Goal to 1, so a phase without progress reads 0 of 1.
        /// </summary>
        public int Goal { get; } = 1;
        public string[] Targets { get; } = Workbenches;

        public AppealMissionGuide(AppealQueueGame game)
        {
            switch (game.Phase)
            {
                case AppealPhase.Briefing:
                    Title = "Begin the review shift";
                    Hint = "Walk to a lit casebook in the south wing and press E, or press Q to begin.";
                    break;
                case AppealPhase.ProblemFrame:
                    Title = "Frame the decision";
                    Hint = "Who may be excluded, and what context is missing? Press Q and write it in your own words.";
                    break;
                case AppealPhase.Investigation:
                    Title = "Collect the records";
                    Hint = game.Difficulty == AppealDifficulty.Guided
                        ? "A missing field describes a record, not a person's need. Press E at a lit terminal."
                        : "Press E at a lit terminal in the south wing. Press Q when enough records are in.";
                    Count = game.Evidence.Count; Goal = game.RequiredEvidence;
                    // Records 0 to 4 match the indices AppealQueueGame accepts for "evidence".
                    // Once all five are collected the list is empty and the route falls back to
                    // the workbenches.
                    var records = Enumerable.Range(0, 5).Where(i => !game.Evidence.Contains(i)).Select(i => "appeal-record-" + i).ToArray();
                    if (records.Length > 0) Targets = records;
                    break;
                case AppealPhase.Perspectives:
                    Title = "Hear the people behind the data";
                    Hint = "Press E near a stakeholder, listen, then choose what matters to them.";
                    Count = game.Perspectives.Count; Goal = game.RequiredPerspectives;
                    // An agent's position in AgentIds is its perspective index, so the indexed
                    // Where skips agents already verified.
                    var agents = AppealQueueContent.AgentIds.Where((id, i) => !game.Perspectives.Contains(i)).ToArray();
                    if (agents.Length > 0) Targets = agents;
                    break;
                case AppealPhase.Workbench:
                    Title = "Allocate review capacity";
                    Hint = "Choose a route for each case and keep 2 units for independent appeals.";
                    // Three cases, so the goal is reached only when every case has a non-pending
                    // route.
                    Count = game.Decisions.Count(d => d != AppealDecision.Pending); Goal = 3;
                    break;
                case AppealPhase.Consequence:
                    Title = "Respond to new evidence";
                    Hint = "Morgan's shared address holds two residents. Keep or change your plan, and say why.";
                    Targets = new[] { Workbenches[0] };
                    break;
                case AppealPhase.Redress:
                    Title = "Test the appeal route";
                    Hint = "Name an owner, an intake route and a response target, then run the access test.";
                    Count = game.AppealTested ? 1 : 0;
                    Targets = new[] { Workbenches[1] };
                    break;
                default:
                    // Covers Debrief and any phase not listed. The arcade target appears only
                    // after the reflection completes the shift.
                    Title = game.Complete ? "EPISODE COMPLETE" : "Reflect and transfer";
                    Hint = game.Complete ? "Your reasoning is saved. The Signal Sort arcade is open." : "Which evidence changed your view? Press Q to write your reflection.";
                    Count = game.Complete ? 1 : 0;
                    if (game.Complete) Targets = new[] { "appeal-arcade" };
                    break;
            }
        }
    }
}
