using JaldaTro.BRIVETORCatalog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace JaldaTro
{
    // This class qould contain all the methods necessary to complete installation of BRIVETOR packages
    public class PackageInstaller
    {
        // Input parameters
        static QCCReader BRIVETORReader;
        /// <summary>
        /// The parsed package whose Settings, Properties and tables every step reads; each public
        /// entry point reassigns it from RuntimeInfo.Package before calling any step, so a step
        /// only sees the package of the latest entry-point call.
        /// </summary>
        static BRIVETORPackage package;
        /// <summary>
        /// Package path as first received; RepositoryAddPackage later points runInfo.PackageFile at
        /// the repository copy but leaves this field alone, so UpdateQIKDB hands the original path
        /// to AddUninstallEntry.
        /// </summary>
        static string packageFile;
        /// <summary>
        /// Destinations of extracted files flagged DLLRegister, filled by extractFiles and consumed
        /// by RegisterDLLServerActiveX; recreated empty at the start of InstallPackage and
        /// VerifyLicense so paths from an earlier run are not registered again.
        /// </summary>
        static List<string> FileToBeRegistered;
        /// <summary>
        /// Destinations of extracted files flagged AssemblyRegister, filled by extractFiles and
        /// consumed by RegisterAssembly; reset together with FileToBeRegistered.
        /// </summary>
        static List<string> AssemblyToBeRegistered;
        /// <summary>
        /// The RuntimeInfo passed to the entry point itself, so TargetFolder, configPath,
        /// PackageFile, binaries and the multifolder flags written by the steps are seen by the
        /// caller afterwards.
        /// </summary>
        static RuntimeInfo runInfo;
        /// <summary>
        /// Running sum, in bytes, of Filesize for every file entry reached by extractFiles, passed
        /// to AddUninstallEntry. No entry point resets it, so a second install in the same process
        /// adds onto the first total.
        /// </summary>
        static long totalSize = 0;
        static bool nocheck = false;
        /// <summary>
        /// When set, the gated steps in InstallPackage run even after an earlier step failed, the
        /// already-installed and always-install version checks are skipped, and nested package
        /// installs for components receive -force.
        /// </summary>
        static bool byForce = false;
        /// <summary>
        /// Failure text from the pre- or post-install scripts, prefixed with the failing phase;
        /// CheckAndReportInstallResults shows it for ScriptRunError.
        /// </summary>
        static string scriptErrorMessage;
        /// <summary>
        /// Set when an incompatible component cannot be uninstalled, with the exit code translated
        /// by errorCodeToStr; shown for CannotUninstallIncompatibleComponent.
        /// </summary>
        static string incompatibleCompInstallationErrorMessage;
        /// <summary>
        /// Latest failure text from InstallComponentByName. It is emptied only at type
        /// initialization, so once set it stays for later runs in the process and, when non-empty,
        /// replaces the code text for any result that CheckAndReportInstallResults has no dedicated
        /// message for.
        /// </summary>
        static string componentInstallationErrorMessage = string.Empty;

        /// <summary>
        /// Result of UpdateQIKDB, reset to OK per run; in force mode this, not res, is what
        /// InstallPackage returns, so a force run counts as successful whenever the component
        /// record was saved.
        /// </summary>
        static ResultCode resFromUpdateRegistry;

        /// <summary>
        /// Human-readable lines, one per component whose result is outside
        /// Constants.AllowedDependencyErrors, added by InstallComponentByName; nothing in this
        /// class clears the list.
        /// </summary>
        public static List<string> installSummary = new List<string>();

        /// <summary>
        /// Options from the config file or a custom folder. InstallPackage assigns it only when a
        /// config path or the install-directory environment variable is present; otherwise it keeps
        /// the value from an earlier call, and null means defaults, which is why most steps read it
        /// with the null-conditional operator.
        /// </summary>
        static InstallConfig config = null;

        /// <summary>
        /// Count of failures that steps logged and then either tolerated or returned; reset per
        /// run. In force mode a non-zero count turns the final message into the
        /// completed-with-errors text.
        /// </summary>
        static int forceErrorCount;        

        /// <summary>
        /// Value of the RebootAfterInstall setting that makes postInstall restart the machine
        /// without delay.
        /// </summary>
        const string ForceReboot = "optRebootForce";
        const string NeverReboot = "ForceRebootoptRebootNever";
        const string AutoReboot = "ForceRebootoptRebootAuto";
        const string AskReboot = "ForceRebootoptRebootAsk";
        

        // Public method to install the package. Returns the resultcode of the object
        // At the end of installation, return the result
        public static ResultCode InstallPackage(RuntimeInfo info)
        {
            // Holds the latest step result. Every gated step overwrites it, so in force mode a
            // later success hides an earlier failure; force mode therefore reports through
            // forceErrorCount and resFromUpdateRegistry instead.
            ResultCode res = ResultCode.OK;

            // Assign the local variables
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;
            // Per-run state is reset here because the fields are static and survive between calls;
            // config, totalSize, installSummary and componentInstallationErrorMessage are not part
            // of this reset.
            FileToBeRegistered = new List<string>();
            AssemblyToBeRegistered = new List<string>();
            nocheck = info.noCheck;
            byForce = info.byForce;            
            resFromUpdateRegistry = ResultCode.OK;
            forceErrorCount = 0;

            // The command is compared lower-cased, so EXTRACT or Install also match. extract needs
            // an ExtractInstallType package and install needs a DefaultInstallType one; any other
            // command passes both checks. A null package or Properties yields null through the
            // null-conditional operators, which matches neither constant, so both commands return
            // BadInput then.
            if (runInfo.Command.ToLower() == "extract")
            {
                if (package?.Properties?.InstallType != Constants.ExtractInstallType)
                {
                    Console.WriteLine("[Error] : Extract can't be used for Install Type products, Use Install instead");
                    return ResultCode.BadInput;
                }
            }

            if (runInfo.Command.ToLower() == "install")
            {
                if (package?.Properties?.InstallType != Constants.DefaultInstallType)
                {
                    Console.WriteLine("[Error] : Install can't be used for ExtractOnly Type products, Use Extract instead");
                    return ResultCode.BadInput;
                }
            }

            // A missing setting falls back to the string False. The flag later appends the version
            // to custom paths, skips the downgrade and previous-version checks, and forces
            // component installs in the Always and IfNeeded paths.
            var isMultiVersion = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");

            // isMultifolder reflects this package's PreviousVersions setting and wasMultifolder
            // the installed record's flag. CheckPreviousVersion uninstalls the old version
            // whenever the two differ, and cleanup prunes old version folders only when
            // isMultifolder is true.
            runInfo.isMultifolder = package.Settings.ItemValue("PreviousVersions") == Constants.AllowMultipleVersions;
            var compInfo = ComponentHelper.GetInstalledComponent(runInfo.Package.Properties.ComponentID.ToString());
            runInfo.wasMultifolder = (compInfo != null) && (compInfo.isMultiversion);
            runInfo.MultiInstallDir = Path.GetDirectoryName(runInfo.TargetFolder);
            runInfo.binaries = new List<string>();

            Logger.Log("Installing package: {0} byForce: {1}", packageFile, byForce);
            // Precedence: an existing config file is parsed; a configPath that is not a file is
            // taken as the install folder; with no configPath the process environment variable is
            // used; with none of them config keeps its previous value.
            if (!string.IsNullOrEmpty(info.configPath))
            {
                if (File.Exists(info.configPath))
                {
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Config File Present", ProgressMessageType.Info);

                    info.configPath = FileHelper.NormalizePath(info.configPath);
                    // config is replaced here; later steps read CustomInstallPath,
                    // NoAppendVersion, PreInstallChecks, Dependencies, Addons and
                    // InstallCheckedAddons from it.
                    config = Json.Deserialize<InstallConfig>(File.ReadAllText(info.configPath), "yyyy-MM-dd HH:mm:ss.f");

                    if (isMultiVersion && !config.NoAppendVersion && !string.IsNullOrEmpty(config.CustomInstallPath))
                    {
                        config.CustomInstallPath = Path.Combine(config.CustomInstallPath, package?.Properties?.Version);
                    }

                    // The config is kept beside the cached packages as the package file name
                    // without extension, an underscore and the config file name. If the copy
                    // fails, runInfo.configPath still holds the normalized original path, since
                    // info and runInfo are the same object.
                    var newConfigPath = Path.Combine(Constants.BRIVETORPackageCache, Path.GetFileNameWithoutExtension(info.PackageFile) + "_" + Constants.BRIVETORInstallConfig);
                    if (FileHelper.CopyFile(info.configPath, newConfigPath, true) < 0)
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Cannot Copy Configuration File", ProgressMessageType.Info);
                    }
                    else
                    {
                        runInfo.configPath = newConfigPath;
                    }
                }
                else
                {
                    //Takes folderPath as input for backward compatibility
                    config = new InstallConfig
                    {
                        CustomInstallPath = info.configPath
                    };
                }
            }
            else
            {
                string installDir = Environment.GetEnvironmentVariable("OBVIRO_INSTALL_DIR", EnvironmentVariableTarget.Process);
                if (!string.IsNullOrEmpty(installDir))
                {
                    config = new InstallConfig();
                    if (isMultiVersion)
                    {
                        config.CustomInstallPath = Path.Combine(installDir, package?.Properties?.Version);
                    }
                    else
                    {
                        config.CustomInstallPath = installDir;
                    }
                }
            }
            // A non-empty custom path replaces TargetFolder for all later steps; extractFiles also
            // uses it for every non-resource fileset instead of the per-fileset destination.
            if (config != null && !string.IsNullOrEmpty(config.CustomInstallPath) && !config.CustomInstallPath.Equals(""))
            {
                runInfo.TargetFolder = config.CustomInstallPath;
            }
            Logger.Log("Target folder: {0}", runInfo.TargetFolder);
            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Checking environment", ProgressMessageType.Info);
            // Must run after config is settled and before the required and add-on components are
            // processed, because processComponents reads the name-to-version dictionaries it
            // builds.
            retrieveConfigComponentsWithVersion();


            //Perform sanity check, condition check, os validations
            res = SanityChecks();
            // The first five checks return immediately on failure, even in force mode, before any
            // install step runs; sanity and image failures are reported as Fatal, the others as
            // Error.
            if (res != ResultCode.OK)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Fatal);
                return res;
            }

            //Perform license check
            res = VerifyLicenseBeforeInstallation();
            if (res != ResultCode.OK)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Error);
                return res;
            }

            // Enforced only when the package's image setting is true; otherwise it passes at once.
            res = CheckForTalvavanImage();
            if (res != ResultCode.OK)
            {
                // Report error to UI and get out of the method
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Fatal);
                return res;
            }

            // Check if condition specified in package file is met
            res = EvaluateCondition();
            if (res != ResultCode.OK)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Error);
                return res;
            }


            // Covers a 64-bit OS requirement, the OS version range, admin rights on Windows and
            // free space per drive, in that order.
            res = checkEnvironment();
            if (res != ResultCode.OK)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Error);
                return res;
            }

            // The downgrade check runs only for single-version packages. Only DowngradeError
            // returns here; AlreadyInstalled or WrongVersion stay in res, so without force every
            // gated step is skipped and the check after extraction returns that code, while with
            // force the pipeline carries on.
            if (!isMultiVersion)
                res = CheckForDowngrade();

            if (res == ResultCode.DowngradeError)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(res), ProgressMessageType.Error);
                return res;
            }

            //Update process environment variables
            Shell.UpdateProcessEnvVar();

            // Gate used by every later step: run while all results so far are OK, or always in
            // force mode. Steps that only report progress are gated the same way, so messages stop
            // together with the work.
            if (res == ResultCode.OK || byForce)
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Checking previous version", ProgressMessageType.Info);
            }

            if (res == ResultCode.OK || byForce)
            {
                // Skipped for multi-version packages. byForce is passed so that the
                // already-installed comparison is skipped in force mode.
                if (!isMultiVersion)
                    res = CheckPreviousVersion(byForce);
            }

            if (res == ResultCode.OK || byForce)
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Download, -1, "Checking dependencies", ProgressMessageType.Info);

            // Check & Install Framework
            if (res == ResultCode.OK || byForce)
                res = checkFrameworkDependencies();

            // Get embedded packages
            if (res == ResultCode.OK || byForce)
                res = GetEmbeddedPackages();

            // Install dependencies if any
            if (res == ResultCode.OK || byForce)
                res = processRequiredComponents();


            //Check for package incompatibility
            if (res == ResultCode.OK || byForce)
                res = checkPackageIncompatiblity();

            // Perform pre-install steps
            if (res == ResultCode.OK || byForce)
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Preparing system", ProgressMessageType.Info);

            // Pre-install scripts run before processes are stopped and files are written; a script
            // failure gives ScriptRunError, shown later with scriptErrorMessage.
            if (res == ResultCode.OK || byForce)
                res = preInstallScripts();

            // Processes listed by the package are closed before extraction so their files can be
            // replaced; FileInUse is returned if any are still running after the waits.
            if (res == ResultCode.OK || byForce)
                res = KillProcesses();

            // Start the extraction of files
            if (res == ResultCode.OK || byForce)
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Extract, -1, "Extracting files", ProgressMessageType.Info);

            // In force mode res now holds only this step's result, because each gated step
            // overwrote it. The check that follows returns any non-OK result even in force mode,
            // so a failed extraction, or a failure carried over without force, ends the run
            // without cleanup or the final report.
            if (res == ResultCode.OK || byForce)
                res = extractFiles();

            //Return with error if exists so forcefully uninstalled changes are made
            if (res != ResultCode.OK)
                return res;

            // Start the configuration activity
            if (res == ResultCode.OK || byForce)
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, "Configuring system", ProgressMessageType.Info);

            // Register any ActiveX/COM DLL if needed
            if (res == ResultCode.OK || byForce)
                res = RegisterDLLServerActiveX();

            // Assemblies queued during extraction are registered after COM servers; both steps do
            // nothing off Windows.
            if (res == ResultCode.OK || byForce)
                res = RegisterAssembly();

            // registry settings
            if (res == ResultCode.OK || byForce)
                res = registrySettings();

            // Creating shortcuts
            if (res == ResultCode.OK || byForce)
                res = CreatingShortcuts();

            // Adding folder to PATH
            if (res == ResultCode.OK || byForce)
                res = AddFolderToPath();

            // Setting Environment vars
            if (res == ResultCode.OK || byForce)
                res = AddEnvironmentVariables();

            // Setting file associations
            if (res == ResultCode.OK || byForce)
                res = setFileAssociations();

            // Perform after-install steps
            if (res == ResultCode.OK || byForce)
                res = RunAfterInstallCommands();

            // The returned code is discarded, so a failed repository copy is only a warning. On
            // success runInfo.PackageFile points at the repository copy before UpdateQIKDB passes
            // runInfo to ComponentHelper.CreateComponent.
            if (res == ResultCode.OK || byForce)
                RepositoryAddPackage();

            // Update the BRIVETOR Registry
            if (res == ResultCode.OK || byForce)
                res = resFromUpdateRegistry = UpdateQIKDB();

            // Post-Installation
            if (res == ResultCode.OK || byForce)
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.PostInstall, -1, "Finishing", ProgressMessageType.Info);

            // Add-ons are installed after the component record is saved; processAddOnComponents
            // returns OK, so add-on failures only show in installSummary, forceErrorCount and
            // componentInstallationErrorMessage.
            if (res == ResultCode.OK || byForce)
                res = processAddOnComponents();

            // finalizing actions like result reporting, starting and reboot etc.
            if (res == ResultCode.OK || byForce)
                res = postInstall();

            // Cleanup temporary resources
            cleanup(res == ResultCode.OK);

            // cleanup above runs in both modes but prunes old version folders only when res is OK.
            // In force mode the message depends first on the registry update and then on
            // forceErrorCount: a saved record with two tolerated failures gives the
            // completed-with-errors text.
            if (byForce)
            {
                string s = string.Empty;
                if (resFromUpdateRegistry != ResultCode.OK)
                {
                    s = "Force install failed";
                }
                else if (forceErrorCount > 0)
                {
                    s = "Force install completed with some errors, please check the install log. Application may not be functional";
                }
                else
                {
                    s = "Force install completed";
                }
                Logger.Log(s);
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, s, ProgressMessageType.Info);
                // Force mode skips CheckAndReportInstallResults and returns the registry update
                // result, whatever the other steps returned.
                return resFromUpdateRegistry;
            }

            // Non-force runs report through CheckAndReportInstallResults, which shows a message
            // and returns res unchanged.
            return CheckAndReportInstallResults(res);
        }

        /// <summary>
        /// Only checks that the package names a component type; a null package or Properties also
        /// fails through the null-conditional operators.
        /// </summary>
        private static ResultCode SanityChecks()
        {
            if (string.IsNullOrEmpty(package?.Properties?.ComponentType))
            {
                Logger.LogError("Project file does not contain component type. Cannot process further for installation as the file could be corrupted");
                return ResultCode.ComponentTypeMissing;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Runs only when the licenseCheckRequired setting is true. Rows are tried in order and the
        /// first successful LicenseCheck returns OK, so one licensed feature out of several is
        /// enough; each failure before it is logged with the machine key. With no rows or no table
        /// the result is LicenceError.
        /// </summary>
        private static ResultCode VerifyLicenseBeforeInstallation()
        {
            if (Convert.ToBoolean(package.Settings.ItemValue("licenseCheckRequired")))
            {
                Logger.Log("Verify license before installation");

                if (package.LicensedFeatures != null)
                {
                    foreach (DataRow row in package.LicensedFeatures.Rows)
                    {
                        string productName = row["ProductName"].ToString();
                        string productID = row["ProductID"].ToString();
                        string featureName = row["FeatureName"].ToString();
                        string featureID = row["FeatureID"].ToString();

                        if (JalreRio.Net.Lime.LicenseCheck(productID, featureID) == JalreRio.Net.LimeReturnCode.SUCCESS)
                        {
                            Logger.Log("License check for productID: {0} and featureID: {1} is successful", productID, featureID);
                            return ResultCode.OK;
                        }
                        else
                        {
                            Logger.LogError("License check for productID: {0} and featureID: {1} failed on machine {2}", productID, featureID, JalreRio.Net.Lime.ComputerKey);
                        }
                    }
                }
                return ResultCode.LicenceError;
            }
            else
            {
                Logger.LogDebug("Skipping license check before installation");
                return ResultCode.OK;
            }
           
        }
        /// <summary>
        /// Checks run in order and the first failure returns. Any exception, such as a setting that
        /// is not a boolean or a drive that cannot be queried, becomes ResultCode.Exception.
        /// </summary>
        private static ResultCode checkEnvironment()
        {
            Logger.Log("Checking environment");
            try
            {
                if (Convert.ToBoolean(package.Settings.ItemValue("Requirex64OS")) && !Environment.Is64BitOperatingSystem)
                {
                    Logger.LogError("Client machine is not a 64-bit OS as required by the package");
                    return ResultCode.OSRequirementError;
                }

                // The setting values are names that OSVersionMet looks up in Constants.OSVersion;
                // names not found there impose no bound.
                string maxOSVersion = package.Settings.ItemValue("comboBoxMaxOSVersion");
                string minOSVersion = package.Settings.ItemValue("comboBoxMinOSVersion");
                if (!OSVersionMet(minOSVersion, maxOSVersion))
                {
                    Logger.LogError("Min/Max OS version is not met (Current OS version: {0}). Minimum OS version specified: {1} and Max OS version specified: {2}", Platform.Version, minOSVersion, maxOSVersion);
                    return ResultCode.OSRequirementError;
                }

                // Admin rights are checked only on Windows and only when the setting exists; a
                // present but non-boolean value throws and becomes ResultCode.Exception.
                if (Platform.isWindows)
                {
                    string requireAdmin = package.Settings.ItemValue("RequireAdmin");
                    if (requireAdmin != null)
                    {
                        bool needed = Convert.ToBoolean(requireAdmin);
                        if (needed && !OSEnvironment.IsAdministrator)
                        {
                            Logger.LogError("Current User is not a admin as required by the package");
                            return ResultCode.UserRoleError;
                        }
                    }
                }

                //Calculate the size of the package if not specified
                long size = 0;
                // A SpaceRequired setting that is missing, non-numeric or not positive is replaced
                // by the package total in MB plus 2: 5,500,000 bytes shifted right by 20 is 5,
                // giving 7.
                string spaceRequired = package.Settings.ItemValue("SpaceRequired");
                if (string.IsNullOrEmpty(spaceRequired) || !long.TryParse(spaceRequired, out size) || size <= 0)
                {
                    foreach (BRIVETORFileset set in package.Filesets)
                    {
                        size += GetFilesSize(set);
                    }

                    // Convert the size from bytes to MB (divide by 1024 x 1024 or >> 20) and add 2 for safe measure
                    size = (2 + (size >> 20));
                }

                // Required bytes per drive, keyed by the drive part of each fileset's target
                // folder, so filesets that land on the same drive are checked against one
                // free-space figure.
                Dictionary<string, long> filesSizeData = new Dictionary<string, long>();
                long filesetSize = 0;
                // Check if there is enough space in each fileset
                foreach (BRIVETORFileset set in package.Filesets)
                {
                    // Resource filesets go to ResourceFolder, others to the custom path if set,
                    // else to the alias-resolved folder with a dot as the base folder; the result
                    // is normalized before the drive is taken from it.
                    string targetFolder = FileHelper.NormalizePath(set.SetType == BRIVETORFileType.Resource ? runInfo.ResourceFolder :
                                                                   (!string.IsNullOrEmpty(config?.CustomInstallPath)) ? config.CustomInstallPath :
                                                                   BRIVETORAlias.getTargetFolder(package, set, runInfo.ResourceFolder, ".", true));
                    filesetSize = GetFilesSize(set);

                    string filesSizeDatakey = Util.getDriveFromPath(targetFolder);

                    if (filesSizeData.ContainsKey(filesSizeDatakey))
                    {
                        filesSizeData[filesSizeDatakey] += filesetSize;
                    }
                    else
                    {
                        // The first fileset seen on a drive also adds 2L << 20 = 2,097,152 bytes
                        // of headroom, once per drive: filesets of 10 MB and 3 MB on C: need 15 MB
                        // there.
                        filesSizeData.Add(filesSizeDatakey, filesetSize + (2L << 20));
                    }

                }

                foreach (var item in filesSizeData)
                {
                    // Both the required value and AvailableFreeSpace, which is the space available
                    // to the current user, are in bytes; the log shifts both right by 20 to show
                    // whole MB.
                    var d = new DriveInfo((string)item.Key);

                    long driveFreeSpace = d.AvailableFreeSpace;
                    if (driveFreeSpace < item.Value)
                    {
                        Logger.LogError("{0} Drive low on disk space. Space required: {1} MB. Available: {2} MB. Please check", item.Key, item.Value >> 20, driveFreeSpace >> 20);
                        return ResultCode.LowDiskSpace;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception in checkEnvironment");
                return ResultCode.Exception;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Compares the installed record found by ComponentID with the package version. Not
        /// installed, a newer package, an older package without the do-not-downgrade setting, or an
        /// unparseable installed version give OK; equal versions give AlreadyInstalled; an older
        /// package with the setting gives DowngradeError; an unparseable package version gives
        /// WrongVersion.
        /// </summary>
        private static ResultCode CheckForDowngrade()
        {
            var installedComp = ComponentHelper.GetInstalledComponent(package.Properties.ComponentID.ToString());
            if (installedComp == null)
                return ResultCode.OK;

            Version installedVer = new Version();
            Version packageVer = new Version();
            bool isInstalledVerParseable = Version.TryParse(installedComp.Version, out installedVer);
            bool isPackageVerParseable = Version.TryParse(package.Properties.Version, out packageVer);
            if (isPackageVerParseable && isInstalledVerParseable)
            {
                Logger.LogDebug("Currently installed version is " + installedVer + ", new version to be installed is " + packageVer);
                int result = packageVer.FullCompareTo(installedVer);

                // If the package version is the same as installed version, do not proceed
                if (result == 0)
                {
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, errorCodeToStr(ResultCode.AlreadyInstalled), ProgressMessageType.Info);
                    return ResultCode.AlreadyInstalled;
                }

                else if (result > 0)
                {
                    //OK to install
                    return ResultCode.OK;
                }

                // If the package version is lower than the installed version, check property MustHaveUpgrade
                // if MustHaveUpgrade is set, quit
                else if (Convert.ToBoolean(package.Settings.ItemValue("chkBoxDoNotDowngrade")))
                {
                    return ResultCode.DowngradeError;
                }
                else
                    return ResultCode.OK;
            }
            else if (!isPackageVerParseable)
            {
                // An unparseable installed version with a parseable package version falls through
                // to the final OK.
                return ResultCode.WrongVersion;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Sums the Filesize of every entry in the fileset, folder entries included, in bytes.
        /// </summary>
        private static long GetFilesSize(BRIVETORFileset set)
        {
            long size = 0;
            foreach (var item in set.Filelist)
            {
                size += item.Filesize;
            }
            return size;
        }

        /// <summary>
        /// When the package's image setting is true, passes only if the local machine's personal
        /// certificate store holds an unexpired certificate for this machine under a fixed domain
        /// whose chain builds and contains a verified issuer with a fixed root authority name. Any
        /// exception, such as a store that cannot be opened, fails the check; with the setting off
        /// or empty it passes.
        /// </summary>
        private static ResultCode CheckForTalvavanImage()
        {
            try
            {
                if (!string.IsNullOrEmpty(package.Settings.ItemValue("TalvavanImage")) && Convert.ToBoolean(package.Settings.ItemValue("TalvavanImage")))
                {
                    X509Store store = new X509Store(StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    // Escaped so characters in the machine name with regex meaning, such as a dot,
                    // match literally.
                    string machineName = Regex.Escape(Environment.MachineName);

                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        // Unanchored, case-insensitive match on the subject: a machine PC01
                        // matches a subject containing CN=PC01 and a dot, followed by any text and
                        // then the fixed domain.
                        var pattern_formatted = "CN=" + machineName + @"\..*talvavan.com";
                        if (Regex.IsMatch(certificate.SubjectName.Name, pattern_formatted, RegexOptions.IgnoreCase))
                        {
                            if (certificate.NotAfter > DateTime.Now)
                            {
                                var chain = new X509Chain();
                                // Revocation is not consulted, so the chain only needs to build to
                                // a trusted root with valid dates.
                                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                bool isChainValid = chain.Build(certificate);
                                if (isChainValid)
                                {
                                    foreach (X509ChainElement chainelement in chain.ChainElements)
                                    {
                                        // The leaf itself is skipped by thumbprint; any other
                                        // element counts only if its own Verify succeeds and its
                                        // subject contains the fixed root authority name.
                                        if (chainelement.Certificate.Thumbprint == certificate.Thumbprint)
                                            continue;
                                        else
                                        {
                                            if (chainelement.Certificate.Verify() && Regex.IsMatch(chainelement.Certificate.Subject, "Talvavan Root Certificate Authority G2", RegexOptions.IgnoreCase))
                                            {
                                                Logger.Log("Talvavan Image verified successfully");
                                                return ResultCode.OK;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    return ResultCode.TalvavanImageCheckFail;
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred while checking for machine image");
                return ResultCode.TalvavanImageCheckFail;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Framework rows are installed only when needed. If the config lists PreInstallChecks,
        /// only frameworks named there are handled, each through its first matching row; otherwise
        /// every row is. A failing installDependency returns its code, but an exception is only
        /// counted and logged and the step still returns OK.
        /// </summary>
        private static ResultCode checkFrameworkDependencies()
        {
            Logger.Log("Checking for framework dependencies");
            try
            {
                if (package.DependsFrameworks != null)
                {
                    if (config?.PreInstallChecks != null)
                    {
                        foreach (string preInstallCheck in config.PreInstallChecks)
                        {
                            bool isFrameworkFound = false;
                            foreach (DataRow row in package.DependsFrameworks.Rows)
                            {
                                // Stops scanning once the first row matching this check was
                                // handled, so duplicate framework rows are processed once.
                                if (isFrameworkFound)
                                    break;

                                bool select = Convert.ToBoolean(row["Select"].ToString());
                                string framework = row["Framework"].ToString();

                                if (framework.Equals(preInstallCheck))
                                {
                                    isFrameworkFound = true;
                                    ResultCode result = installDependency(row);
                                    if (result != ResultCode.OK)
                                        return result;

                                }
                            }
                        }                        
                    }
                    else
                    {
                        foreach (DataRow row in package.DependsFrameworks.Rows)
                        {
                            ResultCode result = installDependency(row);
                            if (result != ResultCode.OK)
                                return result;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred in checking framework dependencies");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Acts only on rows marked Select that carry a download location. Embedded frameworks are
        /// never installed here; a non-embedded one is downloaded and run only when
        /// CheckForRuntimes reports the installed versions out of range.
        /// </summary>
        private static ResultCode installDependency(DataRow row)
        {
            bool select = Convert.ToBoolean(row["Select"].ToString());
            bool embed = Convert.ToBoolean(row["Embed"].ToString());
            string URLorServerlocation = row["URLorServerlocation"].ToString();
            string MinVersion = row["MinVersion"].ToString();
            string MaxVersion = row["MaxVersion"].ToString();
            string fileName = row["Framework"].ToString();

            if (select && !string.IsNullOrEmpty(URLorServerlocation))
            {
                bool needsInstallation = CheckForRuntimes(fileName, MinVersion, MaxVersion);
                // The SupportedFrameworks entry decides whether InstallFramework waits on the
                // installer process or runs it with a timeout instead.
                bool wait = Runtimes.SupportedFrameworks[fileName];
                Logger.Log(string.Format("Need Installation is {0}, framework name is {1} ", needsInstallation, fileName));
                if (!embed && needsInstallation)
                {
                    string arguments = Runtimes.GetArgumentsForRuntimes(fileName);
                    Console.WriteLine("Installing..." + fileName);
                    return InstallFramework(fileName, URLorServerlocation, arguments, wait);
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Installs every embedded package named in the table, in row order, without -force; the
        /// first non-OK result is returned and later rows are not tried. Exceptions are counted and
        /// the step returns OK.
        /// </summary>
        private static ResultCode GetEmbeddedPackages()
        {
            try
            {
                if (package.EmbeddedPackages != null)
                {
                    Logger.Log("Trying installation of embedded packages");
                    foreach (DataRow row in package.EmbeddedPackages.Rows)
                    {
                        string embeddedPackage = row["PackageFile"].ToString();
                        if (!string.IsNullOrEmpty(embeddedPackage))
                        {
                            int exitCode;
                            // Only the file name of the recorded path is kept and looked up in
                            // ResourceFolder, so directory parts stored in the package do not
                            // matter.
                            ResultCode result = InstallPackageFile(FileHelper.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(embeddedPackage)), out exitCode, false);
                            if (result != ResultCode.OK)
                                return result;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred in installing embedded packages");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Required components are processed with isRequired true, so in non-force mode a failed
        /// one makes processComponents return ErrorProcessingComponents; the config's dependency
        /// selections decide which rows run.
        /// </summary>
        private static ResultCode processRequiredComponents()
        {
            try
            {
                Logger.Log("Processing Required components");
                return processComponents(package.RequiredComponents, config?.DependenciesNameVersion, true);
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred in processing required components");
                return ResultCode.ErrorProcessingComponents;
            }
        }

        /// <summary>
        /// Walks the component rows and installs those selected by the AskUser rule below, counting
        /// failures instead of stopping, so every selected row is attempted. Any failure or
        /// exception gives ErrorProcessingComponents and one increment of forceErrorCount for the
        /// whole table.
        /// </summary>
        private static ResultCode processComponents(SerializableTable componentsTable, Dictionary<string, string> DependenciesAddOns, bool isRequired = false)
        {
            int errors = 0;
            try
            {
                if (componentsTable != null)
                {
                    foreach (DataRow row_temp in componentsTable.Rows)
                    {
                        string ask = Util.GetColumnValue(row_temp, "AskUser");
                        string componentName = Util.GetColumnValue(row_temp, "ComponentName");
                        bool showVersion = Util.GetColumnValue(row_temp, "ShowVersion", false);
                        
                        if (!string.IsNullOrEmpty(componentName))
                        {
                            Logger.Log($"Component Name: {componentName} AskUser: {ask} ShowVersion: {showVersion} InstallCheckedAddons: {config?.InstallCheckedAddons}");
                            // A row is installed when AskUser is empty or DontAsk; or, with no
                            // config selection, when AskUser is Checked and ShowVersion is false;
                            // or, with a selection, when the name is in it, ignoring case, or the
                            // row is Checked, hides the version and config sets
                            // InstallCheckedAddons. An Unchecked row not named in the selection is
                            // skipped.
                            if (((string.IsNullOrEmpty(ask)) || (ask == "DontAsk")) ||
                                ((DependenciesAddOns == null) && (ask == "Checked") && (!showVersion)) ||
                                ((DependenciesAddOns != null) && ((DependenciesAddOns.Keys.Contains(componentName, StringComparer.OrdinalIgnoreCase) || (ask == "Checked") && (!showVersion) && (config != null && config.InstallCheckedAddons)))))
                            {
                                // The pinned version comes from a config entry Name::Version; an
                                // empty string means none. The dictionary is built
                                // case-insensitive, so the indexer finds the entry whatever the
                                // row's casing.
                                var Versionvalue = (DependenciesAddOns!= null && DependenciesAddOns.Keys.Contains(componentName, StringComparer.OrdinalIgnoreCase)) ? DependenciesAddOns[componentName] : "";
                                Console.WriteLine($"[Info] : Install Component : {componentName} :: {Versionvalue} ");
                                var res = InstallComponentByName(row_temp, Versionvalue, isRequired);
                                if (res != ResultCode.OK)
                                {
                                    errors++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in processing components");
                errors++;
            }

            if (errors > 0)
            {
                forceErrorCount++;
                Logger.LogError("{0} error(s) occurred while processing additional components", errors.ToString());
                return ResultCode.ErrorProcessingComponents;
            }
            else
            {
                return ResultCode.OK;
            }
        }

        /// <summary>
        /// Builds ComponentSettings from a row and dispatches on the Install option. A result
        /// outside AllowedDependencyErrors is recorded in installSummary and
        /// componentInstallationErrorMessage; it is returned only for required components outside
        /// force mode, otherwise the method returns OK.
        /// </summary>
        private static ResultCode InstallComponentByName(DataRow row, string versionToBeInstalled = "", bool isRequired = false)
        {
            int errors = 0;
            var isMultiVersion = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");
            Version installedVersion;
            //Get the component name
            string name = Util.GetColumnValue(row, "ComponentName");
            if (string.IsNullOrEmpty(name))
                return ResultCode.Error;
            //Get Install mode and convert to enum
            string install = Util.GetColumnValue(row, "Install");
            // Install defaults to Always when empty. A non-empty value that fails to parse leaves
            // option at the enum's zero value, because Enum.TryParse assigns default on failure.
            Constants.componentInstallOptions option = Constants.componentInstallOptions.Always;
            if (!string.IsNullOrEmpty(install))
                Enum.TryParse(install, out option);
            //Get other properties
            bool isEmbed = Util.GetColumnValue(row, "Embed", false);
            string embedFileName = Util.GetColumnValue(row, "EmbedFileName");

            Version minVersion = Util.GetVersionColumnValue(row, "Minversion");
            Version maxVersion = Util.GetVersionColumnValue(row, "Maxversion");

            //Get installed version of the component
            installedVersion = ComponentHelper.GetInstalledComponent(name)?.VersionObj;

            // A version pinned in the config replaces the row's max version; new Version throws on
            // text such as 1.x, and processComponents counts that exception as an error.
            ComponentSettings settings = new ComponentSettings(name, minVersion, !string.IsNullOrEmpty(versionToBeInstalled) ? new Version(versionToBeInstalled) : maxVersion, installedVersion, option, isEmbed, embedFileName);

            Logger.Log("Component name={0}, install option={1}, installed version={2}, expected min version={3}, expected max version={4}, IsEmbedded={5}, EmbedFilename={6}", 
                settings.componentName, settings.installOption, settings.installedVersion, settings.minVersion, settings.maxVersion, settings.isEmbed, settings.embedFileName);

            ResultCode res = ResultCode.OK;
            // Any other option value leaves res at OK without doing anything.
            switch (option)
            {
                case Constants.componentInstallOptions.Always:
                    res = alwaysInstallComponent(settings);
                    break;
                case Constants.componentInstallOptions.IfNeeded:
                    res = ifNeededInstallComponent(settings);
                    break;
                case Constants.componentInstallOptions.CheckOnly:
                    res = checkOnlyComponent(settings);
                    break;
                default:
                    break;
            }
            if (!Constants.AllowedDependencyErrors.Contains(res))
            {
                errors++;
                string errorMessage = "Component " + settings.componentName + " was not installed. Reason: " + errorCodeToStr(res);

                // ErrorCheckingComponents comes from a version check rather than an install
                // attempt, so the message says the required version is missing.
                if (res == ResultCode.ErrorCheckingComponents)
                {
                    errorMessage = "Required version of component " + settings.componentName + " is not installed on the machine";
                }
                installSummary.Add(errorMessage);
                componentInstallationErrorMessage = errorMessage;
            }

            // Add-on failures and failures in force mode end here as OK, so processComponents does
            // not count them.
            if (isRequired && !byForce && errors > 0)
            {
                return res;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Installs when IsAlwaysInstallNeeded says so or the package is multi-version; otherwise
        /// the wanted version is already present. Errors from the need check, such as an unreadable
        /// embedded version, are returned without installing.
        /// </summary>
        private static ResultCode alwaysInstallComponent(ComponentSettings componentSettings)
        {
            try
            {
                ResultCode errorCheck;
                bool install;
                errorCheck = IsAlwaysInstallNeeded(componentSettings, out install);
                if (errorCheck != ResultCode.OK)
                {
                    return errorCheck;
                }
                bool isMultiVersion = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");
                if (install || isMultiVersion)
                {
                    return installComponent(componentSettings);
                }
                else
                {
                    Logger.Log("Requested version of component {0} is already installed, skipping installation.", componentSettings.componentName);
                    return ResultCode.OK;
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred while trying to install components");
                return ResultCode.ErrorInstallingComponents;
            }
        }

        /// <summary>
        /// Installs when the component is missing, the package is multi-version, or the installed
        /// version is below minVersion. An installed version above maxVersion is reported and left
        /// as is. Installed 2.1 with min 2.0 and max 3.0 passes without install; installed 1.9
        /// installs.
        /// </summary>
        private static ResultCode ifNeededInstallComponent(ComponentSettings componentSettings)
        {
            try
            {
                if (componentSettings.installedVersion == null)
                {
                    return installComponent(componentSettings);
                }

                bool isMultiVersion = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");
                if (isMultiVersion)
                {
                    return installComponent(componentSettings);
                }

                if (componentSettings.minVersion != null)
                {
                    if (componentSettings.installedVersion.FullCompareTo(componentSettings.minVersion) < 0)
                    {
                        return installComponent(componentSettings);
                    }
                }

                if (componentSettings.maxVersion != null)
                {
                    if (componentSettings.installedVersion.FullCompareTo(componentSettings.maxVersion) > 0)
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"For component {componentSettings.componentName} installed version {componentSettings.installedVersion} is greater than expected max version {componentSettings.maxVersion}", ProgressMessageType.Warning);
                        return ResultCode.ErrorCheckingComponents;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred while trying to install if needed components");
                return ResultCode.ErrorInstallingComponents;
            }
            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"For component {componentSettings.componentName} check passed", ProgressMessageType.Info);

            return ResultCode.OK;
        }

        /// <summary>
        /// Never installs: a missing component, or an installed version outside min and max, gives
        /// ErrorCheckingComponents with a progress warning naming the bound that failed.
        /// </summary>
        private static ResultCode checkOnlyComponent(ComponentSettings componentSettings)
        {
            try
            {
                if (componentSettings.installedVersion == null)
                {
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"Component {componentSettings.componentName} is not installed", ProgressMessageType.Warning);
                    return ResultCode.ErrorCheckingComponents;
                }

                if (componentSettings.minVersion != null)
                {
                    if (componentSettings.installedVersion.FullCompareTo(componentSettings.minVersion) < 0)
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"For component {componentSettings.componentName} installed version {componentSettings.installedVersion} is less than expected min version {componentSettings.minVersion}", ProgressMessageType.Warning);
                        return ResultCode.ErrorCheckingComponents;
                    }
                }

                if (componentSettings.maxVersion != null)
                {
                    if (componentSettings.installedVersion.FullCompareTo(componentSettings.maxVersion) > 0)
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"For component {componentSettings.componentName} installed version {componentSettings.installedVersion} is greater than expected max version {componentSettings.maxVersion}", ProgressMessageType.Warning);
                        return ResultCode.ErrorCheckingComponents;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred while checking for components");
                return ResultCode.ErrorCheckingComponents;
            }
            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"For component {componentSettings.componentName} check passed", ProgressMessageType.Info);
            return ResultCode.OK;
        }

        /// <summary>
        /// Embedded components come from ResourceFolder; others are fetched by name and version and
        /// installed from PackageFetcher.DownloadedPackagePath. Nested installs receive the current
        /// byForce.
        /// </summary>
        private static ResultCode installComponent(ComponentSettings componentSettings)
        {
            try
            {
                if (componentSettings.isEmbed)
                {
                    if (string.IsNullOrEmpty(componentSettings.embedFileName))
                    {
                        Logger.LogWarning("Unable to get file information for embedded component {0}", componentSettings.componentName);
                        return ResultCode.ErrorInInstallingEmbeddedPackages;
                    }
                    else
                    {
                        int exitCode;
                        return InstallPackageFile(FileHelper.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(componentSettings.embedFileName)), out exitCode, byForce);
                    }
                }
                else
                {
                    // Need to download specific version + don't check for the catalog, to download the most up to date version, and cache it.
                    int exitCode = -1;
                    bool isSuccessWithUnknownError = false;
                    // maxVersion, which may be the config's pinned version, selects the version to
                    // fetch; with no max the version argument is null.
                    ResultCode res = PackageFetcher.Fetch(componentSettings.componentName, componentSettings.maxVersion?.ToString(), null, true, false, true, false);
                    if (res == ResultCode.OK)
                    {
                        string cachedPackageFile = PackageFetcher.DownloadedPackagePath;
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"Installing component {componentSettings.componentName}", ProgressMessageType.Info);
                        return InstallPackageFile(cachedPackageFile, out exitCode, byForce);
                    }
                    // A failed fetch result is reused as the exit code, so the returned value is
                    // the fetcher's ResultCode and its text is reported as a warning.
                    exitCode = (int)res;

                    if (isSuccessWithUnknownError && exitCode == 0)
                    {
                        return ResultCode.OK;
                    }
                    else
                    {
                        string errorMessage = "Component " + componentSettings.componentName + " was not installed. Reason: " + errorCodeToStr((ResultCode)exitCode);
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, errorMessage, ProgressMessageType.Warning);
                        return (ResultCode)exitCode;
                    }
                }
            }
            catch (Exception exp)         
            {
                Logger.LogException(exp, "Exception occurred in installing component");
                return ResultCode.ErrorInstallingComponents;
            }
        }

        /// <summary>
        /// Runs a nested installer and maps its exit code to a ResultCode. The byForce parameter
        /// shadows the static field, so packages from GetEmbeddedPackages install without -force
        /// while components pass the current mode.
        /// </summary>
        private static ResultCode InstallPackageFile(string packageFile, out int exitCode, bool byForce = false)
        {
            exitCode = 0;
            try
            {
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"Installing package {Path.GetFileName(packageFile)}", ProgressMessageType.Info);

                string args;
                bool res = false;
                // Flags for the nested run: -silent always, -force only when requested.
                string embParams = "-silent " + (byForce ? " -force" : "");
                // If the package is a package launcher, then cmd line is different
                if (Path.GetExtension(packageFile).Equals(".exe"))
                {
                    // Launcher executables take the flags directly; the extension match is
                    // case-sensitive, so a .EXE file falls to neither branch.
                    res = Shell.executeShellCommand(packageFile, embParams, out exitCode, true);
                }
                else if (Path.GetExtension(packageFile).Equals(".brivetor"))
                {
                    bool isMultiVersion = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");
                    // Without a custom path and outside multi-version the nested install picks its
                    // default folder; multi-version passes this run's TargetFolder, and otherwise
                    // the custom path, through -config.
                    if ((config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals("")) && !isMultiVersion)
                    {
                        //no config file or path passed
                        args = $" install \"{packageFile}\" {embParams}"; // default base path will be chosen
                    }
                    else if (isMultiVersion)
                    {
                        // The nested InstallPackage finds no file at this folder path and so takes
                        // it as its CustomInstallPath, without appending a version.
                        args = $" install \"{packageFile}\" -config \"{runInfo.TargetFolder}\" {embParams}";
                    }
                    else
                    {
                        //use config file passed
                        args = $" install \"{packageFile}\" -config \"{config?.CustomInstallPath}\" {embParams}";
                    }
                    res = Shell.executeShellCommand(Constants.BRIVETORInstallationPath, args, out exitCode, true);
                }

                // A launch failure or non-zero exit is an error. An unrecognized extension leaves
                // res false with exit code 0, which maps to ErrorInInstallingEmbeddedPackages;
                // otherwise the exit code is cast back to a ResultCode.
                if (res == false || exitCode != 0)
                {
                    forceErrorCount++;
                    Logger.LogError("Error {0} [{1}] installing package {2}", exitCode, (ResultCode)exitCode, packageFile);
                    string err = Path.GetFileName(packageFile) + " was not installed. Reason: " + errorCodeToStr((ResultCode)exitCode);
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, err, ProgressMessageType.Warning);
                    return exitCode != 0 ? (ResultCode)exitCode : ResultCode.ErrorInInstallingEmbeddedPackages;
                }
            }
            catch (Exception ex)
            {
                forceErrorCount++;
                Logger.LogException(ex, "Exception occurred in installation of package file {0}", packageFile);
                return ResultCode.ErrorInInstallingEmbeddedPackages;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Returns whether a framework must be installed, from the list of installed versions for
        /// that runtime: the last element is compared with the minimum and the first with the
        /// maximum. With none installed, .NET and VC runtimes report no need, Perl and JRE report a
        /// need; unknown names report none.
        /// </summary>
        private static bool CheckForRuntimes(string frameworkName, string minVersion, string maxVersion)
        {
            bool needsInstallation = false;

            switch (frameworkName)
            {
                case ".NET Framework":
                    List<Version> netVersions = Runtimes.InstalledNetFrameworks();
                    if (netVersions == null || netVersions.Count == 0)
                    {
                        break;
                    }
                    needsInstallation = CompareVersions(netVersions[netVersions.Count - 1], netVersions[0], minVersion, maxVersion);
                    break;
                case "VC Runtime x64":
                    var installedVC13Thirty32bitVersions = Runtimes.InstalledVCRuntimes(true);
                    if (installedVC13Thirty32bitVersions == null || installedVC13Thirty32bitVersions.Count == 0)
                    {
                        break;
                    }
                    needsInstallation = CompareVersions(installedVC13Thirty32bitVersions[installedVC13Thirty32bitVersions.Count - 1], installedVC13Thirty32bitVersions[0], minVersion, maxVersion);
                    break;

                case "VC Runtime x86":
                    var installedVC13Thirty64bitVersions = Runtimes.InstalledVCRuntimes(false);
                    if (installedVC13Thirty64bitVersions == null || installedVC13Thirty64bitVersions.Count == 0)
                    {
                        break;
                    }
                    needsInstallation = CompareVersions(installedVC13Thirty64bitVersions[installedVC13Thirty64bitVersions.Count - 1], installedVC13Thirty64bitVersions[0], minVersion, maxVersion);
                    break;

                case "Perl":
                    var installedAwatePerlVersions = Runtimes.InstalledPerlRuntimes();
                    if (installedAwatePerlVersions == null || installedAwatePerlVersions.Count == 0)
                    {
                        needsInstallation = true;
                        break;
                    }
                    needsInstallation = CompareVersions(installedAwatePerlVersions[installedAwatePerlVersions.Count - 1], installedAwatePerlVersions[0], minVersion, maxVersion);
                    break;

                case "JRE":
                    //we are hoping that users mind to recheck the min, max version as per format supported by Java and doesn't assume it to
                    //be 1.7, it is just 7 in java world.
                    var installedJRERuntimeVersions = Runtimes.InstalledJRERuntimes();
                    if (installedJRERuntimeVersions == null || installedJRERuntimeVersions.Count == 0)
                    {
                        needsInstallation = true;
                        break;
                    }
                    needsInstallation = CompareVersions(installedJRERuntimeVersions[installedJRERuntimeVersions.Count - 1], installedJRERuntimeVersions[0], minVersion, maxVersion);
                    break;


                default:
                    break;
            }
            return needsInstallation;
        }

        /// <summary>
        /// Needs installation when LastVersion is below a parseable minimum, or FirstVersion is
        /// above a non-empty parseable maximum; unparseable bounds are ignored. LastVersion 4.8
        /// with min 4.7.2 and no max gives false; LastVersion 4.6 gives true.
        /// </summary>
        private static bool CompareVersions(Version LastVersion, Version FirstVersion, string minVersion, string maxVersion)
        {
            bool needsInstallation = false;
            if ((Version.TryParse(minVersion, out Version tempMinVersion)) && (LastVersion.FullCompareTo(tempMinVersion) < 0))
            {
                needsInstallation = true;
            }

            if (!string.IsNullOrEmpty(maxVersion) && (Version.TryParse(maxVersion, out Version tempMaxVersion)))
            {
                tempMaxVersion = Version.Parse(maxVersion);
                if (FirstVersion.FullCompareTo(tempMaxVersion) > 0)
                {
                    needsInstallation = true;
                }
            }
            return needsInstallation;
        }

        /// <summary>
        /// For each named incompatible component that is installed, uninstalls it silently through
        /// the installer, whatever version is installed. The first failure stops the loop;
        /// exceptions give DependencyError.
        /// </summary>
        private static ResultCode checkPackageIncompatiblity()
        {
            try
            {
                Logger.Log("Checking Package Compatibility");

                if (package.IncompatibleComponents != null)
                {
                    foreach (DataRow row in package.IncompatibleComponents.Rows)
                    {
                        if (!string.IsNullOrEmpty(row["ComponentName"].ToString()))
                        {
                            string componentName = row["ComponentName"].ToString();
                            string minVersion = row["MinVersion"].ToString();
                            string maxVersion = row["MaxVersion"].ToString();
                            string condition = row["Condition"].ToString();
                            // An empty Force column counts as true, so shared components are
                            // uninstalled unless the row says False.
                            bool force = !string.IsNullOrEmpty(row["Force"].ToString()) ? Convert.ToBoolean(row["Force"].ToString()) : true;

                            var cinfo = ComponentHelper.GetInstalledComponent(componentName);                            

                            if (cinfo != null)
                            {
                                // A reference count above 1 means other installed components also
                                // use it; uninstall is refused only when Force is false.
                                if ((cinfo.ReferenceCounter > 1) && (!force))
                                {
                                    forceErrorCount++;
                                    Logger.LogError($"{componentName} has other valid dependency, so cannot uninstall the component");
                                    return ResultCode.DependencyError;
                                }
                                else
                                {                                    
                                    var BRIVETOR = Constants.BRIVETORInstallationPath;

                                    Logger.Log($"Uninstalling the incompatible component {componentName}");
                                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Install, -1, $"UnInstalling incompatible component {componentName}", ProgressMessageType.Info);
                                    string output;
                                    int exitCode;
                                    // The timeout is Constants.UninstallTimeoutMinutes in
                                    // milliseconds; a launch failure or non-zero exit gives
                                    // CannotUninstallIncompatibleComponent, with the exit code's
                                    // text saved for the final report.
                                    if (!Shell.executeShellCommand("\"" + BRIVETOR + "\"", "UNINSTALL \"" + cinfo.packageFile + "\" -NOCHECK -Silent", out output, out exitCode, null, Constants.UninstallTimeoutMinutes * 60 * 1000) || exitCode != 0)
                                    {
                                        forceErrorCount++;
                                        incompatibleCompInstallationErrorMessage = "Unable to uninstall incompatible component " + componentName + ". Reason: " + errorCodeToStr((ResultCode)exitCode);
                                        Logger.LogError(incompatibleCompInstallationErrorMessage);
                                        return ResultCode.CannotUninstallIncompatibleComponent;
                                    }
                                }
                            }
                            else {
                                Logger.Log("Incompatible package is not installed");
                            }
                        }
                    }
                }
                return ResultCode.OK;
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Issues in checking dependencies");
                return ResultCode.DependencyError;
            }
        }

              
        /// <summary>
        /// Looks up the installed component by the txtComponentName setting, where
        /// CheckForDowngrade uses ComponentID. Outside force mode an installed version at or above
        /// the package version stops with AlreadyInstalled; then the old version is uninstalled
        /// when the setting asks for it or the multifolder mode changes. Exceptions are counted and
        /// give OK.
        /// </summary>
        private static ResultCode CheckPreviousVersion(bool byForce)
        {
            try 
            {
                Version comparedVersion = null;
                Version installedVersion = null;

                var prevComponent = ComponentHelper.GetInstalledComponent(package.Settings.ItemValue("txtComponentName"));

                if (prevComponent == null)
                {
                    return ResultCode.OK;
                }

                if (!byForce && Version.TryParse(prevComponent.Version, out installedVersion) && Version.TryParse(package.Properties.Version, out comparedVersion))
                {
                    if (installedVersion >= comparedVersion)
                    {
                        forceErrorCount++;
                        Logger.LogError("Package {0} v{1} was already installed", package.Name, installedVersion);
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Prepare, -1, "Identical/Higher version is already installed", ProgressMessageType.Info);
                        return ResultCode.AlreadyInstalled;
                    }
                }
                
                // Uninstalls when PreviousVersions asks for it or when the package's multifolder
                // mode differs from the installed one; the product ID and component ID matched
                // below are exempt and return OK.
                if (package.Settings.ItemValue("PreviousVersions") == Constants.UninstallPrevVersion || runInfo.isMultifolder != runInfo.wasMultifolder)
                {
                    // Never do an uninstall for QPM.
                    if (package.Settings.ItemValue("txtProductID") == Constants.QPMProductID)
                    {
                        Logger.LogWarning("Old version of QPM detected, so not uninstalling it");
                        return ResultCode.OK;
                    }

                    // Do not allow BRIVETOR to be uninstalled once installed after first time installation
                    if (package?.Properties?.ComponentID.ToString() == Constants.BRIVETORToolComponentID)
                    {
                        Logger.LogWarning("Not uninstalling older BRIVETOR version");
                        return ResultCode.OK;
                    }

                    Logger.Log($"Uninstalling the previous version {package.Settings.ItemValue("txtComponentName")} v{installedVersion}");

                    // A previous version installed from an .exe launcher is uninstalled by running
                    // that executable itself; otherwise the installer is given the recorded
                    // package path. Both get -NOCHECK -silent -force and the uninstall timeout.
                    bool legacyExe = Path.GetExtension(prevComponent.packageFile) == ".exe";
                    string output;
                    int exitCode;
                    var engine = legacyExe ? prevComponent.packageFile : Constants.BRIVETORInstallationPath;
                    var args = legacyExe ? "uninstall -NOCHECK -silent -force" : $"uninstall \"{prevComponent.packageFile}\" -NOCHECK -silent -force";
                    if (!Shell.executeShellCommand($"\"{engine}\"", args, out output, out exitCode, null, Constants.UninstallTimeoutMinutes * 60 * 1000) || exitCode != 0)
                    {
                        forceErrorCount++;
                        Logger.LogError($"Error uninstalling Product {package.Settings.ItemValue("txtProductName")}, component {package.Settings.ItemValue("txtComponentName")}, version {installedVersion}");
                        return ResultCode.UninstallationError;
                    }
                                      
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred while checking for previous version");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Runs the package's BeforeInstall scripts; the last argument is false here and true for
        /// the after-install scripts.
        /// </summary>
        private static ResultCode preInstallScripts()
        {
            Logger.Log("Running pre-install tasks");
            scriptErrorMessage = string.Empty;
            var res = ScriptRunner.RunScripts(package.BeforeInstall, runInfo, out scriptErrorMessage, false);
            if (!res)
            {
                forceErrorCount++;
                scriptErrorMessage = "Pre-install step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Writes every non-resource fileset from the package reader to its target folder, creating
        /// folders and symlinks, retrying locked files, setting Unix permissions off Windows, and
        /// queuing files for COM and assembly registration. Returns WriteError at the first file
        /// that cannot be written.
        /// </summary>
        private static ResultCode extractFiles()
        {
            string errMessage = string.Empty;
            Logger.Log("Extracting files");
            ResultCode retVal = ResultCode.OK;
            int fileCount = 0;

            foreach (BRIVETORFileset set in package.Filesets)
            {
                string destination = set.Settings.ItemValue("dropSetDestination");
                // Resource filesets, by type or by the destination label, are skipped.
                if (set.SetType == BRIVETORFileType.Resource || destination == "[BRIVETOR Resources]")
                    continue;

                string targetFolder = string.Empty;
                // A custom install path replaces every fileset's own destination and is copied
                // into runInfo.TargetFolder; without it the alias-resolved folder for the fileset
                // under TargetFolder is used.
                if (config == null || string.IsNullOrEmpty(config.CustomInstallPath) || config.CustomInstallPath.Equals(""))
                {
                    targetFolder = BRIVETORAlias.getTargetFolder(package, set, runInfo.ResourceFolder, runInfo.TargetFolder, true);
                }
                else
                {
                    targetFolder = config.CustomInstallPath;
                    runInfo.TargetFolder = config.CustomInstallPath;
                }
                targetFolder = FileHelper.NormalizePath(targetFolder);

                foreach (BRIVETORFileInfo file in set.Filelist)
                {
                    string fileDest = FileHelper.safePathCombine(targetFolder, file.DestPath);
                    fileDest = FileHelper.NormalizePath(fileDest);

                    // If file is marked as do not overwrite and present at the destination, then do not write it
                    if ((file.NoOverwrite) && (File.Exists(fileDest)))
                    {
                        Logger.Log("File {0} marked as No Overwrite. Skipping it!", fileDest);
                        continue;
                    }

                    string fileDir = Path.GetDirectoryName(fileDest);
                    // The parent folder is created and set to 755 for every entry, folders
                    // included, so the tree exists before any write.
                    Directory.CreateDirectory(fileDir);
                    LinuxUtil.changeFileMode(fileDir, 0x1ED); // 755

                    // Check if this is just a directory to be created
                    if (file.isFolder)
                    {
                        // Folder entries become either a directory symlink to symlinkTarget or a
                        // plain directory; they are not counted as files and never queued for
                        // registration.
                        if (file.SymlinkOnly)
                        {
                            Symlink.createDirLink(fileDest, FileHelper.NormalizePath(file.symlinkTarget), false);
                        }
                        else
                        {
                            Directory.CreateDirectory(fileDest);
                        }
                        LinuxUtil.changeFileMode(fileDest, 0x1ED); // 755
                    }
                    else
                    {
                        // Counted and added to totalSize before the write is attempted.
                        fileCount++;
                        totalSize += file.Filesize;
                        Logger.Log($"Extracting file [{file.ID}]: {fileDest}");

                        // Check if we can write to the destination file
                        if (!FileHelper.CheckFileDestination(fileDest, true, true))
                        {
                            // Only a warning; the write is still attempted below.
                            Logger.LogWarning("Destination file cannot be overwritten: {0}", fileDest);
                        }


                        //Retry for files locked by process inside it's cacheProxy,cef,qgl,qdsm directories.
                        int attemptcount = 0;
                        bool fileExtract = false;
                        // Up to Constants.MaxRetryForFileOverwrite attempts, sleeping
                        // FileOverwriteInterval after each failed one, the last included; with a
                        // limit of 3 a file that never writes costs three attempts and three
                        // sleeps.
                        while (attemptcount < Constants.MaxRetryForFileOverwrite)
                        {
                            try
                            {
                                if (file.SymlinkOnly)
                                {
                                    fileExtract = Symlink.createFileLink(fileDest, FileHelper.NormalizePath(file.symlinkTarget), false);
                                }
                                else
                                {
                                    fileExtract = BRIVETORReader.ReadToFile(fileDest, file.ID);
                                }
                            }
                            catch (Exception ex)
                            {
                                // errMessage keeps the last exception message; if ReadToFile or
                                // the link call simply returns false, the message reported below
                                // is empty or left over from an earlier file.
                                errMessage = ex.Message;
                                Logger.LogError("Exception occured while trying to extract file: {0}. Message: {1}", fileDest, errMessage);
                            }

                            if (fileExtract)
                            { break; }

                            attemptcount++;
                            Thread.Sleep(Constants.FileOverwriteInterval);
                        }
                        // Files written before this one stay on disk; the run stops here and
                        // InstallPackage returns WriteError without cleanup.
                        if (!fileExtract)
                        {
                            Logger.LogError("Error extracting file: {0}", fileDest);
                            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Extract, -1, (errMessage), ProgressMessageType.Fatal);
                            retVal = ResultCode.WriteError;
                            return retVal;
                        }

                        // Make the file linux exe by default
                        // We need to change this later as more files come
                        if (!Platform.isWindows)
                        {                            
                            // Off Windows, files detected as executable binaries get 755 and are
                            // added to runInfo.binaries; everything else gets 644. binaries[0]
                            // later decides the PATH folder, the program started after install and
                            // whether an uninstall entry is written.
                            if (Util.isExecutableBinary(fileDest))
                            {
                                if (LinuxUtil.changeFileMode(fileDest, 0x1ED)) // 755
                                {
                                    Logger.LogDebug("Setting execute permissions for file: {0}", fileDest);
                                }
                                else
                                {
                                    Logger.LogWarning("Failed to set execute permissions for file: {0}", fileDest);
                                }
                                runInfo.binaries.Add(fileDest);
                            }
                            else if (LinuxUtil.changeFileMode(fileDest, 0x1A4)) // 644
                            {
                                Logger.LogDebug("Setting rw permissions for file: {0}", fileDest);
                            }
                            else
                            {
                                Logger.LogWarning("Failed to set rw permissions for file: {0}", fileDest);
                            }
                        }

                        // Queued paths are registered after extraction, once all files exist, by
                        // RegisterDLLServerActiveX and RegisterAssembly.
                        if (file.DLLRegister)
                        {
                            FileToBeRegistered.Add(fileDest);
                        }

                        if (file.AssemblyRegister)
                        {
                            AssemblyToBeRegistered.Add(fileDest);
                        }
                    }
                }
            }
            if (retVal == ResultCode.OK)
                Logger.Log("{0} files extracted", fileCount);
            return retVal;
        }

        /// <summary>
        /// Registers queued COM servers in extraction order on Windows; the first failure returns
        /// ErrorInRegisteringDLL and later files are not tried.
        /// </summary>
        private static ResultCode RegisterDLLServerActiveX()
        {
            if (!Platform.isWindows)
            {
                //no registration for non-windows
                return ResultCode.OK;
            }
            string output = string.Empty;
            ResultCode retVal = ResultCode.OK;
            foreach (string dll in FileToBeRegistered)
            {
                Logger.Log("Trying to register {0}", dll);
                bool result = true;
                switch (Path.GetExtension(dll).ToLower())
                {
                    case ".ocx":
                    case ".tlb":
                    case ".dll":
                        {
                            // A 32-bit package on a 64-bit OS uses regsvr32 from SysWOW64 so it
                            // registers in the 32-bit view; otherwise System32. /s suppresses
                            // dialogs; 30 * 60 * 1000 = 1,800,000 follows the
                            // minutes-to-milliseconds form of the other timeouts.
                            result = Shell.executeShellCommand(Environment.ExpandEnvironmentVariables((package.is32BitApp && Environment.Is64BitOperatingSystem) ? "%windir%\\syswow64" : "%windir%\\system32") 
                                + "\\regsvr32.exe", "/s \"" + dll + "\"", out output, 30 * 60 * 1000);
                            break;
                        }
                    case ".exe":
                        // Executables register themselves through the /RegServer switch.
                        result = Shell.executeShellCommand(dll, "/RegServer", out output, 30 * 60 * 1000);
                        break;
                    default:
                        {
                            Logger.LogError("Cannot register anyother filetype");
                            result = false;
                            break;
                        }
                }

                if (!result)
                {
                    forceErrorCount++;
                    Logger.LogError(output);
                    return ResultCode.ErrorInRegisteringDLL;
                }
                else
                {
                    Logger.Log("Successfully registered {0}", dll);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Registers queued assemblies with RegAsm on Windows, asking for the 32-bit tool for a
        /// 32-bit package on a 64-bit OS. The tool lookup happens before the loop, so a missing
        /// tool returns UnableToFindRegAsm even when no assembly is queued.
        /// </summary>
        private static ResultCode RegisterAssembly()
        {
            if (!Platform.isWindows)
            {
                //no registration for non-windows
                return ResultCode.OK;
            }

            Logger.Log("Registering Assembly");
            string output;
            ResultCode retVal = ResultCode.OK;

            bool precedence = package.is32BitApp && Environment.Is64BitOperatingSystem;
            string regAsmPath = WinUtil.GetRegasmPath(precedence);
            if (string.IsNullOrEmpty(regAsmPath))
            {
                return ResultCode.UnableToFindRegAsm;
            }

            foreach (string dll in AssemblyToBeRegistered)
            {
                Logger.Log("Trying to register assembly {0}", dll);

                if (!Shell.executeShellCommand(regAsmPath, "\"" + dll + "\"", out output, 30 * 60 * 1000))
                {
                    forceErrorCount++;
                    Logger.LogError(output);
                    return ResultCode.ErrorInRegisteringAssembly;
                }
                else
                {
                    Logger.Log("Successfully registered assembly {0}", dll);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Windows only. Creates the default product key if asked, imports .reg files, then writes
        /// individual values; the first failure that is not tolerated returns.
        /// </summary>
        private static ResultCode registrySettings()
        {
            if (!Platform.isWindows)
            {
                //no registry settings for non-windows
                Logger.Log("Non-Windows OS, skipping registry settings");
                return ResultCode.OK;
            }

            Logger.Log("Processing registry settings");
            // Any setting value containing True triggers the key, created under the product root
            // and named by DisplayName, in the registry view matching the package bitness.
            if (package.Settings.ItemValue("CreateDefaultReg").Contains("True"))
            {
                try
                {
                    RegistryHelper.HKLMcreateKey(Constants.OBVIRORegistryRoot + "\\" + package.Properties.DisplayName, package.is32BitApp ? RegView.Registry32 : RegView.Registry64);
                }
                catch (Exception exp)
                {
                    forceErrorCount++;
                    Logger.LogException(exp);
                    return ResultCode.Exception;
                }
            }
            if (package.RegistryImport != null)
            {
                foreach (DataRow row_temp in package.RegistryImport.Rows)
                {
                    string regfile = row_temp["RegFile"].ToString();
                    string canFail = row_temp["CanFail"].ToString();
                    // The .reg path may contain aliases, such as the target folder, resolved
                    // before RunRegFileProcess opens it.
                    regfile = BRIVETORAlias.ResolveVariables(regfile, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);

                    // A failed import is tolerated when CanFail is true; CanFail is parsed only
                    // after a failure.
                    if (!RunRegFileProcess(regfile))
                    {
                        // Not being able to import .reg file is not a fatal. It is ok if we did not succeed
                        if (!Convert.ToBoolean(canFail))
                        {
                            forceErrorCount++;
                            Logger.LogError("Error in importing .reg file and CanFail is set to false");
                            return ResultCode.RegImportError;
                        }
                    }
                }
            }

            if (package.RegistryCreate != null)
            {
                foreach (DataRow row_temp in package.RegistryCreate.Rows)
                {
                    string hive = row_temp["Hive"].ToString();
                    string keyPath = row_temp["KeyPath"].ToString();
                    string valueName = row_temp["ValueName"].ToString();
                    string kind = row_temp["Type"].ToString();
                    var valueData = row_temp["ValueData"].ToString();
                    string canFail = row_temp["CanFail"].ToString();


                    try
                    {
                        // Try resolving the value data and create shallow key structure (PARENT KEYS ONLY up to keypath; not inclusive)
                        valueData = BRIVETORAlias.ResolveVariables(valueData, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                        // The view follows the package bitness, so a 32-bit package's values go to
                        // the 32-bit view.
                        RegView view = (package.is32BitApp) ? RegView.Registry32 : RegView.Registry64;
                        RegKind ktype = RegistryHelper.ParseRegistryKind(kind);
                        // Hive and Type text are parsed by RegistryHelper; a write that returns
                        // false stops with RegWriteError unless CanFail is true, and any exception
                        // stops with ResultCode.Exception.
                        bool ret = RegistryHelper.writeValue(RegistryHelper.ParseRegistryHive(hive), keyPath, valueName, valueData, ktype, view);

                        // If writing to registry fails, then return code 1
                        if (!ret && !Convert.ToBoolean(canFail))
                        {
                            forceErrorCount++;
                            return ResultCode.RegWriteError;
                        }
                    }
                    catch (Exception exp)
                    {
                        forceErrorCount++;
                        Logger.LogException(exp);
                        return ResultCode.Exception;
                    }
                }
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Resolves aliases inside the .reg file, saves it back over itself and imports it with
        /// reg.exe; returns false off Windows, for a missing file or for a non-zero exit.
        /// </summary>
        private static bool RunRegFileProcess(string filename)
        {
            //nothing to do for non-windows
            if (!Platform.isWindows)
            {
                Logger.Log("Non-Windows OS, skipping registry file processing");
                return false;
            }

            if (!File.Exists(filename))
                return false;

            string regFileData = File.ReadAllText(filename);
            // Backslashes are doubled because .reg string data escapes them: a target of C:\App is
            // written as C:\\App.
            var targetFolder = runInfo.TargetFolder?.Replace(@"\", @"\\");
            regFileData = BRIVETORAlias.ResolveVariables(regFileData, package, runInfo.ResourceFolder, targetFolder, UIMode.Reduced);
            // The resolved text overwrites the file in place, so the extracted .reg no longer
            // contains the aliases.
            File.WriteAllText(filename, regFileData);

            const string REG = "reg.exe";
            // On a 64-bit OS the import targets the 32- or 64-bit view matching the package; on a
            // 32-bit OS no switch is added.
            var bitness = Environment.Is64BitOperatingSystem ? (package.is32BitApp ? " /reg:32" : " /reg:64") : "";
            var args = "import \"" + filename + "\"" + bitness;
            // Success is judged by exitCode alone.
            Shell.executeShellCommand(REG, args, out string output, out int exitCode, null, 30 * 60 * 1000);
            if (exitCode != 0)
            {
                Logger.LogError("Error returned: {0}", output);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates each shortcut row as a common desktop link, a Start menu link or a startup run
        /// entry. A failed shortcut sets Error but the loop continues; an exception, such as a row
        /// with no Target, is counted and ends the loop with the result so far.
        /// </summary>
        private static ResultCode CreatingShortcuts()
        {
            Logger.Log("Creating shortcuts");
            ResultCode retVal = ResultCode.OK;
            try
            {
                if (package.Shortcuts != null)
                {
                    foreach (DataRow row_temp in package.Shortcuts.Rows)
                    {
                        string file = row_temp["File"]?.ToString();
                        string shortcutName = row_temp["ShortcutName"]?.ToString();
                        string target = row_temp["Target"]?.ToString();
                        string icon = row_temp["Icon"]?.ToString();

                        if (!string.IsNullOrEmpty(file))
                        {
                            // The File column may hold aliases and arguments; after resolving,
                            // splitCommandLine separates the program path from its arguments.
                            file = BRIVETORAlias.ResolveVariables(file, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);

                            string shortcutTarget, commandLine;
                            Shell.splitCommandLine(file, out shortcutTarget, out commandLine);

                            // Without a name the program's file name is used: C:\App\tool.exe
                            // gives tool.
                            if (string.IsNullOrEmpty(shortcutName))
                            {
                                shortcutName = Path.GetFileNameWithoutExtension(shortcutTarget);
                            }

                            // Target is matched case-insensitively; rows with other targets are
                            // skipped.
                            switch (target.ToLower())
                            {
                                case "desktop":
                                    if (!Shortcuts.CreateShortcut(shortcutTarget,
                                                                commandLine,
                                                                Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64), shortcutName + ".lnk"),
                                                                null, null, null))
                                        retVal = ResultCode.Error;
                                    break;

                                case "program menu":
                                    // Start menu links go in a folder named after the package, or
                                    // a fixed fallback name, created if missing.
                                    string progFolder = Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu, X86RedirectMode.x64), package.PackageName ?? "Talvavan");
                                    Directory.CreateDirectory(progFolder);

                                    if (!Shortcuts.CreateShortcut(shortcutTarget,
                                                                  commandLine,
                                                                  Path.Combine(progFolder, shortcutName + ".lnk"),
                                                                  null, null, null))
                                        retVal = ResultCode.Error;
                                    break;

                                case "startup":
                                    // Startup entries are written as a run value rather than a
                                    // link file.
                                    if (!Shortcuts.AddRegistryRun(shortcutName,
                                                                  shortcutTarget,
                                                                  commandLine,
                                                                  true, false))
                                        retVal = ResultCode.Error;
                                    break;

                                default:
                                    continue;
                            }
                        }
                    }
                }

                // After creating shortcuts refresh the desktop so that icons are displayed
                OSSpecific.RefreshDesktop();
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred while creating shortcuts");
            }
            return retVal;
        }

        /// <summary>
        /// Runs only when chkAddToPATH is True and extraction recorded at least one binary. The
        /// first binary's folder is removed from PATH and then added, so it is not duplicated; for
        /// multifolder installs the removal targets the common parent folder instead.
        /// </summary>
        private static ResultCode AddFolderToPath()
        {
            if (package.Settings["chkAddToPATH"] == "True" &&
                runInfo.binaries.Count > 0)
            {
                Logger.Log("Adding folder to path");
                if (runInfo.isMultifolder && !string.IsNullOrEmpty(runInfo.MultiInstallDir))
                {
                    EnvironmentVars.RemoveFromPath(runInfo.MultiInstallDir, true, false);
                }
                else
                {
                    // Always remove the folder if it is already in PATH, and then add it
                    EnvironmentVars.RemoveFromPath(Path.GetDirectoryName(runInfo.binaries[0]), true, false);
                }
                EnvironmentVars.AddToPath(Path.GetDirectoryName(runInfo.binaries[0]), true);
            }
            OSSpecific.RefreshDesktop();
            return ResultCode.OK;
        }

        /// <summary>
        /// Sets each environment variable row at machine or user scope; a row missing name or
        /// value, or a failed write, stops with EnvVarError. Exceptions are counted and the step
        /// returns OK.
        /// </summary>
        private static ResultCode AddEnvironmentVariables()
        {
            try
            {
                if (package.EnvironmentVariables != null)
                {
                    foreach (DataRow row_temp in package.EnvironmentVariables.Rows)
                    {
                        string sysCurr = row_temp["Profile"]?.ToString();
                        string name = row_temp["Name"]?.ToString();
                        string value = row_temp["Value"]?.ToString();
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
                        {
                            forceErrorCount++;
                            Logger.LogError("Error in input: name or value empty");
                            return ResultCode.EnvVarError;
                        }

                        //convert machine to System and others to User
                        bool bSysEnv = (sysCurr == "Machine") ? true : false;

                        // Only the exact Profile text Machine selects system scope; any other
                        // value, empty included, means the current user. CleanInput may rewrite
                        // both name and value before they are written.
                        EnvironmentVars.CleanInput(ref name, ref value);
                        if (!EnvironmentVars.AddEnvironmentVariable(name, value, bSysEnv, true))
                        {
                            forceErrorCount++;
                            return ResultCode.EnvVarError;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred while adding environment variable");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Registers each extension row, all in HKCR's 64-bit view: extension to ProgID, ProgID to
        /// description, an icon and an open command. A row missing extension, ProgID or application
        /// path gives BadInput; exceptions are counted and give OK.
        /// </summary>
        private static ResultCode setFileAssociations()
        {
            try
            {
                if (package.FileAssociations != null)
                {
                    foreach (DataRow row_temp in package.FileAssociations.Rows)
                    {
                        string mimeType = row_temp["ProgID"].ToString();
                        string extension = row_temp["Extension"].ToString();
                        string fileDescription = row_temp["Description"].ToString();
                        string executablePath = row_temp["ApplicationPath"].ToString();
                        string icon = row_temp["IconPath"].ToString();

                        // An existing key for the extension under the per-user association path is
                        // deleted first, and the shell notified, before the HKCR values are
                        // written.
                        if (RegistryHelper.HKCUkeyExists(Constants.HKCUFileAssociation + extension, RegView.Registry64))
                        {
                            RegistryHelper.HKCUdeleteSubKey(Constants.HKCUFileAssociation, extension, true, RegView.Registry64);
                            OSSpecific.ShellChangeNotify();
                        }

                        if (!string.IsNullOrEmpty(extension) && !string.IsNullOrEmpty(mimeType) && !string.IsNullOrEmpty(executablePath))
                        {
                            RegistryHelper.writeValue(RegHive.HKCR, extension, string.Empty, mimeType, RegView.Registry64);
                            RegistryHelper.writeValue(RegHive.HKCR, mimeType, string.Empty, fileDescription, RegView.Registry64);
                            executablePath = BRIVETORAlias.ResolveVariables(executablePath, package, runInfo.ResourceFolder, runInfo.TargetFolder, UIMode.Reduced);
                            // Doubled backslashes left after resolving are collapsed, so
                            // C:\\App\\tool.exe becomes C:\App\tool.exe.
                            executablePath = executablePath.Replace(@"\\", @"\");

                            //Add Icon path and execute command
                            RegistryHelper.writeValue(RegHive.HKCR, mimeType + @"\defaultIcon", string.Empty, $"\"{icon}\",0", RegView.Registry64);
                            // The command quotes both the program and the opened file, as
                            // "C:\App\tool.exe" "%1"; the icon path is written unresolved with
                            // index 0.
                            RegistryHelper.writeValue(RegHive.HKCR, mimeType + @"\Shell\Open\Command", string.Empty, $"\"{executablePath}\" \"%1\"", RegView.Registry64);

                            OSSpecific.ShellChangeNotify();
                        }
                        else
                        {
                            // The per-user key for this row may already have been deleted before
                            // this input check fails.
                            forceErrorCount++;
                            return ResultCode.BadInput;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred while setting file association");
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Runs the AfterInstall scripts after files, registry and shortcuts exist; a failure gives
        /// ScriptRunError with a Post-install prefix.
        /// </summary>
        private static ResultCode RunAfterInstallCommands()
        {
            scriptErrorMessage = string.Empty;
            var res = ScriptRunner.RunScripts(package.AfterInstall, runInfo, out scriptErrorMessage, true);
            if (!res)
            {
                forceErrorCount++;
                scriptErrorMessage = "Post-install step failed. " + scriptErrorMessage;
                return ResultCode.ScriptRunError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Starts the first recorded binary when StartAfterInstall begins with optAppStart, passing
        /// txtStartParams, then restarts the machine if the reboot setting equals ForceReboot.
        /// Always returns OK.
        /// </summary>
        private static ResultCode postInstall()
        {
            Logger.Log("Running finalizer tasks");
            // Start any executable if needed
            if (runInfo.binaries.Count > 0 && File.Exists(runInfo.binaries[0]))
            {
                string processPath = runInfo.binaries[0];
                string processName = Path.GetFileNameWithoutExtension(processPath);
                string startParams = package.Settings["txtStartParams"];

                if (package.Settings["StartAfterInstall"].StartsWith("optAppStart"))
                {
                    Logger.Log("Starting application {0}", processPath);
                    Process.Start(processPath, startParams);
                }
            }

            // shutdown /r /t 0 requests a restart with no delay.
            if (package.Settings.ItemValue("RebootAfterInstall") == ForceReboot)
            {
                Logger.Log("Invoking shutdown command");
                string output;
                Shell.executeShellCommand("shutdown", "/r /t 0", out output, 30 * 60 * 1000);
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Deletes the extraction resource folder, ignoring errors; then, when previousVersions is
        /// true (InstallPackage passes res == OK), keeps the newest keep version folders under
        /// MultiInstallDir and deletes the rest.
        /// </summary>
        private static ResultCode cleanup(bool previousVersions, int keep = 3)
        {
            Logger.Log("Cleaning up");

            // Delete the temporary folder used for extraction
            try
            {
                Directory.Delete(runInfo.ResourceFolder, true);
            }
            catch { }
            try
            {
                // Delete older version directories
                if (previousVersions && runInfo.isMultifolder && keep > 1 && Directory.Exists(runInfo.MultiInstallDir))
                {
                    var delDirs = Directory.GetDirectories(runInfo.MultiInstallDir).Where(d => Regex.IsMatch(d, @"[\\/]\d+\.\d+\.\d+\.\d+$")).OrderByDescending(d => new Version(Path.GetFileName(d))).Skip(keep).ToList();
                    foreach (var dir in delDirs)
                    {
                        Logger.Log("Deleting old installed version: " + dir);
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch 
                        {
                            Logger.LogError("Failed to delete folder!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception enumerating old version folders");
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Closes each running process named in StopProcesses except this one, killing those that
        /// do not accept the close request, then waits and kills again, and returns FileInUse if
        /// any tracked process is still running.
        /// </summary>
        private static ResultCode KillProcesses()
        {
            // We do not want to kill ourselves (QPM) if we need to install ourselves
            int currProcId = Process.GetCurrentProcess().Id;
            List<Process> procsToKill = new List<Process>();

            if (package.StopProcesses != null)
            {
                foreach (DataRow row_temp in package.StopProcesses.Rows)
                {
                    string process = Util.GetColumnValue(row_temp, "ProcessName");
                    if (!string.IsNullOrEmpty(process))
                    {
                        // Process names are looked up without extension: tool.exe becomes tool.
                        process = Path.GetFileNameWithoutExtension(process);
                        Process[] procs = Process.GetProcessesByName(process);
                        // AskUser rows are skipped in interactive multifolder runs without force,
                        // so those processes keep running.
                        if (Util.GetColumnValue(row_temp, "AskUser", false))
                        {
                            bool isgui = runInfo.GUIMode == UIMode.Interactive;
                            if (runInfo.isMultifolder && isgui && !byForce)
                            {
                                continue;
                            }
                        }
                        foreach (Process proc in procs)
                        {
                            if (proc.Id != currProcId)
                            {
                                Logger.Log("Closing process {0} - {1}", proc.Id, proc.ProcessName);

                                try
                                {
                                    // The process is tracked before closing, so the later checks
                                    // see it even if CloseMainWindow or Kill throws.
                                    procsToKill.Add(proc);
                                    // CloseMainWindow returns false when there is no main window
                                    // or it is disabled, for example for a console or background
                                    // process, so those are killed right away.
                                    if (!proc.CloseMainWindow())
                                    {
                                        Logger.LogWarning("Close failed, killing process {0}", proc.Id);
                                        proc.Kill();
                                    }
                                }
                                catch (Exception exp)
                                {
                                    forceErrorCount++;
                                    Logger.LogException(exp, "Failed to kill process");
                                }
                            }
                        }
                    }
                }
            }
            // If not all tracked processes have exited, waits 3 seconds, kills the ones still
            // running, and waits 3 more seconds only if a kill was attempted.
            if (!RefreshAndCheckProcess(procsToKill))
            {
                bool processToKill = false;
                // Wait for 3 seconds to let processes exit
                Thread.Sleep(3 * 1000);
                foreach (Process row_temp in procsToKill)
                {
                    try
                    {
                        // Responding on an exited process throws, which the catch logs as already
                        // killed.
                        if (row_temp.HasExited == false || row_temp.Responding)
                        {
                            processToKill = true;
                            Logger.Log("Killing process {0}", row_temp.Id);
                            row_temp.Kill();
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.LogException(exp, "Process was already killed");
                    }
                }
                // Wait for 3 seconds again if any (or all) process were to be killed until process exits
                if (processToKill)
                {
                    Thread.Sleep(3 * 1000);
                }
            }
            // The final state decides: anything still running yields FileInUse.
            if (!RefreshAndCheckProcess(procsToKill))
            {
                return ResultCode.FileInUse;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Downloads a framework installer to the temp folder and runs it, wrapping .msi files in
        /// cmd. A failed download, a false launch result or an exception gives
        /// FrameworkInstallationError.
        /// </summary>
        private static ResultCode InstallFramework(string fileName, string downloadURL, string arguments, bool wait)
        {
            try
            {
                // Spaces are removed from the framework name for the temp file name and the
                // extension comes from the URL, defaulting to .exe: .NET Framework with a URL
                // ending in .msi downloads to .NETFramework.msi in the temp folder.
                fileName = fileName.Replace(" ", string.Empty);
                string extension = Path.GetExtension(downloadURL);
                if (String.IsNullOrEmpty(extension))
                    extension = ".exe";
                string downloadPath = Path.Combine(Path.GetTempPath(), fileName + extension);

                // If proper framework version for different runtime is not installed, then install it
                if (!Network.Download(downloadURL, downloadPath, null))
                {
                    Logger.LogError("Error downloading framework file: " + downloadURL);
                    return ResultCode.FrameworkInstallationError;
                }

                string output;
                int exitCode;

                // if msi then launch it using cmd
                string FileName = downloadPath;
            
                //if msi check it
                if (Regex.IsMatch(FileName, @"\.(msi)""?$", RegexOptions.IgnoreCase))
                {
                    // Arguments /quiet become /c "<temp folder>\.NETFramework.msi /quiet" run
                    // through cmd, which opens the .msi with its associated handler.
                    arguments = $"/c \"{FileName} {arguments}\"";
                    FileName = "cmd";
                }
                bool result;
                // With wait the installer's exit code comes back through out; otherwise the
                // overload with output and a timeout of InstallTimeoutMinutes in milliseconds is
                // used. Only the boolean result is checked.
                if (wait)
                {
                    result = Shell.executeShellCommand($"\"{FileName}\"", arguments, out exitCode, wait);
                }
                else
                {
                    // Perl installation hangs, creates a background process even after installation so wait need to be false
                    result = Shell.executeShellCommand($"\"{FileName}\"", arguments, out output, Constants.InstallTimeoutMinutes * 60 * 1000);
                }

                if (!result)
                {
                    //Report incomplete installation
                    forceErrorCount++;
                    return ResultCode.FrameworkInstallationError;
                }
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Error downloading file");
                return ResultCode.FrameworkInstallationError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// For the extract command the uninstaller is copied to the target folder instead of
        /// caching the package. Otherwise the package is copied into the repository and
        /// runInfo.PackageFile is switched to the copy, with SourcePackageFile keeping the original
        /// path.
        /// </summary>
        private static ResultCode RepositoryAddPackage()
        {
            if (runInfo.Command.ToLower() == "extract")
            {
                if (package?.Properties?.InstallType == Constants.ExtractInstallType)
                {
                    return PackageExtract.CopyUninstaller(runInfo.PackageFile, runInfo.TargetFolder, runInfo.configPath);
                }
            }

            //Add the package to cache, and update the packageFile to the one added in the repository
            try
            {
                var newPackagePath = FileHelper.safePathCombine(Constants.BRIVETORPackageRepository, Path.GetFileName(runInfo.PackageFile));
                // A negative value from CopyFile means the copy failed; 0 or more counts as
                // copied.
                if (FileHelper.CopyFile(runInfo.PackageFile, newPackagePath, true) >= 0)
                {
                    runInfo.SourcePackageFile = runInfo.PackageFile;
                    runInfo.PackageFile = newPackagePath;
                    return ResultCode.OK;
                }
            }
            catch (Exception exp)
            {
                Logger.Log(exp, "RepositoryAddPackage");
            }

            Logger.LogError("Failed to copy package to Repository");
            ReportProgressController.UpdateProgress(runInfo, ExecuteStep.PostInstall, -1, "Failed to copy package to Repository", ProgressMessageType.Warning);       
            return ResultCode.ErrorCopyingPackage;
        }

        /// <summary>
        /// Extract-only packages are not recorded. Otherwise an uninstall entry may be added, then
        /// a component record built from runInfo is saved; a failed save gives RegWriteError, which
        /// is also what force mode returns.
        /// </summary>
        private static ResultCode UpdateQIKDB()
        {
            if (package?.Properties?.InstallType == Constants.ExtractInstallType)
            {
                return ResultCode.OK;
            }

            // AddUninstallEntry is skipped when no binaries were recorded or the product, feature
            // and component type do not form a standalone core component.
            if (runInfo.binaries.Count > 0)
            {
                if (
                    ComponentHelper.IsStandAloneCoreComponent(package.Settings.ItemValue("txtProductName"),
                        package.Settings.ItemValue("txtFeatureName"), package.Properties.ComponentType)
                )
                InstallUtil.AddUninstallEntry(package, totalSize, packageFile, runInfo.TargetFolder);
            }

            if (!ComponentHelper.SaveComponent(ComponentHelper.CreateComponent(runInfo)))
            {
                Logger.LogError("Unable to update the BRIVETOR registry");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Unable to update registry", ProgressMessageType.Error);
                return ResultCode.RegWriteError;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// OK gives the success message. ScriptRunError, CannotUninstallIncompatibleComponent and
        /// WrongVersion have their own texts; any other code shows
        /// componentInstallationErrorMessage when set, else errorCodeToStr. The code is returned
        /// unchanged.
        /// </summary>
        private static ResultCode CheckAndReportInstallResults(ResultCode res)
        {
            Logger.LogDebug("Report results for code = {0}", res.ToString());
            // If everything was OK, don't show any message
            if (res == ResultCode.OK)
            {
                Logger.Log("Install successful");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Install successful", ProgressMessageType.Info);
                return ResultCode.OK;
            }
            switch (res)
            {
                case ResultCode.WrongVersion:
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, "Invalid version of the installer", ProgressMessageType.Error);
                    break;

                case ResultCode.ScriptRunError:
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, scriptErrorMessage ?? "", ProgressMessageType.Error);
                    break;
                case ResultCode.CannotUninstallIncompatibleComponent:
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, incompatibleCompInstallationErrorMessage, ProgressMessageType.Error);
                    break;
                default:
                    // A recorded component message takes precedence here, whichever step produced
                    // res.
                    if (!string.IsNullOrEmpty(componentInstallationErrorMessage))
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, componentInstallationErrorMessage, ProgressMessageType.Error);
                    }
                    else
                    {
                        ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, errorCodeToStr(res), ProgressMessageType.Error);
                    }
                    break;
            }

            return res;
        }

        /// <summary>
        /// Translates the codes shown to users; any other code is shown by its enum name, such as
        /// FileInUse.
        /// </summary>
        private static string errorCodeToStr(ResultCode res)
        {
            switch (res)
            {
                case ResultCode.AlreadyInstalled:
                    return "Identical version is already installed";
                case ResultCode.DowngradeError:
                    return "A higher version is already installed";
                case ResultCode.LicenceError:
                    return "Valid license is required";
                case ResultCode.ConditionEvaluationFailed:
                    return "Condition criteria for installation is not met";
                case ResultCode.ComponentTypeMissing:
                    return "Component type is missing from installer";
                case ResultCode.OSRequirementError:
                    return "Unsupported OS version";
                case ResultCode.UserRoleError:
                    return "User role criteria is not met";
                case ResultCode.LowDiskSpace:
                    return "Not enough disk space for installation";
                case ResultCode.PreInstallProcessNotClosedError:
                    return "Running process was not closed before installation";
                case ResultCode.DownloadError:
                    return "Component could not be downloaded";
                case ResultCode.WriteError:
                    return "Error occured during file extraction";
                case ResultCode.Exception:
                    return "Unexpected error occurred";
                case ResultCode.InvalidDependency:
                    return "Not a valid dependency";
                case ResultCode.GetAddOnFailed:
                    return "Cannot Fetch Add Ons";
                case ResultCode.GetDependencyFailed:
                    return "Cannot Get Dependencies info";
                case ResultCode.GetFrameworkDependencyFail:
                    return "Cannot Get Framework Dependencies info";
                default:
                    return res.ToString();
            }
        }

        /// <summary>
        /// Installs the add-ons selected by the config's add-on choices, with isRequired false; the
        /// result of processComponents is not used and OK is returned.
        /// </summary>
        private static ResultCode processAddOnComponents()
        {
            try
            {
                Logger.Log("Processing AddOn components");
                processComponents(package.AddOnComponents, config?.AddonsNameVersion, false);
            }
            catch (Exception exp)
            {
                forceErrorCount++;
                Logger.LogException(exp, "Exception occurred in processing AddOn components");                
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// An empty txtCondition passes; otherwise the alias helper's EvaluateCondition decides,
        /// and an exception counts as a failed condition.
        /// </summary>
        private static ResultCode EvaluateCondition()
        {
            try
            {
                var condition = package.Settings.ItemValue("txtCondition");
                if (!string.IsNullOrEmpty(condition))
                {
                    if (!BRIVETORAlias.EvaluateCondition(condition))
                    {
                        return ResultCode.ConditionEvaluationFailed;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in evaluating condition");               
                return ResultCode.ConditionEvaluationFailed;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// Refreshes each tracked process so HasExited is current, then reports true when the list
        /// is empty or all have exited. An exception reading the state, such as for a process that
        /// cannot be opened, returns false so the caller tries to kill.
        /// </summary>
        private static bool RefreshAndCheckProcess(List<Process> procsToKill)
        {
            procsToKill.ForEach(delegate (Process p)
            {
                p.Refresh();
            });
            bool flag = false;
            try
            {
                flag = procsToKill.Count == 0 || procsToKill.All(delegate (Process p)
                {
                    return p.HasExited;
                });
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in reading the process state. BRIVETOR will attempt to kill the process");
                return false;
            }
            return flag;
        }

        /// <summary>
        /// Compares only the OS major version with the numbers Constants.OSVersion maps the setting
        /// names to; a missing or unknown name sets no bound. A minimum that maps to 10 fails on
        /// major version 6. Exceptions give false.
        /// </summary>
        private static bool OSVersionMet(string minOSVersion, string maxOSVersion)
        {
            try
            {
                int currentMajorOSVersion = Platform.Version.Major;
                // OSVersion is not null or epmpty, compare it with the current major version.
                if (!string.IsNullOrEmpty(minOSVersion) && Constants.OSVersion.ContainsKey(minOSVersion))
                {
                    if (currentMajorOSVersion < Constants.OSVersion[minOSVersion])
                        return false;
                }

                if (!string.IsNullOrEmpty(maxOSVersion) && Constants.OSVersion.ContainsKey(maxOSVersion))
                {
                    if (currentMajorOSVersion > Constants.OSVersion[maxOSVersion])
                        return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception when comparing OS version");
                return false;
            }
        }

        /// <summary>
        /// Decides whether an Always component must be (re)installed: install stays true in force
        /// mode, when the component is absent, or when the installed version differs from the
        /// target. The target is the embedded package's version, else maxVersion, else the
        /// catalog's latest; a missing embedded file name, unreadable embedded version or missing
        /// catalog returns ErrorInInstallingEmbeddedPackages with install false.
        /// </summary>
        private static ResultCode IsAlwaysInstallNeeded(ComponentSettings componentSettings, out bool install)
        {
            install = true;
            if (!byForce)
            {
                if (componentSettings.installedVersion != null)
                {
                    Logger.Log("Installed version of component {0} is {1}", componentSettings.componentName, componentSettings.installedVersion);
                    if (componentSettings.isEmbed)
                    {
                        if (string.IsNullOrEmpty(componentSettings.embedFileName))
                        {
                            Logger.LogWarning("Unable to get file information for embedded component {0}", componentSettings.componentName);
                            install = false;
                            return ResultCode.ErrorInInstallingEmbeddedPackages;
                        }
                        else
                        {
                            string version = BRIVETORHelper.ReadVersionOfEmbeddedPackage(FileHelper.safePathCombine(runInfo.ResourceFolder, Path.GetFileName(componentSettings.embedFileName)));
                            if (string.IsNullOrEmpty(version))
                            {
                                Logger.LogWarning("Unable to read version for the embedded component {0}", componentSettings.componentName);
                                install = false;
                                return ResultCode.ErrorInInstallingEmbeddedPackages;
                            }
                            // new Version throws on malformed text; alwaysInstallComponent catches
                            // that and returns ErrorInstallingComponents.
                            Version embVersion = new Version(version);
                            Logger.Log("Requested version of the embedded component is {0}", embVersion);

                            //If the embedded package is of the same version as installed then don't try to install
                            if (componentSettings.installedVersion == embVersion)
                            {
                                install = false;
                            }

                        }
                    }
                    else
                    {
                        if (componentSettings.maxVersion != null)
                        {
                            // Version equality compares values, so 2.0 installed equals a max of
                            // 2.0, but 2.0 and 2.0.0 differ because Build is -1 in one and 0 in
                            // the other.
                            if (componentSettings.installedVersion == componentSettings.maxVersion)
                            {
                                Logger.Log("Max version requested for component {0} is {1}", componentSettings.componentName, componentSettings.maxVersion);
                                install = false;
                            }
                        }
                        else
                        {
                            if (Platform.isWindows)
                            {
                                // On Windows the catalog is downloaded; elsewhere the CatalogV2
                                // parser supplies the latest version.
                                JaldaTro.BRIVETORCatalog.Catalog catalog = Downloader.GetCatalog(false, true, false);
                                if (catalog == null) {
                                    Logger.LogError("Error downloading product catalog.");
                                    install = false;
                                    return ResultCode.ErrorInInstallingEmbeddedPackages;
                                }
                                Version latestVersion = catalog.GetLatestVersionForComponent(componentSettings.componentName);
                                // A null latest version never equals the non-null installed one,
                                // so install stays true.
                                if (componentSettings.installedVersion == latestVersion)
                                {
                                    install = false;
                                }
                            }
                            else
                            {
                                var componentVersion = JaldaTro.BRIVETORCatalogV2.CatalogV2Parser.GetLatestVersionForComponent(componentSettings.componentName);
                                if (componentSettings.installedVersion == componentVersion)
                                {
                                    install = false;
                                }
                            }                           
                        }
                    }
                }
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Runs only the license check, after the same static reset as InstallPackage;
        /// wasMultifolder is read from the component's MultipleVersions registry value, 1 meaning
        /// true, instead of from the installed component record.
        /// </summary>
        public static ResultCode VerifyLicense(RuntimeInfo info)
        {
            // Assign the local variables
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;
            FileToBeRegistered = new List<string>();
            AssemblyToBeRegistered = new List<string>();
            nocheck = info.noCheck;
            byForce = info.byForce;
            resFromUpdateRegistry = ResultCode.OK;
            forceErrorCount = 0;

            runInfo.isMultifolder = package.Settings.ItemValue("PreviousVersions") == Constants.AllowMultipleVersions;
            string currComponent = runInfo.Package.Properties.ComponentID.ToString();
            string keyPath = Constants.BRIVETORRegistryComponents + "\\" + currComponent;
            runInfo.wasMultifolder = RegistryHelper.HKLMreadValue(keyPath, "MultipleVersions", false, RegView.Registry64) == "1";
            runInfo.MultiInstallDir = Path.GetDirectoryName(runInfo.TargetFolder);
      
            // Perform license check
            return VerifyLicenseBeforeInstallation();
        }

        /// <summary>
        /// Turns config entries of the form Name::Version into case-insensitive name-to-version
        /// dictionaries for dependencies and add-ons; entries without :: map to an empty version.
        /// An exception, such as a name repeated in any casing, is logged and ends parsing with the
        /// entries added so far; if it happens in the dependency list the add-ons are not parsed.
        /// </summary>
        public static void retrieveConfigComponentsWithVersion()
        {
            if (config == null)
                return;
            try
            {
                //process dependencies
                if ((config.Dependencies != null) && (0 != config.Dependencies?.Count))
                {
                    config.DependenciesNameVersion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var depComp in config.Dependencies)
                    {
                        if (-1 != depComp.IndexOf("::"))
                        {
                            // " Foo :: 1.2.3 " gives key Foo and value 1.2.3; A::B::C keeps A and
                            // B and drops C.
                            var splittedDependency = depComp.Split(new string[] { "::" }, StringSplitOptions.None);
                            config.DependenciesNameVersion.Add(splittedDependency[0]?.Trim(), splittedDependency[1]?.Trim());
                        }
                        else
                        {
                            config.DependenciesNameVersion.Add(depComp?.Trim(), "");
                        }
                    }
                }
                else
                {
                    Logger.LogDebug("No user selection for Dependent components in Config File");
                }

                //process AddOns
                if ((config.Addons != null) && (0 != config.Addons?.Count))
                {
                    config.AddonsNameVersion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);                    
                    foreach (var addOnComp in config.Addons)
                    {
                        if (-1 != addOnComp.IndexOf("::"))
                        {
                            var splittedDependency = addOnComp.Split(new string[] { "::" }, StringSplitOptions.None);
                            config.AddonsNameVersion.Add(splittedDependency[0]?.Trim(), splittedDependency[1]?.Trim());
                        }
                        else
                        {
                            config.AddonsNameVersion.Add(addOnComp?.Trim(), "");
                        }
                    }
                }
                else
                {
                    Logger.LogDebug("No user selection for Addon components in Config File");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Exception: " + e.Message);
            }

            if (config.DependenciesNameVersion != null)
            {
                foreach (var dependency in config.DependenciesNameVersion)
                {
                    Logger.LogInfo("From Config file: Dependency Name = {0}, version = {1}", dependency.Key, dependency.Value);
                }
            }
            if (config.AddonsNameVersion != null)
            {
                foreach (var addon in config.AddonsNameVersion)
                {
                    Logger.LogInfo("From Config File: Addon Name = {0}, version = {1}", addon.Key, addon.Value);
                }
            }
        }


        /// <summary>
        /// Reports the required components as JSON in a Done progress message and returns the code.
        /// Only runInfo, package, the reader and packageFile are set; the lists, flags and config
        /// used by install are left as they were. The resource folder is deleted after a successful
        /// report.
        /// </summary>
        public static ResultCode GetDependencies(RuntimeInfo info, out List<ComponentInfo> AddOnAndDependencyInfo)
        {
            // Assign the local variables
            string jsonMessage = string.Empty;
            ResultCode result = ResultCode.OK;
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;

            AddOnAndDependencyInfo = new List<ComponentInfo>();
            try
            {
                
                if (package == null)
                {
                    result = ResultCode.ErrorProcessingComponents;
                    jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Dependencies");
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);
                    return ResultCode.ErrorProcessingComponents;
                }

                result = getComponents(package.RequiredComponents, out AddOnAndDependencyInfo);
                jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Dependencies");          
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Info);                           
                // If this delete throws, the catch reports GetDependencyFailed with the list
                // already gathered, after the success message was sent.
                Directory.Delete(runInfo.ResourceFolder, true);
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in getting required components");               
                result = ResultCode.GetDependencyFailed;
                jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Dependencies");                
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);                                  
            }
            return result;
        }

        /// <summary>
        /// Works like GetDependencies for the add-on table, reporting under Addons and using
        /// GetAddOnFailed on exceptions.
        /// </summary>
        public static ResultCode GetAddOnComponents(RuntimeInfo info, out List<ComponentInfo> AddOnAndDependencyInfo)
        {
            // Assign the local variables
            string jsonMessage = string.Empty;
            ResultCode result = ResultCode.OK;
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;

            AddOnAndDependencyInfo = new List<ComponentInfo>();

            try
            {
                Logger.Log("Getting Add On components");
                if (package == null)
                {
                    result = ResultCode.ErrorProcessingComponents;
                    jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Addons");
                    ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);
                    return result;
                }

                result = getComponents(package.AddOnComponents, out AddOnAndDependencyInfo);
                jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Addons");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Info);
                Directory.Delete(runInfo.ResourceFolder, true);
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in getting required components");
                result = ResultCode.GetAddOnFailed;               
                jsonMessage = getDependencyjsonResults(result, AddOnAndDependencyInfo, "Addons");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);                
            }
            return result;
        }

        /// <summary>
        /// Copies the text columns of each named row into ComponentInfo without evaluating
        /// versions. Always returns OK; an exception ends the loop and leaves the rows read so far.
        /// </summary>
        public static ResultCode getComponents(SerializableTable componentsTable, out List<ComponentInfo> AddOnAndDependencyInfo)
        {
            // Assign the local variables
            AddOnAndDependencyInfo = new List<ComponentInfo>();
            try
            {
                if (componentsTable != null)
                {
                    foreach (DataRow row_temp in componentsTable.Rows)
                    {
                        string name = Util.GetColumnValue(row_temp, "ComponentName");
                        string install = Util.GetColumnValue(row_temp, "Install");
                        string minVersion = Util.GetColumnValue(row_temp, "MinVersion");
                        string maxVersion = Util.GetColumnValue(row_temp, "MaxVersion");
                        string embedFileName = Util.GetColumnValue(row_temp, "EmbedFileName");
                        string ask = Util.GetColumnValue(row_temp, "AskUser");
                        string show = Util.GetColumnValue(row_temp, "ShowVersion");
                        string primary = Util.GetColumnValue(row_temp, "Primary");
                        

                        //Get the component name
                        if (!string.IsNullOrEmpty(name))
                        {
                            ComponentInfo componentInfo = new ComponentInfo(name, ask, minVersion, maxVersion, install, show, primary, embedFileName);
                            AddOnAndDependencyInfo.Add(componentInfo);                            
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in Getting components");
            }
            return ResultCode.OK;
        }


        /// <summary>
        /// Lists the trimmed, non-empty Command text of each AfterInstall row, reports it as
        /// PostInstallUpdate JSON and deletes the resource folder; on an exception the reported
        /// code is GetFrameworkDependencyFail.
        /// </summary>
        public static ResultCode GetPostInstallUpdates(RuntimeInfo info, out List<string> PostInstallUpdates)
        {
            // Assign the local variables
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;

            SerializableTable afterInstalltables = package.AfterInstall;
            PostInstallUpdates = new List<string>();
            string jsonMessage = string.Empty;
            ResultCode res = ResultCode.OK;
            try
            {
                if (afterInstalltables != null)
                {
                    foreach (DataRow row_temp in afterInstalltables.Rows)
                    {
                        var value = row_temp["Command"].ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                        {
                            PostInstallUpdates.Add(value);
                        }
                    }
                }
                jsonMessage = getjsonResults(res, PostInstallUpdates, "PostInstallUpdate");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Info);
                Directory.Delete(runInfo.ResourceFolder, true);
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in getting post install info");
                res = ResultCode.GetFrameworkDependencyFail;
                jsonMessage = getjsonResults(res, PostInstallUpdates, "PostInstallUpdate");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);                
            }
            return res;
        }

        /// <summary>
        /// Lists the framework names of all DependsFrameworks rows, selected or not, reports them
        /// as PreInstallChecks JSON and deletes the resource folder.
        /// </summary>
        public static ResultCode GetPreinstallChecks(RuntimeInfo info, out List<string> FrameworkDependencyInfo)
        {
            // Assign the local variables
            runInfo = info;
            package = info.Package;
            BRIVETORReader = info.BRIVETORReader;
            packageFile = info.PackageFile;
            FrameworkDependencyInfo = new List<string>();
            ResultCode res = ResultCode.OK;
            string jsonMessage = string.Empty;
            try
            {
                if (package.DependsFrameworks != null)
                {
                    foreach (DataRow row in package.DependsFrameworks.Rows)
                    {
                        bool select = Convert.ToBoolean(row["Select"].ToString());
                        string framework = row["Framework"].ToString();
                        if (!string.IsNullOrEmpty(framework))
                            FrameworkDependencyInfo.Add(framework);
                    }
                }
                jsonMessage = getjsonResults(res, FrameworkDependencyInfo, "PreInstallChecks");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Info);
                Directory.Delete(runInfo.ResourceFolder, true);
                return ResultCode.OK;
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in getting framework dependencies");              
                res = ResultCode.GetFrameworkDependencyFail;
                jsonMessage = getjsonResults(res, FrameworkDependencyInfo, "PreInstallChecks");
                ReportProgressController.UpdateProgress(runInfo, ExecuteStep.Done, -1, jsonMessage, ProgressMessageType.Error);                              
                return res;
            }
        }

        /// <summary>
        /// Wraps the list with the numeric code and its text; Dependencies and Addons choose the
        /// wrapper type, and any other name returns an empty string.
        /// </summary>
        private static string getDependencyjsonResults(ResultCode res, List<ComponentInfo> resultList, string CommandName)
        {
            string message = string.Empty;
            if (CommandName.Equals("Dependencies"))
            {
                message = Json.Serialize(new DependencyInfo((int)res, errorCodeToStr(res), resultList), "yyyy-MM-dd HH:mm:ss.f");
            }
            else if (CommandName.Equals("Addons"))
            {
                message = Json.Serialize(new AddOnInfo((int)res, errorCodeToStr(res), resultList), "yyyy-MM-dd HH:mm:ss.f");
            }
            return message;
        }


        /// <summary>
        /// PreInstallChecks uses PreInstallInfo; every other name, PostInstallUpdate included, uses
        /// PostInstallInfo.
        /// </summary>
        private static string getjsonResults(ResultCode res, List<string> resultList, string CommandName)
        {
            string message = string.Empty;
            if (CommandName.Equals("PreInstallChecks"))
            {
                message = Json.Serialize(new PreInstallInfo((int)res, errorCodeToStr(res), resultList), "yyyy-MM-dd HH:mm:ss.f");
            }
            else
            {
                message = Json.Serialize(new PostInstallInfo((int)res, errorCodeToStr(res), resultList), "yyyy-MM-dd HH:mm:ss.f");
            }
            return message;
        }
    }
}
