using System;
using System.Collections.Generic;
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
        static readonly string Root = RootOf();

        static string RootOf([CallerFilePath] string source = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));
        }

        /// <summary>
        /// The stand-ins' folder (stubs/).
        /// </summary>
        public static readonly string Stubs = Path.Combine(Root, "stubs");

        /// <summary>
        /// The program as its own build left it (this folder lacks the NuGet assemblies that the server stand-in's
        /// ASP.NET Core framework replaces).
        /// </summary>
        static string Dll()
        {
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            return Path.Combine(Root, "002_TalvavanBRIVETOR", "bin", configuration, "net10.0", "brivetor.dll");
        }

        /// <summary>
        /// The program started with its output redirected and its input closed; env (may be null) is given to the
        /// child alone, e.g. OBVIRO_SERVER_URL.
        /// </summary>
        public static Process Start(IDictionary<string, string> env, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            foreach (string arg in new[] { Dll() }.Concat(args))
                start.ArgumentList.Add(arg);
            foreach (var (name, value) in env ?? new Dictionary<string, string>())
                start.Environment[name] = value;
            Process process = Process.Start(start);
            process.StandardInput.Close();
            return process;
        }

        /// <summary>
        /// The exit code and the output (stdout, then stderr).
        /// </summary>
        public static (int code, string output) Run(IDictionary<string, string> env, params string[] args)
        {
            using (var process = Start(env, args))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
