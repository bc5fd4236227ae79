/*
 * Tests SytedexBootstrap's private LoadLocalLlmConfig, reached through reflection, and the
 * dialogue provider that a bootstrapped scene puts together. Each test gets a fresh temporary root
 * passed to EngineHost.Initialize, and sytedex.local.json is written there. The constructor clears
 * the five LLM-related environment variables and Dispose restores them, so no value leaks between
 * tests. The second test starts the separately built LlmServer as a child process on a free
 * loopback port, asks one question through it, kills it, then checks that the same provider
 * answers with the authored line and logs the fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Sytedex.App;
using Sytedex.Dialogue;
using UnityEngine;
using Xunit;

namespace Sytedex.Tests
{
    // The researcher's LLM backend: SytedexBootstrap.LoadLocalLlmConfig resolves sytedex.local.json
    // and the SYTEDEX_LLM_* variables, and the bootstrap's composed provider answers through the
    // LLM stand-in server, or from the authored provider when the server is gone.
    public sealed class LlmConfigTests : IDisposable
    {
        static readonly string[] Variables = { "SYTEDEX_DIALOGUE_MODE", "SYTEDEX_LLM_ENDPOINT", "SYTEDEX_LLM_MODEL", "SYTEDEX_LLM_API_KEY", "OPENAI_API_KEY" };
        /// <summary>
        /// Captured while the fields are initialised, before the constructor clears the variables.
        /// Each entry lines up with the same index in Variables.
        /// </summary>
        readonly string[] _saved = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "sytedex-llm-" + Guid.NewGuid().ToString("N"));

        public LlmConfigTests()
        {
            foreach (var name in Variables) Environment.SetEnvironmentVariable(name, null);
            EngineHost.Initialize(_root);
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            // EngineHost is static, so the scene builder a test installed is cleared before the
            // next test.
            EngineHost.SceneBuilder = null;
            // Only an IOException during cleanup is ignored.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Returns null whenever no usable config results.
        /// </summary>
        static LLMConfig Resolve() => (LLMConfig)typeof(SytedexBootstrap)
            .GetMethod("LoadLocalLlmConfig", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void LocalFileIsReadEnvironmentOverridesItAndOfflineOrARefusedEndpointGiveNoConfig()
        {
            File.WriteAllText(Path.Combine(_root, "sytedex.local.json"),
                "{\"endpoint\":\"http://127.0.0.1:9/api/chat\",\"model\":\"file-model\",\"apiStyle\":\"ollama-chat\",\"apiKey\":\"file-key\",\"timeoutSeconds\":5}");
            // The environment model overrides the file's model, while endpoint, style and timeout
            // still come from the file.
            Environment.SetEnvironmentVariable("SYTEDEX_LLM_MODEL", "env-model");
            var config = Resolve();
            Assert.Equal(("http://127.0.0.1:9/api/chat", "env-model", "ollama-chat", 5), (config.endpoint, config.model, config.apiStyle, config.timeoutSeconds));
            // The key written in the file doesn't reach the config for this loopback endpoint.
            Assert.True(string.IsNullOrEmpty(config.apiKey));

            Environment.SetEnvironmentVariable("SYTEDEX_LLM_ENDPOINT", "http://llm.example.org/api/chat");
            // An http endpoint that isn't loopback, set through the environment, gives no config
            // at all.
            Assert.Null(Resolve());

            Environment.SetEnvironmentVariable("SYTEDEX_LLM_ENDPOINT", null);
            Environment.SetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE", "offline");
            // Offline mode gives no config even though the file's endpoint is allowed.
            Assert.Null(Resolve());

            // With no file and no endpoint, an OpenAI-shaped key selects the hosted Responses API.
            File.Delete(Path.Combine(_root, "sytedex.local.json"));
            Environment.SetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE", null);
            Environment.SetEnvironmentVariable("SYTEDEX_LLM_MODEL", null);
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "sk-" + new string('x', 40));
            config = Resolve();
            Assert.Equal(("https://api.openai.com/v1/responses", "openai-responses", "gpt-5.6", "sk-" + new string('x', 40)),
                (config.endpoint, config.apiStyle, config.model, config.apiKey));
        }

        [Fact]
        public void ComposedProviderAnswersThroughTheServerThenFallsBackWhenItStops()
        {
            // The server is told which port to use on its command line.
            int port = FreePort();
            var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { ServerDll(), port.ToString() }, RedirectStandardOutput = true });
            try
            {
                // ReadLine blocks until the server prints its first line, so no request is sent
                // before it is listening.
                Assert.Contains("listening", server.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("SYTEDEX_LLM_ENDPOINT", $"http://127.0.0.1:{port}/api/chat");
                Environment.SetEnvironmentVariable("SYTEDEX_LLM_MODEL", "stand-in");
                SytedexBootstrap bootstrap = null;
                // LoadScene calls this builder, which captures the bootstrap component so its
                // DialogueProvider can be reached.
                EngineHost.SceneBuilder = name => { bootstrap = new GameObject("Sytedex Simulation").AddComponent<SytedexBootstrap>(); return true; };
                EngineHost.LoadScene("LlmCheck");
                var request = new DialogueRequest { agentId = "resident-lee", playerUtterance = "Why was I ranked low?", authoredBaseline = "My address changed." };
                // Runs the async call on a pool thread and blocks for its result.
                DialogueResponse Ask() => Task.Run(() => bootstrap.DialogueProvider.GenerateResponseAsync(request, CancellationToken.None)).Result;

                var served = Ask();
                // The server's line names the speaker and the question; the authored one can't.
                Assert.Equal("stand-in", served.modelId);
                Assert.StartsWith("resident-lee answers \"Why was I ranked low?\"", served.spokenText);

                server.Kill();
                // Waiting for exit makes sure the next request finds nothing listening on the
                // port.
                server.WaitForExit();
                var log = new StringWriter();
                var console = Console.Out;
                // Console output is captured to read the fallback log line. The finally block
                // restores the original writer even if Ask throws.
                Console.SetOut(log);
                DialogueResponse local;
                try { local = Ask(); }
                finally { Console.SetOut(console); }
                Assert.Equal(("local", "My address changed."), (local.providerId, local.spokenText));
                Assert.Contains("[Sytedex][SocialAgent] Authored fallback used:", log.ToString());
            }
            finally
            {
                if (!server.HasExited) server.Kill();
                server.Dispose();
            }
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. The probe stops right away so the
            // server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static string ServerDll()
        {
            // tests/bin/<Configuration>/net10.0 -> stubs/LlmServer/bin/<Configuration>/net10.0
            var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string root = testOutput.Parent.Parent.Parent.Parent.FullName;
            // Reuses the configuration and framework folder names from the test output, so the
            // server build matches the test build.
            return Path.Combine(root, "stubs", "LlmServer", "bin", testOutput.Parent.Name, testOutput.Name, "LlmServer.dll");
        }
    }
}
