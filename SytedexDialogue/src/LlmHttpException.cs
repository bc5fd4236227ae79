using System;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// An HTTP or network failure of an LLM request. Timeouts, throttling, server errors and lost
    /// connections (status 0) may pass on a retry; other client errors will not.
    /// </summary>
    public class LlmHttpException : Exception
    {
        private readonly int _statusCode;

        public LlmHttpException(int statusCode, string message, Exception inner = null) : base(message, inner)
        {
            _statusCode = statusCode;
        }

        public bool IsRetryable => _statusCode == 0 || _statusCode == 408 || _statusCode == 429 || _statusCode >= 500;
    }
}
