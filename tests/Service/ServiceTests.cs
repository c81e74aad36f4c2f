using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaTro;
using Talvavan.BRIVETOR;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service, the svc verbs and sysprep act on the machine's folders and service units: what they touch is
    /// set aside and put back. The program runs as a child process, the svc verbs through the systemctl stand-in
    /// in stubs/ (first on PATH, its state in a temp folder).
    /// </summary>
    public class ServiceTests : IDisposable
    {
        // the Constants that the service's jobs use
        static readonly string[] JobFolders = { nameof(Constants.TokenFile), nameof(Constants.LinuxCatalogFile), nameof(Constants.DBSettings),
            nameof(Constants.DBComponents), nameof(Constants.LIMELicenseRoot), nameof(Constants.LIMEPendingReq), nameof(Constants.LIMEPendingResp),
            nameof(Constants.BRIVETORPackageCache), nameof(Constants.BRIVETORPackageCacheLegacy), nameof(Constants.BRIVETORPackageRepository) };
        readonly string temp = Directory.CreateTempSubdirectory("svctests-").FullName;
        readonly Dictionary<string, string> env;

        public ServiceTests()
        {
            env = new Dictionary<string, string>
            {
                ["PATH"] = Brivetor.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["SYSTEMCTL_STATE_DIR"] = Path.Combine(temp, "systemctl"),
                ["TMPDIR"] = temp
            };
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        (int code, string output) Run(params string[] args) => Brivetor.Run(env, args);

        [Fact]
        public async Task Service_TimersFire_AndItStopsOnRequest()
        {
            // the jobs run on this test's folder, the temp folder's clean-up too
            string tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            using (MachineState.Redirect(temp, JobFolders))
            using (ManualResetEvent stop = new ManualResetEvent(false))
            {
                // a minute of 0.1 ms: the shortest job runs every ms, the weekly clean-up after 1 s
                Task<ResultCode> service = Task.Run(() => ServiceCommands.RunService(stop, TimeSpan.FromTicks(1000)));
                bool fired = SpinWait.SpinUntil(() => ServiceCommands.Timers.Count == 6 && ServiceCommands.Timers.All(t => t.CallbackCount > 0), 60000);
                stop.Set();
                bool stopped = SpinWait.SpinUntil(() => service.IsCompleted, 60000);
                // a tick queued before the stop may still run a job: it ends before the folders are put back
                Thread.Sleep(100);
                SpinWait.SpinUntil(() => !ServiceCommands.Timers.Any(t => t.isCallbackActive), 60000);
                Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
                Assert.True(fired);
                Assert.True(stopped);
                Assert.Equal(ResultCode.OK, await service);
            }
        }

        [Fact]
        public void Service_StopsOnSigterm()
        {
            using (Process service = Brivetor.Start(env, "service", "-console"))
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
            using (MachineState.SetAside(unit))
            {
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
                    // stops a service that a failed step left running
                    if (File.Exists(unit))
                        Run("svcuninstall");
                }
            }
        }

        [Fact]
        public void Sysprep_LeavesNoCredentialsLicencesOrCache()
        {
            // the legacy cache is the data folder, with the saved credentials
            using (MachineState.SetAside(Path.GetDirectoryName(Constants.TokenFile), Constants.LIMELicenseRoot, Constants.BRIVETORPackageCache, Constants.BRIVETORPackageCacheLegacy))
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
}
