/*
 * Builds the response from the request alone, copying its baseline and emotion with null becoming
 * empty, and returns it as an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// The authored provider: answers every request with its authored baseline line. Deterministic
    /// and offline.
    /// </summary>
    public sealed class LocalDialogueProvider : IAgentDialogueProvider
    {
        public bool IsAvailable => true;

        public Task<DialogueResponse> GenerateResponseAsync(DialogueRequest request, CancellationToken cancellationToken)
        {
            // A cancelled token throws before any response is built.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new DialogueResponse
            {
                spokenText = request.authoredBaseline ?? string.Empty,
                emotion = request.currentEmotion ?? string.Empty,
                intent = "authored",
                providerId = "local",
                modelId = string.Empty,
                requestId = string.Empty
            });
        }
    }
}
