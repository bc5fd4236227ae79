/*
 * Keeps one profile and runtime-state pair per agent id, matching ids by exact, case-sensitive
 * comparison.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Agents
{
    public sealed class AgentRegistry
    {
        private readonly Dictionary<string, (AgentProfile profile, AgentState state)> _agents =
            new Dictionary<string, (AgentProfile, AgentState)>(StringComparer.Ordinal);

        public void Register(AgentProfile profile, AgentState state)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (string.IsNullOrEmpty(profile.agentId))
                throw new ArgumentException("AgentProfile.agentId is empty", nameof(profile));
            // Indexer assignment means a second registration with the same id replaces the earlier
            // pair instead of throwing.
            _agents[profile.agentId] = (profile, state);
        }
    }
}
