/*
 * Assembles the simulation at scene start. Awake creates the clock, world state, registries and
 * stores, and seeds agents and their initial beliefs from the serialized profiles. It wires
 * encounter and social-graph events into telemetry and picks a dialogue provider that falls back
 * from the configured LLM to authored lines. It also starts the initial scenario if one is
 * assigned. Update ticks the scenario manager and saves the episode memory beside the telemetry
 * output at most every 15 session seconds, and again on quit and destroy, but only when its
 * revision has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sytedex.Agents;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Root of the simulation. Owns the one object that is allowed to exist in
    /// exactly one place: WorldState. Everything else holds references passed in here.
    /// </summary>
    public sealed class SytedexBootstrap : MonoBehaviour
    {
        [Header("Session")]
        [Tooltip("Pseudonymous participant id supplied by the researcher; never a real name.")]
        [SerializeField] private string participantId = "P000";
        [SerializeField] private bool telemetryEnabled = true;
        [SerializeField] private int sessionSeed = 12345;

        [Header("Content")]
        [SerializeField] private List<AgentProfile> agentProfiles = new();
        [SerializeField] private List<PropagationRule> propagationRules = new();
        [SerializeField] private ScenarioDefinition initialScenario;

        public WorldState World { get; private set; }
        public AgentRegistry Agents { get; private set; }
        public SocialGraph Graph { get; private set; }
        public BeliefStore Beliefs { get; private set; }
        public AgentEpisodeMemory EpisodeMemory { get; private set; }
        public EncounterDirector Encounters { get; private set; }
        public ScenarioManager Scenarios { get; private set; }
        public ScenarioCommandProcessor Commands { get; private set; }
        public TelemetryLogger Telemetry { get; private set; }
        public IAgentDialogueProvider DialogueProvider { get; private set; }
        public SmallvilleSocialDirector AutonomousSociety { get; private set; }

        private SimulationClock _clock;
        /// <summary>
        /// Starts at 0, so the first Update attempts an archive immediately.
        /// </summary>
        private double _nextMemoryArchive;
        /// <summary>
        /// Revision of the last successful write; an equal revision skips the write.
        /// </summary>
        private long _savedMemoryRevision;
        private string _archiveScenario;

        /// <summary>Restore only the continuous session clock; campaign consequences come from the checkpoint.</summary>
        public void RestoreCheckpointClock(double seconds) => _clock.RestoreElapsed(seconds);

        private void Awake()
        {
            _clock = new SimulationClock();
            World = new WorldState(sessionSeed);
            Agents = new AgentRegistry();
            Graph = new SocialGraph();
            Beliefs = new BeliefStore();
            EpisodeMemory = new AgentEpisodeMemory(128);
            // The archive's scenario id is fixed by scene name: only the Stage02AppealQueue scene
            // gets the appeal-queue id, and any other scene gets the cool-rank id.
            _archiveScenario = gameObject.scene.name == "Stage02AppealQueue"
                ? "scenario.appeal-queue.02" : "scenario.cool-rank.01";

            string outDir = Path.Combine(Application.persistentDataPath, "TelemetryOutput");
            // The run name is the participant id followed by a UTC yyyyMMdd-HHmmss stamp.
            string runName = $"{participantId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            Telemetry = new TelemetryLogger(_clock, outDir, runName, participantId, telemetryEnabled);
            // Gives telemetry EcdRuntimeContext.Capture as its source of scene context.
            Telemetry.EcdContextProvider = EcdRuntimeContext.Capture;

            foreach (var profile in agentProfiles)
            {
                // Null entries in the inspector list are logged and skipped rather than stopping
                // setup.
                if (profile == null) { Debug.LogError("Null AgentProfile in bootstrap list"); continue; }
                var state = new AgentState
                {
                    agentId = profile.agentId,
                    currentLocation = profile.startLocation
                };
                Agents.Register(profile, state);

                foreach (var propId in profile.initialKnowledge)
                {
                    // Each proposition listed as initial knowledge becomes an undistorted belief
                    // tagged scenario-init at time zero.
                    Beliefs.Grant(profile.agentId, new BeliefHolding
                    {
                        propositionId = propId,
                        distortion = 0f,
                        learnedFrom = "scenario-init",
                        learnedAtSessionSeconds = 0
                    });
                }
            }

            Encounters = new EncounterDirector(Agents, Graph, Beliefs, propagationRules);
            // Staged encounters are logged as SocialEvents through OnEncounterStaged.
            Encounters.EncounterStaged += OnEncounterStaged;

            Scenarios = new ScenarioManager(World, Graph, Telemetry);
            // The handler still copes with no active scenario by writing an empty scenario id.
            Graph.EdgeChanged += OnEdgeChanged;

            var llmConfig = LoadLocalLlmConfig();
            // The timeout is the config's timeoutSeconds with a floor of 3, or 12 when no config
            // is returned; a configured 1 becomes 3, and the local Ollama default yields at least
            // 30.
            var dialogueProvider = new FallbackDialogueProvider(
                new LLMDialogueProvider(llmConfig),
                new LocalDialogueProvider(),
                TimeSpan.FromSeconds(Math.Max(3, llmConfig != null ? llmConfig.timeoutSeconds : 12)));
            dialogueProvider.FellBack += reason =>
                Debug.LogWarning("[Sytedex][SocialAgent] Authored fallback used: " + reason);
            DialogueProvider = dialogueProvider;

            AutonomousSociety = GetComponent<SmallvilleSocialDirector>() ??
                gameObject.AddComponent<SmallvilleSocialDirector>();
            // The director is initialized with the same provider, graph, beliefs, telemetry and
            // episode memory that this bootstrap owns.
            AutonomousSociety.Initialize(DialogueProvider, Graph, Beliefs, Telemetry, EpisodeMemory);

            // Without an initial scenario, Commands stays null and no session-start command is
            // issued.
            if (initialScenario != null)
            {
                Scenarios.Initialize(initialScenario);
                Commands = new ScenarioCommandProcessor(World, Telemetry, initialScenario.scenarioId);
                Commands.Start("session-start", actorId: "player", _clock.SessionSeconds);
            }
        }

        private void Update()
        {
            Scenarios?.Tick(_clock.SessionSeconds);
            if (_clock.SessionSeconds >= _nextMemoryArchive)
            {
                // The next deadline is set before saving, so a failed save waits 15 seconds before
                // it is retried.
                _nextMemoryArchive = _clock.SessionSeconds + 15.0;
                SaveEpisodeArchive();
            }
        }

        private void OnApplicationQuit() => SaveEpisodeArchive();
        private void OnDestroy()
        {
            // The archive is written before Telemetry is disposed because the save reads its
            // Enabled flag and OutputPath.
            SaveEpisodeArchive();
            Telemetry?.Dispose();
        }

        private void SaveEpisodeArchive()
        {
            // Nothing is written when telemetry is off, so disabling telemetry also disables the
            // memory archive.
            if (Telemetry == null || !Telemetry.Enabled || EpisodeMemory == null ||
                EpisodeMemory.Revision == _savedMemoryRevision) return;
            try
            {
                // The archive sits beside the telemetry file: OutputPath with its extension
                // replaced by .social-memory.json.
                EpisodeMemoryFileStore.Save(
                    Path.ChangeExtension(Telemetry.OutputPath, ".social-memory.json"),
                    EpisodeMemory, _archiveScenario);
                // Advanced only after Save returns, so a caught failure leaves the revision
                // pending for the next attempt.
                _savedMemoryRevision = EpisodeMemory.Revision;
            }
            catch (Exception exception) when (exception is IOException ||
                                              exception is System.UnauthorizedAccessException ||
                                              exception is ArgumentException)
            {
                // Conversation continues; never surface a document path or filesystem detail.
                Debug.LogWarning("[Sytedex][Memory] Local archive unavailable: " + exception.GetType().Name);
            }
        }

        private void OnEncounterStaged(SocialEncounter enc)
        {
            var ev = new SocialEvent
            {
                speakerId = enc.speakerId,
                listenerId = enc.listenerId,
                dayPhase = enc.phase.ToString(),
                locationId = enc.location.ToString(),
                scenarioId = Scenarios?.Active != null ? Scenarios.Active.scenarioId : ""
            };
            ev.transferredPropositions.AddRange(enc.transferredPropositionIds);
            Telemetry.Log(ev);
        }

        private void OnEdgeChanged(string from, string to, string field,
            float oldValue, float newValue, string sourceId)
        {
            // Each relationship change becomes an AgentStateEvent whose field names the edge and
            // its target; for example, trust toward b gives relationship.trust->b, with values
            // formatted to three decimals such as 0.500.
            Telemetry.Log(new AgentStateEvent
            {
                agentId = from,
                field = "relationship." + field + "->" + to,
                oldValue = oldValue.ToString("F3"),
                newValue = newValue.ToString("F3"),
                sourceId = sourceId,
                scenarioId = Scenarios?.Active != null ? Scenarios.Active.scenarioId : ""
            });
        }

        /// <summary>
        /// Returns null, meaning offline, when SYTEDEX_DIALOGUE_MODE is offline, when reading or
        /// parsing fails, or when LlmEndpointPolicy rejects the final endpoint.
        /// </summary>
        private static LLMConfig LoadLocalLlmConfig()
        {
            if (string.Equals(Environment.GetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE"), "offline", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                string path = Path.Combine(Application.persistentDataPath, "sytedex.local.json");
                LLMConfig config = File.Exists(path)
                    ? JsonUtility.FromJson<LLMConfig>(File.ReadAllText(path)) : new LLMConfig();
                // A null parse result falls back to defaults.
                if (config == null) config = new LLMConfig();
                string endpoint = Environment.GetEnvironmentVariable("SYTEDEX_LLM_ENDPOINT");
                string model = Environment.GetEnvironmentVariable("SYTEDEX_LLM_MODEL");
                // SYTEDEX_LLM_API_KEY is preferred over OPENAI_API_KEY; the key from the file is
                // always overwritten by these.
                config.apiKey = Environment.GetEnvironmentVariable("SYTEDEX_LLM_API_KEY");
                if (string.IsNullOrWhiteSpace(config.apiKey)) config.apiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
                if (!string.IsNullOrWhiteSpace(endpoint)) config.endpoint = endpoint;
                if (!string.IsNullOrWhiteSpace(model)) config.model = model;
                // With no endpoint configured, a key that looks like an OpenAI key selects the
                // hosted Responses API; in every other such case a local Ollama chat endpoint on
                // loopback is used.
                if (string.IsNullOrWhiteSpace(config.endpoint) && LooksLikeOpenAiKey(config.apiKey))
                {
                    config.endpoint = "https://api.openai.com/v1/responses";
                    config.apiStyle = "openai-responses";
                    config.providerId = "openai-responses";
                    if (string.IsNullOrWhiteSpace(config.model)) config.model = "gpt-5.6";
                }
                else if (string.IsNullOrWhiteSpace(config.endpoint))
                {
                    config.endpoint = "http://127.0.0.1:11434/api/chat";
                    config.apiStyle = "ollama-chat";
                    config.providerId = "ollama-local";
                    // The local endpoint clears the key and raises the timeout to at least 30
                    // seconds.
                    config.apiKey = string.Empty;
                    config.timeoutSeconds = Math.Max(config.timeoutSeconds, 30);
                    if (string.IsNullOrWhiteSpace(config.model)) config.model = "hermes-caltetec:latest";
                }
                // The key is resolved again for the chosen endpoint from the two environment
                // variables, replacing the values set above.
                config.apiKey = LlmEndpointPolicy.ResolveApiKey(config.endpoint,
                    Environment.GetEnvironmentVariable("SYTEDEX_LLM_API_KEY"),
                    Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
                return LlmEndpointPolicy.IsAllowed(config.endpoint) ? config : null;
            }
            catch (Exception e) { Debug.LogWarning("LLM config unreadable | running offline. " + e.GetType().Name); return null; }
        }

        /// <summary>
        /// True only for values of at least 32 characters that begin with sk-, checked ordinally; a
        /// 20-character sk- value fails.
        /// </summary>
        private static bool LooksLikeOpenAiKey(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length >= 32 && value.StartsWith("sk-", StringComparison.Ordinal);
    }
}
