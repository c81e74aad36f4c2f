using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Test helper: runs the built brivetor.dll as a child process, as a user runs it.
    /// </summary>
    public static class Brivetor
    {
        /// <summary>
        /// The program as its own build left it (this folder lacks the NuGet assemblies that the server stand-in's
        /// ASP.NET Core framework replaces).
        /// </summary>
        public static string Dll([CallerFilePath] string source = null)
        {
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "002_TalvavanBRIVETOR", "bin", configuration, "net10.0", "brivetor.dll"));
        }

        /// <summary>
        /// The exit code and the output (stdout, then stderr). A serverUrl is given to the child alone as
        /// OBVIRO_SERVER_URL.
        /// </summary>
        public static (int code, string output) Run(string serverUrl, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Dll() }.Concat(args))
                start.ArgumentList.Add(arg);
            if (serverUrl != null)
                start.Environment["OBVIRO_SERVER_URL"] = serverUrl;
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
