/*
 * Drives the game two ways and checks what it leaves behind. Some tests run the built player as a
 * separate process, feeding it script lines (wait, click, key, hold, print) and reading its exit
 * code, printed screen text and data folder files. The rest host the scene in this process through
 * EngineHost, with a SceneBuilder that creates the simulation host, then send lines through
 * Play.Line. EpisodeSelectionMenu.HasLaunch, EngineHost.SceneBuilder and the language are static,
 * so each in-process test puts them back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Sytedex.Agents;
using Sytedex.AISystems;
using Sytedex.App;
using Sytedex.Scenario;
using Sytedex.Social;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR.OpenXR.Features.MetaQuestSupport;
using Xunit;

namespace Sytedex.Tests
{
    // The shell jobs: the episode menu, the language switch, the research flags and telemetry, the
    // web bridge and the authoring assets, as the player and the scene start them.
    public class ShellJobTests
    {
        // Screen points of the episode menu's controls at the player's 1920x1080 (its 1600x900
        // canvas scaled by 1.2).
        const string LanguageIcon = "click 1645 133\n", Episode1 = "click 504 379\n", FreePlay = "click 1461 432\n",
            Challenge = "click 1522 555\n", Coral = "click 300 785\n", Start = "click 1281 904\n";

        /// <summary>
        /// Flattens every line of every .jsonl file under TelemetryOutput into one array, one JSON
        /// object per line; Directory.GetFiles throws if the run never created that folder.
        /// </summary>
        static JObject[] Events(string dataDir) =>
            Directory.GetFiles(Path.Combine(dataDir, "TelemetryOutput"), "*.jsonl")
                .SelectMany(File.ReadAllLines).Select(JObject.Parse).ToArray();

        [Fact]
        public void MenuLanguageIconTurnsTheScreenKoreanAndStartCarriesTheChosenOptions()
        {
            // The language icon is clicked first, so the menu is already redrawn in Korean when
            // the mid-script print dumps the screen; Start comes after that print.
            int code = PlayerProcess.Run("CoolRankOperationsVR",
                "wait 5\n" + LanguageIcon + FreePlay + Challenge + Coral + "wait 2\nprint\n" + Start + "wait 30\nprint\n",
                out string output, out string dataDir);

            Assert.Equal(0, code);
            // Both checks together show the heading was replaced by the Korean text, not shown
            // beside the English one.
            Assert.Contains("SYTEDEX VR  /  에피소드", output);
            Assert.DoesNotContain("SYTEDEX VR  /  EPISODES", output);
            // The choice persists in the data folder's PlayerPrefs.json under the sytedex.locale
            // key.
            Assert.Equal("ko", (string)JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "PlayerPrefs.json")))["sytedex.locale"]);
            var events = Events(dataDir);
            Assert.Contains(events, e => (string)e["action"] == "locale-changed" && (string)e["content"] == "ko");
            // Single also fails if Start produced two episode-started events.
            var started = events.Single(e => (string)e["action"] == "episode-started");
            // FreeInvestigation and Challenge come from the FreePlay and Challenge clicks; the
            // locale is the one picked before Start.
            Assert.Equal(("FreeInvestigation", "Challenge", "ko"), ((string)started["ecd"]["mode"], (string)started["ecd"]["difficulty"], (string)started["ecd"]["locale"]));
        }

        [Fact]
        public void PlayStage1LoadsTheCampusSessionAndClosesTheMenu()
        {
            // Then Tab opens the mission HUD over the campus (job 17).
            int code = PlayerProcess.Run("CoolRankOperationsVR", "wait 5\n" + Episode1 + Start + "wait 90\nprint\nkey Tab\nwait 5\nprint\n", out string output, out _);

            // Output holds every print, so the absence of EPISODES means the menu was on screen at
            // neither print after Start.
            Assert.Equal(0, code);
            Assert.Contains("NEXT  //  Go to Phase 01 / Pre-Commitment", output);
            Assert.Contains("| MISSION 01  /  COOL-RANK", output);
            Assert.Contains("| TAB  CLOSE", output);
            Assert.DoesNotContain("EPISODES", output);
        }

        // The manual diagnostic session jumps to the Appeal Queue's scene with the menu open, and
        // what it logs is marked diagnostic (job 44).
        [Fact]
        public void Stage2ManualFlagOpensTheAppealQueueSceneAndLogsDiagnosticData()
        {
            // No episode click: the flag opens the Appeal Queue scene, and the script only waits
            // and presses Start.
            int code = PlayerProcess.Run("CoolRankOperationsVR", "wait 60\n" + Start + "wait 30\nprint\n", out string output, out string dataDir, "-sytedex-stage2-manual");

            Assert.Equal(0, code);
            Assert.Contains("[Sytedex][Signage] mounted=25", output);
            Assert.Contains("| Begin the review shift", output);
            // Single also checks that exactly one start event was logged in this run.
            Assert.Equal("diagnostic", (string)Events(dataDir).Single(e => (string)e["action"] == "episode-started")["ecd"]["origin"]);
        }

        // Any -sytedex- flag keeps the menu shut; the language, scaffold and roaming seed come from
        // the flags, and the run leaves its telemetry and NPC memory archive.
        [Fact]
        public void ResearchFlagsStartStage1InKoreanWithTheChosenConditionAndWriteTheRunFiles()
        {
            // The script only waits and prints, because with these flags the menu never opens. The
            // seed uses the name=value form; the language takes its value as the next argument.
            int code = PlayerProcess.Run("CoolRankOperationsVR", "wait 900\nprint\n", out string output, out string dataDir,
                "-sytedex-language", "ko", "-sytedex-scaffold-open", "-sytedex-roaming-seed=42");

            Assert.Equal(0, code);
            Assert.DoesNotContain("SYTEDEX VR", output);
            Assert.Contains("다음  //  01단계", output);
            Assert.Contains("Roaming seed=42.", output);
            string[] files = Directory.GetFiles(Path.Combine(dataDir, "TelemetryOutput")).Select(Path.GetFileName).ToArray();
            // The name must be exactly P000, a dash, eight digits, a dash, six digits and .jsonl.
            Assert.Contains(files, f => System.Text.RegularExpressions.Regex.IsMatch(f, @"^P000-\d{8}-\d{6}\.jsonl$"));
            Assert.Contains(files, f => f.EndsWith(".social-memory.json", StringComparison.Ordinal));
            var scaffold = Events(dataDir).Single(e => (string)e["action"] == "scaffold-initialized");
            // Open is the state the -sytedex-scaffold-open flag selects.
            Assert.Equal("Open", (string)scaffold["outcomeEcdState"]["scaffolding"]);
        }

        // In-process: the scene as the player's host holds the simulation root.
        static SytedexBootstrap LoadScene(string root, Action<GameObject> configure = null)
        {
            // Set inside the builder, so it stays null if the scene load never calls the builder.
            SytedexBootstrap bootstrap = null;
            EngineHost.Initialize(root);
            // Each load of a scene calls this with the scene name; returning true lets the load go
            // on with what the lambda built.
            EngineHost.SceneBuilder = name =>
            {
                var host = new GameObject("Sytedex Simulation");
                // The host starts inactive, so Unity defers Awake on the added components until
                // SetActive(true). This lets configure set private fields before the bootstrap
                // reads them.
                host.SetActive(false);
                bootstrap = host.AddComponent<SytedexBootstrap>();
                configure?.Invoke(host);
                host.SetActive(true);
                return true;
            };
            // Authored lines only: the bootstrap reads the mode once, in Awake.
            string mode = Environment.GetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE");
            // Restored in finally even if LoadScene throws; a variable that was unset is removed
            // again, because its saved value is null.
            Environment.SetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE", "offline");
            try { EngineHost.LoadScene("CoolRankOperationsVR"); }
            finally { Environment.SetEnvironmentVariable("SYTEDEX_DIALOGUE_MODE", mode); }
            // Three frames let the new objects run their start-up and first updates before the
            // test inspects them.
            for (int i = 0; i < 3; i++) EngineHost.RunFrame();
            return bootstrap;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter during act and restores it even if act throws.
        /// Returns everything act printed.
        /// </summary>
        static string Captured(Action act)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { act(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        [Fact]
        public void WebBridgeAnswersItsFourCallsThroughSendMessage()
        {
            string root = Path.Combine(Path.GetTempPath(), "sytedex-bridge-" + Guid.NewGuid().ToString("N"));
            // Set as after START in the menu, so the menu does not open over the session; reset in
            // finally.
            EpisodeSelectionMenu.HasLaunch = true;
            try
            {
                // The bridge test also needs the controller on the host, so configure adds it
                // before activation.
                var bootstrap = LoadScene(root, host => host.AddComponent<CoolRankVerticalSliceController>());
                // The bridge object is not built by the builder; it appears only if the scene load
                // installs it.
                var bridge = GameObject.Find("SytedexWebBridge");
                Assert.NotNull(bridge);

                // The page's SendMessage calls, as the player's send lines hand them on.
                string status = Captured(() => Play.Line("send SytedexWebBridge ReadStatus"));
                // Takes the text after the 7-character "STATUS:" marker, up to the first newline,
                // and parses it as one JSON object.
                var json = JObject.Parse(status.Substring(status.IndexOf("STATUS:", StringComparison.Ordinal) + 7).Split('\n')[0]);
                // The events count must match the session's count at this moment, before
                // SetLanguage adds its own event.
                Assert.Equal(("en", 1, bootstrap.Telemetry.SessionEvents.Count), ((string)json["language"], (int)json["mode"], (int)json["events"]));

                // SytedexLanguage.Code is global, which is why the finally block sets it back to
                // en.
                Captured(() => Play.Line("send SytedexWebBridge SetLanguage ko"));
                Assert.Equal("ko", SytedexLanguage.Code);

                string export = Captured(() => Play.Line("send SytedexWebBridge ExportSession"));
                // After the 8-character "SESSION:" marker, each non-empty line is one exported
                // event. The export must come after SetLanguage so that its locale-changed event
                // is among them.
                var lines = export.Substring(export.IndexOf("SESSION:", StringComparison.Ordinal) + 8).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(bootstrap.Telemetry.SessionEvents.Count, lines.Length);
                Assert.Contains(lines, l => (string)JObject.Parse(l)["action"] == "locale-changed");

                // Unlocking first means the Locked check can only pass if FocusGameplay locked the
                // cursor.
                Cursor.lockState = CursorLockMode.None;
                Play.Line("send SytedexWebBridge FocusGameplay");
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                SytedexLanguage.Set("en");
                EpisodeSelectionMenu.HasLaunch = false;
                EngineHost.SceneBuilder = null;
            }
        }

        [Fact]
        public void EachSceneLoadInstallsTheMenuAndDressingOnceAndTheHostsOnlyOnce()
        {
            string root = Path.Combine(Path.GetTempPath(), "sytedex-install-" + Guid.NewGuid().ToString("N"));
            try
            {
                LoadScene(root);
                // The second builder creates nothing, so any host present after the reload
                // survived it or was installed by the load itself.
                EngineHost.SceneBuilder = name => true;
                SceneManager.LoadScene("CoolRankOperationsVR");
                for (int i = 0; i < 3; i++) EngineHost.RunFrame();

                // FindObjectsByType skips inactive objects by default, so this counts only active
                // GameObjects with that exact name.
                int Count(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);
                // After two loads each name occurs once. The first load's menu and dressing don't
                // survive beside the second's, and the language and bridge hosts are not added
                // again.
                Assert.Equal((1, 1, 1, 1), (Count("Episode Selection"), Count("Campus Garden Dressing"), Count("Sytedex Language"), Count("SytedexWebBridge")));
            }
            finally { EngineHost.SceneBuilder = null; }
        }

        // The 7 Create-menu asset types, made as the editor makes them and wired as the inspector
        // wires them, feed the bootstrap's registries and scenario. The Meta Quest feature is an
        // editor/Android build entry with nothing to run here.
        [Fact]
        public void AuthoredAssetsFeedTheBootstrapAndScenario()
        {
            // The profile supplies the agent id and one initial proposition that the bootstrap
            // must turn into a belief.
            var profile = ScriptableObject.CreateInstance<AgentProfile>();
            profile.agentId = "resident-lee";
            profile.initialKnowledge.Add("prop.shelter-move");
            profile.schedule = ScriptableObject.CreateInstance<AgentSchedule>();
            var rule = ScriptableObject.CreateInstance<PropagationRule>();
            var scenario = ScriptableObject.CreateInstance<ScenarioDefinition>();
            scenario.scenarioId = "scenario.authored";
            scenario.phases.Add(new ScenarioPhaseDef { phaseId = "briefing" });
            // The AI-ethics assets and the Meta Quest feature feed nothing at run time; they must
            // still be creatable as assets.
            Assert.All(new ScriptableObject[] { ScriptableObject.CreateInstance<AISystemDefinition>(), ScriptableObject.CreateInstance<AppealPolicyDefinition>(),
                ScriptableObject.CreateInstance<OversightPolicyDefinition>(), ScriptableObject.CreateInstance<MetaQuestFeature>() }, Assert.NotNull);

            // A fresh temp root per run keeps this test's data folder apart from the others'.
            string root = Path.Combine(Path.GetTempPath(), "sytedex-assets-" + Guid.NewGuid().ToString("N"));
            EpisodeSelectionMenu.HasLaunch = true;
            try
            {
                // The host is still inactive when configure runs, so these private fields are set
                // before the bootstrap's Awake reads them.
                var bootstrap = LoadScene(root, host =>
                {
                    // GetField returns null if the field is renamed, and SetValue then throws,
                    // which fails the test.
                    void Set(string field, object value) =>
                        typeof(SytedexBootstrap).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.GetComponent<SytedexBootstrap>(), value);
                    Set("agentProfiles", new System.Collections.Generic.List<AgentProfile> { profile });
                    Set("propagationRules", new System.Collections.Generic.List<PropagationRule> { rule });
                    Set("initialScenario", scenario);
                });
                // The belief comes from the profile's initialKnowledge entry, read through the
                // agentProfiles field set above.
                Assert.True(bootstrap.Beliefs.Knows("resident-lee", "prop.shelter-move"));
                // The active scenario is the one placed in initialScenario, not a default.
                Assert.Equal("scenario.authored", bootstrap.Scenarios.Active.scenarioId);
                Assert.NotNull(bootstrap.Commands);
            }
            finally
            {
                // Put back so later tests get the menu and the normal scene builder.
                EpisodeSelectionMenu.HasLaunch = false;
                EngineHost.SceneBuilder = null;
            }
        }
    }
}
