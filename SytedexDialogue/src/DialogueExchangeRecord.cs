namespace Sytedex.Dialogue
{
    /// <summary>
    /// A request and its response as logged to telemetry. Both are object because each holds more
    /// than one request/response type, and a checkpoint must decode them back.
    /// </summary>
    public sealed class DialogueExchangeRecord
    {
        public object request;
        public object response;
    }
}
