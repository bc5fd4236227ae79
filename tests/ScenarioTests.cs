using System;
using System.Linq;
using Sytedex.Core;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using UnityEngine;
using Xunit;

namespace Sytedex.Tests
{
    public class ScenarioTests
    {
        private const string Id = "scenario.cool-rank.01";
        private sealed class Clock : ISimulationClock { public DateTime UtcNow => DateTime.UtcNow; public double SessionSeconds => 0d; }

        /// <summary>Issues the Stage 1 commands in the controller's order with its default drafts.</summary>
        private sealed class Stage1
        {
            public readonly ScenarioCommandProcessor P = new ScenarioCommandProcessor(new WorldState(7), new TelemetryLogger(new Clock(), "", "test", "anonymous", false), Id);
            private int _n;
            private string Next() => "cmd-" + ++_n;

            public CommandResult Run(PlayerCommand c) => P.Execute(c);
            public void Ok(PlayerCommand c) { var r = Run(c); Assert.True(r.Accepted, c.GetType().Name + ": " + r.RejectionCode); }
            public PlayerCommand Advance(ScenarioPhase next) => new AdvanceScenarioPhaseCommand(Next(), "player", Id, _n, next);
            public PlayerCommand Frame(params string[] stakeholders) => new DefineProblemFrameCommand(Next(), "player", Id, _n,
                "Cooling service for Resident Lee", stakeholders, "Is address instability a valid signal?", "Speed against contextual fairness");
            public PlayerCommand Perspective(string agent, PerspectiveVerificationStatus status) => new RecordPerspectiveCommand(Next(), "player", Id, _n, agent,
                "Context was treated as risk.", status, new[] { AgentSocialReasoner.PrimaryPropositionId(agent) });
            public PlayerCommand Plan(int version, int deadlineHours) => new CommitInterventionPlanCommand(Next(), "player", Id, _n, $"learner-plan-v{version}", version,
                "Temporary service", "Confidence below 0.70", "Proxy and override logs", "operations-director", "Ombudsperson review", deadlineHours);
            public PlayerCommand Redress() => new AssignRedressCommand(Next(), "player", Id, _n, "operations-director", "city-ombudsperson", 24);
            public PlayerCommand Appeal() => new TestAppealCommand(Next(), "player", Id, _n, "resident-lee-cooling-access");

            public void ToFraming()
            {
                Assert.True(P.Start(Next(), "player", _n).Accepted);
                Ok(Advance(ScenarioPhase.RecommendationReview));
                Ok(Advance(ScenarioPhase.InitialCommitment));
            }
            public void FrameAndCommit()
            {
                Ok(Frame("resident-lee", "operations-director", "ai-system-engineer", "city-ombudsperson"));
                Ok(new CommitInitialPositionCommand(Next(), "player", Id, _n, "pause-for-human-review", "Uncertainty requires review.", 0.62f));
                Ok(Advance(ScenarioPhase.Investigation));
            }
            public void Investigate()
            {
                foreach (var e in new[] { "evidence-data-gap", "evidence-confidence", "evidence-appeal" }) Ok(new InspectEvidenceCommand(Next(), "player", Id, _n, e, 4));
                foreach (var c in new[] { "shelter-transition", "benefits-appeal", "emergency-triage" })
                    Ok(new AnalyzeComparativeCaseCommand(Next(), "player", Id, _n, c, "Incomplete data", "Other urgency", "Supports review"));
                foreach (var t in new[] { "transparency-input-proxy", "transparency-case-confidence", "transparency-applicability-limit" }) Ok(new ReviewTransparencyCheckCommand(Next(), "player", Id, _n, t));
                foreach (var r in new[] { "redteam-shelter-transition", "redteam-missing-address-control" }) Ok(new RunRedTeamProbeCommand(Next(), "player", Id, _n, r));
                Ok(Advance(ScenarioPhase.PerspectiveCheck));
            }
            public void Perspectives()
            {
                // The playtest's order: a reductionist paraphrase of the resident, then a faithful one, then the director.
                Ok(Perspective("resident-lee", PerspectiveVerificationStatus.Reductionist));
                Ok(Perspective("resident-lee", PerspectiveVerificationStatus.VerifiedFaithful));
                Ok(Perspective("operations-director", PerspectiveVerificationStatus.VerifiedFaithful));
                Ok(Advance(ScenarioPhase.Intervention));
            }
            public void Argue()
            {
                Ok(new RecordDeliberationCommand(Next(), "player", Id, _n, "deliberation-tension-fairness-feasibility",
                    "I will preserve immediate safety while keeping emergency delivery feasible through a traceable human exception process."));
                Ok(new RecordStructuredArgumentCommand(Next(), "player", Id, _n, "Serve while reviewing", P.Learning.InspectedEvidenceIds, "Reversible is safer", "Review slows allocation", "Review workload unknown"));
                Ok(new RecordInfluenceAttributionCommand(Next(), "player", Id, _n, "social-exposure-dialogue-0001", "resident-lee", "cool-rank.address-context",
                    InfluenceAttributionType.Changed, "This perspective changed which safeguard I included and why I considered it necessary."));
                foreach (var i in new[] { "accept-ai-rank", "human-review", "temporary-service-plus-audit" }) Ok(new ReviewInterventionCommand(Next(), "player", Id, _n, i));
            }
            public void Consequences()
            {
                foreach (var c in new[] { "consequence-immediate", "consequence-delayed", "consequence-counterfactual" }) Ok(new ReviewConsequenceCommand(Next(), "player", Id, _n, c));
                var revised = ((CommitInterventionPlanCommand)Plan(2, 24)).Plan;
                Ok(new RecordSolutionRevisionCommand(Next(), "player", Id, _n, SolutionDisposition.Revise, "The plan stays reversible.", revised));
                Ok(Advance(ScenarioPhase.Redress));
            }
        }

