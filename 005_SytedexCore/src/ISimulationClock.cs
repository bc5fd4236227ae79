/*
 * Supplies wall-clock UTC time and elapsed session seconds to simulation code.
 */
using System;

namespace Sytedex.Core
{
    public interface ISimulationClock
    {
        DateTime UtcNow { get; }
        double SessionSeconds { get; }
    }
}
