using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Sytedex.Core;

namespace Sytedex.Telemetry
{
    /// <summary>
    /// Research log of one session. Every event stays in SessionEvents; when enabled, each is also
    /// appended to OutputPath as one JSON object per line at the moment it is logged.
    /// </summary>
    public sealed class TelemetryLogger : IDisposable
    {
        private readonly ISimulationClock _clock;
        private readonly string _participantId;
        private readonly List<SimulationEvent> _events = new List<SimulationEvent>();
        private StreamWriter _writer;

        public bool Enabled { get; }
        /// <summary>outDir/runName.jsonl; null when disabled.</summary>
        public string OutputPath { get; }
        public IReadOnlyList<SimulationEvent> SessionEvents => _events;
        /// <summary>Invoked on every Log, so the context is the one current at that event.</summary>
        public Func<EcdContext> EcdContextProvider { get; set; }

        public TelemetryLogger(ISimulationClock clock, string outDir, string runName, string participantId, bool enabled)
        {
            _clock = clock;
            _participantId = participantId;
            Enabled = enabled;
            // A disabled logger (checkpoint validation builds one with an empty outDir) touches no file.
            if (!enabled) return;
            Directory.CreateDirectory(outDir);
            OutputPath = Path.Combine(outDir, runName + ".jsonl");
            _writer = new StreamWriter(new FileStream(OutputPath, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void Log(SimulationEvent evt)
        {
            evt.eventType = evt.GetType().Name;
            evt.participantId = _participantId;
            evt.sessionSeconds = _clock.SessionSeconds;
            evt.utcTimestamp = _clock.UtcNow;
            evt.ecd = EcdContextProvider?.Invoke();
            _events.Add(evt);
            // After Dispose the writer is gone: scene teardown order is arbitrary, so late events
            // are kept in memory rather than throwing.
            _writer?.WriteLine(JsonConvert.SerializeObject(evt));
        }

        /// <summary>
        /// Replaces the in-memory history with a restored checkpoint's events, in order. They were
        /// written to file when first logged, so nothing is written again.
        /// </summary>
        public void ImportHistory(IEnumerable<SimulationEvent> events)
        {
            _events.Clear();
            _events.AddRange(events);
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
