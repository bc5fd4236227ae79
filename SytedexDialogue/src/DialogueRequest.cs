using System.Collections.Generic;

namespace Sytedex.Dialogue
{
    /// <summary>What a provider is told for one NPC line. The lists are never null after construction.</summary>
    public class DialogueRequest
    {
        public string scenarioId;
        public string phase;
        // Whatever narrative state the caller captured; kept as object so it survives a JSON round-trip.
        public object snapshot;
        public string providerId;
        public string modelId;
        public string requestId;
        public string agentId;
        public string characterProfileSummary;
        public string currentEmotion;
        public string currentLocation;
        public string playerUtterance;
        public string authoredBaseline;
        public int maxResponseSentences;
        public float relationshipWithPlayer;
        public List<string> knownEvidence = new List<string>();
        public List<string> knownBeliefSummaries = new List<string>();
        public List<string> allowedPropositionIds = new List<string>();
        public List<string> prohibitedKnowledge = new List<string>();
        public List<string> priorDialogueLines = new List<string>();

        public DialogueRequest()
        {
        }

        /// <summary>The structured form: the prompt is what the stakeholder is asked.</summary>
        public DialogueRequest(string scenarioId, string phase, object snapshot, string providerId, string modelId, string requestId, string agentId, string prompt)
            : this(scenarioId, phase, snapshot, providerId, modelId, requestId)
        {
            this.agentId = agentId;
            playerUtterance = prompt;
        }

        protected DialogueRequest(string scenarioId, string phase, object snapshot, string providerId, string modelId, string requestId)
        {
            this.scenarioId = scenarioId;
            this.phase = phase;
            this.snapshot = snapshot;
            this.providerId = providerId;
            this.modelId = modelId;
            this.requestId = requestId;
        }
    }
}
