using Xunit;

namespace Sytedex.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void PlayerShowsTheEpisodeMenuStartsStage2ByClicksAndExitsWithTheGamesCode()
        {
            // The clicks hit "01 / COOL-RANK", "02 / Appeal queue" and the start button where the
            // menu draws them on a 1920x1080 screen.
            int code = PlayerProcess.Run("CoolRankOperationsVR", "click 504 379\nprint\nclick 504 450\nclick 1281 904\nwait 5\nprint\n", out string output, out _);
            Assert.Equal(0, code);
            Assert.Contains("| SYTEDEX VR  /  EPISODES", output);
            Assert.Contains("| Start episode 1", output);
            Assert.Contains("| Begin the review shift", output);

            // A diagnostic resume with no checkpoint makes the game quit with 2.
            code = PlayerProcess.Run("CoolRankOperationsVR", "", out _, out _, "-sytedex-checkpoint-read");
            Assert.Equal(2, code);
        }
    }
}
