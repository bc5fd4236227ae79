using Xunit;

namespace Sytedex.Tests
{
    public class StartTests
    {
        [Fact]
        public void CampusStartsOnTheEpisodeMenuAndClosesWithTheGamesExitCode()
        {
            int code = PlayerProcess.Run("CoolRankOperationsVR", "wait 5\nprint\n", out string output, out _);

            Assert.Equal(0, code);
            Assert.Contains("SYTEDEX VR  /  EPISODES", output);
            Assert.Contains("01 / COOL-RANK", output);
        }
    }
}
