/*
 * Removes an installed package by running a fixed sequence of steps from UninstallPackage, which
 * first copies the RuntimeInfo into static fields that every other method reads. Each step returns
 * a ResultCode, and the next step runs only while the result is OK, unless force mode is on; in
 * force mode every step runs and failures are counted in forceErrorCount instead. The steps
 * resolve the install folder, remove embedded and required packages, run scripts, stop processes,
 * and delete files, registry keys, shortcuts, PATH entries, environment variables and file
 * associations. After that they remove the package's own registration, its add-ons and its
 * temporary files. Because the state is static, two overlapping calls would share and overwrite
 * the same fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;


namespace JaldaTro
{
    /// <summary>
    /// Has no instance state: UninstallPackage fills the static fields below at the start of each
    /// call, and the private steps read them. The public UninstallEmbeddedPackageFile also reads
    /// runInfo and config, so it depends on a prior UninstallPackage call having set them.
    /// </summary>
    public class PackageUninstaller
    {
        static QCCReader BRIVETORReader;
        static BRIVETORPackage package;
        static string packageFile;
        static Boolean nocheck;
        static RuntimeInfo runInfo;
        /// <summary>
        /// Message from the last failed before- or after-uninstall script, prefixed with the step
        /// name. CheckAndReportUninstallResults puts it into the final progress text.
        /// </summary>
        static string scriptErrorMessage = null;
        /// <summary>
        /// When true, UninstallPackage runs every step even after a failure and always returns OK.
        /// The child uninstall commands also get -force appended.
        /// </summary>
        static bool byForce = false;
        /// <summary>
        /// Result of removing the package's own registration (registry on Windows, ComponentHelper
        /// otherwise). It is reset to OK at the start of each call, so it stays OK when that step
        /// is skipped.
        /// </summary>
        static ResultCode cleanupResult;
        /// <summary>
        /// Last message from a failed embedded or required component uninstall. It is shown when
        /// the final result is ErrorUninstallingRequiredComponents.
        /// </summary>
        static string componentUninstallationErrorMessage = string.Empty;
        /// <summary>
        /// Counts failures that steps swallow instead of returning. In force mode a non-zero count
        /// changes the final status text. It is reset to zero for each call.
        /// </summary>
        static int forceErrorCount = 0;
        /// <summary>
        /// Installed record for this package's component ID, looked up once per call; UpdateQIKDB
        /// later deletes it by ID.
        /// </summary>
        static BRIVETORComponent installedComponent = null;
        /// <summary>
        /// Install settings, either read from the saved JSON file or created empty. A non-empty
        /// CustomInstallPath overrides the target folder for file removal and is passed as -config
        /// to child uninstall commands.
        /// </summary>
        static InstallConfig config = null;
        /// <summary>
        /// Path of the JSON settings file. cleanup deletes the file at this path once the steps
        /// have run.
        /// </summary>
        static string configFilePath=null;

        /// <summary>
        /// Runs the whole uninstall and turns the outcome into a progress report and a return code.
        /// Every step after the first is guarded by "result is OK or byForce", so outside force
        /// mode the first failing step skips all later ones. In force mode result still holds the
        /// last step's code, but it is ignored and OK is returned.
        /// </summary>
        public static ResultCode UninstallPackage(RuntimeInfo info)
        {
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;
            nocheck = info.noCheck;
            byForce = info.byForce;
            cleanupResult = ResultCode.OK;
            forceErrorCount = 0;
            // A missing Settings object or missing value falls back to the text false, which
            // Convert.ToBoolean turns into false.
            bool EnableMultipleInstall = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "false");
            // Finds the already-installed record by component ID. A null record leaves
            // wasMultifolder false and MultiInstallDir null.
            installedComponent = ComponentHelper.GetInstalledComponent(runInfo.Package.Properties.ComponentID.ToString());
            runInfo.wasMultifolder = installedComponent != null && installedComponent.isMultiversion;
            runInfo.MultiInstallDir = installedComponent?.InstallLocationRoot;
            // Starts empty for each call. cleanFiles adds every .exe path it meets, and CleanPaths
            // reads the list afterwards, so cleanFiles must run before it.
            runInfo.binaries = new List<string>();
            Logger.Log("Removing package: {0}, TargetFolder: {1}", packageFile, info.TargetFolder);

            ResultCode result = ResultCode.OK;
            // An explicit configPath is used as given. Otherwise the settings file is looked for
            // in the package cache, named after the package file.
            if (!String.IsNullOrEmpty(info.configPath))
            {
                configFilePath = info.configPath;
            }
            else
            {
                // For example, a package file app.brivetor gives the file name "app_" followed by
                // Constants.BRIVETORInstallConfig, inside Constants.BRIVETORPackageCache.
                configFilePath = Path.Combine(Constants.BRIVETORPackageCache, (Path.GetFileNameWithoutExtension(info.PackageFile) + "_" + Constants.BRIVETORInstallConfig));
            }

            if (File.Exists(configFilePath))
            {
                Logger.Log("Using Configuration File - {0}", configFilePath);
                configFilePath = FileHelper.NormalizePath(configFilePath);
                // Reads the saved install settings using a fixed date format. Their
                // CustomInstallPath, when set, replaces the target folder below.
                config = Json.Deserialize<InstallConfig>(File.ReadAllText(configFilePath), "yyyy-MM-dd HH:mm:ss.f");
                //handle multiinstall
                if (EnableMultipleInstall && !config.NoAppendVersion && !String.IsNullOrEmpty(config.CustomInstallPath))
                {
                    config.CustomInstallPath = Path.Combine(config.CustomInstallPath, package?.Properties?.Version);
                }
                // Only a non-empty custom path replaces info.TargetFolder. Otherwise the target
                // folder from RuntimeInfo is kept.
                if (config != null && !String.IsNullOrEmpty(config.CustomInstallPath) && !config.CustomInstallPath.Equals(""))
                {
                    info.TargetFolder = config.CustomInstallPath;
                    Logger.Log("Target folder set from config file: {0}", info.TargetFolder);
                }
            }
            else
            {
                // With no settings file, an empty InstallConfig is created so later steps can read
                // config fields without a null check.
                config = new InstallConfig();
                // configPath is non-empty here only when it was given but no file exists at it.
                // That text is then treated as the install folder itself.
                if (!String.IsNullOrEmpty(info.configPath))
                {
                    Logger.Log("Set Tragetfolder to cmline input - {0}", info.configPath);
                    config.CustomInstallPath = info.configPath;
                    info.TargetFolder = config.CustomInstallPath;
                }
                else
                {
                    // The last fallback is the OBVIRO_INSTALL_DIR variable of the current process.
                    // If it is unset too, config stays empty and the target folder from
                    // RuntimeInfo is used.
                    string customInstallDir = Environment.GetEnvironmentVariable("OBVIRO_INSTALL_DIR", EnvironmentVariableTarget.Process);
                    if (!String.IsNullOrEmpty(customInstallDir))
                    {
                        Logger.Log("Set Tragetfolder to OBVIRO_INSTALL_DIR - {0}", customInstallDir);
                        if (EnableMultipleInstall)
                        {
                            // With multiple installs, the config path gets the version subfolder,
                            // while info.TargetFolder is set to the plain directory.
                            config.CustomInstallPath = Path.Combine(customInstallDir, package?.Properties?.Version);
                        }
                        else
                        {
                            config.CustomInstallPath = customInstallDir;
                        }
                         
                        info.TargetFolder = customInstallDir;
                    }
                }
            }
 

            // The shared-component refusal is skipped in force mode, so a forced uninstall also
            // removes packages flagged as shared.
            if (!byForce)
            {
                result = CheckForSharedComponent();
            }
            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Checking environment", ProgressMessageType.Info);
            }

            if (result == ResultCode.OK || byForce)
            {
                // checkEnvironment only logs and returns OK, so this guard never changes the
                // result.
                result = checkEnvironment();
            }
            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Download, -1, "Checking dependencies", ProgressMessageType.Info);
            }

            if (result == ResultCode.OK || byForce)
            {
                // CheckingEmbeddedPackages always returns OK. Failures there only raise
                // forceErrorCount and never stop later steps.
                result = CheckingEmbeddedPackages();

            }
            if (result == ResultCode.OK || byForce)
            {
                // Required components are removed before this package's files. A failure returns
                // ErrorUninstallingRequiredComponents, which outside force mode skips every later
                // step except the final cleanup.
                result = UninstallRequiredComponents();
            }
            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Preparing system", ProgressMessageType.Info);
            }
            if (result == ResultCode.OK || byForce)
            {
                // Runs before cleanFiles, so before-uninstall scripts and process stopping happen
                // while the files are still present.
                result = preUninstall();
            }


            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, "Removing files", ProgressMessageType.Info);
            }
            if (result == ResultCode.OK || byForce)
            {
                // cleanFiles returns OK even when deletions fail; it also fills runInfo.binaries,
                // which CleanPaths reads two steps later.
                result = cleanFiles();

            }
            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, "Removing registry entries", ProgressMessageType.Info);
            }
            if (result == ResultCode.OK || byForce)
            {
                // Returns ResultCode.Exception at the first registry key that cannot be removed;
                // outside force mode that stops the remaining steps.
                result = cleanRegistry();
            }


            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, "Cleaning environemnt", ProgressMessageType.Info);
            }
            if (result == ResultCode.OK || byForce)
            {
                // CleanShortcuts returns OK in every case, including when it hits an exception.
                result = CleanShortcuts();
            }
            if (result == ResultCode.OK || byForce)
            {
                result = CleanPaths();
            }
            if (result == ResultCode.OK || byForce)
            {
                result = DeleteEnvironmentVariables();
            }


            if (result == ResultCode.OK || byForce)
            {
                result = DeleteFileAssociations();
            }
            if (result == ResultCode.OK || byForce)
            {
                // A failing after-uninstall script returns ScriptRunError. Outside force mode,
                // that skips the registration cleanup, add-ons and post steps below.
                result = RunAfterUnInstallCommands();
            }

            // The package's own registration is removed only when every earlier step succeeded or
            // force is set. Its outcome goes to cleanupResult rather than result, so it does not
            // stop the add-on and post-uninstall steps.
            if (result == ResultCode.OK || byForce)
            {
                if(Platform.isWindows)
                {
                    cleanupResult = CleanBRIVETORRegistry();
                }
                else
                {
                    cleanupResult = UpdateQIKDB();
                }
            }

            // A failed registration cleanup is reported as fatal here. The return value still
            // depends on result or force mode below.
            if (cleanupResult != ResultCode.OK)
            {
                Logger.LogError("Unable to clean the BRIVETOR registry, uninstall failed");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Uninstall failed!", ProgressMessageType.Fatal);
            }

            if (result == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.PostInstall, -1, "Finishing", ProgressMessageType.Info);
            }
            if (result == ResultCode.OK || byForce)
            {
                // UninstallAddOnComponents always returns OK; add-on failures only raise
                // forceErrorCount.
                result = UninstallAddOnComponents();
            }

            if (result == ResultCode.OK || byForce)
            {
                result = postUninstall();
            }
            // Runs after every outcome, success or failure, and deletes the resource folder and
            // the settings file. The false argument leaves older version folders alone.
            cleanup(false);
            // Reloads environment variables into this process after the PATH and variable removals
            // above.
            Shell.UpdateProcessEnvVar();
            // In force mode the status is chosen in this order: registration failure first, then
            // any counted error, else plain completion. OK is returned in all three cases.
            if (byForce)
            {
                string status = String.Empty;
                if (cleanupResult != ResultCode.OK)
                {
                    status = "Force uninstall failed";
                }
                else if (forceErrorCount > 0)
                {
                    status = "Force uninstall completed with some errors, please check the log.";
                }
                else
                {
                    status = "Force uninstall completed";
                }
                Logger.Log(status);
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, status, ProgressMessageType.Info);
                return ResultCode.OK;
            }

            else if (result == ResultCode.OK)
            {
                Logger.Log("Uninstall successful");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Uninstall successful", ProgressMessageType.Info);
                return ResultCode.OK;
            }
            else
            {
                // Only reached outside force mode with a failed step. The code is reported with a
                // message matching its kind and returned unchanged.
                return CheckAndReportUninstallResults(result);
            }
        }

        /// <summary>
        /// Refuses the uninstall when the package setting chkBoxSharedComponent is true. The fatal
        /// progress message is sent here, and the returned code is reported again by
        /// CheckAndReportUninstallResults.
        /// </summary>
        private static ResultCode CheckForSharedComponent()
        {
            Logger.Log("Checking shared components");
            if (Convert.ToBoolean(package.Settings.ItemValue("chkBoxSharedComponent") ))
            {
                ReportProgressController.UpdateProgress(
                runInfo, ExecuteStep.Done, -1, "Shared components cannot be uninstalled. Aborting Uninstall!", ProgressMessageType.Fatal);
                return ResultCode.CannotUninstallSharedComponent;
            }
            return ResultCode.OK;
        }


        /// <summary>
        /// Only logs. It never fails, so it has no effect on the step sequence.
        /// </summary>
        private static ResultCode checkEnvironment()
        {
            Logger.Log("Checking environment");
            return ResultCode.OK;
        }
        //Uninstall those componeents which are embed by the current component 
        private static ResultCode CheckingEmbeddedPackages()
        {


            // Walks the EmbeddedPackages table and uninstalls each listed file whose Uninstall
            // cell is empty or true. The result of each single uninstall is not checked here;
            // UninstallEmbeddedPackageFile counts its own failures. An exception ends the loop and
            // counts one error, and OK is still returned.
            try
            {
                // Check if the package contains embed packages and uninstall individually
                if (package.EmbeddedPackages != null)
                {
                    foreach (DataRow row in package.EmbeddedPackages.Rows)
                    {

                        if (!string.IsNullOrEmpty((row["PackageFile"].ToString())))
                        {
                            string zippedPackageFileToUninstall = (row["PackageFile"].ToString());

                            // An empty Uninstall cell means the package is uninstalled.
                            // Non-boolean text makes Convert.ToBoolean throw, and the catch below
                            // turns that into one counted error.
                            bool bUninstallPackage = (!string.IsNullOrEmpty((row["Uninstall"].ToString()))) ? Convert.ToBoolean(row["Uninstall"].ToString()) : true;

                            bool uninstall = true;
                            if (bUninstallPackage && uninstall)
                            {
                                UninstallEmbeddedPackageFile(zippedPackageFileToUninstall, byForce);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception occurred in uninstalling embedded packages");
                forceErrorCount++;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Uninstalls each required component except the one named Constants.QPMComponentName. A
        /// row is chosen when its AskUser value is DontAsk, when config.Dependencies is null, or
        /// when that list names it, ignoring case. The first failing component returns at once and
        /// leaves the remaining rows untouched.
        /// </summary>
        private static ResultCode UninstallRequiredComponents()
        {

            try
            {
                ResultCode res = ResultCode.OK;
                if (package.RequiredComponents != null)
                {
                    Logger.Log("Trying uninstallation of required components");

                    foreach (DataRow row in package.RequiredComponents.Rows)
                    {
                        string compName = row["ComponentName"].ToString();
                        string askVal = Util.GetColumnValue(row, "AskUser");
                        if (!string.IsNullOrEmpty(compName) && !compName.Equals(Constants.QPMComponentName))
                        {
                            // For example, with Dependencies holding "zlib", a row named ZLIB with
                            // AskUser Ask is processed and a row named curl is not. With
                            // Dependencies empty rather than null, only DontAsk rows are
                            // processed.
                            if (askVal == "DontAsk" || config.Dependencies == null || config.Dependencies.Contains(compName, StringComparer.OrdinalIgnoreCase))
                            {
                                res = UninstallDependenciesByName(row);
                                if (res != ResultCode.OK)
                                {
                                    return res;
                                }
                            }
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Any exception counts one error and is reported as a failed required-component
                // uninstall, which stops later steps outside force mode.
                forceErrorCount++;
                Logger.LogException(ex, "Exception occurred in uninstalling required components");
                return ResultCode.ErrorUninstallingRequiredComponents;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Removes one required component. Rows without Uninstall set to true are left alone and
        /// return OK. Embedded ones are removed from their packaged file through
        /// UninstallEmbeddedPackageFile. Others are removed by running brivetor uninstall with the
        /// quoted component name.
        /// </summary>
        private static ResultCode UninstallDependenciesByName(DataRow row)
        {
            string compName = row["ComponentName"].ToString();
            // Repeats the caller's name filter, so a direct call with an empty name or the
            // excluded name returns OK without doing anything.
            if (string.IsNullOrEmpty(compName) || compName.Equals(Constants.QPMComponentName))
            {
                return ResultCode.OK;
            }
            bool Embed = Util.GetColumnValue(row, "Embed", false);
            bool uninstall = Util.GetColumnValue(row, "Uninstall", false); 
            if (uninstall)
            {
                if (Embed)
                {
                    string embedFileName = Util.GetColumnValue(row, "EmbedFileName");
                    if (string.IsNullOrEmpty(embedFileName))
                    {
                        Logger.LogWarning("Unable to get file information for embedded component {0}", compName);
                        // A row flagged as embedded but without a file name returns FileNotFound.
                        // The caller passes this code on as the step's result.
                        return ResultCode.FileNotFound;
                    }
                    //Uninstall it:
                    ResultCode res = UninstallEmbeddedPackageFile(embedFileName, byForce);
                    // Any non-OK code from the embedded uninstall is collapsed into
                    // ErrorUninstallingRequiredComponents, so the child's exact code is not passed
                    // upward.
                    if (res != ResultCode.OK)
                    {
                        forceErrorCount++;
                        return ResultCode.ErrorUninstallingRequiredComponents;
                    }
                }
                else
                {
                    string response = String.Empty;
                    int responseCode = -1;
                    string cmdExe = "brivetor";
                    string cmdArguments = "";
                    // The -config option is added only when a non-empty CustomInstallPath exists;
                    // otherwise the child command uses its own default location.
                    if (config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals(""))
                    {
                        // For example, the component My App gives the arguments: uninstall "My
                        // App" -silent. In force mode, -force is appended after that.
                        cmdArguments = "uninstall " + QuoteArgument(compName) + " -silent";
                    }
                    else
                    {
                        cmdArguments = "uninstall " + QuoteArgument(compName) + " -config " + QuoteArgument(config?.CustomInstallPath) + " -silent";
                    }
                    if (byForce)
                    {
                        cmdArguments += " -force";
                    }
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, string.Format("Uninstalling required Component {0}", compName), ProgressMessageType.Info);
                    // Counts as failed when the shell call fails or the child exits non-zero. The
                    // exit code is turned into a ResultCode name for the message, and a code with
                    // no matching member leaves the reason text empty.
                    if (!Shell.executeShellCommand("\"" + cmdExe + "\"", cmdArguments, out response, out responseCode) || (responseCode != 0))
                    {
                        forceErrorCount++;
                        componentUninstallationErrorMessage = "Unable to install required component " + compName + ". Reason: " + Enum.GetName(typeof(ResultCode), responseCode);
                        Logger.LogError(componentUninstallationErrorMessage);
                        return ResultCode.ErrorUninstallingRequiredComponents;
                    }
                }


            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Uninstalls one packaged file taken from the resource folder, choosing how to run it by
        /// extension. An .exe is run directly with uninstall and the silent arguments. A .brivetor
        /// file is passed to the program at Constants.BRIVETORInstallationPath. A failure returns
        /// the child's exit code cast to ResultCode, so callers receive whatever code the child
        /// reported.
        /// </summary>
        public static ResultCode UninstallEmbeddedPackageFile(string packageFile, bool byForce=false)
        {
            try
            {
                // Only the file name of packageFile is kept and joined to the resource folder, so
                // any directory part in the table entry is ignored.
                string embeddedPackageFile = FileHelper.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(packageFile));

                string response = String.Empty;
                int responseCode = -1;
                // A file that is neither .exe nor .brivetor is not run. shellStatus stays false, so it
                // is reported as a failure with code -1. The extension check is case-sensitive.
                string cmdArguments = "-silent " + (byForce ? " -force" : "");
                // With force set, the argument text is "-silent  -force" with two spaces, which
                // still splits into two arguments.
                bool shellStatus = false;

                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, string.Format("Uninstalling embedded package {0}",
                    Path.GetFileName(packageFile)), ProgressMessageType.Info);



                if (Path.GetExtension(packageFile).Equals(".exe"))
                {
                    string arguments = "uninstall " + cmdArguments;
                    // The timeout is Constants.UninstallTimeoutMinutes times 60,000 milliseconds;
                    // for example, 10 minutes gives 600000.
                    shellStatus = Shell.executeShellCommand(embeddedPackageFile, arguments, out response, out responseCode, timeout: Constants.UninstallTimeoutMinutes * 1000 * 60);

                }
                else if (Path.GetExtension(packageFile).Equals(".brivetor"))
                {
                    string cmdExe = "";
                    if (config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals(""))
                    {
                        // Despite its name, cmdExe holds the argument string here. The program run
                        // is Constants.BRIVETORInstallationPath, called below.
                        cmdExe = "uninstall " + QuoteArgument(embeddedPackageFile) + "  " + cmdArguments; ;
                    }
                    else 
                    {
                        cmdExe = "uninstall " + QuoteArgument(embeddedPackageFile) + " -config " + QuoteArgument(config?.CustomInstallPath) +" " + cmdArguments;
                    }
                    
                    shellStatus = Shell.executeShellCommand(Constants.BRIVETORInstallationPath, cmdExe, out response, out responseCode, timeout: Constants.UninstallTimeoutMinutes * 1000 * 60);

                }

        
                // A failure is reported as a progress warning rather than an error. The decision
                // to stop is left to the caller through the returned code.
                if (!shellStatus || (responseCode != 0))
                {forceErrorCount++;
                    Logger.LogError("Error uninstalling embedded package {0}: {1}", embeddedPackageFile, response);
                    componentUninstallationErrorMessage = "Unable to uninstall " + Path.GetFileName(packageFile) + ". Reason: " + Enum.GetName(typeof(ResultCode), responseCode);
                    ReportProgressController.UpdateProgress(
                       runInfo, ExecuteStep.Uninstall, -1, componentUninstallationErrorMessage, ProgressMessageType.Warning);
                    // The exit code is cast directly: a child exiting with 3 returns
                    // (ResultCode)3, whether or not that value has a named member.
                    return (ResultCode)responseCode;
                }
            }
            catch (Exception e)
            {
                // Exceptions, for example from building the path or starting the child, are
                // counted and mapped to ErrorInUninstallingEmbeddedPackages.
                Logger.LogException(e, "Exception occurred in uninstallation of embedded package file {0}", packageFile);
                forceErrorCount++;
                return ResultCode.ErrorInUninstallingEmbeddedPackages;

            }
            return ResultCode.OK;
        }
        /// <summary>
        /// Wraps one argument in double quotes following the usual Windows command-line parsing
        /// rules. A null argument becomes "". For example, C:\dir\ becomes "C:\dir\\", and a\"b
        /// becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are only counted here; how many to write depends on whether a quote,
            // another character, or the end of the text follows them.
            foreach (char c in arg ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // A run of n backslashes before a quote is written as 2n+1. The 2n stand for
                    // the n literal backslashes, and the last one escapes the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are literal to the parser, so they are
                    // written back unchanged.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote added
            // next.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Runs a packaged .exe from the resource folder with "Uninstall -Silent" and the uninstall
        /// timeout. It returns true only when the call succeeds and the exit code is 0.
        /// </summary>
        private static bool UninstallEmbeddedComponentEXE(string embeddedPackageFile)
        {
            string embeddedPackageFilePath = FileHelper.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(embeddedPackageFile));
            //uninstall
            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, string.Format("Uninstalling embedded package {0}",
                Path.GetFileName(embeddedPackageFile)), ProgressMessageType.Info);
            string response;
            int responseCode;
            if (!Shell.executeShellCommand("\"" + embeddedPackageFilePath + "\"", "Uninstall -Silent", out response, out responseCode, timeout: Constants.UninstallTimeoutMinutes*1000*60) || responseCode != 0)
            {
                Logger.LogError("Error uninstalling embedded package {0}: {1}", embeddedPackageFilePath, response);
                return false;
            }
            return true;
        }


        /// <summary>
        /// When the package setting chkUninstallDoPreInstall is false, the BeforeUninstall scripts
        /// run first, and a failure returns ScriptRunError before any process is stopped.
        /// KillProcesses gets the same flag: true selects the StopProcesses table, false the
        /// StopProcessesBeforeUninstall table.
        /// </summary>
        private static ResultCode preUninstall()
        {
            Logger.Log("Running pre-uninstall tasks");
            bool runPreInstall = Convert.ToBoolean(package.Settings.ItemValue("chkUninstallDoPreInstall"));
            Logger.Log(string.Format("Run pre-install steps is set to: {0}", runPreInstall));
            if (!runPreInstall)
            {
                scriptErrorMessage = string.Empty;
                if (!ScriptRunner.RunScripts(package.BeforeUninstall, runInfo, out scriptErrorMessage, false))
                {
                    forceErrorCount++;
                    // The prefix names the failing step in the final message that
                    // CheckAndReportUninstallResults shows.
                    scriptErrorMessage = "Pre Uninstall step failed. " + scriptErrorMessage;
                    return ResultCode.ScriptRunError;
                }

            }
            KillProcesses(runPreInstall);
            return ResultCode.OK;
        }

        /// <summary>
        /// Deletes the installed files of every fileset that is not a resource, then removes
        /// folders left empty. A non-empty config.CustomInstallPath serves as the destination for
        /// all filesets; otherwise each fileset resolves its own. Deletion errors are counted but
        /// not returned: the method always returns OK and adds one to forceErrorCount if anything
        /// failed.
        /// </summary>
        private static ResultCode cleanFiles()
        {
            Logger.Log("Removing files");
            int errors = 0;
            foreach (BRIVETORFileset fileset in package.Filesets)
            {
                // Filesets of type Resource are skipped entirely, including their DLL registration
                // and binary recording.
                if (fileset.SetType == BRIVETORFileType.Resource)
                {
                    continue;
                }

                string destination = string.Empty;
                if (config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals(""))
                {
                    // Without a custom path, the destination is resolved from the package and
                    // fileset against the resource and target folders.
                    destination = BRIVETORAlias.getTargetFolder(package, fileset, runInfo.ResourceFolder,  runInfo.TargetFolder, true);
                }
                else
                {
                    destination = config.CustomInstallPath;
                }
                destination = FileHelper.NormalizePath(destination);
                // The destination heads this list. After the Reverse below, it is tried last,
                // after any folders listed in the fileset.
                List<string> foldersToRemove = new List<string>() { destination};
                List<string> foldersToCheck = new List<string>();
                foreach (BRIVETORFileInfo fileInfo in fileset.Filelist)
                {

                    string file = FileHelper.safePathCombine(destination, fileInfo.DestPath);

                    // handle folders and files differently

                    if (fileInfo.isFolder && !fileInfo.isSymlink)
                    {
                        // Only real folders are queued here; a symlink to a folder goes to the
                        // file branch and is deleted like a file.
                        foldersToRemove.Add(file);
                    }
                    else
                    {
                        //Unregister it if marked for unregiseration 
                        if (fileInfo.DLLRegister)
                        {
                            // Unregistration results are ignored, so a file is still deleted even
                            // when unregistering it failed.
                            UnRegisterDLLServerActiveX(file);
                           
                        }
                        //Unregister it if marked for unregiseration 
                        if (fileInfo.AssemblyRegister)
                        {
                            UnRegisterAssembly(file);
                        }
                        if (file.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Binaries are recorded before the NoUninstall check, so an .exe that
                            // stays on disk still takes part in PATH cleanup.
                            runInfo.binaries.Add(file);
                        }
                        if (fileInfo.NoUninstall)
                        {
                            Logger.Log("File {0} marked as No Uninstall. Skipping it!", fileInfo.DestPath);
                        }
                        else
                        {
                            try
                            {
                                // Symlinks are deleted without the existence check; plain files
                                // are deleted only if File.Exists finds them.
                                if (File.Exists(file) || fileInfo.isSymlink)
                                {
                                    Logger.Log("Removing file: {0}", file);
                                    File.Delete(file);
                                }
                            }
                            catch
                            {
                                Logger.LogWarning("Error deleting file: {0}", file);
                                errors++;
                            }

                            // Each file's parent folder and every ancestor up to the destination
                            // are queued for the empty-folder pass, each path only once.
                            string parent = Path.GetDirectoryName(file);
                            if (!foldersToCheck.Contains(parent))
                            {
                                foldersToCheck.Add(parent);
                            }
                            // Also check containing folders. Cannot use Parent() as we dont
                            // want to go to parents. Can stop at the destination
                            if (destination.EndsWith("/"))
                            {
                                // Trimming the slash lets the exact string comparison below match,
                                // since the parent paths built by GetDirectoryName and GetParent
                                // carry no trailing slash.
                                destination = destination.TrimEnd('/');
                            }
                            // For example, destination /opt/app and file /opt/app/lib/x/y.so give
                            // parent /opt/app/lib/x, then /opt/app/lib, then /opt/app, where the
                            // loop stops.
                            while (!parent.Equals(destination))
                            {
                                parent = Directory.GetParent(parent).FullName;
                                if (!foldersToCheck.Contains(parent))
                                {
                                    foldersToCheck.Add(parent);
                                }
                            }
                        }
                    }
                }

                //Remove empty folders:
                // sort in reverse to delete folders from the end and progress backwards
                foldersToCheck.Sort(delegate (string parentfolder, string childfolder)
                {
                    // Sorting by length and then reversing puts longer paths first. A child path
                    // is always longer than its parent, so /opt/app/lib/x is tried before
                    // /opt/app/lib, and that before /opt/app.
                    return parentfolder.Length.CompareTo(childfolder.Length);
                });
                foldersToCheck.Reverse();
                foreach (string dir in foldersToCheck)
                {
                    // RemoveDirectory deletes a folder only once it is empty, so deleting children
                    // first is what lets parents be removed in the same pass.
                    errors += RemoveDirectory(dir);
                }

                //remove directory structure finally
                //first reverse the list, so that the children folders are removed first                
                foldersToRemove.Reverse();
                foreach (string folder in foldersToRemove)
                {
                    // The listed folders are tried in reverse order of discovery, ending with the
                    // destination. Each is still deleted only if it is empty by then.
                    errors += RemoveDirectory(folder);
                }
            }
            if (errors > 0)
            {
                // One error is added for the whole step, however many files or folders failed; the
                // exact number goes only to the log.
                forceErrorCount++;
                Logger.LogError("Failed to remove {0} files/folders", errors);
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// On Windows, unregisters a COM file by its extension. .ocx and .dll files go through
        /// regsvr32 /u /s, and .exe files are run with /UnregServer. Any other extension, or a
        /// failed shell call, returns ErrorInUnregisteringDLL. On other platforms it returns OK
        /// without doing anything.
        /// </summary>
        static ResultCode UnRegisterDLLServerActiveX(string filePath)
        {
            if(!Platform.isWindows)
            {
                return ResultCode.OK;
            }
            string response = string.Empty;
            ResultCode retVal = ResultCode.OK;
            bool responseCode = true;
            switch (Path.GetExtension(filePath).ToLower())
            {
                case ".ocx":
                    //different OCXs need to be registered differently in 32bit and 64bit.
                    //32bit OCX should be on 64bit with 32bit version of regsvr32.exe
                    string exprms1 = string.Format("/u /s \"{0}\"", filePath);
                    // A 32-bit package on 64-bit Windows uses the SysWOW64 copy of regsvr32, and
                    // every other case uses System32. For example: %windir%\syswow64\regsvr32.exe
                    // /u /s "C:\app\x.ocx".
                    string regsvr32Path = Environment.ExpandEnvironmentVariables((package.is32BitApp && Environment.Is64BitOperatingSystem) ? @"%windir%\syswow64" : @"%windir%\system32");
                    responseCode = Shell.executeShellCommand(regsvr32Path + @"\regsvr32.exe", exprms1, out response);
                    break;
                case ".dll":
                    //different DLLs need to be registered differently in 32bit and 64bit.
                    //32bit dll should be on 64bit with 32bit version of regsvr32.exe
                    string exprms = string.Format("/u /s \"{0}\"", filePath);
                    string regsvr32Path2 = Environment.ExpandEnvironmentVariables((package.is32BitApp && Environment.Is64BitOperatingSystem) ? @"%windir%\syswow64" : @"%windir%\system32");
                    responseCode = Shell.executeShellCommand(regsvr32Path2 + @"\regsvr32.exe", exprms, out response);
                    break;
                case ".exe":
                    responseCode= Shell.executeShellCommand(filePath, "/UnregServer", out response);
                    break;
                default:
                    Logger.LogError("Cannot unregister anyother filetype");
                    responseCode = false;
                    break;
            }
            // Only the success of the shell call is checked for these commands; no exit code is
            // read.
            if (!responseCode)
            {
                Logger.LogError(response);
                return ResultCode.ErrorInUnregisteringDLL;
            }
            else
            {
                Logger.Log("Successfully unregistered " + filePath);
            }

            return retVal;

        }

        /// <summary>
        /// On Windows, runs regasm /u on the file. is64Bit is 1 exactly when a 32-bit package runs
        /// on 64-bit Windows, and it is passed to GetRegasmPath as that boolean. With no regasm
        /// path found, it returns UnableToFindRegAsm.
        /// </summary>
        static ResultCode UnRegisterAssembly(string filePath)
        {
            if(!Platform.isWindows)
            {
                return ResultCode.OK;
            }
            string response;
            ResultCode retVal = ResultCode.OK;
            int is64Bit = package.is32BitApp && Environment.Is64BitOperatingSystem ? 1 : 0;
            string netFrameworkPath = WinUtil.GetRegasmPath(is64Bit != 0);
            if (String.IsNullOrEmpty(netFrameworkPath))
            {

                return ResultCode.UnableToFindRegAsm;
            }
            if (!Shell.executeShellCommand(netFrameworkPath, "/u \"" + filePath + "\"", out response))
            {

                Logger.LogError(response);
                return ResultCode.ErrorInUnregisteringAssembly;
            }
            else
            {
                Logger.Log("Successfully unregistered assembly " + filePath);
            }
            return retVal;
        }


        /// <summary>
        /// Removes the package's default key when the CreateDefaultReg setting contains True. Then
        /// it deletes every key listed in RegistryCreate unless its row is marked NoUninstall. The
        /// whole key path of each row is deleted, not only the named value. The first exception
        /// stops the step with ResultCode.Exception.
        /// </summary>
        private static ResultCode cleanRegistry()
        {
            Logger.Log("Cleaning registry");

            // Delete "CreateDefaultReg"
            if (package.Settings.ItemValue("CreateDefaultReg").Contains("True"))
            {
                try
                {
                    // The default key is named after the package's display name, under
                    // Constants.OBVIRORegistryRoot in HKLM.
                    RegistryHelper.HKLMdeleteSubKey(Constants.OBVIRORegistryRoot, package.Properties.DisplayName, true);
                }
                catch (Exception e)
                {
                    forceErrorCount++;
                    Logger.LogException(e);
                    return ResultCode.Exception;
                }
            }
            if (package.RegistryCreate != null)
            {
                foreach (DataRow row in package.RegistryCreate.Rows)
                {
                    string hive = row["Hive"].ToString();
                    string keyPath = row["KeyPath"].ToString();
                    string valueName = row["ValueName"].ToString();
                    string type = row["Type"].ToString();
                    string value = row["ValueData"].ToString();
                    string dataType = row["Type"].ToString();
                    string canFail = row["CanFail"].ToString();
                    // An empty NoUninstall cell means the key is removed.
                    bool noUninstall = (!string.IsNullOrEmpty(row["NoUninstall"].ToString())) ? Convert.ToBoolean(row["NoUninstall"].ToString()) : false;  

                    //try to remove if not marked NoUninstall

                    try
                    {


                        if(!noUninstall)
                        {
                            RegHive reghive = RegistryHelper.ParseRegistryHive(hive);
                            // The existence check means only keys still present are deleted, so
                            // keys that are already gone do not end the step.
                            if (RegistryHelper.keyExists(reghive, keyPath))
                            {
                                RegistryHelper.deleteSubKey(reghive, "", keyPath, true);
                            }

                        }
                        
                    }
                    catch (Exception e)
                    {
                        forceErrorCount++;
                        Logger.LogException(e);
                        return ResultCode.Exception;
                    }
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Removes the desktop and Start menu shortcuts and the PATH entry for binaries recorded by
        /// cleanFiles. The flags are compared to the exact text "True", so any other value counts
        /// as false. Shortcut names come from the component name when one binary matches, and from
        /// each binary's own name when several match.
        /// </summary>
        private static ResultCode cleanEnvironment()
        {
            Logger.Log("Cleaning environment and shortcuts");
            bool desktopShortCut = (package.Settings["chkDesktopShortcut"] == "True");
            bool addToPath = (package.Settings["chkAddToPATH"] == "True");
            bool startMenu = (package.Settings["chkProgramGroup"] == "True");
            string appname = package.Settings["txtComponentName"] ?? "app";
            // Multi-app bundles will have the path for each binary set to Path
            // and Registry. On uninstall, we shouldn't be clearing out the environment
            // unless we are the app listed in TxtComponent. If that makes sense
            List<string> paths = new List<string>();
            // A component name starting with "brivetor" is treated as a single-app bundle, and nothing
            // is cleaned. Otherwise only binaries whose names appear in the component name are
            // handled.
            if (!appname.ToLower().StartsWith("brivetor"))//if its a single app bundle, dont process.
            {
                // For example, with the component name "MyTool Suite" and binaries mytool.exe and
                // helper.exe, only mytool.exe matches, because the test is whether the component
                // name contains the file name, ignoring case.
                paths = runInfo.binaries.Where(bin => appname.ToLower().Contains(Path.GetFileNameWithoutExtension(bin).ToLower())).ToList();
            }
            //if more than one, just do the first one.. most common is 2 binaries
            bool multiple = paths.Count > 1;
            foreach (string p in paths)
            {
                string actualName = multiple ? Path.GetFileNameWithoutExtension(p) : appname;
                // Delete "Desktop ShortCut" and "StartMenu Shortcut"
                if (desktopShortCut)
                {
                    actualName = Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, X86RedirectMode.x64), actualName) + ".lnk";
                    // Errors deleting a shortcut are ignored, so a locked or missing .lnk does not
                    // affect the result.
                    try
                    {
                        if (File.Exists(actualName)) 
                        {
                            File.Delete(actualName);
                        }
                    }
                    catch {

                    }
                }
                if (startMenu)
                {
                    actualName = Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.StartMenu, X86RedirectMode.x64), appname, actualName) + ".lnk";
                    try
                    {
                        if (File.Exists(actualName))
                        {
                            File.Delete(actualName);
                        }
                    }
                    catch {

                    }
                }
            }

            if (addToPath && paths.Count > 0)
            {
                // Only the folder of the first matching binary is removed from PATH.
                EnvironmentVars.RemoveFromPath(Path.GetDirectoryName(paths[0]), true);
            }


            OSSpecific.RefreshDesktop();

            return ResultCode.OK;
        }

        /// <summary>
        /// For each row of the Shortcuts table that has a File value, works out the shortcut name
        /// and removes it from the location named in Target. Targets are the common desktop, a
        /// folder under the common Start menu named after the package, or the startup registry
        /// entry. Delete errors are ignored, other exceptions count one error, and the method
        /// always returns OK.
        /// </summary>
        private static ResultCode CleanShortcuts()
        {
            Logger.Log("Creating shortcuts");
            ResultCode retVal = ResultCode.OK;


            // Parse the "Shortcut Tab"
            try
            {
                if (package.Shortcuts != null)
                {
                    string workingDir, arguments;
                    foreach (DataRow row in package.Shortcuts.Rows)
                    {
                        string fileName = row["File"]?.ToString();
                        string name = row["ShortcutName"]?.ToString();
                        string loc = row["Target"]?.ToString();
                        string iconPath = row["Icon"]?.ToString();
                        // At least a File is required. Otherwise, this is
                        // more likely a multi-line only for the scripts
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            //start removing variables
                            fileName = BRIVETORAlias.ResolveVariables(fileName, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                            // splitCommandLine separates the resolved text into the executable
                            // path, which lands in workingDir, and its arguments. Only the path is
                            // used, to derive a default name.
                            Shell.splitCommandLine(fileName, out workingDir, out arguments);
                            if (string.IsNullOrEmpty(name))
                            {
                                // For example, a resolved File of "C:\app\tool.exe" -v with no
                                // ShortcutName gives the name tool, so tool.lnk is removed.
                                name = Path.GetFileNameWithoutExtension(workingDir); // working dir is the exe path+args here
                            }
                            switch (loc.ToLower())
                            {
                                case "desktop":
                                    try
                                    {
                                        File.Delete(Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64), name + ".lnk"));
                                    }
                                    catch
                                    {

                                    }
                                    break;
                                case "program menu":
                                    // The Start menu folder is named after PackageName, with a
                                    // fixed fallback name when PackageName is null.
                                    string folder = Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu, X86RedirectMode.x64), package.PackageName ?? "Talvavan");
                                    
                                    try
                                    {

                                        File.Delete(Path.Combine(folder, name + ".lnk"));
                                        // Directory.Delete without recursion only succeeds on an
                                        // empty folder. The package folder is therefore removed
                                        // only once its last shortcut is gone; otherwise the
                                        // exception is swallowed.
                                        Directory.Delete(folder);
                                    }
                                    catch
                                    {

                                    }

                                    break;
                                case "startup":
                                    // Startup shortcuts are kept as a registry Run entry under the
                                    // shortcut name, not as a .lnk file.
                                    Shortcuts.RemoveRegistryRun(name);
                                    break;
                                default:
                                    // Any other Target value is skipped, and continue moves on to
                                    // the next row.
                                    continue;
                            }
                        }
                    }
                }
                OSSpecific.RefreshDesktop();
            }
            catch (Exception ex)
            {
                forceErrorCount++;
                Logger.LogException(ex, "Exception occured while cleaning shortcuts");
            }

            return retVal;

        }

        /// <summary>
        /// When the package added itself to PATH and cleanFiles recorded at least one binary,
        /// removes one folder from PATH. With isMultifolder set and a multi-version root known,
        /// that root is removed; otherwise the folder of the first recorded binary is removed.
        /// </summary>
        private static ResultCode CleanPaths()
        {
            if (package.Settings["chkAddToPATH"] == "True" && runInfo.binaries.Count > 0)
            {
                if(runInfo.isMultifolder && !String.IsNullOrEmpty(runInfo.MultiInstallDir))
                {
                    EnvironmentVars.RemoveFromPath(runInfo.MultiInstallDir, true);
                }
                else
                {
                    // For example, a first binary at C:\app\bin\tool.exe removes C:\app\bin from
                    // PATH.
                    EnvironmentVars.RemoveFromPath(Path.GetDirectoryName(runInfo.binaries[0]), true);
                }
                
            }
            OSSpecific.RefreshDesktop();
            return ResultCode.OK;
        }

        /// <summary>
        /// Removes each variable in the EnvironmentVariables table unless its NoUninstall cell is
        /// true. Rows whose Profile is Machine are removed with allUsers set, and all others
        /// without it. Name and value both go through CleanInput before removal. The first
        /// exception ends the loop and counts one error, and the step still returns OK.
        /// </summary>
        private static ResultCode DeleteEnvironmentVariables()
        {
            try
            {
                if (package.EnvironmentVariables != null)
                {
                    foreach (DataRow row in package.EnvironmentVariables.Rows)
                    {
                        string profile = row["Profile"].ToString();
                        string name = row["Name"].ToString();
                        string value = row["Value"].ToString();
                        string noUninstall = row["NoUninstall"].ToString();
                        // An empty NoUninstall cell means the variable is removed.
                        bool removeEnv = string.IsNullOrEmpty(noUninstall) || !Convert.ToBoolean(noUninstall);
                        bool allUsers = profile == "Machine";
                        if (removeEnv)
                        {
                            Logger.Log("Removing Environment Variables: {0}", name);

                            EnvironmentVars.CleanInput(ref name, ref value);
                            EnvironmentVars.RemoveEnvironmentVariable(name, value, allUsers);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                forceErrorCount++;
                Logger.LogException(ex, "Exception occured while deleting environment variable");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// For each extension, deletes the HKCR key of the extension and the ProgID key named by
        /// its default value. It then deletes the per-user key under Constants.HKCUFileAssociation
        /// and notifies the shell. Any exception ends the loop and counts one error, and the step
        /// still returns OK.
        /// </summary>
        private static ResultCode DeleteFileAssociations()
        {
            Logger.Log("Remove file assocation");
            try
            {
                foreach (DataRow row in package.FileAssociations.Rows)
                {
                    string ext = row["Extension"].ToString();
                    if (!string.IsNullOrEmpty(ext) && RegistryHelper.keyExists(RegHive.HKCR, ext))
                    {
                        // The extension key's default value names the ProgID. For example, .abc
                        // with default value App.Abc leads to deleting both the App.Abc key and
                        // the .abc key.
                        string progID = RegistryHelper.readValue(RegHive.HKCR, ext, "");
                        if (RegistryHelper.keyExists(RegHive.HKCR, progID))
                        {
                            RegistryHelper.deleteSubKey(RegHive.HKCR, "", progID, true);
                        }
                        RegistryHelper.deleteSubKey(RegHive.HKCR, "", ext, true);
                    }
                    //clear out default association for user, if any
                    if (RegistryHelper.keyExists(RegHive.HKCU, Constants.HKCUFileAssociation + ext))
                    {
                        // The shell is notified only when a per-user association was actually
                        // removed.
                        RegistryHelper.HKCUdeleteSubKey(Constants.HKCUFileAssociation, ext);

                        OSSpecific.ShellChangeNotify();
                    }
                }
            }
            catch (Exception ex)
            {
                forceErrorCount++;
                Logger.LogException(ex, "Exception occured while deleting file assocaition");
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Runs the AfterUninstall scripts. A failure stores a message prefixed with the step name,
        /// counts one error and returns ScriptRunError.
        /// </summary>
        private static ResultCode RunAfterUnInstallCommands()
        {
            // Initialize
            scriptErrorMessage = string.Empty;

            // Run post script
            if (!ScriptRunner.RunScripts(package.AfterUninstall, runInfo, out scriptErrorMessage, false))
            {
                forceErrorCount++;
                scriptErrorMessage = "Post Uninstall step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            return ResultCode.OK;
        }
        /// <summary>
        /// Only logs and returns OK, so the last step never fails.
        /// </summary>
        static ResultCode postUninstall()
        {
            Logger.Log("Running post-uninstall tasks");
            return ResultCode.OK;
        }
        /// <summary>
        /// On Windows, removes the package's traces from the registry. These are its Programs and
        /// Features entry under the Uninstall key in HKLM and HKCU, its component and package
        /// records keyed by component ID, its product key when the package is not shared, and its
        /// key under its company within Constants.OBVIRORegistryRoot. It always returns OK;
        /// exceptions from the registry helpers are not caught here.
        /// </summary>
        private static ResultCode CleanBRIVETORRegistry()
        {

            #region cleanup Windows Programs and Features
            //uninstall related windows reg cleanup
            string uninstallkey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            // For example, the display name My App gives
            // Software\Microsoft\Windows\CurrentVersion\Uninstall\My App, which is checked in both
            // hives.
            string displayname = uninstallkey + "\\" + package.Properties.DisplayName;
            if (RegistryHelper.keyExists(RegHive.HKLM, displayname))
            {
                RegistryHelper.HKLMdeleteSubKey(uninstallkey, package.Properties.DisplayName);
            }
            if (RegistryHelper.keyExists(RegHive.HKCU, displayname))
            {
                RegistryHelper.HKCUdeleteSubKey(uninstallkey, package.Properties.DisplayName);
            }           
 
            #endregion

            // CLEANUP BRIVETOR REGISTRY
            RegistryHelper.deleteSubKey(RegHive.HKLM, Constants.BRIVETORRegistryComponents, package.Properties.ComponentID.ToString());
            // The component and package records are both keyed by the component ID text, under
            // their own roots in HKLM.
            RegistryHelper.deleteSubKey(RegHive.HKLM, Constants.BRIVETORRegistryPackages, package.Properties.ComponentID.ToString());

            string sharedComponent = package.Settings.ItemValue("chkBoxSharedComponent");
            string productName = package.Settings.ItemValue("txtProductName") ;

            string componentName = package.Settings.ItemValue("txtComponentName");
            // The product key is deleted only when chkBoxSharedComponent and txtProductName are
            // both set and the flag reads false. An empty flag keeps the product key.
            if (!string.IsNullOrEmpty(sharedComponent) && !string.IsNullOrEmpty(productName) && !Convert.ToBoolean(sharedComponent))
            {
                RegistryHelper.deleteSubKey(RegHive.HKLM, Constants.BRIVETORRegistryProducts, productName);
            }


            // CLEANUP OBVIRO REGISTRY      
            //HKLM\\Talvavan\\<COMPANY>\\PACKAGENAME
            string company = package.Properties.Company;
            string name = package.Properties.DisplayName;
            // Deletes the key named after the display name under Constants.OBVIRORegistryRoot
            // followed by the company name.
            RegistryHelper.deleteSubKey(RegHive.HKLM, Constants.OBVIRORegistryRoot + "\\" + company, name);


            return ResultCode.OK;
        }

        /* Always removes the downloaded files and
         * cleans up the Multifolder if required */
        private static ResultCode cleanup(bool previousVersions = false)
        {
            // Each part has its own catch, so a failure in one part does not stop the others, and
            // the method always returns OK.
            Logger.Log("Cleaning up");

            try
            {
                // The downloaded resource folder is deleted recursively, and any failure is
                // ignored.
                Directory.Delete(runInfo.ResourceFolder, true);
            }
            catch { }
            try
            {
                // Once the settings file is gone, a later run for this package falls back to an
                // explicit path or OBVIRO_INSTALL_DIR to find its folder.
                if (File.Exists(configFilePath))
                {
                    File.Delete(configFilePath);
                }

                if (previousVersions && runInfo.isMultifolder && Directory.Exists(runInfo.MultiInstallDir))
                {
                    foreach (string dir in Directory.GetDirectories(runInfo.MultiInstallDir).Where(d => Regex.IsMatch(d, @"[\\/]\d+\.\d+\.\d+\.\d+$")).ToList())
                    {
                        Logger.Log("Deleting installed version: " + dir);
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch
                        {
                            Logger.Log("Failed to delete folder!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception enumerating version folders");
            }


            return ResultCode.OK;
        }

        /// <summary>
        /// Stops every running process named in the chosen table, except the current process. Each
        /// is first asked to close its main window, and is killed at once if that request is not
        /// sent, for example when it has no window. Then all collected processes are checked once a
        /// second for about ten seconds and killed again while still alive.
        /// </summary>
        private static void KillProcesses(bool killPreInstallProcess)
        {
            var processList = new List<Process>();
            SerializableTable processTable;
            int currprocessId = Process.GetCurrentProcess().Id;

            // Initialize
            if (killPreInstallProcess)
            {
                processTable = package.StopProcesses;
            }
            else
            {
                processTable = package.StopProcessesBeforeUninstall;
            }

            if (processTable != null)
            {
                // Kill all processes
                foreach (DataRow row in processTable.Rows)
                {
                    var name = row["ProcessName"].ToString();
                    // Names are matched without extension, so a row tool.exe matches processes
                    // named tool.
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
                    {
                        if (p.Id != currprocessId) //handled self guard for BRIVETOR process kill
                        {
                            Logger.Log("Closing process {0} - {1}", p.Id, p.ProcessName);
                            try
                            {
                                // The process is collected before the close attempt, so it is
                                // still checked below even if that attempt throws.
                                processList.Add(p);
                                if (!p.CloseMainWindow())
                                {
                                    p.Kill();
                                }
                            }
                            catch (Exception ex)
                            {
                                forceErrorCount++;
                                Logger.LogException(ex, "Failed to kill process");
                            }
                        }
                    }
                }

                // Check if all processes are closed, otherwise kill them (again)
                if (processList.Count > 0)
                {
                    try
                    {
                        // Waits at most about 10 seconds, checking once a second and killing any
                        // process still alive. The handles are closed once the wait is over, since
                        // HasExited on a closed Process throws.
                        DateTime endTime = DateTime.Now.AddSeconds(10);
                        bool allClosed = false;
                        while (!allClosed && DateTime.Now < endTime)
                        {
                            allClosed = true;
                            foreach (Process p in processList)
                            {
                                if (!p.HasExited)
                                {
                                    allClosed = false;
                                    p.Kill();
                                }
                            }
                            if (!allClosed)
                            {
                                Thread.Sleep(1000);
                            }
                        }
                        foreach (Process p in processList)
                            p.Close();
                        if (!allClosed)
                        {
                            Logger.LogWarning("Could not kill process");
                        }
                    }
                    catch (Exception ex)
                    {
                        forceErrorCount++;
                        Logger.LogException(ex, "Exception in killing process");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a folder only if it exists and is empty. It returns 1 when the check or the
        /// delete throws, and 0 otherwise; a folder that still holds entries is left alone and
        /// counts as 0.
        /// </summary>
        private static int RemoveDirectory(string dir)
        {

            int warnings = 0;
            try
            {
                //Check if diretory exists and has no files for deleting directory
                if (Directory.Exists(dir) 
                    && !(Directory.EnumerateFileSystemEntries(dir).Any()))
                {
                    Logger.Log("Removing directory: {0}", dir);
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                Logger.LogWarning("Error deleting folder: {0}", dir);
                warnings++;
            }
            return warnings;
        }

        /// <summary>
        /// Maps a failure code to its final progress message and returns the code unchanged. Script
        /// errors show scriptErrorMessage, and required-component failures show
        /// componentUninstallationErrorMessage under the Install step. Any other code is reported
        /// as Fatal with its number and name, in the form "Error Code: number=name".
        /// </summary>
        private static ResultCode CheckAndReportUninstallResults(ResultCode res)
        {
            if (res == ResultCode.OK)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Uninstall successful", ProgressMessageType.Info);
                return ResultCode.OK;
            }
            else if (res == ResultCode.ScriptRunError)
            {

                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, scriptErrorMessage + " Aborting Uninstallation. ", ProgressMessageType.Error);
            }

            else if (res == ResultCode.CannotUninstallSharedComponent)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, scriptErrorMessage + " Aborting Uninstallation. Cannot uninstall shared components", ProgressMessageType.Error);
            }

            else if (res == ResultCode.ErrorUninstallingRequiredComponents)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, componentUninstallationErrorMessage, ProgressMessageType.Error);
            }
            else
            {

                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, String.Format("Uninstall failed!\nError Code: {0}={1}", (int)res, res.ToString()), ProgressMessageType.Fatal);
            }




            return res;
        }

        #region Add on component uninstall
        /// <summary>
        /// Uses the same selection rules as UninstallRequiredComponents, but with config.Addons. A
        /// failing add-on only counts an error, so this step never stops the uninstall and always
        /// returns OK. For example, with Addons empty rather than null, only rows whose AskUser is
        /// DontAsk are removed.
        /// </summary>
        private static ResultCode UninstallAddOnComponents()
        {

            try
            {
                if (package.AddOnComponents != null)
                {
                    Logger.Log("Trying uninstallation of AddOn components");

                    foreach (DataRow row in package.AddOnComponents.Rows)
                    {
                        string compName = row["ComponentName"].ToString();
                        string askVal = Util.GetColumnValue(row, "AskUser");
                        if (!string.IsNullOrEmpty(compName) && !compName.Equals(Constants.QPMComponentName))
                        {
                            if (askVal == "DontAsk" || config.Addons == null || config.Addons.Contains(compName, StringComparer.OrdinalIgnoreCase))
                            {
                                // Even when one add-on fails, the loop moves on to the next row.
                                ResultCode res = UnnstallAddOnByName(row);
                                if(res != ResultCode.OK)
                                {
                                    //record error
                                    forceErrorCount++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                forceErrorCount++;
                Logger.LogException(ex, "Exception occurred in uninstalling AddOn components");

            }
            return ResultCode.OK;
        }
              

        /// <summary>
        /// Removes one add-on the same way UninstallDependenciesByName removes a required
        /// component. Here the outcomes of the embedded uninstall and the brivetor command are not
        /// checked, so only a missing EmbedFileName returns a code other than OK. The name
        /// Constants.QPMComponentName is filtered by the caller, not here.
        /// </summary>
        private static ResultCode UnnstallAddOnByName(DataRow row)
        {           
            bool Embed = Util.GetColumnValue(row, "Embed", false);            
            bool uninstall = Util.GetColumnValue(row, "Uninstall", false);
            string compName = row["ComponentName"].ToString();           

            if (uninstall)
            {
                if (Embed)
                {
                    string embedFileName = Util.GetColumnValue(row, "EmbedFileName");
                    if (string.IsNullOrEmpty(embedFileName))
                    {
                        Logger.LogWarning("Unable to get file information for embedded component {0}", compName);
                        return ResultCode.FileNotFound;
                    }                    
                    UninstallEmbeddedPackageFile(embedFileName, byForce);
                }
                else
                {
                    string response = String.Empty;
                    int responseCode = -1;
                    string cmdExe = "brivetor";
                    string cmdArguments = "";
                    if (config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals(""))
                    {
                        cmdArguments = "uninstall " + QuoteArgument(compName) + " -silent";
                    }
                    else
                    {
                        cmdArguments = "uninstall " + QuoteArgument(compName) + " -config " + QuoteArgument(config?.CustomInstallPath) + " -silent";
                    }
                    if (byForce)
                    {
                        cmdArguments += " -force";
                    }
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Uninstall, -1, string.Format("Uninstalling AddOn Component {0}", compName), ProgressMessageType.Info);
                    // The exit code is read but not checked, and no timeout is passed, unlike the
                    // embedded-file uninstall.
                    Shell.executeShellCommand("\"" + cmdExe + "\"", cmdArguments, out response, out responseCode);
                    
                }


            }

            return ResultCode.OK;
        }
        #endregion

        /// <summary>
        /// On systems other than Windows, removes the package's registration through
        /// ComponentHelper instead of the registry. With multiple installs enabled, RemoveComponent
        /// receives the whole RuntimeInfo. Otherwise, the installed record found at the start is
        /// deleted by its component ID, and a missing record is only logged. It always returns OK.
        /// </summary>
        private static ResultCode UpdateQIKDB()
        {
            //get componentid:
            //remove from db
            if(Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "false"))
            {
                ComponentHelper.RemoveComponent(runInfo);
            }
            else
            {
                // installedComponent is the record looked up at the start of UninstallPackage,
                // before any files were removed.
                if (installedComponent != null && !string.IsNullOrEmpty(installedComponent.ComponentID.ToString()))
                {
                    ComponentHelper.DeleteComponent(installedComponent.ComponentID.ToString());
                }
                else
                {
                    Logger.LogError("Installed component seems to be null hence unable to update DB");
                }
            }
            


            return ResultCode.OK;
        }


    }
}
