/*
 * Runs brivetor. Main checks whether the executable is itself a self-extracting package, parses
 * the command line into CmdLine, starts the Logger and builds one RuntimeInfo from the options.
 * Run then switches on the verb. Install-type verbs hand info to InstallController and return
 * info.Result; the other verbs call their helpers and return a ResultCode directly.
 * InstallController progress and PrintMessage both log and write to the console. Main turns an
 * escaped exception into ResultCode.Exception, flushes the log and returns the code as the exit
 * code.
 */
using System;
using System.IO;
using JaldaTro;

namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// The program brivetor: parses the command line, starts logging and hands the verb to its entry
    /// point. The exit code is the ResultCode.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Help prints this to stdout. It goes to stderr, with InvalidSyntax, when parsing fails,
        /// the license subverb is unknown or Run has no case for the verb.
        /// </summary>
        const string Usage = @"Usage: brivetor <verb> [arguments] [options]
  help | version
  install <package> [-config <folder|file>] [-force] [-nocheck]
  uninstall <package|component> [-config <folder|file>] [-force]
  extract <package> [-config <folder|file>]
  repair <component> | check <package>
  info [product] | start [$product/]<application> [arguments]   (-wait before start waits)
  getpostinstallupdates | getaddons | getdependencies | getpreinstallchecks <package>
  getcustomeula | getreleasenotes | gettargetdirectory | getpackageproperties | iscustompathrequired <package>
  fetch <component> [-version <v>] [-branch <b>] [-force] | upgrade <product>
  login [user [password]] | logout | license [print|refresh|activate|deactivate|purge|verify [id]] [-verbose]
  cleanup | cleanpackages | service | sysprep | svcinstall | svcupgrade | svcuninstall | svcstart | svcstop | svcstatus
