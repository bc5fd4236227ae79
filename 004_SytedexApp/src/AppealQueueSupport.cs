/*
 * Saves and loads Stage 2 checkpoints as JSON, and accepts a checkpoint only after its history
 * replays and its world state passes range checks. Replay rebuilds a game from scratch by feeding
 * every recorded command into a new AppealQueueGame, so a save is proven by re-running its history
 * rather than by trusting stored state. Write and Read both run Replay and then ValidateWorld.
 * Write commits through a temporary file and keeps the previous file as .bak, and Read falls back
 * to that .bak when the primary file fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sytedex.Scenario;
using Sytedex.Social;
using Newtonsoft.Json;

namespace Sytedex.App
{
    /// <summary>
    /// Checkpoint payload: Replay accepts only version 2, and Read rejects any JSON member not
    /// declared here.
    /// </summary>
    [Serializable] public sealed class AppealSave
    {
        public int version = 2; public AppealMode mode; public AppealDifficulty difficulty; public int avatar; public float elapsed; public string savedUtc; public string traceId;
        /// <summary>
        /// Keys in drafts must parse as AppealPhase names, and commands is the full history that
        /// Replay re-applies in order.
        /// </summary>
        public int traceSequence; public EpisodeMemorySnapshot memory; public List<AppealCommand> commands = new List<AppealCommand>(); public Dictionary<string,string> drafts = new Dictionary<string,string>();
        public List<ActorCheckpoint> actors = new List<ActorCheckpoint>(); public List<EdgeCheckpoint> edges = new List<EdgeCheckpoint>();
    }

    public static class AppealSaveStore
    {
        /// <summary>
        /// Returns the rebuilt game or throws ArgumentException; Write and Read call it only as a
        /// check and discard the game.
        /// </summary>
        public static AppealQueueGame Replay(AppealSave save)
        {
            // Bounds the header before replay: traceSequence and the command count at most 4000,
            // elapsed finite within 0..604800, and at most 8 drafts of up to 2000 chars each.
            // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject a key
            // such as "99".
            if (save == null || save.version != 2 || save.traceSequence < 0 || save.traceSequence > 4000 ||
                !float.IsFinite(save.elapsed) || save.elapsed < 0 || save.elapsed > 604800 || save.commands == null || save.commands.Count > 4000 || save.drafts == null || save.drafts.Count > 8 ||
                save.drafts.Any(d => !Enum.TryParse(d.Key, out AppealPhase phase) || !Enum.IsDefined(typeof(AppealPhase), phase) || d.Value == null || d.Value.Length > 2000))
                throw new ArgumentException("Invalid Stage 2 checkpoint.");
            // result is a single ref slot passed to every Apply call, and its final value is not
            // used here.
            var game = new AppealQueueGame(save.mode, save.difficulty, save.avatar); string result = null;
            // The first null or refused command aborts the whole load, so a history is accepted
            // only if every step applies in sequence.
            foreach (var command in save.commands) if (command == null || !game.Apply(command.action, command.index, command.text, ref result)) throw new ArgumentException("Invalid Stage 2 command history.");
            return game;
        }

        public static void Write(string path, AppealSave save)
        {
            // Validation runs before any disk access, so an invalid save leaves the existing file
            // untouched.
            Replay(save); ValidateWorld(save); var json = JsonConvert.SerializeObject(save, Formatting.Indented);
            // The 8 MiB cap matches the limit Read applies to file length, since the raw UTF-8
            // bytes are written with no prefix.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024) throw new ArgumentException("Checkpoint too large.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)); var temporary = path + ".tmp";
            // Flush(true) pushes the bytes to disk before the swap, so the rename exposes a
            // complete file.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { var bytes = System.Text.Encoding.UTF8.GetBytes(json); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Replace moves the old checkpoint to .bak in the same step, and that is the copy
            // Read tries second.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
        }

        /// <summary>
        /// Candidates are tried in order, and the first that parses, replays and validates is
        /// returned; backup is true when that was the .bak copy.
        /// </summary>
        public static AppealSave Read(string path, out bool backup)
        {
            foreach (var candidate in new[] { path, path + ".bak" })
                try
                {
                    if (!File.Exists(candidate) || new FileInfo(candidate).Length > 8 * 1024 * 1024) continue;
                    // TypeNameHandling.None ignores type names in the JSON, MaxDepth 24 limits
                    // nesting, and MissingMemberHandling.Error fails on unknown fields.
                    var save = JsonConvert.DeserializeObject<AppealSave>(File.ReadAllText(candidate), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24, MissingMemberHandling = MissingMemberHandling.Error });
                    Replay(save); ValidateWorld(save); backup = candidate != path; return save;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is ArgumentException) { }
            throw new ArgumentException("No valid Stage 2 checkpoint. The original Stage 1 save remains separate.");
        }

        /// <summary>
        /// Checks the memory, actor and relationship data, which Replay never reads.
        /// </summary>
        static void ValidateWorld(AppealSave save)
        {
            AgentEpisodeMemory.Restore(save.memory, "scenario.appeal-queue.02");
            var ids = AppealQueueContent.AgentIds.Concat(new[] { "player" }).ToArray();
            // Requires exactly five actors with distinct ids drawn from AgentIds plus "player". A
            // null actor maps to a null id, so it either lowers the distinct count or fails the
            // Any below. Positions must keep x and z within ±100 and y within -2..20, with
            // routeIndex 0..16 and dwellRemaining 0..300.
            if (save.actors == null || save.actors.Count != 5 || save.actors.Select(a => a == null ? null : a.id).Distinct().Count() != 5 || save.actors.Any(a =>
                a == null || !ids.Contains(a.id) || !float.IsFinite(a.x) || !float.IsFinite(a.y) || !float.IsFinite(a.z) || !float.IsFinite(a.yaw) || Math.Abs(a.x) > 100 || Math.Abs(a.z) > 100 || a.y < -2 || a.y > 20 ||
                !float.IsFinite(a.destinationX) || !float.IsFinite(a.destinationY) || !float.IsFinite(a.destinationZ) || Math.Abs(a.destinationX) > 100 || Math.Abs(a.destinationZ) > 100 || a.destinationY < -2 || a.destinationY > 20 ||
                a.routeIndex < 0 || a.routeIndex > 16 || a.socialSequence < 0 || a.socialSequence > 20000 || !float.IsFinite(a.dwellRemaining) || a.dwellRemaining < 0 || a.dwellRemaining > 300 ||
                a.beliefs == null || a.beliefs.Count > 256))
                throw new ArgumentException("Invalid actor checkpoint.");
            // Runs after the actor check, which already rejected null belief lists; each belief's
            // certainty and distortion must lie in 0..1.
            foreach (var actor in save.actors) foreach (var belief in actor.beliefs) if (belief == null || string.IsNullOrWhiteSpace(belief.propositionId) ||
                !float.IsFinite(belief.certainty) || belief.certainty < 0 || belief.certainty > 1 || !float.IsFinite(belief.distortion) || belief.distortion < 0 || belief.distortion > 1) throw new ArgumentException("Invalid beliefs.");
            // Allows at most 25 edges, both ends must be known ids, and trust and closeness must
            // lie in 0..1.
            if (save.edges == null || save.edges.Count > 25 || save.edges.Any(e => e == null || !ids.Contains(e.from) || !ids.Contains(e.to) || !float.IsFinite(e.trust) || e.trust < 0 || e.trust > 1 || !float.IsFinite(e.closeness) || e.closeness < 0 || e.closeness > 1))
                throw new ArgumentException("Invalid relationships.");
        }
    }
}
