/*
 * Holds the agent registry, social graph, belief store and propagation rules that staging an
 * encounter works from, and declares the event that announces a staged encounter. A null rule list
 * becomes an empty one, so the rules are never null.
 */
using System;
using System.Collections.Generic;
using Sytedex.Agents;
using Sytedex.Core;

namespace Sytedex.Social
{
    public sealed class EncounterDirector
    {
        private readonly AgentRegistry _agents;
        private readonly SocialGraph _graph;
        private readonly BeliefStore _beliefs;
        private readonly IReadOnlyList<PropagationRule> _rules;

        public event Action<SocialEncounter> EncounterStaged;

        public EncounterDirector(
            AgentRegistry agents,
            SocialGraph graph,
            BeliefStore beliefs,
            IReadOnlyList<PropagationRule> rules)
        {
            _agents = agents ?? throw new ArgumentNullException(nameof(agents));
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
            _beliefs = beliefs ?? throw new ArgumentNullException(nameof(beliefs));
            _rules = rules ?? Array.Empty<PropagationRule>();
        }
    }

    /// <summary>Audit record of a staged encounter and the beliefs that moved as a result.</summary>
    [Serializable]
    public sealed class SocialEncounter
    {
        public SchoolDayPhase phase;
        public SchoolLocationId location;
        public string speakerId;
        public string listenerId;
        public double sessionSeconds;
        /// <summary>
        /// Starts empty, so a record with no transfers serializes an empty list rather than null.
        /// </summary>
        public List<string> transferredPropositionIds = new List<string>();
    }
}
