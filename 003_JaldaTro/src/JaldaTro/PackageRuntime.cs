using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace JaldaTro
{
    /// <summary>
    /// Resolves placeholders in package paths and evaluates environment-variable conditions.
    /// </summary>
    public class BRIVETORAlias
    {
        /// <summary>
        /// Turn any in-text aliases like $Project with their intended values.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="resFolder"></param>
        /// <param name="targetFolder"></param>
        /// <returns></returns>
        public static string ResolveVariables(string text, BRIVETORPackage package, string resFolder = "[Resources]", string targetFolder = ".", UIMode mode = UIMode.Reduced)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            //ensure proper path
            text = FileHelper.NormalizePath(text);

            // Replacement runs only if some $word or [word] token exists, so plain paths skip all
            // substitutions.
            if (Regex.IsMatch(text, @"\$\w+|\[\w+\]"))
            {
                text = Regex.Replace(text, @"\$Project", sanitize(targetFolder), RegexOptions.IgnoreCase);
                // The optional s makes $Resource and $Resources both match.
                text = Regex.Replace(text, @"\$Resources?", sanitize(resFolder), RegexOptions.IgnoreCase);
                // $SourceRoot must be replaced before $Source, or $Source would match its prefix
                // and leave "Root" behind.
                text = Regex.Replace(text, @"\$SourceRoot", sanitize(package.Settings.ItemValue("txtSourceRoot")), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Source", sanitize(package.Settings.ItemValue("txtSourceRoot")), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\[InstallDir\]", sanitize(targetFolder), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$InstallDir", sanitize(targetFolder), RegexOptions.IgnoreCase);
                // Same prefix rule: $TargetRoot before $Target.
                text = Regex.Replace(text, @"\$TargetRoot", sanitize(targetFolder), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Target", sanitize(targetFolder), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Fileset", sanitize(targetFolder), RegexOptions.IgnoreCase);
                // $DisplayName goes before $Name, since Name is not a prefix of it but $Name would
                // match inside other longer names placed after it.
                text = Regex.Replace(text, @"\$DisplayName", sanitize(package.Properties.DisplayName), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Name", sanitize(package.Settings.ItemValue("txtComponentName")), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Version", sanitize(package.Properties.Version).ParseFull().ToString(), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$GUID", sanitize(package.GUID.ToString()), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$OS", sanitize(package.Properties.TargetOS.ToString()), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Arch", sanitize(package.Properties.TargetArch.ToString()), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Hostname", sanitize(Environment.MachineName), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Username", sanitize(OSEnvironment.UserName), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Domain", sanitize(Environment.UserDomainName), RegexOptions.IgnoreCase);

                text = Regex.Replace(text, @"\$HOME", sanitize(Environment.GetEnvironmentVariable("HOME", EnvironmentVariableTarget.Process)), RegexOptions.IgnoreCase);

                // $Date and $Time use local time, for example 20240131 and 143005.
                text = Regex.Replace(text, @"\$Date", DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\$Time", DateTime.Now.ToString("HHmmss"), RegexOptions.IgnoreCase);
                // $Silent becomes "silent" only in Minimal UI mode and is removed otherwise.
                text = Regex.Replace(text, @"\$Silent", (mode == UIMode.Minimal) ? "silent" : "", RegexOptions.IgnoreCase);

                // Each pass replaces the next $Env{NAME} with the process variable or an empty
                // string; the search goes on after the inserted value, so a value that itself
                // contains $Env{...} is kept as it is.
                Regex envPattern = new Regex(@"\$Env\{([^\}]+)\}");
                int start = 0;
                while (true)
                {
                    Match match = envPattern.Match(text, start);
                    if (!match.Success)
                    {
                        break;
                    }
                    string value = Environment.GetEnvironmentVariable(match.Groups[1].Value, EnvironmentVariableTarget.Process) ?? "";
                    text = text.Remove(match.Index, match.Length);
                    text = text.Insert(match.Index, value);
                    start = match.Index + value.Length;
                }
            }
            return text;
        }

        private static string sanitize(string str, string placeholder = "")
        {
            // Empty input yields the placeholder; line feeds become underscores so a resolved
            // value stays on one line.
            return (string.IsNullOrEmpty(str) ? placeholder : str.Replace(Convert.ToChar(0x0a), '_').Trim());
        }

        /// <summary>
        /// Generate the filepath to where a fileset should be installed, accounting for Fileset Destination settings and
        /// fileset-defined condition aliases
        /// </summary>
        /// <param name="set"></param>
        /// <param name="resFolder"></param>
        /// <param name="targetFolder"></param>
        /// <param name="enableMultiFolder">Take fileset multi-folder setting into account?</param>
        /// <returns></returns>
        public static string getTargetFolder(BRIVETORPackage package, BRIVETORFileset set, string resFolder = ".", string targetFolder = ".", bool enableMultiFolder = true)
        {
            if (set == null)
            {
                return null;
            }

            string setRoot = null;

            // Determine the root install folder, based on the Fileset Destination dropdown.
            string predefinedDestination = set.Settings.ItemValue("dropSetDestination") ?? "";
            string customDestination = set.Settings.ItemValue("txtSetDestination") ?? "";

            //get the inherited parameters from the package settings
            X86RedirectMode baseFolder = (package.is32BitApp) ? X86RedirectMode.x86 : X86RedirectMode.x64;
            // Multi-folder applies only when the caller allows it and the package chose multiple
            // versions.
            var multiFolder = (enableMultiFolder && package.Settings.ItemValue("PreviousVersions") == "optMultipleVersions");
            var multiInstall = Convert.ToBoolean(package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False");
            var version = package.Properties.Version.ParseFull().ToString();

            //if we are installing a x86 build, the user shouldnt be able to change the selected folder to
            // 'Program files' if the component is already installed under Program files (x86)
            if (!package.is32BitApp)
            {
                string? installLocation = ComponentHelper.GetInstalledComponent(package?.Properties?.ComponentID.ToString())?.InstallLocation;
                if (installLocation != null && installLocation.ToLower().Contains("(x86)"))
                {
                    baseFolder = X86RedirectMode.x86;
                }
            }

            var standardContainer = false;

            // determine the install root folder
            // if not defined or set to a known special folder, use the predefined target folder
            if (Enum.TryParse(predefinedDestination, out Environment.SpecialFolder environmentFolder))
            {
                // if we're on windows and we want the 32bit version, we don't want to get
                // the 64bit version of the folder path.
                setRoot = OSEnvironment.GetFolderPath(environmentFolder, baseFolder);
            }
            else
            {
                switch (predefinedDestination.Trim(new[] { ']', '[' }))
                {
                    case "Default AppFolder":
                        standardContainer = true;
                        break;

                    case "BRIVETOR Resources":
                        setRoot = resFolder;
                        break;
                    case "Custom":
                    default:
                        //custom root value
                        string targetPath = ResolveVariables(customDestination, package, resFolder, targetFolder);
                        if (targetPath.StartsWith("~"))
                            targetPath = Environment.GetEnvironmentVariable("HOME", EnvironmentVariableTarget.Process) + targetPath.Substring(1);

                        // Custom destinations return early and get the version folder appended for
                        // multi-folder or multi-install packages.
                        if (multiFolder || multiInstall)
                        {
                            return FileHelper.safePathCombine(targetPath, version);
                        } else {
                            return targetPath;
                        }
                }
            }

            // Default AppFolder leaves setRoot null and falls back to a default under the apps
            // container named by the package.
            if (setRoot == null)
            {
                // let's use some defaults
                if (package == null)
                {
                    return null;
                }

                string root = OSEnvironment.GetFolderPath((package.is32BitApp) ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles, baseFolder);
                string company = package.PackageName;
                string product = package.Properties.Company;

                setRoot = Path.Combine(Constants.TalvavanApps, company);
            }

            // The custom destination is joined under the chosen root as a subfolder.
            string setTargetFolder = FileHelper.safePathCombine(setRoot, customDestination);

            setTargetFolder = ResolveVariables(setTargetFolder, package, resFolder, targetFolder);

            try //API call might not be needed anymore, since we now generate alias-free paths, but it helps to resolve things like /./ which can crop up via user-defined dest paths.
            {
                // GetFullPath collapses segments such as /./; if it throws, the unnormalized path
                // is kept.
                setTargetFolder = Path.GetFullPath(setTargetFolder);
            }
            catch { }

            //if MultiFolder inherited from package level
            if (multiFolder)
            {
                //We want to only append the version to the Talvavan Components portion.
                if (standardContainer && !string.IsNullOrEmpty(customDestination))
                {

                    var resolvedBaseValue = ResolveVariables(setRoot, package, resFolder, targetFolder);
                    resolvedBaseValue = FileHelper.safePathCombine(resolvedBaseValue, version);
                    resolvedBaseValue = FileHelper.safePathCombine(resolvedBaseValue, customDestination);
                    try
                    {
                        //Removes any /./ if appropriate
                        resolvedBaseValue = Path.GetFullPath(resolvedBaseValue);
                    }
                    catch { }
                    return resolvedBaseValue;
                }

                return FileHelper.safePathCombine(setTargetFolder, version);
            }

            return FileHelper.NormalizePath(setTargetFolder);
        }

        public static bool ValidateCondition(string condition)
        {
            // Whitespace is stripped before matching, so "A == 1" and "A==1" validate alike.
            condition = Regex.Replace(condition, @"\s", "");//Remove whitespace
            if (Regex.IsMatch(condition, Constants.EnvVarConditionPattern))
            {
                return true;
            }

            return false;
        }

        public static bool EvaluateCondition(string condition)
        {
            bool isTrue = false;

            if (ValidateCondition(condition))
            {
                string envVar, operatorUsed, envVarValue;

                GetExpresstionMatch(condition, Constants.EnvVarConditionPattern, out envVar, out operatorUsed, out envVarValue);

                // All three parts must be non-empty; otherwise the condition is false.
                if (!string.IsNullOrEmpty(envVar) && !string.IsNullOrEmpty(operatorUsed) && !string.IsNullOrEmpty(envVarValue))
                {
                    // Retrieve the environment variable
                    var machineEnvVarValue = Environment.GetEnvironmentVariable(envVar, EnvironmentVariableTarget.Machine);

                    // Evaluate the expression using DataTable.Compute
                    if (machineEnvVarValue != null)
                    {
                        DataTable table = new DataTable();
                        // The value, operator and right side are joined as text, e.g. "5>3"
                        // evaluates to true; a side that is not a number is quoted, so "'abc'='abc'"
                        // compares text instead of reading a column name. Text that DataTable cannot
                        // parse throws.
                        string left = Regex.IsMatch(machineEnvVarValue, @"^-?\d+(\.\d+)?$") ? machineEnvVarValue : $"'{machineEnvVarValue.Replace("'", "''")}'";
                        string right = Regex.IsMatch(envVarValue, @"^\d+$") ? envVarValue : $"'{envVarValue}'";
                        isTrue = Convert.ToBoolean(table.Compute($"{left}{operatorUsed}{right}", ""));
                    }
                }
            }
            else
            {
                Logger.Log("Regex match fails for condition");
            }

            return isTrue;
        }

        private static void GetExpresstionMatch(string condition, string pattern, out string envVar, out string operatorUsed, out string envVarValue)
        {

            envVar = string.Empty;
            operatorUsed = string.Empty;
            envVarValue = string.Empty;
            
            MatchCollection matches = Regex.Matches(condition, pattern, RegexOptions.IgnoreCase);

            // With several matches the last one wins, since each pass overwrites the outputs.
            foreach (Match match in matches)
            {
                envVar = match.Groups[1].Value;
                operatorUsed = match.Groups[2].Value;
                envVarValue = match.Groups[3].Value;
            }
        }
    }

    /// <summary>
    /// Carries state for one install run between the runtime and the UI.
    /// </summary>
    public class RuntimeInfo : EventArgs
    {
        public BRIVETORPackage Package;
        public QCCReader BRIVETORReader;
        public string ResourceFolder;
        public string TargetFolder;
        public bool isMultifolder;
        public bool wasMultifolder;
        public string MultiInstallDir;
        public List<string> binaries;
        public string Command;
        public bool isSfx;
        public string PackageFile;
        public string SourcePackageFile;

        public string ComponentName;

        public UIMode GUIMode;  // minimal UI, silent ops, etc

        // Outputs/Progress/Errors/Etc
        public ResultCode Result;

        public bool byForce;

        public UIStep UIstep;
        public ExecuteStep executeStep;

        public int percentage;

        // UI state
        public ProgressMessageType messageType;
        public string message;  //MessageText field for popups
        public string title;
        public string configPath;
        public string userArgs;
        public string[] Buttons;

        public int PopupTimeout;
        /// <summary>
        /// Designates the response from the UI window.
        /// </summary>
        public UIReply Reply;
        public int SelectedButton;

        public bool noCheck;
    }
}