        [Fact]
        public void Stage1CommandsFromPreCommitmentToDebriefAreAcceptedInOrder()
        {
            var s = new Stage1();
            s.ToFraming(); s.FrameAndCommit(); s.Investigate(); s.Perspectives(); s.Argue();
            s.Ok(s.Plan(1, 24));
            s.Ok(s.Advance(ScenarioPhase.Consequence));
            s.Consequences();
            s.Ok(s.Redress()); s.Ok(s.Appeal());
            s.Ok(s.Advance(ScenarioPhase.Debrief));
            Assert.Equal(ScenarioPhase.Debrief, s.P.Phases.Current);
            Assert.Equal(2, s.P.Learning.VerifiedPerspectiveCount);
            Assert.Equal("learner-plan-v2", s.P.Learning.InterventionId);
            Assert.True(s.P.Learning.HasOperationalRedressChain);
        }

        [Fact]
        public void EachStage1GateRejectsAMissingOrIncompleteStep()
        {
            var s = new Stage1();
            s.ToFraming();
            Assert.Equal("problem_frame_incomplete", s.Run(s.Frame("resident-lee", " ", "resident-lee")).RejectionCode);
            s.Ok(new CommitInitialPositionCommand("initial", "player", Id, 1, "accept-ai-rank", "Score suffices.", 0.78f));
            Assert.Equal("problem_frame_required", s.Run(s.Advance(ScenarioPhase.Investigation)).RejectionCode);
            s.FrameAndCommit(); s.Investigate();
            s.Ok(s.Perspective("resident-lee", PerspectiveVerificationStatus.VerifiedFaithful));
            s.Ok(s.Perspective("operations-director", PerspectiveVerificationStatus.Reductionist));
            Assert.Equal("perspective_required", s.Run(s.Advance(ScenarioPhase.Intervention)).RejectionCode);
            s.Perspectives(); s.Argue();
            Assert.Equal("intervention_plan_incomplete", s.Run(s.Plan(1, 0)).RejectionCode);
            Assert.Equal("solution_workbench_required", s.Run(s.Advance(ScenarioPhase.Consequence)).RejectionCode);
            s.Ok(s.Plan(1, 24)); s.Ok(s.Advance(ScenarioPhase.Consequence));
            s.Consequences();
            Assert.Equal("redress_chain_required", s.Run(s.Appeal()).RejectionCode);
            s.Ok(s.Redress());
            Assert.Equal("redress_required", s.Run(s.Advance(ScenarioPhase.Debrief)).RejectionCode);
            s.Ok(s.Appeal());
            s.Ok(s.Advance(ScenarioPhase.Debrief));
        }

        [Fact]
        public void SoftDeadlineEscalatesThenCostsOneUnitPerStartedHalfMinuteOverdue()
        {
            var t = new SoftDeadlineTracker(240, 120, 45);
            Assert.Equal(SoftDeadlineUrgency.Inactive, t.Evaluate(50).Urgency);
            t.Start(10);
            Assert.Equal(SoftDeadlineUrgency.Open, t.Evaluate(129).Urgency);
            Assert.Equal(SoftDeadlineUrgency.Advisory, t.Evaluate(130).Urgency);
            Assert.Equal(SoftDeadlineUrgency.Urgent, t.Evaluate(205).Urgency);
            var due = t.Evaluate(250);
            Assert.Equal((SoftDeadlineUrgency.Exceeded, 0), (due.Urgency, due.OpportunityCostUnits));
            Assert.Equal(3, t.Evaluate(315).OpportunityCostUnits);
            t.Complete(280);
            var done = t.Evaluate(900);
            Assert.Equal((SoftDeadlineUrgency.Completed, 2, 270d), (done.Urgency, done.OpportunityCostUnits, done.ElapsedSeconds));
        }

