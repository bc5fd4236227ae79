using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Sytedex.Tests
{
    public class PlayerTests
    {
        private static (int code, string output) RunPlayer(string input, params string[] args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sytedex-player-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Sytedex.Player.Program).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.ArgumentList.Add("--data-dir");
            start.ArgumentList.Add(dir);
            start.Environment["SYTEDEX_DIALOGUE_MODE"] = "offline";
            using var process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), "player did not exit");
            error.Wait();
            return (process.ExitCode, output);
        }

        [Fact]
        public void PlayerShowsTheEpisodeMenuStartsStage2ByClicksAndExitsWithTheGamesCode()
        {
            // The clicks hit "01 / COOL-RANK", "02 / Appeal queue" and the start button where the
            // menu draws them on a 1920x1080 screen.
            var (code, output) = RunPlayer("click 504 379\nprint\nclick 504 450\nclick 1281 904\nwait 5\nprint\n", "CoolRankOperationsVR");
            Assert.Equal(0, code);
            Assert.Contains("| SYTEDEX VR  /  EPISODES", output);
            Assert.Contains("| Start episode 1", output);
            Assert.Contains("| Begin the review shift", output);

            // A diagnostic resume with no checkpoint makes the game quit with 2.
            (code, _) = RunPlayer("", "CoolRankOperationsVR", "-sytedex-checkpoint-read");
            Assert.Equal(2, code);
        }
    }
}
