/*
 * Keeps a bounded list of remembered observations for each observer, ranks them for recall, and
 * round-trips them through a serializable snapshot. Observe validates input, ignores an event id
 * the observer already has, stamps a shared increasing sequence and evicts low-importance entries.
 * Recall scores past entries against query words, topic, interlocutor and age, then packs the best
 * under a count and a character budget. Capture writes entries in a fixed order with the current
 * clock. Restore replays them through Observe and then reinstates their archived sequence numbers.
 * The clock is a stopwatch plus an offset, so a restored instance resumes from the archived
 * elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sytedex.Social
{
    public sealed class AgentEpisodeMemory
    {
        /// <summary>
        /// Per-observer cap, applied after each Observe; lists copied in by RestoreInPlace can
        /// exceed it until that observer's next Observe.
        /// </summary>
        private readonly int _capacity;
        /// <summary>
        /// Ordinal keys, so ids that differ only in case are separate observers; each list stays in
        /// ascending Sequence order because new entries always get a larger sequence.
        /// </summary>
        private readonly Dictionary<string, List<EpisodeObservation>> _memories =
            new Dictionary<string, List<EpisodeObservation>>(StringComparer.Ordinal);
        private readonly System.Diagnostics.Stopwatch _timeline =
            System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Last sequence handed out; a fresh instance stamps 1 first, and Restore leaves it at the
        /// largest archived sequence so new entries sort after restored ones.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Seconds that had already passed before the stopwatch started; set from a snapshot, zero
        /// on a fresh instance.
        /// </summary>
        private double _timelineOffset;

        public double Now => _timelineOffset + _timeline.Elapsed.TotalSeconds;
        /// <summary>
        /// Advances only when an entry is actually stored; an ignored duplicate event leaves it
        /// unchanged.
        /// </summary>
        public long Revision => _sequence;

        public AgentEpisodeMemory(int capacityPerAgent = 128)
        {
            if (capacityPerAgent < 8) throw new ArgumentOutOfRangeException(nameof(capacityPerAgent));
            _capacity = capacityPerAgent;
        }

        /// <summary>
        /// Restore validates and rebuilds first, so a rejected snapshot throws before anything here
        /// is cleared. Setting the offset and then restarting the stopwatch makes Now equal the
        /// archived elapsed time at this moment. The capacity of this instance is kept.
        /// </summary>
        public void RestoreInPlace(EpisodeMemorySnapshot snapshot, string scenarioId)
        {
            var restored = Restore(snapshot, scenarioId);
            _memories.Clear();
            foreach (var entry in restored._memories) _memories.Add(entry.Key, entry.Value);
            _sequence = restored._sequence;
            _timelineOffset = snapshot.elapsedSeconds;
            _timeline.Restart();
        }

        public EpisodeMemorySnapshot Capture(string scenarioId)
        {
            var snapshot = new EpisodeMemorySnapshot { scenarioId = scenarioId };
            // Ordinal observer order, then sequence within each observer, makes the archive layout
            // independent of dictionary order.
            foreach (var agent in _memories.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                foreach (var entry in agent.Value.OrderBy(entry => entry.Sequence))
                    snapshot.observations.Add(new ArchivedObservation
                    {
                        observerId = agent.Key,
                        eventId = entry.EventId,
                        speakerId = entry.SpeakerId,
                        topicId = entry.TopicId,
                        content = entry.Content,
                        seconds = entry.Seconds,
                        importance = entry.Importance,
                        sequence = entry.Sequence
                    });
            // Becomes the starting clock of any instance restored from this snapshot.
            snapshot.elapsedSeconds = Now;
            return snapshot;
        }

        /// <summary>
        /// Throws on a wrong schema, a blank or mismatched scenario id, more than 4096 entries, or
        /// a non-finite or negative clock. Each entry needs a unique positive sequence, a unique
        /// observer/event pair, bounded field lengths and a time no later than the archived clock,
        /// and at most 128 entries may share an observer.
        /// </summary>
        public static AgentEpisodeMemory Restore(
            EpisodeMemorySnapshot snapshot,
            string expectedScenario)
        {
            if (snapshot == null || snapshot.schemaVersion != 1
                || string.IsNullOrWhiteSpace(expectedScenario)
                || snapshot.scenarioId != expectedScenario
                || snapshot.observations == null || snapshot.observations.Count > 4096
                || double.IsNaN(snapshot.elapsedSeconds)
                || double.IsInfinity(snapshot.elapsedSeconds) || snapshot.elapsedSeconds < 0)
                throw new ArgumentException("Unsupported or mismatched memory archive.");
            // Default capacity is 128, matching the per-observer limit checked below, so Observe
            // never evicts while replaying.
            var memory = new AgentEpisodeMemory();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var sequences = new HashSet<long>();
            // Null items sort with key 0 and are then rejected; ascending order leaves _sequence
            // at the maximum once the loop ends.
            foreach (var item in snapshot.observations.OrderBy(item => item != null ? item.sequence : 0))
            {
                if (item == null || item.sequence <= 0 || !sequences.Add(item.sequence)
                    || string.IsNullOrWhiteSpace(item.observerId) || item.observerId.Length > 128
                    || string.IsNullOrWhiteSpace(item.eventId) || item.eventId.Length > 256
                    || string.IsNullOrWhiteSpace(item.speakerId) || item.speakerId.Length > 128
                    || item.topicId == null || item.topicId.Length > 256
                    || item.content == null || item.content.Length > 1200
                    || !identities.Add(item.observerId + "\n" + item.eventId)
                    || item.seconds > snapshot.elapsedSeconds)
                    throw new ArgumentException("Invalid memory observation.");
                if (memory._memories.TryGetValue(item.observerId, out var agent) && agent.Count >= 128)
                    throw new ArgumentException("Memory capacity exceeded.");
                memory.Observe(item.observerId, item.eventId, item.speakerId,
                    item.topicId, item.content, item.seconds, item.importance);
                var stored = memory._memories[item.observerId];
                if (stored.Count > 128) throw new ArgumentException("Memory capacity exceeded.");
                // Observe stamped its own counter, so the just-added entry is rebuilt with the
                // archived sequence while keeping the importance Observe clamped; an archived 1.7
                // comes back as 1.
                stored[stored.Count - 1] = new EpisodeObservation(item.sequence, item.eventId,
                    item.speakerId, item.topicId, item.content, item.seconds, stored[stored.Count - 1].Importance);
                memory._sequence = item.sequence;
            }
            memory._timelineOffset = snapshot.elapsedSeconds;
            return memory;
        }

        /// <summary>
        /// Blank ids or content, a negative or non-finite time, or a non-finite importance throw. A
        /// null topic becomes empty, content is cut to 1200 characters and importance is clamped to
        /// 0..1, so 1.4 is stored as 1.
        /// </summary>
        public void Observe(
            string observerId,
            string eventId,
            string speakerId,
            string topicId,
            string content,
            double seconds,
            float importance = 0.5f)
        {
            if (string.IsNullOrWhiteSpace(observerId) || string.IsNullOrWhiteSpace(eventId)
                || string.IsNullOrWhiteSpace(speakerId) || string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Memory requires observer, event, speaker, and content.");
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0
                || float.IsNaN(importance) || float.IsInfinity(importance))
                throw new ArgumentOutOfRangeException (nameof (seconds));
            if (!_memories.TryGetValue(observerId, out var agentMemory))
            {
                agentMemory = new List<EpisodeObservation>();
                _memories[observerId] = agentMemory;
            }
            // The first report of an event wins; a repeat with different content is dropped and
            // uses no sequence number.
            if (agentMemory.Any(entry => entry.EventId == eventId)) return;
            agentMemory.Add(new EpisodeObservation(
                ++_sequence, eventId, speakerId, topicId ?? string.Empty,
                content.Length > 1200 ? content.Substring (0, 1200) : content, seconds,
                Math.Max(0f, Math.Min(1f, importance))));
            // Over capacity (as after a restore into a smaller instance), evicts the lowest-importance
            // entries, with the oldest losing ties. The new entry itself can be evicted.
            while (agentMemory.Count > _capacity)
                agentMemory.Remove(agentMemory.OrderBy(entry => entry.Importance)
                    .ThenBy(entry => entry.Sequence).First());
        }

        /// <summary>
        /// Entries stamped after now are left out. An unknown or blank observer, or a non-positive
        /// limit or budget, yields an empty array. Equal scores rank the newer entry first.
        /// </summary>
        public IReadOnlyList<EpisodeObservation> Recall(
            string observerId,
            string query,
            string interlocutorId,
            string topicId,
            double now,
            int limit = 6,
            int characterBudget = 2400)
        {
            if (string.IsNullOrWhiteSpace(observerId)
                || !_memories.TryGetValue(observerId, out var agentMemory)
                || limit <= 0 || characterBudget <= 0) return Array.Empty<EpisodeObservation>();
            var terms = Terms(query);
            var ranked = agentMemory
                .Where(entry => entry.Seconds <= now)
                .Select(entry => new { Entry = entry, Score = Score(entry, terms, interlocutorId, topicId, now) })
                .OrderByDescending(item => item.Score).ThenByDescending(item => item.Entry.Sequence);
            var selected = new List<EpisodeObservation>();
            var used = 0;
            foreach (var item in ranked)
            {
                var length = item.Entry.ToContextLine().Length;
                // Skips rather than stops, so lower-ranked shorter lines can still fill the
                // budget: with budget 100 and lines of 70, 40 and 25 characters in rank order, the
                // 70 and 25 are taken.
                if (used + length > characterBudget) continue;
                selected.Add(item.Entry); used += length;
                if (selected.Count >= limit) break;
            }
            // Callers get chronological order, not rank order.
            return selected.OrderBy(entry => entry.Sequence).ToArray();
        }

        /// <summary>
        /// Example: query words {heat, shelter, appeal}, content containing heat and shelter,
        /// importance 0.5, matching topic, other speaker, 60 seconds old gives 2/3*4 + 0.5 + 2 + 0
        /// + 0.25 = 5.42.
        /// </summary>
        private static double Score(
            EpisodeObservation entry,
            HashSet<string> query,
            string interlocutorId,
            string topicId,
            double now)
        {
            var words = Terms(entry.Content);
            var overlap = query.Count(term => words.Contains(term));
            // A query with no word of three or more letters or digits adds nothing lexically.
            var lexical = query.Count == 0 ? 0 : (double)overlap / query.Count;
            // An entry with an empty topic never earns the topic bonus, even when topicId is empty
            // too.
            var topic = entry.TopicId.Length > 0 && entry.TopicId == topicId ? 2 : 0;
            var speaker = entry.SpeakerId == interlocutorId ? 0.4 : 0;
            // Age 0 gives 0.5, 60 seconds gives 0.25, 180 seconds gives 0.125; entries dated after
            // now count as age 0.
            var recency = 0.5 / (1 + Math.Max(0, now - entry.Seconds) / 60);
            return lexical * 4 + entry.Importance + topic + speaker + recency;
        }

        /// <summary>
        /// Lower-cased runs of at least three letters or digits, as a set, so "AI is ok" yields no
        /// terms and repeated words count once.
        /// </summary>
        private static HashSet<string> Terms(string text) => new HashSet<string>(
            Regex.Matches((text ?? string.Empty).ToLowerInvariant(), @"[\p{L}\p{N}]{3,}")
                 .Cast<Match>().Select(match => match.Value), StringComparer.Ordinal);
    }

    [Serializable]
    public sealed class EpisodeMemorySnapshot
    {
        public int schemaVersion = 1;
        public string scenarioId;
        public double elapsedSeconds;
        public List<ArchivedObservation> observations = new List<ArchivedObservation>();
    }

    [Serializable]
    public sealed class ArchivedObservation
    {
        public string observerId;
        public string eventId;
        public string speakerId;
        public string topicId;
        public string content;
        public double seconds;
        public float importance;
        public long sequence;
    }

    public sealed class EpisodeObservation
    {
        public long Sequence { get; }
        public string EventId { get; }
        public string SpeakerId { get; }
        public string TopicId { get; }
        public string Content { get; }
        public double Seconds { get; }
        public float Importance { get; }

        internal EpisodeObservation(
            long sequence,
            string eventId,
            string speakerId,
            string topicId,
            string content,
            double seconds,
            float importance)
        {
            Sequence = sequence; EventId = eventId; SpeakerId = speakerId;
            TopicId = topicId; Content = content; Seconds = seconds; Importance = importance;
        }

        public string ToContextLine() =>
            $"[observation {EventId}; speaker={SpeakerId}; topic={TopicId}] {Content}";
    }
}
