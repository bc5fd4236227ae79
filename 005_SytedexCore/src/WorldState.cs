/*
 * Groups one session's simulation state and school state with the seed it was created from. Each
 * WorldState builds its own SimulationState and SchoolState.
 */
using System.Collections.Generic;

namespace Sytedex.Core
{
    public sealed class WorldState
    {
        private readonly int sessionSeed;
        private readonly Dictionary<string, string> _flags = new Dictionary<string, string>(System.StringComparer.Ordinal);

        public SimulationState Simulation { get; }
        public SchoolState School { get; } = new SchoolState();

        public WorldState(int sessionSeed)
        {
            this.sessionSeed = sessionSeed;
            Simulation = new SimulationState();
        }
    }
}
