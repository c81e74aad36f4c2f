using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JaldaTro;
using Talvavan.BRIVETOR;
using Xunit;

namespace Tests.Service
{
    [CollectionDefinition("Service", DisableParallelization = true)]
    public class ServiceCollection { }

    /// <summary>
    /// The service, the svc verbs and sysprep act on the machine's folders and service units, so
    /// these tests run alone; the program runs as a child process, the svc verbs through the
    /// systemctl stand-in in stubs/ (first on PATH, its state in a temp folder).
    /// </summary>
    [Collection("Service")]
    public class ServiceTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "svctests-" + Guid.NewGuid().ToString("N"));

        public ServiceTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        static string Stubs([CallerFilePath] string source = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs"));
        }

        ProcessStartInfo Brivetor(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Tests.Brivetor.Dll()}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            start.Environment["PATH"] = Stubs() + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["SYSTEMCTL_STATE_DIR"] = Path.Combine(temp, "systemctl");
            start.Environment["TMPDIR"] = temp;
            return start;
        }

        (int code, string output) Run(string arguments)
        {
            using (Process process = Process.Start(Brivetor(arguments)))
            {
                process.StandardInput.Close();
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public async Task Service_TimersFire_AndItStopsOnRequest()
        {
            using (ManualResetEvent stop = new ManualResetEvent(false))
            {
                // a minute of 0.1 ms: the shortest job runs every ms, the weekly clean-up after 1 s
                Task<ResultCode> service = Task.Run(() => ServiceCommands.RunService(stop, TimeSpan.FromTicks(1000)));
                Assert.True(SpinWait.SpinUntil(() => ServiceCommands.Timers.Count == 6 && ServiceCommands.Timers.All(t => t.CallbackCount > 0), 60000));
                stop.Set();
                Assert.Equal(ResultCode.OK, await service.WaitAsync(TimeSpan.FromSeconds(60)));
            }
            int[] counts = ServiceCommands.Timers.Select(t => t.CallbackCount).ToArray();
            Thread.Sleep(100);
            Assert.Equal(counts, ServiceCommands.Timers.Select(t => t.CallbackCount).ToArray());
        }

        [Fact]
        public void Service_StopsOnSigterm()
        {
            using (Process service = Process.Start(Brivetor("service -console")))
            {
                Task<string> error = service.StandardError.ReadToEndAsync();
                string line;
                while ((line = service.StandardOutput.ReadLine()) != null && !line.Contains("BRIVETOR service started"))
                    ;
                Assert.NotNull(line);
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(30000));
                Assert.Equal(0, service.ExitCode);
                Assert.Contains("BRIVETOR service stopped", service.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void SvcVerbs_InstallStartStatusStopUninstall_ThroughTheServiceManager()
        {
            string unit = "/etc/systemd/system/brivetor.service";
            try
            {
                Assert.Equal(0, Run("svcinstall").code);
                Assert.Contains("service", File.ReadAllText(unit));
                Assert.Equal(0, Run("svcstart").code);
                var status = Run("svcstatus");
                Assert.Equal(0, status.code);
                Assert.Contains("Service brivetor is running", status.output);
                Assert.Equal(0, Run("svcstop").code);
                status = Run("svcstatus");
                Assert.Equal((int)ResultCode.ServiceUnavailable, status.code);
                Assert.Contains("Service brivetor is stopped", status.output);
                Assert.Equal(0, Run("svcuninstall").code);
                Assert.False(File.Exists(unit));
                Assert.Equal((int)ResultCode.NotInstalled, Run("svcstatus").code);
            }
            finally
            {
                if (File.Exists(unit))
                    Run("svcuninstall");
            }
        }

        [Fact]
        public void Sysprep_LeavesNoCredentialsLicencesOrCache()
        {
            string licence = Path.Combine(Constants.LIMELicenseRoot, "svctests.lic");
            string package = Path.Combine(Constants.BRIVETORPackageCache, "svctests", "token", "p.brivetor");
            string tempFolder = Path.Combine(temp, "BRIVETOR_svctests");
            foreach (string file in new[] { Constants.TokenFile, licence, package, Path.Combine(tempFolder, "f") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "svctests");
            }
            Assert.Equal(0, Run("login").code);

            var sysprep = Run("sysprep");
            Assert.Equal(0, sysprep.code);

            Assert.NotEqual(0, Run("login").code);
            Assert.False(File.Exists(Constants.TokenFile));
            Assert.Empty(Directory.GetFileSystemEntries(Constants.LIMELicenseRoot));
            Assert.False(Directory.Exists(Constants.BRIVETORPackageCache));
            Assert.False(Directory.Exists(tempFolder));
        }
    }
}
