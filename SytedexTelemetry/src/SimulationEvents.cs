/*
 * Declares the classes the telemetry log records. TelemetryLogger.Log serializes each one with
 * Newtonsoft into a JSONL line and keeps it in the session history. Log stamps the shared fields
 * of the abstract base class, while whoever builds an event fills in the fields of its own kind.
 * Every List field starts empty, so an event that never fills one is written as [] rather than
 * null. ReasoningTraceRecorder.Record is what fills ReasoningTraceEvent.
 */
using System;
using System.Collections.Generic;
using Sytedex.Dialogue;

namespace Sytedex.Telemetry
{
    /// <summary>
    /// Base of every logged event. The checkpoint store decodes events by simple type name within
    /// this namespace, with unknown members rejected, so every event is a public-field class with a
    /// parameterless constructor and each member name is declared once along the hierarchy.
    /// </summary>
    [Serializable]
    public abstract class SimulationEvent
    {
        // Stamped by TelemetryLogger.Log; eventType lets a JSONL line be decoded without its kind.
        public string eventType;
        /// <summary>
        /// Log overwrites this with the logger's own participant id, so any value the caller set is
        /// lost.
        /// </summary>
        public string participantId;
        /// <summary>
        /// Read from the simulation clock when Log runs, not when the event was built.
        /// </summary>
        public double sessionSeconds;
        public DateTime utcTimestamp;
        /// <summary>
        /// Null when the logger has no EcdContextProvider; otherwise the provider is called again
        /// on every Log.
        /// </summary>
        public EcdContext ecd;
        /// <summary>
        /// Log does not stamp this one; ReasoningTraceRecorder copies it from its own scenario id,
        /// and other events carry whatever their builder set.
        /// </summary>
        public string scenarioId;
    }

    /// <summary>Runtime context captured at each log (see EcdRuntimeContext.Capture).</summary>
    [Serializable]
    public sealed class EcdContext
    {
        public string locale;
        public string buildVersion;
        public string origin;
        public string mode;
        public string difficulty;
        public bool automaticGuidance;
        public int capacity;
        public int requiredRecords;
        public int requiredPerspectives;
    }

    [Serializable]
    public sealed class SocialEvent : SimulationEvent
    {
        public string speakerId;
        public string listenerId;
        public string dayPhase;
        public string locationId;
        /// <summary>
        /// Starts empty, so a SocialEvent that transfers nothing still serializes an empty array.
        /// </summary>
        public List<string> transferredPropositions = new List<string>();
        public string socialExposureId;
        public string propositionId;
        public string socialIntent;
        public string propagationOutcome;
        public float speakerCertainty;
        public float influenceStrength;
        public bool listenerKnewBefore;
        /// <summary>
        /// The before/after pairs describe the listener on either side of this one exchange.
        /// </summary>
        public float listenerCertaintyBefore;
        public float listenerCertaintyAfter;
        public float listenerDistortionBefore;
        public float listenerDistortionAfter;
        public string beliefSubjectAgentId;
        public bool agentKnewBefore;
        public bool agentKnowsAfter;
        public float agentCertaintyBefore;
        public float agentCertaintyAfter;
        public float agentDistortionBefore;
        public float agentDistortionAfter;
    }

    [Serializable]
    public sealed class AgentStateEvent : SimulationEvent
    {
        public string agentId;
        public string field;
        public string oldValue;
        public string newValue;
        public string sourceId;
    }

    [Serializable]
    public sealed class EvidenceEvent : SimulationEvent
    {
        public string evidenceId;
        /// <summary>"inspected" or "ignored-available".</summary>
        public string action;
        public double dwellSeconds;
    }

    [Serializable]
    public sealed class DecisionEvent : SimulationEvent
    {
        public string actorId;
        public string targetId;
        public string decisionId;
        public string statedRationale;
        public long responseLatencyMs;
        public float confidence;
        public List<string> ethicalDimensions = new List<string>();
    }

    [Serializable]
    public sealed class ScenarioStateEvent : SimulationEvent
    {
        public string variable;
        public float oldValue;
        public float newValue;
        public string sourceId;
    }

    [Serializable]
    public sealed class CommandEvaluationEvent : SimulationEvent
    {
        public string commandId;
        public string commandType;
        public string actorId;
        public string locationId;
        public bool accepted;
        public string rejectionCode;
        public string rejectionMessage;
    }

    [Serializable]
    public sealed class DomainEventRecord : SimulationEvent
    {
        public string locationId;
        public string domainEventId;
        public string sourceCommandId;
        public string domainEventType;
        public string actorId;
        public string correlationId;
        public string visibility;
    }

    [Serializable]
    public sealed class DebriefEvent : SimulationEvent
    {
        public string debriefId;
        /// <summary>A JSON array of section ids, kept as text.</summary>
        public string sectionsShownJson;
        public string participantReflection;
        public string adaptivePrompt;
        public bool possibleAnchoring;
        public bool oneSidedPerspectiveRisk;
        public bool deadlinePressureExperienced;
        public List<string> missingEvidenceIds = new List<string>();
    }

    [Serializable]
    public sealed class DialogueExchangeEvent : SimulationEvent
    {
        /// <summary>The agent id, or "argument-challenge".</summary>
        public string locationId;
        /// <summary>
        /// Serialized as a nested JSON object inside the event line.
        /// </summary>
        public DialogueExchangeRecord dialogue;
    }

    [Serializable]
    public sealed class AgentConsequenceEvent : SimulationEvent
    {
        public string locationId;
        public string planId;
        public string checkpointId;
        public string ruleVersion;
        public List<string> socialExposureIds = new List<string>();
        public List<string> agentReactions = new List<string>();
    }

    /// <summary>One reasoning-trace record; the fields follow ReasoningTraceRecorder.Record.</summary>
    [Serializable]
    public sealed class ReasoningTraceEvent : SimulationEvent
    {
        /// <summary>
        /// This is the recorder's TraceId: either the id it resumed with, or "trace-" followed by
        /// the 32 hex digits of a new Guid.
        /// </summary>
        public string traceId;
        /// <summary>
        /// Record assigns ++Count here, so a fresh trace's first record is 1. A recorder resumed
        /// with sequence 5 writes 6 next.
        /// </summary>
        public int sequence;
        public string phase;
        public string action;
        public string actorId;
        public string targetId;
        public string modality;
        public string content;
        public string value;
        public string previousValue;
        public string basis;
        public float confidence;
        public string provider;
        public string model;
        public string requestId;
        public long elapsedMs;
        /// <summary>
        /// Record always assigns a new list here, which is empty when the argument was null. The
        /// initializer only matters for events built or decoded elsewhere.
        /// </summary>
        public List<string> evidenceIds = new List<string>();
        public List<string> perspectiveIds = new List<string>();
        public List<string> socialExposureIds = new List<string>();
        public string influenceAttribution;
        /// <summary>
        /// Taken from the caller; the default 0 means "no record", since recorder sequences start
        /// at 1.
        /// </summary>
        public int structuredArgumentTraceSequence;
        public string response;
        public string feedback;
        /// <summary>
        /// Typed as object, so the JSON holds whatever shape the caller's value serializes to; it
        /// is null when the caller omits it.
        /// </summary>
        public object ecdState;
        public object outcomeEcdState;
        public List<string> relatedNpcIds = new List<string>();
        public List<string> propositionIds = new List<string>();
        public List<string> exposureIds = new List<string>();
        public string structuredRevisionId;
        public string revisionKind;
    }
}
