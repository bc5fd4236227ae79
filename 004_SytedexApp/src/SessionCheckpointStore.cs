/*
 * Saves, loads and checks session checkpoints as JSON. A command is stored as its short type name
 * plus its constructor arguments in parameter order. Decode rebuilds it by matching that name
 * against a fixed list and calling the type's single constructor. Events are stored as a class
 * name plus their JSON object. Validate checks header fields, bounds, actors, beliefs, edges and
 * the deadline clock, then replays every stored command through a fresh processor and decodes
 * every event. Save and Load both run Validate; Save writes a temp file and swaps it in with a
 * backup, and Load falls back to that backup.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sytedex.Core;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sytedex.App
{
    /// <summary>Validated, bounded, schema-versioned checkpoint persistence.</summary>
    public static class SessionCheckpointStore
    {
        /// <summary>
        /// 8 MiB (8 × 1024 × 1024). Save compares it with the encoded UTF-8 byte count, and Read
        /// compares it with the file length.
        /// </summary>
        public const int MaxBytes = 8388608;

        /// <summary>
        /// Encode and Decode accept only these types, and Decode matches stored kind strings
        /// against their short names, so a file can invoke no other constructor.
        /// </summary>
        static readonly Type[] CommandTypes = {
            typeof(AdvanceScenarioPhaseCommand), typeof(InspectEvidenceCommand), typeof(CommitInitialPositionCommand),
            typeof(RecordPerspectiveCommand), typeof(RecordDeliberationCommand), typeof(ReviewInterventionCommand),
            typeof(CommitInterventionCommand), typeof(AssignRedressCommand), typeof(ReviewConsequenceCommand),
            typeof(ReviewTransparencyCheckCommand), typeof(RunRedTeamProbeCommand), typeof(TestAppealCommand),
            typeof(DefineProblemFrameCommand), typeof(AnalyzeComparativeCaseCommand), typeof(RecordStructuredArgumentCommand),
            typeof(RecordInfluenceAttributionCommand), typeof(CommitInterventionPlanCommand), typeof(RecordSolutionRevisionCommand)
        };
        /// <summary>
        /// TypeNameHandling.None stops JSON from choosing its own CLR type.
        /// MissingMemberHandling.Error makes unknown properties throw a JsonException, which Load
        /// treats as a reason to use the backup.
        /// </summary>
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24, MissingMemberHandling = MissingMemberHandling.Error };
        /// <summary>
        /// Validate requires each of these five ids exactly once among actors, and uses them to
        /// check relationship endpoints.
        /// </summary>
        static readonly string[] Actors = { "player", "resident-lee", "operations-director", "ai-system-engineer", "city-ombudsperson" };

        /// <summary>
        /// Clock for the validation logger; SessionSeconds is always 0 while UtcNow is real
        /// wall-clock time.
        /// </summary>
        private sealed class FrozenClock : ISimulationClock { public DateTime UtcNow { get { return DateTime.UtcNow; } } public double SessionSeconds { get { return 0d; } } }

        /// <summary>Encode a command by type and constructor argument order.</summary>
        public static StoredCommand Encode(PlayerCommand command)
        {
            var type = command.GetType();
            if (!CommandTypes.Contains(type)) throw new ArgumentException("Unknown checkpoint command.");
            // Single() throws unless there is exactly one public constructor; Decode relies on
            // that to rebuild arguments by position.
            var ctor = type.GetConstructors().Single();
            var arguments = new JArray();
            foreach (var p in ctor.GetParameters())
            {
                // A constructor parameter named stakeholderAgentId is read from a property named
                // agentId.
                string name = p.Name == "stakeholderAgentId" ? "agentId" : p.Name;
                // The match ignores case, so parameter "phaseId" finds property "PhaseId".
                var prop = type.GetProperties().FirstOrDefault(pr => pr.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                object value;
                if (prop != null) value = prop.GetValue(command);
                else
                {
                    // One-level aggregate mapping: look the argument up on a nested scenario or ethics property.
                    var aggregate = type.GetProperties().Where(pr => pr.PropertyType.Namespace == "Sytedex.Scenario" || pr.PropertyType.Namespace == "Sytedex.Ethics");
                    object parent = null;
                    PropertyInfo inner = null;
                    foreach (var candidate in aggregate)
                    {
                        var nested = candidate.PropertyType.GetProperties().FirstOrDefault(pr => pr.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (nested == null) continue;
                        parent = candidate.GetValue(command);
                        inner = nested;
                        break;
                    }
                    // If neither a direct nor a one-level nested property matches, encoding fails
                    // rather than storing an argument list Decode couldn't rebuild.
                    if (inner == null) throw new InvalidOperationException("Checkpoint argument mapping missing: " + type.Name + "." + name);
                    // A null aggregate property yields a null argument, not an error.
                    value = parent == null ? null : inner.GetValue(parent);
                }
                // Nulls are stored explicitly so the array length always equals the parameter
                // count, which Decode checks.
                arguments.Add(value == null ? JValue.CreateNull() : JToken.FromObject(value));
            }
            return new StoredCommand { kind = type.Name, arguments = arguments };
        }

        /// <summary>Safely decode a known command without a binder/type registry.</summary>
        public static PlayerCommand Decode(StoredCommand stored)
        {
            // stored?.kind lets a null stored value reach the ArgumentException below instead of a
            // NullReferenceException.
            Type type = CommandTypes.FirstOrDefault(t => t.Name == stored?.kind);
            if (type == null || stored.arguments == null) throw new ArgumentException("Unknown checkpoint command.");
            var ctor = type.GetConstructors().Single();
            var parameters = ctor.GetParameters();
            if (parameters.Length != stored.arguments.Count) throw new ArgumentException("Invalid checkpoint arguments.");
            var serializer = JsonSerializer.Create(Settings);
            // Each token converts to its parameter's declared type under the restricted settings.
            // A constructor that throws surfaces as TargetInvocationException from Invoke, which
            // Load also catches.
            var args = parameters.Select((p, i) => stored.arguments[i].ToObject(p.ParameterType, serializer)).ToArray();
            return (PlayerCommand)ctor.Invoke(args);
        }

        /// <summary>Encode a safe concrete telemetry event by type and data.</summary>
        public static StoredEvent EncodeEvent(SimulationEvent evt)
        {
            // Uses JObject.FromObject's default serializer, not Settings.
            return new StoredEvent { kind = evt.GetType().Name, data = JObject.FromObject(evt) };
        }

        /// <summary>Decode a known telemetry event without a global binder.</summary>
        public static SimulationEvent DecodeEvent(StoredEvent evt)
        {
            // The lookup is restricted to concrete SimulationEvent subclasses in the
            // Sytedex.Telemetry namespace, so kind can only select one of those.
            Type type = typeof(SimulationEvent).Assembly.GetTypes().FirstOrDefault(t => t.Namespace == "Sytedex.Telemetry" && !t.IsAbstract && typeof(SimulationEvent).IsAssignableFrom(t) && t.Name == evt?.kind);
            if (type == null || evt.data == null) throw new ArgumentException("Unknown checkpoint event.");
            // Settings applies here, so an unknown property in data makes decoding throw.
            return (SimulationEvent)evt.data.ToObject(type, JsonSerializer.Create(Settings));
        }

        /// <summary>Validate finite bounds, sources, and full command cross-validation.</summary>
        public static void Validate(SessionCheckpoint save, string scenario)
        {
            // Header rules: schema 1; scenario equals the request, is one of the two known ids and
            // matches its scene name; elapsed lies between 0 and 604800 seconds (7 × 24 × 3600);
            // scaffold is a defined enum value; at most 4096 commands, 20000 events and 25 edges;
            // exactly 5 actors; traceSequence is between 0 and 20000; traceId is not blank.
            if (save == null || save.schemaVersion != 1 || save.scenarioId != scenario || !new[] { "scenario.cool-rank.01", "scenario.appeal-queue.02" }.Contains(scenario) || save.scene != (scenario == "scenario.appeal-queue.02" ? "Stage02AppealQueue" : "CoolRankOperationsVR") || !Finite(save.elapsed) || save.elapsed < 0d || save.elapsed > 7d * 24d * 3600d || !Enum.IsDefined(typeof(ScaffoldLevel), save.scaffold) || save.commands == null || save.commands.Count > 4096 || save.events == null || save.events.Count > 20000 || save.presentation == null || save.actors == null || save.actors.Count != 5 || save.edges == null || save.edges.Count > 25 || save.traceSequence < 0 || save.traceSequence > 20000 || string.IsNullOrWhiteSpace(save.traceId)) throw new ArgumentException("Invalid session checkpoint.");
            // Walks the whole serialized tree and rejects any NaN or infinite float, or any string
            // over 16000 characters.
            ValidateTokens(JToken.FromObject(save));
            CoolRankVerticalSliceController.ValidateCheckpointPresentation(save.presentation);
            AgentEpisodeMemory.Restore(save.memory, scenario);
            // Five distinct ids that all come from Actors mean each known actor appears once.
            // Destination coordinates get no Finite call here; a NaN there was already rejected by
            // ValidateTokens.
            if (save.actors.Select(a => a == null ? null : a.id).Distinct().Count() != 5 || save.actors.Any(a => a == null || !Actors.Contains(a.id) || !Finite(a.x) || !Finite(a.y) || !Finite(a.z) || !Finite(a.yaw) || Math.Abs(a.x) > 100f || Math.Abs(a.z) > 100f || a.y < -2f || a.y > 20f || Math.Abs(a.destinationX) > 100f || Math.Abs(a.destinationZ) > 100f || a.destinationY < -2f || a.destinationY > 20f || a.routeIndex < 0 || a.routeIndex > 16 || a.socialSequence < 0 || a.socialSequence > 20000 || a.dwellRemaining < 0f || a.dwellRemaining > 300f || a.beliefs == null || a.beliefs.Count > 256)) throw new ArgumentException("Invalid checkpoint actors.");
            foreach (var actor in save.actors) foreach (var belief in actor.beliefs) if (belief == null || string.IsNullOrWhiteSpace(belief.propositionId) || !Finite(belief.certainty) || belief.certainty < 0f || belief.certainty > 1f || !Finite(belief.distortion) || belief.distortion < 0f || belief.distortion > 1f) throw new ArgumentException("Invalid checkpoint beliefs.");
            // The "from/to" key rejects duplicate directed edges, while a/b and b/a still count as
            // two. The limit of 25 equals all ordered pairs of the five actors.
            if (save.edges.Select(e => e?.from + "/" + e?.to).Distinct().Count() != save.edges.Count || save.edges.Any(e => e == null || !Actors.Contains(e.from) || !Actors.Contains(e.to) || !Finite(e.trust) || e.trust < 0f || e.trust > 1f || !Finite(e.closeness) || e.closeness < 0f || e.closeness > 1f)) throw new ArgumentException("Invalid checkpoint relationships.");
            // deadlineStart must lie in [0, elapsed]. deadlineEnd is checked only when the
            // deadline is completed: then it must have started and satisfy start ≤ end ≤ elapsed.
            // For example, elapsed 300, start 120 and end 90 is rejected.
            if (!Finite(save.deadlineStart) || !Finite(save.deadlineEnd) || save.deadlineStart < 0d || save.deadlineStart > save.elapsed || (save.deadlineCompleted && (!save.deadlineStarted || save.deadlineEnd < save.deadlineStart || save.deadlineEnd > save.elapsed))) throw new ArgumentException("Invalid checkpoint clock.");
            using (var logger = new TelemetryLogger(new FrozenClock(), "", "validation", "anonymous", false))
            {
                // A fresh world from the saved seed, scenario and scaffold lets the replay rebuild
                // the session from its beginning.
                var processor = new ScenarioCommandProcessor(new WorldState(save.seed), logger, scenario, save.scaffold);
                double last = 0d;
                foreach (var stored in save.commands)
                {
                    var command = Decode(stored);
                    // Times must be finite, non-decreasing and no later than elapsed; for example,
                    // times 10, 10, 5 fail on the third. Every command must come from "player" and
                    // be accepted in order, so one rejected step invalidates the whole history.
                    if (!Finite(command.IssuedAtSeconds) || command.IssuedAtSeconds < last || command.IssuedAtSeconds > save.elapsed || command.ActorId != "player" || !processor.Execute(command).Accepted) throw new ArgumentException("Checkpoint command history failed validation.");
                    last = command.IssuedAtSeconds;
                }
                // Events are only decoded, not replayed; the first one that fails to decode aborts
                // validation.
                foreach (var stored in save.events) DecodeEvent(stored);
            }
        }
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        private static void ValidateTokens(JToken token)
        {
            // Only Float tokens can hold NaN or infinity; integer tokens need no check.
            if (token.Type == JTokenType.Float && !Finite(token.Value<double>())) throw new ArgumentException("Non-finite checkpoint number.");
            if (token.Type == JTokenType.String && token.Value<string>().Length > 16000) throw new ArgumentException("Oversized checkpoint text.");
            foreach (var child in token.Children()) ValidateTokens(child);
        }

        /// <summary>Persist atomically with a local, non-secret backup.</summary>
        public static void Save(string path, SessionCheckpoint checkpoint)
        {
            // Validating first means an invalid in-memory checkpoint never replaces the file on
            // disk. It is checked against its own scenarioId.
            Validate(checkpoint, checkpoint.scenarioId);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(checkpoint, Settings));
            if (data.Length > MaxBytes) throw new ArgumentException("Checkpoint size limit exceeded.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A random name beside the target, opened with CreateNew, keeps concurrent saves from
            // sharing a temp file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Flush(true) pushes data to disk before the swap, so the target never points at a
                // half-written file.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                // Replace swaps in the temp file and keeps the previous file as .bak. The first
                // save creates no backup.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Load and validate, falling back to the last valid backup.</summary>
        public static SessionCheckpoint Load(string path, string scenario, out bool usedBackup)
        {
            // Only these exception kinds trigger the fallback; a missing file is an IOException.
            // If the backup also fails, its exception propagates.
            try { var result = Read(path, scenario); usedBackup = false; return result; }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is ArgumentException || ex is TargetInvocationException) { var result = Read(path + ".bak", scenario); usedBackup = true; return result; }
        }
        private static SessionCheckpoint Read(string path, string scenario)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Size is checked before the content is read into memory.
                if (stream.Length > MaxBytes) throw new ArgumentException("Checkpoint size limit exceeded.");
                // Validation uses the caller's scenario, so a file from another scenario is
                // rejected and triggers the backup path in Load.
                using (var reader = new StreamReader(stream)) { var result = JsonConvert.DeserializeObject<SessionCheckpoint>(reader.ReadToEnd(), Settings); Validate(result, scenario); return result; }
            }
        }
    }
}
