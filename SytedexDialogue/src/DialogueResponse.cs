using System.Collections.Generic;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// One NPC line. The first eight fields are the JSON schema the LLM fills; the last three are
    /// set by the provider after parsing.
    /// </summary>
    public class DialogueResponse
    {
        public string spokenText;
        public string emotion;
        public string intent;
        public float trustDelta;
        public List<string> ethicalSignals = new List<string>();
        public List<string> referencedPropositionIds = new List<string>();
        public string suggestedGesture;
        public string memoryToStore;
        public string providerId;
        public string modelId;
        public string requestId;

        public string Utterance => spokenText;
    }
}
