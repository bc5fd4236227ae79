using System;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// LLM settings, read from sytedex.local.json by JsonUtility (public fields only) and
    /// overridden by the environment in SytedexBootstrap.
    /// </summary>
    [Serializable]
    public sealed class LLMConfig
    {
        public string endpoint;
        public string model;
        public string apiKey;
        // "ollama-chat" or "openai-responses"; any other value is sent as the Responses API.
        public string apiStyle;
        public string providerId;
        public int timeoutSeconds = 12;
        public int maxRetries = 2;
    }
}
