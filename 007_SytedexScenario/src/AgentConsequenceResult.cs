/*
 * Holds a checkpoint's consequence narrative and agent reaction lines as read-only values, turning
 * null inputs into empty ones.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Result object for agent-facing consequence text.
    /// </summary>
    public sealed class AgentConsequenceResult
    {
        public string CheckpointId { get; }

        public string Narrative { get; }

        public IReadOnlyList<string> AgentReactions { get; }

        public AgentConsequenceResult(string checkpointId, string narrative, IEnumerable<string> reactions)
        {
            CheckpointId = checkpointId ?? string.Empty;
            Narrative = narrative ?? string.Empty;
            // Copies the reactions into a new list, so later changes to the caller's sequence do
            // not show here; null gives an empty list.
            AgentReactions = new List<string>(reactions ?? Array.Empty<string>());
        }
    }
}
