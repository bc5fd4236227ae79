/*
 * Base for player commands; it checks and trims the identifying fields that every command carries.
 */
using System;

namespace Sytedex.Core
{
    public abstract class PlayerCommand
    {
        public string CommandId { get; }
        public string ActorId { get; }
        public string ScenarioId { get; }
        public double IssuedAtSeconds { get; }

        protected PlayerCommand(string commandId, string actorId, string scenarioId, double issuedAtSeconds)
        {
            // A blank or whitespace command id or actor id throws. A null scenario id instead
            // becomes empty, so a command may omit its scenario.
            if (string.IsNullOrWhiteSpace(commandId)) throw new ArgumentException("Command id is empty.", nameof(commandId));
            if (string.IsNullOrWhiteSpace(actorId)) throw new ArgumentException("Actor id is empty.", nameof(actorId));

            CommandId = commandId.Trim();
            ActorId = actorId.Trim();
            ScenarioId = scenarioId?.Trim() ?? string.Empty;
            IssuedAtSeconds = issuedAtSeconds;
        }
    }
}