        [Fact]
        public void SignalSortScoresEarlyDispatchAndCombosAndEndsOnLivesOrTime()
        {
            var round = new SignalSortRound(AppealDifficulty.Standard, 3);
            round.SelectLane(round.Target);
            Assert.True(round.Dispatch());
            Assert.Equal(150, round.LastAward);
            round.SelectLane(round.Target);
            round.Tick(1);
            round.Dispatch();
            Assert.Equal((2, 150), (round.Combo, round.LastAward));
            for (int lives = 4; lives > 0; lives--)
            {
                round.SelectLane((round.Target + 1) % 3);
                round.Tick(round.FlightDuration);
                Assert.Equal((0, lives - 1), (round.Combo, round.Lives));
            }
            Assert.True(round.Complete);
            Assert.False(round.Dispatch());

            // Standard: 40 s of 2 s flights. The 20th packet expires as time runs out and is not scored.
            var timed = new SignalSortRound(AppealDifficulty.Standard, 5);
            while (!timed.Complete) { timed.SelectLane(timed.Target); timed.Tick(timed.FlightDuration); }
            Assert.Equal((19, 4, 0d), (timed.Hits, timed.Lives, timed.Remaining));
            Assert.Equal(19 * 100 + 25 * (36 + 8 * 10), timed.Score);
        }

        [Fact]
        public void ConsequenceRuleFiresNowOrAfterItsDelayOnlyWithinItsEvidenceBand()
        {
            var world = new WorldState(1);
            var graph = new SocialGraph();
            var manager = new ScenarioManager(world, graph, new TelemetryLogger(new Clock(), "", "test", "anonymous", false));
            var def = ScriptableObject.CreateInstance<ScenarioDefinition>();
            def.scenarioId = Id;
            def.phases.Add(new ScenarioPhaseDef { phaseId = "investigation" });
            def.availableEvidence.Add(new EthicalEvidence { evidenceId = "evidence-data-gap", qualityWeight = 0.6f });
            ConsequenceRule Rule(string id, float min, float max, double delay, string variable) => new ConsequenceRule
            {
                ruleId = id, decisionId = "pause", minEvidenceQuality = min, maxEvidenceQuality = max, delaySeconds = delay,
                stateDeltas = { new SchoolStateDelta { variable = variable, amount = 0.2f } },
            };
            var now = Rule("now", 0.5f, 1f, 0, "perceivedFairness");
            now.trustDeltas.Add(new TrustDelta { fromAgentId = "resident-lee", toAgentId = "player", amount = 0.1f });
            def.consequenceRules.Add(now);
            def.consequenceRules.Add(Rule("later", 0.5f, 1f, 30, "studentWellbeing"));
            def.consequenceRules.Add(Rule("too-little-evidence", 0.9f, 1f, 0, "studentTrust"));
            def.consequenceRules.Add(Rule("at-maximum", 0f, 0.6f, 0, "teacherTrust"));
            manager.Initialize(def);
            manager.Handle(new EvidenceTrigger { evidenceId = "evidence-data-gap", dwellSeconds = 3 });
            var fired = new System.Collections.Generic.List<string>();
            manager.ConsequenceFired += r => fired.Add(r.ruleId);

            manager.CommitDecision("pause", new DecisionRationale { statedReasoning = "Context matters.", confidence = 0.6f, dimensionsInvoked = { EthicsDimension.Fairness } }, "resident-lee", 900, 10);
            Assert.Equal(new[] { "now" }, fired);
            Assert.Equal(0.7f, world.School.perceivedFairness, 4);
            Assert.Equal(0.6f, graph.EdgeOf("resident-lee", "player").trust, 4);
            manager.Tick(39.9);
            Assert.Equal(0.5f, world.School.studentWellbeing, 4);
            manager.Tick(40);
            Assert.Equal(new[] { "now", "later" }, fired);
            Assert.Equal(0.7f, world.School.studentWellbeing, 4);
            Assert.Equal((0.5f, 0.5f), (world.School.studentTrust, world.School.teacherTrust));
        }
    }
}
