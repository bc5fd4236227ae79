using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// A source of NPC lines. Callers treat OperationCanceledException as their own cancellation
    /// and any other exception as a reason to use their authored line.
    /// </summary>
    public interface IAgentDialogueProvider
    {
        bool IsAvailable { get; }

        Task<DialogueResponse> GenerateResponseAsync(DialogueRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Asks a structured provider (the scene's configured one, or the built-in mock) for the
        /// reply to a structured request.
        /// </summary>
        Task<DialogueResponse> RequestAsync(IStructuredDialogueProvider provider, DialogueRequest request, CancellationToken cancellationToken) =>
            provider.RespondAsync(request, cancellationToken);

        /// <summary>The request/response pair of the last exchange, when a provider keeps one.</summary>
        DialogueExchangeRecord LastRecord => null;
    }

    /// <summary>
    /// A provider that answers the structured requests of Stage 1: stakeholder lines and challenges
    /// to the learner's structured argument.
    /// </summary>
    public interface IStructuredDialogueProvider
    {
        Task<DialogueResponse> RespondAsync(DialogueRequest request, CancellationToken cancellationToken);

        Task<ArgumentChallengeResponse> ChallengeAsync(ArgumentChallengeRequest request, CancellationToken cancellationToken);
    }
}
