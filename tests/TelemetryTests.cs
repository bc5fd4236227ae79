/*
 * Tests for TelemetryLogger and the helpers that feed it or read from it. Every event kind is
 * logged to a per-run JSONL file, and each line and the in-memory session copy must decode back to
 * the same JSON under strict rules. A fixed clock keeps timestamps and session seconds stable, so
 * lines can be compared as exact strings. Further tests check that a disabled logger keeps its
 * session in memory without making a folder, and that a reasoning trace resumes its numbering
 * after ImportHistory. The last test checks that the adaptive debrief advisor flags evidence the
 * session logged as not inspected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sytedex.Core;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Telemetry;
using Xunit;

namespace Sytedex.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// Fixed clock so every logged line is deterministic; the 12.5 session seconds are what
        /// each decoded event is checked against below.
        /// </summary>
        private sealed class TestClock : ISimulationClock
        {
            public DateTime UtcNow => new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            public double SessionSeconds => 12.5d;
        }

        // SessionCheckpointStore.DecodeEvent's lookup and settings, restated while 004 does not
        // compile: concrete SimulationEvent types of Sytedex.Telemetry by simple name, unknown
        // members rejected.
        private static SimulationEvent Decode(string kind, JObject data)
        {
            // TypeNameHandling.None stops the JSON from choosing its own type, and
            // MissingMemberHandling.Error makes any field the target type lacks fail the decode
            // instead of being dropped.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24, MissingMemberHandling = MissingMemberHandling.Error };
            // FirstOrDefault yields null for a kind with no matching concrete subclass, and the
            // assert below turns that into a test failure.
            Type type = typeof(SimulationEvent).Assembly.GetTypes().FirstOrDefault(t => t.Namespace == "Sytedex.Telemetry" && !t.IsAbstract && typeof(SimulationEvent).IsAssignableFrom(t) && t.Name == kind);
            Assert.NotNull(type);
            return (SimulationEvent)data.ToObject(type, JsonSerializer.Create(settings));
        }

        /// <summary>
        /// A fresh GUID-named temp folder per test, so runs never share a log file.
        /// </summary>
        private static string NewDir() => Path.Combine(Path.GetTempPath(), "sytedex-telemetry-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void EveryEventKindIsWrittenAsOneLineAndDecodesUnderTheCheckpointRules()
        {
            string dir = NewDir();
            // The final true enables file output; the file name is the run id plus ".jsonl" inside
            // the given folder, as asserted after the run.
            var logger = new TelemetryLogger(new TestClock(), dir, "P000-run", "P000", true);
            // Each line carries this context, which the loop checks through the decoded locale.
            logger.EcdContextProvider = () => new EcdContext { locale = "ko", mode = "Stage1Story", requiredRecords = 3 };
            var events = new SimulationEvent[]
            {
                new SocialEvent { speakerId = "resident-lee", speakerCertainty = 0.67f, transferredPropositions = { "proposition.resident-lee.priority" } },
                new AgentStateEvent { field = "relationship.trust->b", oldValue = "0.500" },
                new DecisionEvent { responseLatencyMs = 1500L, confidence = 0.72f, ethicalDimensions = { "fairness" } },
                new EvidenceEvent { evidenceId = "evidence-pump-log", action = "inspected", dwellSeconds = 4.25d },
                new DebriefEvent { sectionsShownJson = "[\"evidence\"]", possibleAnchoring = true, missingEvidenceIds = { "evidence-pump-log" } },
                new ScenarioStateEvent { variable = "trust", oldValue = 0.5f, newValue = 0.25f },
                new CommandEvaluationEvent { commandId = "c1", rejectionCode = "duplicate" },
                new DomainEventRecord { domainEventId = "e1", visibility = "Public" },
                new AgentConsequenceEvent { planId = "plan-1", agentReactions = { "resident-lee: relieved" } },
                new DialogueExchangeEvent { locationId = "argument-challenge", dialogue = new DialogueExchangeRecord { request = new DialogueRequest { agentId = "city-ombudsperson" }, response = new DialogueResponse { spokenText = "Why?" } } }
            };
            foreach (var evt in events) logger.Log(evt);
            // The recorder adds one trace event, so ten logged events plus this one give the 11
            // lines expected, and its sequence starts at 1.
            new ReasoningTraceRecorder(logger, "scenario.appeal-queue.02").Record("Review", "arcade-completed", "player", "signal-sort", "game-ui",
                response: "completed", outcomeEcdState: new { score = 3, hits = 4, misses = 1 });

            // Read before Dispose, so the test requires each Log to reach the file immediately.
            string[] lines = File.ReadAllLines(logger.OutputPath);
            logger.Dispose();

            Assert.Equal(Path.Combine(dir, "P000-run.jsonl"), logger.OutputPath);
            Assert.Equal(11, lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                // The line is what Log wrote; the stored form is what the checkpoint encodes.
                var line = JObject.Parse(lines[i]);
                var logged = logger.SessionEvents[i];
                var fromLine = Decode((string)line["eventType"], line);
                // JObject.FromObject then a string round trip gives the form the checkpoint
                // stores; decoding it by runtime type name, not by eventType, tests the second
                // route.
                var stored = JObject.Parse(JsonConvert.SerializeObject(JObject.FromObject(logged)));
                var fromStore = Decode(logged.GetType().Name, stored);
                // Exact string equality means decoding neither loses, adds nor reorders any field.
                Assert.Equal(lines[i], JsonConvert.SerializeObject(fromLine));
                Assert.Equal(lines[i], JsonConvert.SerializeObject(fromStore));
                Assert.Equal("P000", fromLine.participantId);
                Assert.Equal(12.5d, fromLine.sessionSeconds);
                Assert.Equal("ko", fromLine.ecd.locale);
            }
            Assert.Equal(1, ((ReasoningTraceEvent)Decode("ReasoningTraceEvent", JObject.Parse(lines[10]))).sequence);
            // A late event after Dispose stays in memory and does not throw.
            logger.Log(new EvidenceEvent { evidenceId = "late" });
            // Still 11 lines: the late event is kept in memory only and never appended to the
            // closed file.
            Assert.Equal(11, File.ReadAllLines(Path.Combine(dir, "P000-run.jsonl")).Length);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DisabledLoggerTouchesNoFileButKeepsTheSession()
        {
            string dir = NewDir();
            // An empty folder with the flag off gives a memory-only logger, the setup the later
            // tests reuse.
            using (var validation = new TelemetryLogger(new TestClock(), "", "validation", "anonymous", false))
            using (var logger = new TelemetryLogger(new TestClock(), dir, "P000-run", "P000", false))
            {
                logger.Log(new EvidenceEvent { evidenceId = "evidence-pump-log", action = "inspected" });
                validation.Log(new EvidenceEvent { evidenceId = "evidence-pump-log", action = "inspected" });
                Assert.False(logger.Enabled);
                Assert.Null(logger.OutputPath);
                // Exactly one event: the validation logger's Log goes to its own session, not this
                // one.
                Assert.Single(logger.SessionEvents);
            }
            // Checked after both loggers are disposed, so neither logging nor disposal created the
            // folder.
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void RestoredTraceReplacesHistoryAndRunsOnFromTheSavedSequence()
        {
            var logger = new TelemetryLogger(new TestClock(), "", "validation", "anonymous", false);
            var fresh = new ReasoningTraceRecorder(logger, "scenario.cool-rank.01");
            var evidence = new HashSet<string> { "evidence-a" };
            var first = fresh.Record("Investigation", "initial-position", "player", "cool-rank-system", "selection", evidenceIds: evidence);
            evidence.Add("evidence-b");
            Assert.False(string.IsNullOrWhiteSpace(fresh.TraceId));
            Assert.Equal(1, first.sequence);
            // A live set passed in is copied as it stood at the call.
            Assert.Equal(new[] { "evidence-a" }, first.evidenceIds);

            // The restore order of CoolRank: history imported, then the trace resumed.
            var saved = new List<SimulationEvent> { new EvidenceEvent { evidenceId = "evidence-a" }, new ReasoningTraceEvent { traceId = "trace-saved", sequence = 7 } };
            logger.ImportHistory(saved);
            // Resumed with the saved trace id and last sequence 7; the next record is numbered 8
            // and Count reports 8, counting from the saved sequence rather than from the events
            // held.
            var resumed = new ReasoningTraceRecorder(logger, "scenario.cool-rank.01", "trace-saved", 7);
            var next = resumed.Record("Debrief", "checkpoint-resumed", "player", "session", "system");

            Assert.Equal(8, next.sequence);
            Assert.Equal(8, resumed.Count);
            Assert.Equal("trace-saved", next.traceId);
            // Only the two imported events and the new record remain; the first recorder's event
            // is gone, so ImportHistory replaces history instead of appending to it.
            Assert.Equal(new[] { saved[0], saved[1], next }, logger.SessionEvents);
        }

        [Fact]
        public void DebriefFlagsTheEvidenceASessionLoggedAsIgnored()
        {
            var logger = new TelemetryLogger(new TestClock(), "", "validation", "anonymous", false);
            // Available ids come from both events and inspected ids only from "inspected" ones, so
            // the pump log is the single evidence left uninspected.
            logger.Log(new EvidenceEvent { evidenceId = "evidence-ranking-weights", action = "inspected", dwellSeconds = 6d });
            logger.Log(new EvidenceEvent { evidenceId = "evidence-pump-log", action = "ignored-available" });
            var evidence = logger.SessionEvents.OfType<EvidenceEvent>().ToList();
            // With two verified perspectives and the final action matching the initial judgment,
            // the asserts expect anchoring to be flagged but no one-sided perspective risk.
            var plan = new AdaptiveDebriefAdvisor().Build(new AdaptiveDebriefInput
            {
                availableEvidenceIds = evidence.Select(e => e.evidenceId).ToList(),
                inspectedEvidenceIds = evidence.Where(e => e.action == "inspected").Select(e => e.evidenceId).ToList(),
                verifiedPerspectiveCount = 2,
                finalActionMatchesInitialJudgment = true,
                hasCounterargument = true,
                hasUncertainty = true,
                planWasReconsidered = true
            });
            // The plan's results are copied into a DebriefEvent, the way a session would log them.
            var logged = new DebriefEvent { adaptivePrompt = plan.primaryPrompt, possibleAnchoring = plan.possibleAnchoring };
            logged.missingEvidenceIds.AddRange(plan.missingEvidenceIds);
            logger.Log(logged);

            Assert.Equal(new[] { "evidence-pump-log" }, logged.missingEvidenceIds);
            Assert.True(logged.possibleAnchoring);
            Assert.False(plan.oneSidedPerspectiveRisk);
            // The primary prompt opens by naming the evidence that was never inspected.
            Assert.StartsWith("You did not inspect pump log.", logged.adaptivePrompt);
            Assert.Equal(2, plan.prompts.Count);
        }
    }
}
