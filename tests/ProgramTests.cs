using Xunit;

namespace DraleTor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartRefusesNoIdAndNothingReachable()
        {
            int deadPort;
            using (var gone = new Loopback())
            {
                deadPort = gone.Port;
            }
            Assert.Equal(2, Program.Main(new string[0]));
            Assert.Equal(2, Program.Main(new[] { "S1" }));
            Assert.Equal(1, Program.Main(new[] { "S1", "--peer", "127.0.0.1:" + deadPort, "--relay", "127.0.0.1:" + deadPort }));
        }
    }
}
