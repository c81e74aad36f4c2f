using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using JaldaTro;

namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// The background service (verb service) with one TaskTimer per periodic job, the verbs that
    /// register and control it with the machine's service manager (sc.exe on Windows, a systemd unit
    /// with systemctl elsewhere) and sysprep. Each svc verb returns its result code and prints one line.
    /// </summary>
    internal static class ServiceCommands
    {
        const string ServiceName = "brivetor";
        const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        static string UnitFile = Path.Combine("/etc/systemd/system", ServiceName + ".service");

        /// <summary>
        /// The timers of the running service; kept here so that they live as long as the service.
        /// </summary>
        internal static List<TaskTimer> Timers = new List<TaskTimer>();

        internal static ResultCode Run(clVerbs verb)
        {
            switch (verb)
            {
                case clVerbs.Service:
                    return RunService();
                case clVerbs.Sysprep:
                    return Sysprep();
                case clVerbs.SvcInstall:
                    if (Installed())
                        return Report(ResultCode.AlreadyInstalled, "is already installed");
                    return Report(Register() ? ResultCode.OK : ResultCode.Error, "installed");
                case clVerbs.SvcUpgrade:
                    // stopping fails when it isn't running, which doesn't matter here
                    ServiceManager("stop " + ServiceName, out _);
                    return Report(Register() && ServiceManager("start " + ServiceName, out _) ? ResultCode.OK : ResultCode.Error, "upgraded");
            }

            if (!Installed())
                return Report(ResultCode.NotInstalled, "is not installed");

            switch (verb)
            {
                case clVerbs.SvcUninstall:
                    return Report(Unregister() ? ResultCode.OK : ResultCode.Error, "uninstalled");
                case clVerbs.SvcStart:
                    return Report(ServiceManager("start " + ServiceName, out _) ? ResultCode.OK : ResultCode.Error, "started");
                case clVerbs.SvcStop:
                    return Report(ServiceManager("stop " + ServiceName, out _) ? ResultCode.OK : ResultCode.Error, "stopped");
                case clVerbs.SvcStatus:
                    string output;
                    bool running = Platform.isWindows ? ServiceManager("query " + ServiceName, out output) && output.Contains("RUNNING")
                                                      : ServiceManager("is-active " + ServiceName, out output);
                    return Report(running ? ResultCode.OK : ResultCode.ServiceUnavailable, running ? "is running" : "is stopped");
            }
            return ResultCode.InvalidSyntax;
        }

        /// <summary>
        /// A failed verb names what it tried ("Service brivetor could not be started"); details are in the log.
        /// </summary>
        static ResultCode Report(ResultCode result, string what)
        {
            if (result == ResultCode.Error)
                Program.PrintMessage($"[BRIVETOR] Service {ServiceName} could not be {what}, see the log in {Constants.BRIVETORLogs}", true);
            else
                Program.PrintMessage($"Service {ServiceName} {what}", result != ResultCode.OK && result != ResultCode.ServiceUnavailable);
            return result;
        }

        #region service manager

        /// <summary>
        /// Runs sc.exe or systemctl through the Shell; true when it ran and exited with 0.
        /// </summary>
        static bool ServiceManager(string arguments, out string output)
        {
            int exitcode;
            bool ran = Shell.executeShellCommand(Platform.isWindows ? "sc.exe" : "systemctl", arguments, out output, out exitcode);
            return ran && exitcode == 0;
        }

        static bool Installed()
        {
            if (!Platform.isWindows)
                return File.Exists(UnitFile);
            int exitcode;
            string output;
            Shell.executeShellCommand("sc.exe", "query " + ServiceName, out output, out exitcode);
            return exitcode != ERROR_SERVICE_DOES_NOT_EXIST;
        }

        /// <summary>
        /// The command that runs the service: the program's current path with the verb service,
        /// through the dotnet host when the program runs as brivetor.dll.
        /// </summary>
        static string ServiceCommandLine()
        {
            string host = Environment.ProcessPath;
            string program = Path.GetFileNameWithoutExtension(host).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                ? $"\"{host}\" \"{Util.AppLocation}\"" : $"\"{host}\"";
            return program + " service";
        }

        /// <summary>
        /// Registers the service, or registers it again, with the program's current path: sc.exe
        /// create or config on Windows; elsewhere the unit file, reloaded and enabled at boot.
        /// </summary>
        static bool Register()
        {
            string command = ServiceCommandLine();
            Logger.Log("Registering service {0}: {1}", ServiceName, command);
            if (Platform.isWindows)
                return ServiceManager((Installed() ? "config " : "create ") + ServiceName + " binPath= \"" + command.Replace("\"", "\\\"") + "\" start= auto DisplayName= \"BRIVETOR\"", out _);
            try
            {
                File.WriteAllText(UnitFile, "[Unit]\nDescription=BRIVETOR service\nAfter=network-online.target\n\n" +
                                            "[Service]\nExecStart=" + command + "\nRestart=on-failure\n\n" +
                                            "[Install]\nWantedBy=multi-user.target\n");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception writing unit file {0}", UnitFile);
                return false;
            }
            return ServiceManager("daemon-reload", out _) && ServiceManager("enable " + ServiceName, out _);
        }

        static bool Unregister()
        {
            // stopping fails when it isn't running, which doesn't matter here
            ServiceManager("stop " + ServiceName, out _);
            if (Platform.isWindows)
                return ServiceManager("delete " + ServiceName, out _);
            if (!ServiceManager("disable " + ServiceName, out _))
                return false;
            try
            {
                File.Delete(UnitFile);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception deleting unit file {0}", UnitFile);
                return false;
            }
            return ServiceManager("daemon-reload", out _);
        }

        #endregion

        #region service

        /// <summary>
        /// Runs in the foreground until SIGTERM or Ctrl+C.
        /// </summary>
        static ResultCode RunService()
        {
            using (ManualResetEvent stop = new ManualResetEvent(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            {
                ConsoleCancelEventHandler ctrlC = (sender, e) => { e.Cancel = true; stop.Set(); };
                Console.CancelKeyPress += ctrlC;
                ResultCode result = RunService(stop, TimeSpan.FromMinutes(1));
                Console.CancelKeyPress -= ctrlC;
                return result;
            }
        }

        /// <summary>
        /// Starts one timer per periodic job and waits for stop; then stops the timers and waits for
        /// the jobs still running. minute is the length of the minutes in the Constants intervals.
        /// </summary>
        internal static ResultCode RunService(WaitHandle stop, TimeSpan minute)
        {
            Logger.Log("BRIVETOR service started");
            // the spread keeps the machines from asking the server all at the same time
            Random random = new Random();
            Timers = new List<TaskTimer>()
            {
                new TaskTimer(VerifyLicenses, minute * (Constants.LicenseVerifyIntervalMinutes + random.Next(Constants.LicenseVerifySpreadMinutes + 1))),
                new TaskTimer(UpdateCatalog, minute * (Constants.CatalogUpdateIntervalMinutes + random.Next(Constants.CatalogUpdateSpreadMinutes + 1))),
                new TaskTimer(MonitorOfflineFolder, minute * Constants.FolderMonitorIntervalMinutes),
                new TaskTimer(UpgradeProducts, minute * Constants.AutoUpgradeTimerIntervalMinutes),
                new TaskTimer(CleanupCache, minute * 60 * 24 * Constants.CleanupInterval),
                new TaskTimer(CleanupTemp, minute * Constants.TaskTimerIntervalMinutes)
            };
            stop.WaitOne();

            Logger.Log("BRIVETOR service stopping");
            foreach (TaskTimer timer in Timers)
                timer.Stop();
            while (Timers.Any(t => t.isCallbackActive))
                Thread.Sleep(100);
            Logger.Log("BRIVETOR service stopped");
            return ResultCode.OK;
        }

        static void VerifyLicenses(object state)
        {
            ResultCode result = LicenseManager.RecoverAndVerify(false);
            Logger.Log("Service: licence verification returned {0}", result);
        }

        static void UpdateCatalog(object state)
        {
            // re-read the catalog file, so that an expired one is downloaded again
            Downloader.GetOfflineCatalog(reload: true);
            Logger.Log("Service: catalog update {0}", Downloader.GetCatalog(tryOnline: true, silent: true) == null ? "failed" : "done");
        }

        static void MonitorOfflineFolder(object state)
        {
            BRIVETORSettings settings = SettingsHelper.GetMachineSettings();
            Logger.Log("Service: offline licence folder {0}", settings?.OfflineMonitorEnabled == true ? settings.OfflinePath : "(monitor off)");
            Cleanup.CleanupOfflineLicenseFiles(settings?.OfflineMonitorEnabled ?? false, settings?.OfflinePath);
        }

        static void UpgradeProducts(object state)
        {
            List<string> products = ComponentHelper.GetInstalledComponents()?.Select(c => c.ProductName).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Logger.Log("Service: auto-upgrade of {0} installed products", products?.Count ?? 0);
            foreach (string product in products ?? new List<string>())
                Logger.Log("Service: upgrade of {0} returned {1}", product, ProductInstaller.UpgradeProduct(product));
        }

        static void CleanupCache(object state)
        {
            Logger.Log("Service: package cache clean-up");
            Cleanup.CleanupCacheFolder();
        }

        static void CleanupTemp(object state)
        {
            Logger.Log("Service: temp folder clean-up");
            Cleanup.CleanupTEMPFolder();
        }

        #endregion

        /// <summary>
        /// Prepares the machine for imaging: signs out and removes the saved token, the licence
        /// folder, the package cache and the temp folders.
        /// </summary>
        static ResultCode Sysprep()
        {
            Logger.Log("Sysprep: signing out, removing licences, package cache and temp folders");
            ResultCode result = LimeLogin.Logout();
            bool cleaned = Cleanup.CleanLimeRoot();
            Cleanup.CleanupCacheFolder(0, false);
            Cleanup.CleanupTEMPFolder(0);
            // off Windows the package manager's token file holds the sign-in
            cleaned &= (Platform.isWindows || FileHelper.safeFileDelete(Constants.TokenFile)) & FileHelper.safeDirectoryDelete(Constants.BRIVETORPackageCache, true);
            if (result == ResultCode.OK && !cleaned)
                result = ResultCode.IOError;
            Program.PrintMessage(result == ResultCode.OK ? "Sysprep done: signed out, licences, package cache and temp folders removed"
                                                         : $"[BRIVETOR] Sysprep failed ({result}), see the log in {Constants.BRIVETORLogs}", result != ResultCode.OK);
            return result;
        }
    }
}