Options: -silent -passive -reduced -interactive -log <folder> -console -userargs <args>";

        static int Main(string[] args)
        {
            string self = Environment.ProcessPath;
            // Also decides later whether the package file is the executable itself and whether Run
            // extracts it before installing.
            bool isSfx = Sfx.isSFX(self);
            // Stays false when ParseArgs throws, so a duplicate option gets the same usage and
            // InvalidSyntax as any syntax error.
            bool parsed;
            try
            {
                parsed = CmdLine.ParseArgs(args, isSfx);
            }
            catch (ArgumentException)
            {
                // an option given twice
                parsed = false;
            }
            // Syntax errors return before Logger.Init, so the -log and -console options are never
            // applied to them.
            if (!parsed)
            {
                PrintMessage(Usage, true);
                return (int)ResultCode.InvalidSyntax;
            }

            Logger.Init("BRIVETOR", CmdLine.optionValue(clOptions.Log) ?? Constants.BRIVETORLogs, console: CmdLine.hasOption(clOptions.Console));
            Logger.Log("brivetor {0}: {1}", Util.AppVersion, string.Join(" ", args));

            // GUIMode takes the first given of -silent, -reduced and -interactive, in that order,
            // and is Minimal with none. For example, -reduced -silent gives Hidden.
            RuntimeInfo info = new RuntimeInfo
            {
                Command = CmdLine.Command.ToString(),
                isSfx = isSfx,
                PackageFile = isSfx ? self : CmdLine.argValue(0),
                ComponentName = CmdLine.argValue(0),
                GUIMode = CmdLine.hasOption(clOptions.Silent) ? UIMode.Hidden : CmdLine.hasOption(clOptions.Reduced) ? UIMode.Reduced
                            : CmdLine.hasOption(clOptions.Interactive) ? UIMode.Interactive : UIMode.Minimal,
                byForce = CmdLine.hasOption(clOptions.Force),
                noCheck = CmdLine.hasOption(clOptions.NoCheck),
                configPath = CmdLine.optionValue(clOptions.Config),
                userArgs = CmdLine.optionValue(clOptions.UserArgs)
            };
            // Empty and Debug messages are dropped. Error and every later ProgressMessageType
            // member go to stderr.
            InstallController.OnProgress += (sender, progress) =>
            {
                if (!string.IsNullOrEmpty(progress.message) && progress.messageType != ProgressMessageType.Debug)
                    PrintMessage(progress.message, progress.messageType >= ProgressMessageType.Error);
            };

            ResultCode result;
            try
            {
                // An exception from any verb is logged and printed with the [BRIVETOR] prefix, so
                // the result line below is still logged and the log flushed.
                result = Run(info);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                PrintMessage("[BRIVETOR] " + ex.Message, true);
                result = ResultCode.Exception;
            }
            Logger.Log("brivetor {0} returns {1} ({2})", CmdLine.Command, result, (int)result);
            Logger.Flush();
            return (int)result;
        }

        /// <summary>
        /// Points info at the package and folder of the installed component it names; false, with a
        /// message, when that component is not installed.
        /// </summary>
        static bool UseInstalled(RuntimeInfo info)
        {
            BRIVETORComponent installed = ComponentHelper.GetInstalledComponent(info.ComponentName);
            if (installed == null)
            {
                PrintMessage($"[BRIVETOR] '{info.ComponentName}' is not installed.", true);
                return false;
            }
            info.PackageFile = installed.packageFile;
            // the folder it was installed to, which the uninstaller finds only in a saved install config
            info.configPath = info.configPath ?? installed.InstallLocation;
            return true;
        }

        static ResultCode Run(RuntimeInfo info)
        {
            // Receives the text out-parameter of the PackageInfoDumper calls; only their
            // ResultCode is returned.
            string dummy;
            switch (CmdLine.Command)
            {
                case clVerbs.Help:
                    PrintMessage(Usage, false);
                    return ResultCode.OK;

                case clVerbs.Version:
                    PrintMessage(Util.AppVersion.ToString(), false);
                    return ResultCode.OK;

                case clVerbs.Install:
                case clVerbs.Uninstall:
                case clVerbs.Extract:
                case clVerbs.GetPostInstallUpdates:
                case clVerbs.GetAddOns:
                case clVerbs.GetDependencies:
                case clVerbs.GetPreinstallChecks:
                    // A self-extracting executable unpacks itself before any of these verbs, and a
                    // failed extraction ends the verb with that code.
                    if (info.isSfx)
                    {
                        ResultCode extracted = SelfExtract.Extract(info);
                        if (extracted != ResultCode.OK)
                            return extracted;
                    }
                    // uninstall by the name or ID of an installed component
                    else if (CmdLine.Command == clVerbs.Uninstall && !File.Exists(info.PackageFile) && !UseInstalled(info))
                        return ResultCode.NotInstalled;
                    // An uninstall falls back to the installed component only when the argument is
                    // not an existing file and the executable is not self-extracting.
                    // InstallController reports through info.Result, which the verb returns.
                    InstallController.Run(info);
                    return info.Result;

                case clVerbs.Repair:
                    if (!UseInstalled(info))
                        return ResultCode.NotInstalled;
                    // Repair runs as a forced install of the installed component's own package, so
                    // InstallController sees the Install verb.
                    info.Command = clVerbs.Install.ToString();
                    info.byForce = true;
                    InstallController.Run(info);
                    return info.Result;

                case clVerbs.Check:
                    // Loads the package without installing it and checks its licence only if
                    // loading succeeded. The path and result go to stderr unless the result is OK.
                    info.Result = PackageLoader.LoadPackage(info, false);
                    if (info.Result == ResultCode.OK)
                        info.Result = PackageInstaller.VerifyLicense(info);
                    PrintMessage($"{info.PackageFile}: {info.Result}", info.Result != ResultCode.OK);
                    return info.Result;

                case clVerbs.Start:
                    return ApplicationStarter.Start(CmdLine.Args, CmdLine.hasOption(clOptions.Wait));

                case clVerbs.Info:
                    return PackageInfoDumper.ShowPackageInfo(info);
                case clVerbs.GetCustomEULA:
                    return PackageInfoDumper.GetCustomEULA(info, out dummy);
                case clVerbs.GetReleaseNotes:
                    return PackageInfoDumper.GetReleaseNotes(info, out dummy);
                case clVerbs.GetTargetDirectory:
                    return PackageInfoDumper.GetTargetDirectory(info, out dummy);
                case clVerbs.GetPackageProperties:
                    return PackageInfoDumper.GetPackageProperties(info, out dummy);
                case clVerbs.IsCustomPathRequired:
                    return PackageInfoDumper.IsCustomPathRequired(info, out dummy);

                case clVerbs.Fetch:
                    // -force arrives through info.byForce, which Main sets from the same option.
                    return PackageFetcher.Fetch(CmdLine.argValue(0), CmdLine.optionValue(clOptions.Version), CmdLine.optionValue(clOptions.Branch), forceDownload: info.byForce);
                case clVerbs.Upgrade:
                    return ProductInstaller.UpgradeProduct(CmdLine.argValue(0));

                case clVerbs.Login:
                    return LimeLogin.Login(CmdLine.argValue(0), CmdLine.argValue(1));
                case clVerbs.Logout:
                    return LimeLogin.Logout();
                case clVerbs.License:
                    // The second argument is the ID for the subverbs that take one. The subverb is
                    // matched case-insensitively, and with none given the licences are printed.
                    // For example, "license Activate X" calls Activate with X.
                    string id = CmdLine.argValue(1);
                    switch (CmdLine.argValue(0)?.ToLower())
                    {
                        case null:
                        case "print":
                            return LicenseManager.Print(id, CmdLine.hasOption(clOptions.Verbose));
                        case "refresh":
                            return LicenseManager.RefreshEntitlements(false, id);
                        case "activate":
                            return LicenseManager.Activate(id);
                        case "deactivate":
                            return LicenseManager.Deactivate(id);
                        case "purge":
                            return LicenseManager.Purge();
                        case "verify":
                            return LicenseManager.RecoverAndVerify();
                    }
                    PrintMessage(Usage, true);
                    return ResultCode.InvalidSyntax;

                // Cleanup clears the cache, the temp folder and the offline licence files, while
                // cleanpackages clears only the cache. Both return OK without checking the
                // outcome.
                case clVerbs.Cleanup:
                    Cleanup.CleanupCacheFolder();
                    Cleanup.CleanupTEMPFolder();
                    Cleanup.CleanupOfflineLicenseFiles(false, null);
                    return ResultCode.OK;
                case clVerbs.CleanPackages:
                    Cleanup.CleanupCacheFolder();
                    return ResultCode.OK;

                // Every service verb, including service itself, is passed on to
                // ServiceCommands.Run.
                case clVerbs.Service:
                case clVerbs.Sysprep:
                case clVerbs.SvcInstall:
                case clVerbs.SvcUpgrade:
                case clVerbs.SvcUninstall:
                case clVerbs.SvcStart:
                case clVerbs.SvcStop:
                case clVerbs.SvcStatus:
                    return ServiceCommands.Run(CmdLine.Command);
            }
            // A verb with no case above prints the usage and returns InvalidSyntax.
            PrintMessage(Usage, true);
            return ResultCode.InvalidSyntax;
        }

        /// <summary>
        /// Logs the message and writes it to the console, errors to stderr.
        /// </summary>
        internal static void PrintMessage(string message, bool isError)
        {
            // Every printed message is also logged, so the log holds what the user saw.
            Logger.Log(message);
            if (isError)
                Console.Error.WriteLine(message);
            else
                Console.WriteLine(message);
        }
    }
}
