using Xunit;

namespace GalnelorValneLix.Tests.RunCommand
{
    public class RunCommandTests
    {
        private static string Run(string args)
        {
            var process = TestPaths.StartMono(TestPaths.Output("RunCommand.exe"), args);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Replace("\r", "");
        }

        [Fact]
        public void RunsTheCommandWithItsArgumentsAndPrintsTheExitCode()
        {
            Assert.Equal("hello world\n0\n", Run("/bin/echo hello world"));
        }

        [Fact]
        public void PassesAnArgumentWithSpacesAsOneArgument()
        {
            Assert.Equal("a  b c\n0\n", Run("/bin/echo \"a  b\" c"));
        }

        [Fact]
        public void PrintsTheChildsNonZeroExitCode()
        {
            Assert.Equal("1\n", Run("/bin/false"));
        }
    }
}
