using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sytedex.App;
using Sytedex.Scenario;
using UnityEngine;
using Xunit;
using static Sytedex.Tests.Play;
using Xunit.Abstractions;

namespace Sytedex.Tests
{
    // Stage 2 as a person plays it: the player's campus scene on the engine stand-in, and only the
    // player's input lines: keys, mouse moves, clicks on the text the screen shows, the mouse wheel
    // and typed text.
    public sealed class Stage2JobTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sytedex-stage2-" + Guid.NewGuid().ToString("N"));
        private readonly ITestOutputHelper _log;
        private float _mouseX = 960f;

        public Stage2JobTests(ITestOutputHelper log)
        {
            _log = log;
            // The player's scene contents (player/CampusScene.cs), loaded from the built player.
            var scene = Assembly.LoadFrom(PlayerProcess.PlayerDll()).GetType("Sytedex.Player.CampusScene");
            EngineHost.Initialize(_root);
            EngineHost.SceneBuilder = name => (bool)scene.GetMethod("Build").Invoke(null, new object[] { name });
            EngineHost.ResourceProvider = (path, type) => (UnityEngine.Object)scene.GetMethod("Resource").Invoke(null, new object[] { path, type });
        }

        public void Dispose()
        {
            EngineHost.SceneBuilder = null;
            EngineHost.ResourceProvider = null;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void ShiftStartedFromTheMenuIsPlayedByHandToCompletionSavedAndContinued()
        {
            EngineHost.LoadScene("CoolRankOperationsVR");
            Frames(5);
            Click("02 / Appeal queue");
            Click("Start episode 2");
            Frames(60);
            Assert.Equal("Stage02AppealQueue", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.True(Shows("Begin the review shift"));
            var controller = UnityEngine.Object.FindFirstObjectByType<AppealQueueController>();
            var game = controller.Game;

            Line("key Tab");
            Click("Begin shift");
            Assert.Equal(AppealPhase.ProblemFrame, game.Phase);
            Write("Who may be excluded, what context is missing, and which two values are in tension? Your own explanation is required.",
                "Shelter moves leave gaps; speed and fairness pull apart.");
            Click("Save & explore");
            Assert.Equal(AppealPhase.Investigation, game.Phase);
            Line("key Tab");
            // Guidance keys: H hint, M map, Q quick mission; none of them moves the shift on.
            int journal = game.Journal.Count;
            Line("key H");
            Assert.True(Shows("Press E at a lit terminal in the south wing. Press Q when enough records are in."));
            Line("key M");
            Click("Track destination", closesCasebook: true);
            Frames(30);
            Assert.True(Shows("PINNED ROUTE"));
            Line("key Q");
            Assert.True(Shows("KEEP EXPLORING"));
            Line("key Q");
            Assert.Equal(journal, game.Journal.Count);
            for (int i = 0; i < game.RequiredEvidence; i++) WalkAndPressE("appeal-record-" + i);
            Assert.Equal(game.RequiredEvidence, game.Evidence.Count);
            // A click goes through to a terminal under the pointer, so turn away from it first.
            TurnAround();
            Line("key Tab");
            // The MISSION tab is the first icon of the casebook's tab row.
            ClickCanvas(106, 241);
            Click("Meet people");
            Assert.Equal(AppealPhase.Perspectives, game.Phase);
            Line("key Tab");
            Meet(controller, AppealQueueContent.AgentIds[0]);
            Assert.True(controller.InConversation);
            // Another person's concern is refused; the journal does not move.
            journal = game.Journal.Count;
            Click(AppealQueueContent.Summaries[1]);
            Assert.True(controller.InConversation);
            Assert.Equal(journal, game.Journal.Count);
            Click(AppealQueueContent.Summaries[0]);
            Assert.False(controller.InConversation);
            for (int agent = 1; agent < game.RequiredPerspectives; agent++)
            {
                Meet(controller, AppealQueueContent.AgentIds[agent]);
                Click(AppealQueueContent.Summaries[agent]);
            }
            Assert.Equal(game.RequiredPerspectives, game.Perspectives.Count);
            // The casebook work is done at the review lab's bench in the south wing, away from the
            // people on their rounds.
            WalkAndPressE("appeal-workbench-1", press: false);
            TurnAround();
            Line("key Tab");
            Click("Compare cases");
            Assert.Equal(AppealPhase.Workbench, game.Phase);
            // A route for each of the three cases, left to right: 2 + 1 + 2 of the 5 units.
            Click("REVIEW / 2", 0);
            Click("AUTO / 1", 1);
            Click("REVIEW / 2", 2);
            Assert.Equal(5, game.UsedCapacity);
            // The wheel over the casebook brings the fields below its fold into view.
            Line(ScrollDown + "10");
            Write("Why this plan? Name your evidence and remaining risk.", "Lee's gaps are shelter moves; Morgan's flag is unproven.");
            Line(ScrollDown + "10");
            Click("Commit plan");
            Assert.Equal(AppealPhase.Consequence, game.Phase);
            Line(ScrollDown + "30");
            Write("Keep or change your plan? Explain why.", "Morgan is two residents, so I keep review for Morgan.");
            Line(ScrollDown + "10");
            Click("Save revision");
            Assert.Equal(AppealPhase.Redress, game.Phase);
            Click("OMBUDS REVIEW TEAM");
            Click("ONLINE FORM ONLY");
            Click("24 HOURS");
            // Lee has no stable address: the online-only route fails the access test.
            Click("Test access");
            Assert.False(game.AppealTested);
            Click("WEB + PHONE + IN-PERSON");
            Click("Test access");
            Assert.True(game.AppealTested);
            Click("Reflect");
            Assert.Equal(AppealPhase.Debrief, game.Phase);
            Write("Which evidence changed your view? What uncertainty remains? Name one situation where this approach may not transfer.",
                "The caseworker note changed my view; shared addresses may still hide duplicates.");
            Line(ScrollDown + "10");
            Click("Complete shift");
            Assert.True(game.Complete);
            Assert.True(Shows("CHOOSE ANOTHER EPISODE"));
            Line("key Tab");
            Assert.True(Shows("EPISODE COMPLETE"));
            Line("key Tab");
            Assert.True(File.Exists(Path.Combine(_root, "Saves", "appeal-queue-v2.json")));

            // CHOOSE ANOTHER EPISODE, then the menu's Continue restores the saved shift.
            var commands = game.Journal.Select(c => c.action + c.index + c.text).ToArray();
            Click("Episodes", closesCasebook: true);
            Click("Continue");
            Frames(120);
            Assert.NotSame(game, controller.Game);
            Assert.True(controller.Game.Complete);
            Assert.Equal(commands, controller.Game.Journal.Select(c => c.action + c.index + c.text).ToArray());

            // Signal Sort from the quick mission drawer.
            Line("key Q");
            Click("Arcade");
            Click("START ROUND");
            // Send each packet to the desk its card names, until the round ends.
            string[] desks = { "RECORDS", "CONTEXT", "APPEALS" };
            for (int frame = 0; frame < 3000 && !Shows("PLAY AGAIN"); frame += 10)
            {
                var card = EngineHost.ScreenText().FirstOrDefault(t => desks.Contains(t.text) && t.rect.y > 400f && t.rect.y < 740f);
                if (card.text != null) Click(card.text);
                Line("wait 8");
            }
            Assert.True(PlayerPrefs.GetInt("sytedex.arcade.Standard", 0) > 1000);
            Assert.Equal(commands.Length, controller.Game.Journal.Count);
            Assert.Equal(5, controller.Game.UsedCapacity);
        }

        // The mouse over the middle of the casebook's scroll view, then the wheel: "scroll X Y LINES".
        private const string ScrollDown = "scroll 960 620 ";

        // A point on the game's 1600x900 IMGUI canvas, as the screen shows it.
        private static void ClickCanvas(float x, float y)
        {
            float scale = EngineHost.ScreenHeight / 900f;
            LineAt("click", new Vector2(x * scale, y * scale));
        }

        // A line that names a screen point, in whole pixels.
        private static void LineAt(string verb, Vector2 point) => Line($"{verb} {(int)point.x} {(int)point.y}");

        // People walk their rounds and may be talking to each other: a person who doesn't answer
        // E is followed and asked again.
        private void Meet(AppealQueueController controller, string id)
        {
            for (int tries = 0; tries < 6 && !controller.InConversation; tries++)
            {
                WalkAndPressE(id);
                Frames(30);
            }
        }

        // Turns toward the node with the mouse and walks to it in short holds of W until the game
        // offers it for E, as the on-screen marker shows; then presses E.
        private void WalkAndPressE(string id, bool press = true)
        {
            var desktop = UnityEngine.Object.FindFirstObjectByType<DesktopThirdPersonController>();
            var node = UnityEngine.Object.FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None).Single(n => n.InteractionId == id);
            var last = desktop.transform.position;
            for (int step = 0; step < 360 && desktop.CurrentInteractionId != id; step++)
            {
                var forward = desktop.GameplayCamera.transform.forward;
                var to = node.transform.position - desktop.transform.position;
                float turn = Vector3.SignedAngle(new Vector3(forward.x, 0f, forward.z), new Vector3(to.x, 0f, to.z), Vector3.up);
                _mouseX += Mathf.Clamp(turn, -30f, 30f) / 0.12f;
                LineAt("move", new Vector2(_mouseX, 540f));
                // Held up by something in the way: side-step for half a second while walking on.
                bool blocked = step % 3 == 2 && (desktop.transform.position - last).magnitude < 0.5f;
                if (step % 3 == 2) last = desktop.transform.position;
                Line(!blocked ? "hold W 10" : step % 6 == 2 ? "hold W+D 30" : "hold W+A 30");
            }
            _log.WriteLine(id + " reached: " + desktop.CurrentInteractionId + " at " + desktop.transform.position);
            if (press) Line("key E");
        }

        // Turns away and looks down at the floor, so the casebook's clicks don't reach a person or a
        // terminal behind it.
        private void TurnAround()
        {
            _mouseX += 180f / 0.12f;
            LineAt("move", new Vector2(_mouseX, 540f + 60f / 0.12f));
            Line("wait 1");
        }

        // Clicks into the text area under a prompt and types.
        private static void Write(string prompt, string text)
        {
            ClickAt(() =>
            {
                var label = EngineHost.ScreenText().Last(t => t.text == prompt).rect;
                return new Vector2(label.x + 200f, label.y + 110f * EngineHost.ScreenHeight / 900f);
            });
            Line("type " + text);
            Line("wait 1");
        }

        [Fact]
        public void AutomatedStage2RunsEndWithExitZeroAndTheirReports()
        {
            // Two chains side by side: the full playtest then the resume test in its data folder, and
            // the arcade and guidance tests.
            var story = System.Threading.Tasks.Task.Run(() =>
            {
                int playtest = PlayerProcess.Run("Stage02AppealQueue", null, out string output, out string dataDir, "-sytedex-stage2-playtest", "-sytedex-locale-audit");
                int resume = PlayerProcess.Run("Stage02AppealQueue", null, dataDir, out string resumed, "-sytedex-stage2-resume");
                return (playtest, resume, output + resumed, dataDir);
            });
            var arcade = PlayerProcess.Run("Stage02AppealQueue", null, out string arcadeOutput, out string arcadeDir, "-sytedex-stage2-arcade");
            var guidance = PlayerProcess.Run("Stage02AppealQueue", null, out string guidanceOutput, out string guidanceDir, "-sytedex-stage2-guidance");
            var (playtestCode, resumeCode, storyOutput, storyDir) = story.Result;

            Assert.True(playtestCode == 0 && resumeCode == 0, storyOutput);
            Assert.True(arcade == 0, arcadeOutput);
            Assert.True(guidance == 0, guidanceOutput);
            string Captures(string dir) => Directory.GetDirectories(Path.Combine(dir, "Stage2Captures")).Single();
            var report = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Captures(storyDir), "playtest.json")));
            Assert.True((bool)report["passed"] && (bool)report["complete"]);
            Assert.Equal(25, Directory.GetFiles(Captures(storyDir), "*.png").Length);
            // The menu audit takes one capture per quality level.
            Assert.Equal(6, Directory.GetFiles(Path.Combine(Captures(storyDir), "language-audit"), "Menu-Quality-*-en-0.json").Length);
            Assert.True(File.Exists(Path.Combine(storyDir, "DiagnosticSaves", "appeal-queue-v2.json")));
            Assert.True((bool)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Captures(storyDir), "resume.json")))["resumed"]);
            Assert.True((bool)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Captures(arcadeDir), "arcade.json")))["passed"]);
            Assert.True((bool)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Captures(guidanceDir), "guidance.json")))["passed"]);
            foreach (var dir in new[] { storyDir, arcadeDir, guidanceDir })
                try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static bool Shows(string text) => EngineHost.ScreenText().Any(t => t.text == text);

        // The nth of the places that show the text, top to bottom and left to right.
        private static void Click(string text, int nth = -1, bool closesCasebook = false) => ClickAt(() =>
        {
            var found = EngineHost.ScreenText().Where(t => t.text == text).OrderBy(t => t.rect.y).ThenBy(t => t.rect.x).ToList();
            return (nth < 0 ? found.Last() : found[nth]).rect.center;
        }, closesCasebook);

        // A click also reaches a person walking by behind the casebook (OnMouseDown), whose
        // conversation then takes the click or stays open; then LEAVE, Tab, and click again.
        private static void ClickAt(Func<Vector2> point, bool closesCasebook = false)
        {
            var controller = UnityEngine.Object.FindFirstObjectByType<AppealQueueController>();
            for (int attempt = 0; attempt < 5; attempt++)
            {
                bool casebook = controller != null && controller.NotebookVisible && !controller.InConversation;
                LineAt("click", point());
                Line("wait 1");
                if (!casebook || closesCasebook || (controller.NotebookVisible && !controller.InConversation)) return;
                if (controller.InConversation) Click("LEAVE");
                Frames(60);
                Line("key Tab");
            }
        }


    }
}
