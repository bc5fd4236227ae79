using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>Posts a JSON body to an LLM endpoint and returns the raw response body.</summary>
    public interface ILlmJsonTransport
    {
        Task<string> PostJsonAsync(string endpoint, string apiKey, string requestJson, int timeoutSeconds, CancellationToken cancellationToken);
    }
}
