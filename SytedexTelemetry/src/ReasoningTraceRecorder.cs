using System;
using System.Collections.Generic;
using System.Linq;

namespace Sytedex.Telemetry
{
    /// <summary>
    /// Numbers the learner's reasoning steps within one trace and logs each as a
    /// ReasoningTraceEvent. Creating a recorder logs nothing.
    /// </summary>
    public sealed class ReasoningTraceRecorder
    {
        private readonly TelemetryLogger _telemetry;
        private readonly string _scenarioId;

        public string TraceId { get; }
        /// <summary>Records so far, including those before a restore; the last sequence number.</summary>
        public int Count { get; private set; }

        public ReasoningTraceRecorder(TelemetryLogger telemetry, string scenarioId)
            : this(telemetry, scenarioId, null, 0)
        {
        }

        /// <summary>Resumes a saved trace; a blank id starts a new one (checkpoints reject a blank id).</summary>
        public ReasoningTraceRecorder(TelemetryLogger telemetry, string scenarioId, string traceId, int sequence)
        {
            _telemetry = telemetry;
            _scenarioId = scenarioId;
            TraceId = string.IsNullOrWhiteSpace(traceId) ? "trace-" + Guid.NewGuid().ToString("N") : traceId;
            Count = sequence;
        }

        public ReasoningTraceEvent Record(
            string phase, string action, string actorId, string targetId, string modality,
            string content = "", string value = "", string previousValue = "", string basis = "",
            float confidence = 0f, string provider = "", string model = "", string requestId = "",
            long elapsedMs = 0L, IEnumerable<string> evidenceIds = null, IEnumerable<string> perspectiveIds = null,
            IEnumerable<string> socialExposureIds = null, string influenceAttribution = "",
            int structuredArgumentTraceSequence = 0, string response = "", string feedback = "",
            object ecdState = null, object outcomeEcdState = null, IEnumerable<string> relatedNpcIds = null,
            IEnumerable<string> propositionIds = null, IEnumerable<string> exposureIds = null,
            string structuredRevisionId = "", string revisionKind = "")
        {
            // Sequences start at 1, so 0 means "no record" to callers that keep a sequence.
            var evt = new ReasoningTraceEvent
            {
                scenarioId = _scenarioId,
                traceId = TraceId,
                sequence = ++Count,
                phase = phase,
                action = action,
                actorId = actorId,
                targetId = targetId,
                modality = modality,
                content = content,
                value = value,
                previousValue = previousValue,
                basis = basis,
                confidence = confidence,
                provider = provider,
                model = model,
                requestId = requestId,
                elapsedMs = elapsedMs,
                // Id collections may be live sets or lazy iterators: copied now, as they stand.
                evidenceIds = Copy(evidenceIds),
                perspectiveIds = Copy(perspectiveIds),
                socialExposureIds = Copy(socialExposureIds),
                influenceAttribution = influenceAttribution,
                structuredArgumentTraceSequence = structuredArgumentTraceSequence,
                response = response,
                feedback = feedback,
                ecdState = ecdState,
                outcomeEcdState = outcomeEcdState,
                relatedNpcIds = Copy(relatedNpcIds),
                propositionIds = Copy(propositionIds),
                exposureIds = Copy(exposureIds),
                structuredRevisionId = structuredRevisionId,
                revisionKind = revisionKind
            };
            _telemetry.Log(evt);
            return evt;
        }

        private static List<string> Copy(IEnumerable<string> ids) => ids == null ? new List<string>() : ids.ToList();
    }
}
