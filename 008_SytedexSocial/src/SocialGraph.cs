using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.Social
{
    /// <summary>
    /// Directed edges from one block ("who thinks this") toward another ("about whom").
    /// The block id <c>"player"</c> (<see cref="PlayerId"/>) refers to the player.
    /// </summary>
    public sealed class SocialGraph
    {
        public const string PlayerId = "player";
        public void ClearForCheckpointRestore() => _edges.Clear();

        /// <summary>Fires on any edge field change: (from, to, field, previous, new, sourceId).</summary>
        public event Action<string, string, string, float, float, string> EdgeChanged;

        /// <summary>
        /// Returns the edge from one block to another, auto-creating it with neutral
        /// starting values (0.5/0.3) the first time the pair is touched.
        /// </summary>
        public RelationshipEdge EdgeOf(string from, string to)
        {
            if (!_edges.TryGetValue((from, to), out var edge))
            {
                edge = new RelationshipEdge();
                _edges[(from, to)] = edge;
            }
            return edge;
        }

        public void ApplyTrustDelta(string from, string to, float delta, string sourceId)
        {
            var edge = EdgeOf(from, to);
            var previous = edge.trust;
            // Trust is clamped to 0..1. EdgeChanged still fires when clamping leaves the value
            // unchanged.
            edge.trust = Math.Clamp(edge.trust + delta, 0f, 1f);
            EdgeChanged?.Invoke(from, to, "trust", previous, edge.trust, sourceId);
        }

        public IEnumerable<KeyValuePair<(string from, string to), RelationshipEdge>> AllEdges => _edges;

        private readonly Dictionary<(string from, string to), RelationshipEdge> _edges =
            new Dictionary<(string from, string to), RelationshipEdge>();
    }

    [Serializable]
    public sealed class RelationshipEdge
    {
        /// <summary>0..1, how much this block credits the other block's account/claims.</summary>
        public float trust = 0.5f;
        /// <summary>0..1, affective/social proximity — the bond a rule's
        /// <see cref="PropagationRule.minCloseness"/> gate tests.</summary>
        public float closeness = 0.3f;
        /// <summary>Free-form posture label, e.g. "guarded", "cordial"; empty until something sets it.</summary>
        public string stance = "";
    }
}
