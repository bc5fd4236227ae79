/*
 * Reports session time as Unity's Time.timeAsDouble since construction plus an offset, so a
 * restored session resumes at its saved elapsed value.
 */
using System;
using Sytedex.Core;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Run-local simulation elapsed-time clock.</summary>
    public sealed class SimulationClock : ISimulationClock
    {
        private readonly double _startRealtime;
        private double _offset;

        public void RestoreElapsed(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 604800) throw new ArgumentOutOfRangeException("seconds");
            // The offset cancels time already run: restoring 100 after 30 seconds gives an offset
            // of 70, so SessionSeconds reads 100 now.
            _offset = seconds - (Time.timeAsDouble - _startRealtime);
        }

        public SimulationClock()
        {
            _startRealtime = Time.timeAsDouble;
        }

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public double SessionSeconds
        {
            get { return _offset + Time.timeAsDouble - _startRealtime; }
        }
    }
}
