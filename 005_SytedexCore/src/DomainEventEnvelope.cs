/*
 * Defines the base record for domain events and the envelope that wraps each one with where it
 * happened, who may see it, and the causation and correlation ids that link it to other events.
 * Each event records its own id, the command that caused it, the actor, the scenario and the
 * session time.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Core
{
    public enum EventVisibility
    {
        SystemOnly,
        Private,
        SameZone,
        Public,
        OrganizationOnly,
        // Learner artefacts that only feed the learning state and simulation projections.
        ProjectionOnly,
        // Commitments kept as the scenario's accountability record.
        AccountabilityRecord
    }

    [Serializable]
    public abstract class DomainEvent
    {
        public string eventId;
        public string sourceCommandId;
        public string actorId;
        public string scenarioId;
        public double sessionSeconds;

        protected DomainEvent() { }
    }

    [Serializable]
    public sealed class DomainEventEnvelope
    {
        public DomainEvent payload;
        public LocationId location;
        public EventVisibility visibility;
        public string causationId;
        public string correlationId;
        /// <summary>
        /// Starts empty in every envelope; the constructor leaves it for callers to fill.
        /// </summary>
        public List<string> explicitAudienceIds = new List<string>();

        public DomainEventEnvelope(
            DomainEvent payload,
            LocationId location,
            EventVisibility visibility,
            string causationId,
            string correlationId)
        {
            // A missing payload throws at once, while null causation or correlation ids become
            // empty strings.
            this.payload = payload ?? throw new ArgumentNullException(nameof(payload));
            this.location = location;
            this.visibility = visibility;
            this.causationId = causationId ?? string.Empty;
            this.correlationId = correlationId ?? string.Empty;
        }
    }
}
