using Xunit;

namespace Innovation.Tests
{
    public class HostTests
    {
        [Fact]
        public void Host_starts_runs_frames_prints_the_scene_and_quits()
        {
            int rc = HostRun.Run("frames 3\ntree\nquit\n", out string output, "--data", HostRun.NewDataDir());

            Assert.Equal(0, rc);
            Assert.Contains("host ready", output);
            Assert.Contains("\nframe 3, time 0.05\n", output);
            Assert.Contains("> tree\n", output);
            Assert.EndsWith("host quit\n", output);
        }
    }
}
