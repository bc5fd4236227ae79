/*
 * Checks the two request shapes LLMDialogueProvider sends, which HTTP errors it retries, and when
 * FallbackDialogueProvider switches to the authored line. It also covers the endpoint and key
 * rules in LlmEndpointPolicy. Transport takes the place of the network: it counts calls and
 * returns whatever Reply builds, so a test can read the body that was sent and script failures.
 * Provider is a primary provider whose answer the test supplies; here it only hangs until its
 * token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sytedex.AIAdapters;
using Sytedex.Dialogue;
using Xunit;

namespace Sytedex.Tests
{
    public class DialogueTests
    {
        private sealed class Transport : ILlmJsonTransport
        {
            /// <summary>
            /// Calls is incremented before Reply runs, so the first call sees 1. That lets a reply
            /// fail only on its first attempt.
            /// </summary>
            public Func<int, string, string> Reply;
            public int Calls;
            public Task<string> PostJsonAsync(string endpoint, string apiKey, string requestJson, int timeoutSeconds, CancellationToken cancellationToken) =>
                Task.FromResult(Reply(++Calls, requestJson));
        }

        private sealed class Provider : IAgentDialogueProvider
        {
            public bool IsAvailable => true;
            public Func<CancellationToken, Task<DialogueResponse>> Answer;
            public Task<DialogueResponse> GenerateResponseAsync(DialogueRequest request, CancellationToken cancellationToken) => Answer(cancellationToken);
        }

        /// <summary>
        /// The structured answer every scripted reply carries, with a spoken line and a trust
        /// change of 0.5.
        /// </summary>
        private const string Line = "{\"spokenText\":\"We need review.\",\"trustDelta\":0.5}";

        /// <summary>
        /// apiStyle picks the request shape: "ollama-chat" in most tests, and null for the
        /// Responses shape. maxRetries is 2. Transport answers in place of the endpoint.
        /// </summary>
        private static LLMConfig Config(string style) =>
            new LLMConfig { endpoint = "http://127.0.0.1:1/api", model = "m", apiStyle = style, maxRetries = 2 };

        /// <summary>
        /// authoredBaseline is the line the local provider speaks when the fallback is used.
        /// </summary>
        private static DialogueRequest Request() =>
            new DialogueRequest { agentId = "resident-lee", playerUtterance = "Why?", authoredBaseline = "Context matters." };

        [Fact]
        public async Task OllamaChat_SendsSchemaAndMessages_ReadsMessageContent()
        {
            string sent = null;
            // The reply names model "m2", not the configured "m", which shows that modelId is
            // taken from the reply.
            var transport = new Transport { Reply = (n, json) => { sent = json; return new JObject { ["model"] = "m2", ["message"] = new JObject { ["content"] = Line } }.ToString(); } };
            var response = await new LLMDialogueProvider(Config("ollama-chat"), transport).GenerateResponseAsync(Request(), CancellationToken.None);

            var body = JObject.Parse(sent);
            // The chat body sends a schema object under format, a system message first and the
            // question in the second message.
            Assert.Equal("object", (string)body["format"]["type"]);
            Assert.Equal("system", (string)body["messages"][0]["role"]);
            Assert.Contains("STUDENT QUESTION: Why?", (string)body["messages"][1]["content"]);
            // providerId is "ollama-local", and requestId is empty because the chat reply carries
            // no id.
            Assert.Equal(("We need review.", 0.5f, "ollama-local", "m2", ""), (response.spokenText, response.trustDelta, response.providerId, response.modelId, response.requestId));
        }

        [Fact]
        public async Task Responses_SendsJsonSchemaFormat_ReadsFirstOutputText()
        {
            string sent = null;
            // The output array starts with a reasoning item, so the provider has to skip it and
            // read the message's output_text. JsonConvert.ToString quotes and escapes Line.
            var transport = new Transport { Reply = (n, json) => { sent = json; return "{\"id\":\"r1\",\"output\":[{\"type\":\"reasoning\"},{\"type\":\"message\",\"content\":[{\"type\":\"output_text\",\"text\":" + Newtonsoft.Json.JsonConvert.ToString(Line) + "}]}]}"; } };
            var response = await new LLMDialogueProvider(Config(null), transport).GenerateResponseAsync(Request(), CancellationToken.None);

            var body = JObject.Parse(sent);
            Assert.Equal("json_schema", (string)body["text"]["format"]["type"]);
            Assert.Contains("AUTHORED BASELINE: Context matters.", (string)body["input"]);
            // This reply has no model field, and modelId equals the configured "m". requestId is
            // the reply's id.
            Assert.Equal(("We need review.", "openai-responses", "m", "r1"), (response.spokenText, response.providerId, response.modelId, response.requestId));
        }

        [Fact]
        public async Task RetryableHttpError_IsRetried_OtherErrorIsNot()
        {
            // The first call fails with 503 and the second succeeds, so exactly two calls are
            // made.
            var flaky = new Transport { Reply = (n, json) => n == 1 ? throw new LlmHttpException(503, "busy") : new JObject { ["message"] = new JObject { ["content"] = Line } }.ToString() };
            await new LLMDialogueProvider(Config("ollama-chat"), flaky).GenerateResponseAsync(Request(), CancellationToken.None);
            Assert.Equal(2, flaky.Calls);

            var refused = new Transport { Reply = (n, json) => throw new LlmHttpException(401, "unauthorised") };
            // A 401 propagates after a single call, even though maxRetries allows more.
            await Assert.ThrowsAsync<LlmHttpException>(() => new LLMDialogueProvider(Config("ollama-chat"), refused).GenerateResponseAsync(Request(), CancellationToken.None));
            Assert.Equal(1, refused.Calls);
        }

        [Fact]
        public async Task Fallback_AnswersLocally_OnTimeoutAndOnUnavailablePrimary()
        {
            // Never completes unless its token is cancelled.
            var hanging = new Provider { Answer = async token => { await Task.Delay(Timeout.Infinite, token); return null; } };
            // A primary that hangs and a provider built with a null config both end in the local
            // answer.
            foreach (var primary in new IAgentDialogueProvider[] { hanging, new LLMDialogueProvider(null) })
            {
                string reason = null;
                // After 50 ms without an answer, the fallback gives up on the primary.
                var provider = new FallbackDialogueProvider(primary, new LocalDialogueProvider(), TimeSpan.FromMilliseconds(50));
                provider.FellBack += r => reason = r;
                var response = await provider.GenerateResponseAsync(Request(), CancellationToken.None);
                Assert.Equal(("Context matters.", "local"), (response.spokenText, response.providerId));
                // FellBack is raised with a non-null reason whenever the local provider answers in
                // place of the primary.
                Assert.NotNull(reason);
            }
        }

        [Fact]
        public async Task Fallback_LeavesCallersCancellationACancellation()
        {
            var hanging = new Provider { Answer = async token => { await Task.Delay(Timeout.Infinite, token); return null; } };
            var provider = new FallbackDialogueProvider(hanging, new LocalDialogueProvider(), TimeSpan.FromSeconds(30));
            bool fellBack = false;
            provider.FellBack += r => fellBack = true;
            // The caller cancels after 50 ms, long before the 30 s fallback timeout. The
            // cancellation propagates and no fallback happens.
            using (var caller = new CancellationTokenSource(50))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => provider.GenerateResponseAsync(Request(), caller.Token));
            Assert.False(fellBack);
        }

        [Fact]
        public void EndpointPolicy_AllowsHttpsAndLoopbackHttp_KeepsOpenAiKeyToOpenAi()
        {
            // https is allowed for any host, but plain http only for a loopback IP or localhost.
            // Null and relative URLs are refused.
            Assert.True(LlmEndpointPolicy.IsAllowed("https://api.openai.com/v1/responses"));
            Assert.True(LlmEndpointPolicy.IsAllowed("http://127.0.0.1:11434/api/chat"));
            Assert.True(LlmEndpointPolicy.IsAllowed("http://localhost:8080/api/chat"));
            Assert.False(LlmEndpointPolicy.IsAllowed("http://llm.example.org/api/chat"));
            Assert.False(LlmEndpointPolicy.IsAllowed(null));
            Assert.False(LlmEndpointPolicy.IsAllowed("/api/chat"));

            // For the OpenAI host, the second argument wins when it is set; otherwise the third is
            // used. Any other host gets an empty key in these cases.
            Assert.Equal("oa", LlmEndpointPolicy.ResolveApiKey("https://api.openai.com/v1/responses", null, "oa"));
            Assert.Equal("sx", LlmEndpointPolicy.ResolveApiKey("https://api.openai.com/v1/responses", "sx", "oa"));
            Assert.Equal("", LlmEndpointPolicy.ResolveApiKey("https://llm.example.org/v1/responses", null, "oa"));
            Assert.Equal("", LlmEndpointPolicy.ResolveApiKey("http://llm.example.org/api/chat", "sx", "oa"));
        }
    }
}
