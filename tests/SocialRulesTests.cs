/*
 * Unit checks of the social simulation pieces, each built directly with no scene: directed trust
 * edges in SocialGraph, BeliefStore grants and captures, PropagationRule hop gates,
 * AgentEpisodeMemory eviction and snapshot restore, and AgentSchedule phase lookup. The
 * ScriptableObject types are made with CreateInstance, as the editor makes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytedex.Agents;
using Sytedex.Core;
using Sytedex.Social;
using UnityEngine;
using Xunit;

namespace Sytedex.Tests
{
    public class SocialRulesTests
    {
        [Fact]
        public void TrustDeltaClampsAndAlwaysRaisesEdgeChanged()
        {
            var graph = new SocialGraph();
            var changes = new List<(string field, float before, float after, string source)>();
            graph.EdgeChanged += (from, to, field, before, after, source) => changes.Add((field, before, after, source));

            // The edge starts at 0.5, so +0.3 gives 0.8. The next +0.9 would give 1.7, and the
            // test expects it clamped to 1.
            graph.ApplyTrustDelta("maya", SocialGraph.PlayerId, 0.3f, "evidence-1");
            graph.ApplyTrustDelta("maya", SocialGraph.PlayerId, 0.9f, "evidence-2");

            Assert.Equal(1f, graph.EdgeOf("maya", SocialGraph.PlayerId).trust);
            Assert.Equal(("trust", 0.5f, 0.8f, "evidence-1"), changes[0]);
            // The clamped change must still raise EdgeChanged, with after compared to three
            // decimal places.
            Assert.Equal(1f, changes[1].after, 3);
            // Edges are directed: changing maya to the player leaves the player to maya at its 0.5
            // start.
            Assert.Equal(0.5f, graph.EdgeOf(SocialGraph.PlayerId, "maya").trust);
        }

        [Fact]
        public void BeliefGrantReplacesAndUnknownCaptureIsEmpty()
        {
            var store = new BeliefStore();
            store.Grant("maya", new BeliefHolding { propositionId = "p1", certainty = 0.4f });
            // Same proposition for the same agent, so the test expects this holding to replace the
            // 0.4 one, not add a second.
            store.Grant("maya", new BeliefHolding { propositionId = "p1", certainty = 0.9f, learnedFrom = "noah" });

            Assert.Single(store.HoldingsOf("maya"));
            Assert.Equal(0.9f, store.Capture("maya", "p1").certainty);
            // The padded " noah " comes back trimmed as noah. An agent with no holding yields
            // knows false and an empty learnedFrom rather than null.
            var unknown = store.Capture(" noah ", "p1");
            Assert.False(unknown.knows);
            Assert.Equal("noah", unknown.agentId);
            Assert.Equal(string.Empty, unknown.learnedFrom);
            Assert.Throws<ArgumentNullException>(() => store.Grant("maya", null));
        }

        [Fact]
        public void PropagationAddsDistortionPerHopAndRespectsItsGates()
        {
            var rule = ScriptableObject.CreateInstance<PropagationRule>();
            rule.propositionId = "p1";
            rule.excludedSpeakers.Add("counselor");
            var close = new RelationshipEdge { closeness = 0.6f };
            var firstHand = new BeliefHolding { propositionId = "p1", distortion = 0.9f, certainty = 1f };

            // Closeness 0.6 passes the gate; 0.1 below does not. The test expects distortion 0.9
            // to become 1 and certainty 1 to become 0.85 after this one hop.
            var heard = rule.TryTransfer("maya", firstHand, close, 12);

            Assert.Equal(1f, heard.distortion);
            Assert.Equal(0.85f, heard.certainty, 3);
            Assert.Equal("maya", heard.learnedFrom);
            Assert.Null(rule.TryTransfer("maya", firstHand, new RelationshipEdge { closeness = 0.1f }, 12));
            // Excluded speakers and propositions other than the rule's own yield null rather than
            // a holding.
            Assert.Null(rule.TryTransfer("counselor", firstHand, close, 12));
            Assert.Null(rule.TryTransfer("maya", new BeliefHolding { propositionId = "p2" }, close, 12));
        }

        [Fact]
        public void EpisodeMemoryEvictsLowestImportanceOldestFirst()
        {
            var memory = new AgentEpisodeMemory(8);
            for (int i = 0; i < 8; i++)
                memory.Observe("maya", "e" + i, "noah", "", "note " + i, i, i == 3 || i == 5 ? 0.1f : 0.6f);
            memory.Observe("maya", "e1", "noah", "", "repeat is ignored", 9, 1f);
            // Adding e8 to the full store evicts e3, the older of the two 0.1 entries. The e9 note
            // at importance 0 is not kept and e5 stays.
            memory.Observe("maya", "e8", "noah", "", "new note", 9, 0.9f);
            memory.Observe("maya", "e9", "noah", "", "weak note", 9, 0f);

            var ids = memory.Recall("maya", "note", "noah", "", 100, 20).Select(o => o.EventId).ToList();
            Assert.Equal(8, ids.Count);
            Assert.DoesNotContain("e3", ids);
            Assert.Contains("e5", ids);
            Assert.DoesNotContain("e9", ids);
            // Ten Observe calls other than the repeated e1 leave Revision at 10.
            Assert.Equal(10, memory.Revision);
            Assert.Throws<ArgumentOutOfRangeException>(() => new AgentEpisodeMemory(7));
            // An empty speaker or a negative time is rejected, and a capacity below 8 is refused.
            Assert.Throws<ArgumentException>(() => memory.Observe("maya", "e10", "", "", "x", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.Observe("maya", "e10", "noah", "", "x", -1));
        }

        [Fact]
        public void EpisodeMemoryRestoresItsRevisionAndRejectsAnotherScenario()
        {
            var memory = new AgentEpisodeMemory();
            memory.Observe("maya", "e1", "noah", "rank", "the ranking was unfair", 0, 0.7f);
            memory.Observe("noah", "e2", "maya", "rank", "appeals take weeks", 0, 0.4f);
            var snapshot = memory.Capture("cool-rank");

            // Restore keeps the revision and each observation's sequence, but only for the
            // scenario id the snapshot was captured under.
            var restored = AgentEpisodeMemory.Restore(snapshot, "cool-rank");

            Assert.Equal(2, restored.Revision);
            Assert.Equal(snapshot.observations.Select(o => o.sequence), restored.Capture("cool-rank").observations.Select(o => o.sequence));
            Assert.Throws<ArgumentException>(() => AgentEpisodeMemory.Restore(snapshot, "appeal-queue"));
            // Setting the second observation's sequence to 1 makes RestoreInPlace reject the
            // snapshot. The unchanged Revision shows the failed restore left the memory as it was.
            snapshot.observations[1].sequence = 1;
            Assert.Throws<ArgumentException>(() => memory.RestoreInPlace(snapshot, "cool-rank"));
            Assert.Equal(2, memory.Revision);
        }

        [Fact]
        public void ScheduleTakesTheFirstEntryForAPhase()
        {
            var schedule = ScriptableObject.CreateInstance<AgentSchedule>();
            schedule.entries.Add(new AgentSchedule.ScheduleEntry { phase = SchoolDayPhase.Arrival, location = SchoolLocationId.SchoolEntrance });
            schedule.entries.Add(new AgentSchedule.ScheduleEntry { phase = SchoolDayPhase.Arrival, location = SchoolLocationId.Classroom });

            // Two entries share Arrival and the first one added wins; a phase with no entry gives
            // None.
            Assert.Equal(SchoolLocationId.SchoolEntrance, schedule.LocationFor(SchoolDayPhase.Arrival));
            Assert.Equal(SchoolLocationId.None, schedule.LocationFor(SchoolDayPhase.Dismissal));
        }
    }
}
