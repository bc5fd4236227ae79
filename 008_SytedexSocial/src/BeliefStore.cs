/*
 * Holds each agent's beliefs as one holding per proposition and announces every grant through
 * BeliefAcquired. Grant inserts or replaces; Knows, TryGet and HoldingsOf read; Capture flattens a
 * single lookup into a serializable snapshot, with zeros and empty strings when the belief is
 * absent.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Social
{
    public sealed class BeliefStore
    {
        private readonly Dictionary<string, Dictionary<string, BeliefHolding>> _byAgent =
            new Dictionary<string, Dictionary<string, BeliefHolding>>(StringComparer.Ordinal);
        /// <summary>
        /// Drops every belief without raising BeliefAcquired.
        /// </summary>
        public void ClearForCheckpointRestore() => _byAgent.Clear();

        /// <summary>
        /// Raised after each Grant, including one that replaces an existing holding.
        /// </summary>
        public event Action<string, BeliefHolding> BeliefAcquired;

        public void Grant(string agentId, BeliefHolding holding)
        {
            if (holding == null) throw new ArgumentNullException(nameof(holding));
            if (!_byAgent.TryGetValue(agentId, out var set))
            {
                set = new Dictionary<string, BeliefHolding>(StringComparer.Ordinal);
                _byAgent[agentId] = set;
            }
            // Keyed by propositionId, so a second grant of the same proposition replaces the
            // first.
            set[holding.propositionId] = holding;
            BeliefAcquired?.Invoke(agentId, holding);
        }

        public bool Knows(string agentId, string propositionId) =>
            _byAgent.TryGetValue(agentId, out var set) && set.ContainsKey(propositionId);

        public bool TryGet(string agentId, string propositionId, out BeliefHolding holding)
        {
            holding = null;
            return _byAgent.TryGetValue(agentId, out var set)
                && set.TryGetValue(propositionId, out holding);
        }

        /// <summary>
        /// When the agent exists, returns the stored values themselves, which reflect later grants;
        /// unknown agents get an empty array.
        /// </summary>
        public IReadOnlyCollection<BeliefHolding> HoldingsOf(string agentId) =>
            _byAgent.TryGetValue(agentId, out var set)
                ? (IReadOnlyCollection<BeliefHolding>)set.Values
                : Array.Empty<BeliefHolding>();

        /// <summary>
        /// Looks up with the ids exactly as given; only the copies written to the snapshot are
        /// trimmed, and null ids become empty strings.
        /// </summary>
        public BeliefSnapshot Capture(string agentId, string propositionId)
        {
            var found = TryGet(agentId, propositionId, out var holding);
            return new BeliefSnapshot
            {
                agentId = agentId?.Trim() ?? string.Empty,
                propositionId = propositionId?.Trim() ?? string.Empty,
                knows = found,
                certainty = found ? holding.certainty : 0,
                distortion = found ? holding.distortion : 0,
                learnedFrom = found ? holding.learnedFrom ?? string.Empty : string.Empty
            };
        }
    }

    [Serializable]
    public sealed class BeliefHolding
    {
        public string propositionId;
        public float distortion;
        public string learnedFrom;
        public double learnedAtSessionSeconds;
        /// <summary>
        /// Full certainty unless the creator sets it.
        /// </summary>
        public float certainty = 1f;
    }

    [Serializable]
    public sealed class BeliefSnapshot
    {
        public string agentId;
        public string propositionId;
        public bool knows;
        public float certainty;
        public float distortion;
        public string learnedFrom;
    }
}
