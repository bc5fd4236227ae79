/*
 * Runs the primary provider under its own deadline by linking a token to the caller's and
 * cancelling it after the configured timeout. Anything the primary throws is turned into a reason
 * string, unless the caller's own token was cancelled. FellBack is raised with that reason before
 * the fallback is asked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// Asks the primary provider within the timeout; when it is unavailable, times out or fails,
    /// FellBack reports why and the fallback answers. The caller's own cancellation is passed on
    /// as a cancellation, never answered by the fallback.
    /// </summary>
    public sealed class FallbackDialogueProvider : IAgentDialogueProvider
    {
        private readonly IAgentDialogueProvider _primary;
        private readonly IAgentDialogueProvider _fallback;
        private readonly TimeSpan _timeout;

        public event Action<string> FellBack;

        public FallbackDialogueProvider(IAgentDialogueProvider primary, IAgentDialogueProvider fallback, TimeSpan timeout)
        {
            _primary = primary;
            _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
            _timeout = timeout;
        }

        /// <summary>
        /// The fallback cannot be null because the constructor throws for it, so only the primary
        /// needs a null check here.
        /// </summary>
        public bool IsAvailable => _fallback.IsAvailable || (_primary != null && _primary.IsAvailable);

        public async Task<DialogueResponse> GenerateResponseAsync(DialogueRequest request, CancellationToken cancellationToken)
        {
            string reason;
            if (_primary == null || !_primary.IsAvailable)
            {
                reason = "primary provider unavailable";
            }
            else
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeout.CancelAfter(_timeout);
                    try
                    {
                        return await _primary.GenerateResponseAsync(request, timeout.Token);
                    }
                    catch (Exception e)
                    {
                        // Tested first so that the caller's cancellation is rethrown rather than
                        // answered. A timeout cancels only the linked source, so it passes this
                        // check.
                        cancellationToken.ThrowIfCancellationRequested();
                        // The linked source is cancelled here only by the timer. With a 12 s
                        // timeout the reason reads "primary provider timed out after 12 s". Any
                        // other exception is named by its type.
                        reason = timeout.IsCancellationRequested
                            ? "primary provider timed out after " + _timeout.TotalSeconds + " s"
                            : "primary provider failed: " + e.GetType().Name;
                    }
                }
            }
            FellBack?.Invoke(reason);
            // The fallback gets the caller's token, not the expired linked one, so a timeout
            // cannot cancel it as well.
            return await _fallback.GenerateResponseAsync(request, cancellationToken);
        }
    }
}
