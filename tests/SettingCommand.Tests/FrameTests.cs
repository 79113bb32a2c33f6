using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SettingCommand.Tests
{
    public class FrameTests
    {
        [Fact]
        public void EulaGateRefusesUntilAgreedAndAsksUntilYOrN()
        {
            using var sandbox = new Sandbox(agreeEula: false);
            var refused = sandbox.Run("listactivefunc", "--ip", "127.0.0.11");
            Assert.Equal(2, refused.ExitCode);
            Assert.Contains("EULA", refused.Output);

            var declined = sandbox.RunWithInput("x\nN\n", "eula");
            Assert.Equal(2, Regex.Matches(declined.Output, "Y/N").Count);
            Assert.Equal(2, sandbox.Run("listactivefunc", "--ip", "127.0.0.11").ExitCode);

            sandbox.RunWithInput("y\n", "eula");
            Assert.Equal(0, sandbox.Run("license").ExitCode);
            Assert.NotEqual(2, sandbox.Run("listactivefunc", "--ip", "127.0.0.11").ExitCode);
        }
    }
}
