using System;
using System.Net;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// Which endpoints the game may send dialogue to, and which key each one gets. HTTPS is allowed
    /// anywhere; plain HTTP only to this machine (a local model server), so no prompt or key
    /// crosses the network unencrypted.
    /// </summary>
    public static class LlmEndpointPolicy
    {
        public static bool IsAllowed(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
                return false;
            if (uri.Scheme == Uri.UriSchemeHttps)
                return true;
            return uri.Scheme == Uri.UriSchemeHttp && IsLoopback(uri);
        }

        /// <summary>
        /// The Sytedex key goes to any allowed endpoint; OPENAI_API_KEY only to openai.com hosts, so
        /// it is never handed to a third party. A rejected endpoint gets no key.
        /// </summary>
        public static string ResolveApiKey(string endpoint, string sytedexLlmApiKey, string openAiApiKey)
        {
            if (!IsAllowed(endpoint))
                return string.Empty;
            if (!string.IsNullOrWhiteSpace(sytedexLlmApiKey))
                return sytedexLlmApiKey;
            var host = new Uri(endpoint).Host;
            bool openAiHost = host.Equals("openai.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".openai.com", StringComparison.OrdinalIgnoreCase);
            return openAiHost && !string.IsNullOrWhiteSpace(openAiApiKey) ? openAiApiKey : string.Empty;
        }

        private static bool IsLoopback(Uri uri)
        {
            if (uri.IsLoopback)
                return true;
            return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address);
        }
    }
}
