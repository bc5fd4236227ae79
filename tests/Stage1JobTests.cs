using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Sytedex.Tests
{
    // Stage 1 jobs as the player runs them: the game's own QA playtest and checkpoint round-trip
    // (jobs 7-17, 29, 30, 36, 37, 47), and a person at the keyboard from the episode menu to the
    // pre-commitment card, a design idea, the first autosave, a restart and a continue from the menu
    // in a second run (jobs 1, 7, 16, 18, 29, 30).
    public class Stage1JobTests
    {
        [Fact]
        public void QaPlaytestWritesItsEvidenceAndTheCheckpointReadRestoresIt()
        {
            int code = PlayerProcess.Run("CoolRankOperationsVR", "", out string output, out string dataDir,
                "-sytedex-playtest", "-sytedex-checkpoint-write", "-sytedex-visual-qa", "-sytedex-locale-audit");

            Assert.True(code == 0, output);
            string captures = Path.Combine(dataDir, "PlaytestCaptures");
            // Each capture passed the game's blank-frame check and left one manifest line.
            int pngs = Directory.GetFiles(captures, "*.png").Length;
            Assert.True(pngs >= 30, pngs + " captures");
            Assert.Equal(pngs, File.ReadAllLines(Path.Combine(captures, "visual-qa-learning.jsonl")).Length);
            var complete = JObject.Parse(File.ReadAllText(Path.Combine(captures, "playtest-complete.json")));
            Assert.Equal("Debrief", (string)complete["phase"]);
            Assert.True((bool)complete["verifiedPerspective"] && (bool)complete["redressComplete"] && (bool)complete["reflectionSaved"]);
            var trace = JArray.Parse(File.ReadAllText(Path.Combine(captures, "reasoning-trace.json")));
            Assert.Contains(trace, entry => (string)entry["action"] == "pre-commitment");
            Assert.Contains(trace, entry => (string)entry["action"] == "briefing-acknowledged");
            // The locale audit: three passes per capture, and the missing-text diagnostics at quit.
            Assert.Equal(3 * pngs, Directory.GetFiles(Path.Combine(captures, "language-audit"), "*.json").Length);
            Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "LocaleDiagnostics"), "*.json"));
            Assert.True(File.Exists(Path.Combine(dataDir, "DiagnosticSaves", "scenario.cool-rank.01.investigation.json")));

            // The read restores the mid-investigation checkpoint in the same data folder (the later
            // --data-dir wins), verifies it and quits 0 only on a pass.
            code = PlayerProcess.Run("CoolRankOperationsVR", "", out output, out _,
                "--data-dir", dataDir, "-sytedex-checkpoint-read", "-sytedex-checkpoint-investigation");

            Assert.True(code == 0, output);
            var report = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "checkpoint-restore-report.json")));
            Assert.True((bool)report["passed"]);
            Assert.Equal("Investigation", (string)report["phase"]);
            Assert.True(File.Exists(Path.Combine(dataDir, "checkpoint-restored.png")));
        }

        [Fact]
        public void PersonCommitsFindsAnIdeaAutosavesAndRestarts()
        {
            // Menu: COOL-RANK, then start; walk to the accountability card, E, then along the rooms
            // to the Case Archive's idea, E; 31 s after the card, Esc and RESTART.
            const string input = "wait 30\nclick 504 379\nwait 5\nclick 1281 904\nwait 60\n"
                + "hold w 60\nwait 10\nprint\nkey e\nwait 30\nprint\n"
                + "wait 60\nhold w 12\nhold a 506\nkey e\nwait 10\nprint\nwait 1300\n"
                + "key escape\nwait 5\nclick 260 263\nwait 8\nprint\nwait 120\nprint\n";

            int code = PlayerProcess.Run("CoolRankOperationsVR", input, out string output, out string dataDir);

            Assert.True(code == 0, output);
            Assert.Contains("[ E ]   PRIORITIZE  ACCOUNTABILITY", output);
            Assert.Contains("BRIEFING  /  STEP 01 OF 06", output);
            Assert.Contains("IDEA FOUND  1/4  //  UNCERTAINTY IDEA", output);
            var save = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "Saves", "scenario.cool-rank.01.json")));
            Assert.Equal("AdvanceScenarioPhaseCommand", (string)save["commands"].Single()["kind"]);
            // The restart card, then the reloaded incident back at pre-commitment.
            int restart = output.IndexOf("RESTARTING INCIDENT");
            Assert.True(restart > 0, output);
            Assert.Contains("Go to Phase 01 / Pre-Commitment", output.Substring(restart));

            // A second run in the same data folder: COOL-RANK, then Continue resumes the saved
            // briefing, not a new pre-commitment.
            code = PlayerProcess.Run("CoolRankOperationsVR", "wait 30\nclick 504 379\nwait 5\nclick 504 653\nwait 120\nprint\n", dataDir, out output);

            Assert.True(code == 0, output);
            Assert.Contains("NEXT  //  Complete both briefing requirements before making your initial judgment.", output);

            // The same Continue from the episode menu that Stage 2's scene opens with.
            code = PlayerProcess.Run("Stage02AppealQueue", "wait 30\nclick 504 379\nwait 5\nclick 504 653\nwait 120\nprint\n", dataDir, out output);

            Assert.True(code == 0, output);
            Assert.Contains("[Sytedex][Checkpoint] RESTORED phase=Briefing", output);
        }
    }
}
