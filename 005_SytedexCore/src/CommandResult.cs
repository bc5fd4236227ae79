/*
 * Carries the outcome of handling a player command: either accepted with the domain events it
 * produced, or rejected with a code and message explaining why.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Core
{
    public sealed class CommandResult
    {
        private readonly IReadOnlyList<DomainEventEnvelope> emittedEvents;

        public bool Accepted { get; }
        public string RejectionCode { get; }
        public string RejectionMessage { get; }

        /// <summary>
        /// Null codes, messages or event lists become empty values, so readers of a result never
        /// see null.
        /// </summary>
        private CommandResult(bool accepted, string rejectionCode, string rejectionMessage, IReadOnlyList<DomainEventEnvelope> emittedEvents)
        {
            Accepted = accepted;
            RejectionCode = rejectionCode ?? string.Empty;
            RejectionMessage = rejectionMessage ?? string.Empty;
            this.emittedEvents = emittedEvents ?? Array.Empty<DomainEventEnvelope>();
        }

        public static CommandResult Accept(IReadOnlyList<DomainEventEnvelope> events)
        {
            return new CommandResult(true, string.Empty, string.Empty, events);
        }

        public static CommandResult Reject(string code, string message)
        {
            // A rejection never carries events, whatever the caller passes.
            return new CommandResult(false, code, message, Array.Empty<DomainEventEnvelope>());
        }
    }
}
