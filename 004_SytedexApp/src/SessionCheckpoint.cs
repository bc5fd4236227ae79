/*
 * Holds the serializable shape of a saved session: scenario identity, clock and seed, recorded
 * commands and events as Newtonsoft JSON values, per-actor pose, route and belief state,
 * relationship edges, and deadline timing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Sytedex.Scenario;
using Sytedex.Social;

namespace Sytedex.App
{
    // Adapter DTOs. Domain event and belief objects stay independent of JSON.
    [Serializable] public sealed class StoredCommand { public string kind; public JArray arguments; }
    /// <summary>
    /// Event payloads stay as raw JObject data, so each kind keeps its own field layout.
    /// </summary>
    [Serializable] public sealed class StoredEvent { public string kind; public JObject data; }
    [Serializable] public sealed class ActorCheckpoint
    {
        public string id;
        public float x, y, z, yaw, destinationX, destinationY, destinationZ;
        /// <summary>
        /// isWorking is nullable, so a missing value stays distinct from false.
        /// </summary>
        public bool hasDestination; public bool? isWorking;
        public int routeIndex; public float dwellRemaining; public int socialSequence;
        /// <summary>
        /// Lists start empty, so a checkpoint with no beliefs or no entries never holds null lists.
        /// </summary>
        public List<BeliefHolding> beliefs = new List<BeliefHolding>();
    }
    [Serializable] public sealed class EdgeCheckpoint
    {
        public string from, to, stance; public float trust, closeness;
    }

    [Serializable] public sealed class SessionCheckpoint
    {
        /// <summary>
        /// The schema version starts at 1 for newly created checkpoints.
        /// </summary>
        public int schemaVersion = 1;
        public string scenarioId, scene, savedUtc, traceId;
        public int traceSequence, seed;
        public double elapsed;
        public ScaffoldLevel scaffold;
        public JObject presentation;
        public EpisodeMemorySnapshot memory;
        public List<StoredCommand> commands = new List<StoredCommand>();
        public List<StoredEvent> events = new List<StoredEvent>();
        public List<ActorCheckpoint> actors = new List<ActorCheckpoint>();
        public List<EdgeCheckpoint> edges = new List<EdgeCheckpoint>();
        public bool deadlineStarted, deadlineCompleted;
        public double deadlineStart, deadlineEnd;
    }
}
