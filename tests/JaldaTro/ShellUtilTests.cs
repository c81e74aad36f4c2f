using System;
using System.IO;
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// The commands that install scripts and the service verbs run, and the check that makes an installed file
    /// executable on Linux.
    /// </summary>
    public class ShellUtilTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("shellutiltests-").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ShellCommand_KeepsOutputWrittenJustBeforeExit()
        {
            // the readers lag behind the exit by chance, so a few runs
            for (int i = 0; i < 5; i++)
            {
                Assert.True(Shell.executeShellCommand("sh", "-c \"seq 1 2000; echo err >&2; echo last\"", out string output, out int exitcode));
                Assert.Equal(0, exitcode);
                Assert.Contains("2000" + Environment.NewLine, output);
                Assert.Contains("err" + Environment.NewLine, output);
                Assert.Contains("last" + Environment.NewLine, output);
            }
        }

        [Theory]
        [InlineData("#!/bin/sh\necho hello\n")]
        [InlineData("MZ\x90\0\x03\0\0\0")]
        public void FileWithoutExtension_IsExecutableByItsHeader(string content)
        {
            string file = Path.Combine(dir, "run");
            File.WriteAllText(file, content, System.Text.Encoding.Latin1);
            Assert.True(Util.isExecutableBinary(file));
        }
    }
}
