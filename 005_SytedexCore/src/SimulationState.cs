/*
 * Keeps per-session simulation data: string key-value pairs, the scenario id, the current location
 * and the set of event ids already applied. HasAppliedEvent and MarkEventApplied let event
 * handling skip an event it has already seen. Ids are compared ordinally.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Core
{
    public sealed class SimulationState
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _appliedEventIds = new HashSet<string>(StringComparer.Ordinal);
        private string scenarioId = string.Empty;
        private LocationId currentLocation;

        private string ScenarioId { set { scenarioId = value; } }
        public LocationId CurrentLocation => currentLocation;

        public void SetScenario(string scenarioId)
        {
            ScenarioId = scenarioId?.Trim() ?? string.Empty;
        }

        public void SetValue(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Simulation-state key is empty.", nameof(key));
            // Setting an existing key overwrites its value, and a null value is stored as an empty
            // string.
            _values[key] = value ?? string.Empty;
        }

        public bool HasAppliedEvent(string eventId)
        {
            // A blank id counts as not applied instead of throwing.
            return !string.IsNullOrWhiteSpace(eventId) && _appliedEventIds.Contains(eventId);
        }

        public bool MarkEventApplied(string eventId)
        {
            if (string.IsNullOrWhiteSpace(eventId))
                throw new ArgumentException("Event id is empty.", nameof(eventId));
            // Returns false when the id was already recorded, so a caller can tell a duplicate
            // from a first application.
            return _appliedEventIds.Add(eventId);
        }
    }
}
