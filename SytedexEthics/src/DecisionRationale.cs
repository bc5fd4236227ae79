using System;
using System.Collections.Generic;

namespace Sytedex.Ethics
{
    /// <summary>
    /// The learner's stated reasons for a decision, logged with it.
    /// </summary>
    [Serializable]
    public sealed class DecisionRationale
    {
        public string statedReasoning;
        public float confidence;
        public List<EthicsDimension> dimensionsInvoked = new List<EthicsDimension>();
    }
}
