/*
 * Sends one JSON POST per call through a shared HttpClient whose built-in timeout is disabled, so
 * the limit comes from a linked token set to timeoutSeconds. The body is read before the status is
 * checked. A non-success status, an expired timer or an unreachable host each becomes an
 * LlmHttpException, whose status code decides whether it can be retried.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// HTTP POST of the request JSON. Failures and timeouts become LlmHttpException so the provider
    /// can retry them; the caller's own cancellation stays an OperationCanceledException.
    /// </summary>
    public sealed class HttpLlmJsonTransport : ILlmJsonTransport
    {
        // One client for the process; the per-request timeout is applied with a token instead.
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public async Task<string> PostJsonAsync(string endpoint, string apiKey, string requestJson, int timeoutSeconds, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                // The same token is passed to ReadAsStringAsync, so the limit covers reading the
                // body as well as sending.
                timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                message.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                // A blank key sends no Authorization header at all.
                if (!string.IsNullOrWhiteSpace(apiKey))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                try
                {
                    using (var response = await Client.SendAsync(message, timeout.Token))
                    {
                        var body = await response.Content.ReadAsStringAsync(timeout.Token);
                        if (!response.IsSuccessStatusCode)
                            throw new LlmHttpException((int)response.StatusCode, "LLM endpoint returned HTTP " + (int)response.StatusCode + ".");
                        return body;
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the caller did not cancel, so the timer caused it. Status
                    // 408 makes it retryable.
                    throw new LlmHttpException(408, "LLM request timed out after " + timeoutSeconds + " s.");
                }
                catch (HttpRequestException e)
                {
                    // Status 0 means a lost connection, which IsRetryable accepts. The original
                    // exception is kept as the inner one.
                    throw new LlmHttpException(0, "LLM endpoint unreachable: " + e.Message, e);
                }
            }
        }
    }
}
