using System;

namespace Sytedex.Ethics
{
    /// <summary>
    /// One piece of evidence a scenario offers. Inspected weights are summed into the school's
    /// evidence quality (clamped to 0..1 by the scenario manager).
    /// </summary>
    [Serializable]
    public sealed class EthicalEvidence
    {
        public string evidenceId;
        public float qualityWeight;
    }
}
