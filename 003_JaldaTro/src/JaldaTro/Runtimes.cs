/*
 * Detects installed .NET Framework, VC runtime, JRE and Perl versions and decides whether a
 * framework requirement is met. Registry checks go through RegistryHelper against HKLM and turn
 * Install or Installed flags and Version strings into System.Version, while Perl is found by
 * running perl through cmd and parsing what it prints. The Installed* methods loop over every
 * value of an enum, call the matching is*Installed check and collect the versions it reports. Most
 * detection errors are caught and read as not installed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace JaldaTro
{
    public static class Runtimes
    {
        /// <summary>
        /// Public and mutable, so any code can change the flags; the keys are framework display
        /// names, and the same strings are what GetArgumentsForRuntimes switches on.
        /// </summary>
        public static Dictionary<string, bool> SupportedFrameworks = new Dictionary<string, bool>() {
            { ".NET Framework", false },
            { "VC Runtime x64", false },
            { "VC Runtime x86", false },
            { "Perl", true },
            { "JRE", false }
        };

        /// <summary>
        /// Reports success with an empty message on every call; no framework is examined.
        /// </summary>
        public static bool CheckRequiredFrameworks(out string ErrorMessage)
        {
            ErrorMessage = String.Empty;
            return true;
        }

        /// <summary>
        /// Recognizes only "DotNet" and "VCRuntime"; any other name, null included, counts as
        /// satisfied. For "DotNet", if Constants.RequiredDotNetVersion were "4.5" and 3.5 and 4.7.2
        /// were detected, 4.7.2 &gt;= 4.5 would return true; a malformed constant throws from the
        /// Version constructor and is not caught.
        /// </summary>
        public static bool CheckFrameworkVersion(string framework)
        {
            switch (framework)
            {
                case "DotNet":
                    {
                        List<System.Version> netFrameworkVersions = InstalledNetFrameworks();
                        Version reqdNetVersion = new Version(Constants.RequiredDotNetVersion);
                        foreach (Version ver in netFrameworkVersions)
                        {
                            if (ver >= reqdNetVersion)
                                return true;
                        }
                        // Reached only when no detected .NET version meets the requirement,
                        // including when none was detected.
                        break;
                    }
                case "VCRuntime":
                    {
                        // Only the x86 VC2013 runtime is checked, and the version it finds is
                        // discarded.
                        return isVCRuntimeInstalled(VCVersion.VC2013, false, out System.Version vcVersion);
                    }
                default:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// VC2013 and VC2014 both read version folder 12, and VC2015 and VC2017 both read folder
        /// 14, so one installed runtime can appear twice in the list.
        /// </summary>
        public static List<System.Version> InstalledVCRuntimes(bool x64)
        {
            List<System.Version> versions = new List<System.Version>();
            foreach (VCVersion ver in Enum.GetValues(typeof(VCVersion)))
            {
                if (isVCRuntimeInstalled(ver, x64, out Version version))
                    versions.Add(version);
            }
            return versions;
        }

        /// <summary>
        /// Collects one version per NetVersion member that reports installed; members without a
        /// case in isNetFrameworkInstalled add nothing.
        /// </summary>
        public static List<System.Version> InstalledNetFrameworks()
        {
            List<System.Version> versions = new List<System.Version>();
            foreach (NetVersion ver in Enum.GetValues(typeof(NetVersion)))
            {
                if (isNetFrameworkInstalled(ver, out Version version))
                    versions.Add(version);
            }
            return versions;
        }

        /// <summary>
        /// The 2.0 to 4.0 members search NDP subkeys by name prefix, so "v4" matches both "v4" and
        /// "v4.0"; Net45 reads the Release value instead.
        /// </summary>
        public static bool isNetFrameworkInstalled(NetVersion framework, out System.Version version)
        {
            version = new System.Version();
            switch (framework)
            {
                case NetVersion.Net20:
                    return isNetVersionInstalled("v2.0", out version);
                case NetVersion.Net30:
                    return isNetVersionInstalled("v3.0", out version);
                case NetVersion.Net35:
                    return isNetVersionInstalled("v3.5", out version);
                case NetVersion.Net40:
                    return isNetVersionInstalled("v4", out version);
                case NetVersion.Net45:
                    return isNet45Installed(out version);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps the enum to the registry's major version folder, then applies a rule that separates
        /// 2015 from 2017 inside their shared folder 14.
        /// </summary>
        public static bool isVCRuntimeInstalled(VCVersion VCver, bool is64bit, out System.Version version)
        {
            version = new Version();
            int baseVersion = 0;
            switch (VCver)
            {
                case VCVersion.VC2010:
                    {
                        baseVersion = 10;
                        break;
                    }
                case VCVersion.VC2012:
                    {
                        baseVersion = 11;
                        break;
                    }
                case VCVersion.VC2013:
                    {
                        baseVersion = 12;
                        break;
                    }
                case VCVersion.VC2014:
                    {
                        baseVersion = 12;
                        break;
                    }
                case VCVersion.VC2015:
                    {
                        baseVersion = 14;
                        break;
                    }
                case VCVersion.VC2017:
                    {
                        baseVersion = 14;
                        break;
                    }
                // Enum values without a mapping are reported as not installed.
                default:
                    return false;
            }
            var installed = getInstalledVCRuntimeVersion(baseVersion, out version, is64bit);
            // A folder-14 version with minor 0, such as 14.0.24215, counts as VC2015 only, while
            // 14.16.27012 counts as both VC2015 and VC2017.
            if (installed && VCver == VCVersion.VC2017 && version.Minor == 0)
                installed = false;
            return installed;
        }

        /// <summary>
        /// Here the is64bit argument is passed true for the x64 name and false for the x86 name, so
        /// these read the same subkey as isVCRuntimeInstalled.
        /// </summary>
        public static bool isVCRuntime2010x64Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(10, out version, true);
        }

        public static bool isVCRuntime2010x86Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(10, out version, false);
        }

        public static bool isVCRuntime2012x64Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(11, out version, true);
        }

        public static bool isVCRuntime2012x86Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(11, out version, false);
        }

        public static bool isVCRuntime2013x64Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(12, out version, true);
        }

        public static bool isVCRuntime2013x86Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(12, out version, false);
        }

        public static bool isVCRuntime2015x64Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(14, out version, true);
        }

        public static bool isVCRuntime2015x86Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(14, out version, false);
        }

        /// <summary>
        /// Applies the same rule as isVCRuntimeInstalled: VC2017 needs a minor version above 0.
        /// </summary>
        public static bool isVCRuntime2017x64Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(14, out version, true) && version.Minor > 0;
        }

        public static bool isVCRuntime2017x86Installed(out System.Version version)
        {
            return getInstalledVCRuntimeVersion(14, out version, false) && version.Minor > 0;
        }

        /// <summary>
        /// Reads Installed and Version from SOFTWARE\Microsoft\VisualStudio\N.0\VC\Runtimes\x64 or
        /// \x86 in the 32-bit registry view. Installed must parse as a non-zero integer, and every
        /// 'v' is removed from Version before parsing, so "v14.16.27012.06" gives 14.16.27012.6.
        /// </summary>
        private static bool getInstalledVCRuntimeVersion(int baseVersion, out System.Version version, bool is64bit)
        {
            version = new Version();
            try
            {
                string pathTH2 = String.Format(@"SOFTWARE\Microsoft\VisualStudio\{0}.0\VC\Runtimes", baseVersion)
                    + (is64bit ? @"\x64" : @"\x86");
                string installed = RegistryHelper.HKLMreadValue(pathTH2, "Installed", false, RegView.Registry32);
                string verstd = RegistryHelper.HKLMreadValue(pathTH2, "Version", false, RegView.Registry32);
                // A missing Installed value reads as null, fails TryParse and counts as not
                // installed.
                if (!Int32.TryParse(installed, out int installval) || installval == 0)
                    return false;
                return Version.TryParse(verstd?.Replace("v", ""), out version);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches the installer product registrations first, then the dependency registrations,
        /// and stops at the first match.
        /// </summary>
        public static bool isProductInstalled(string appName)
        {
            return isProductInstalled(appName, @"SOFTWARE\Classes\Installer\Products") ||
                isProductInstalled(appName, @"SOFTWARE\Classes\Installer\Dependencies");
        }

        /// <summary>
        /// Matches when a subkey's DisplayName starts with appname ignoring case, so "foo" finds
        /// "Foo Tools 2"; subkeys without a DisplayName are skipped, and any exception gives false.
        /// </summary>
        private static bool isProductInstalled(string appname, string regKey)
        {
            try
            {
                string[] InstallerKeys = RegistryHelper.readKeys(RegHive.HKLM, regKey, RegView.Registry64);
                foreach (string key in InstallerKeys)
                {
                    string thisAppName = RegistryHelper.HKLMreadValue(regKey + "\\" + key, "DisplayName", false, RegView.Registry64);
                    if (thisAppName != null && thisAppName.StartsWith(appname, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks the NDP subkeys in order and acts on the first one whose name starts with ver and
        /// whose Install value is 1, preferring its Full subkey when that exists. It returns from
        /// that subkey whatever the parse result, so later matching subkeys are not tried.
        /// </summary>
        private static bool isNetVersionInstalled(string ver, out System.Version version)
        {
            version = new Version();
            try
            {
                string baseRegPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
                foreach (string runtimeVersion in RegistryHelper.readKeys(RegHive.HKLM, baseRegPath, RegView.Registry64))
                {
                    if (runtimeVersion.StartsWith(ver))
                    {
                        string regKey = baseRegPath + @"\" + runtimeVersion + @"\Full";
                        if (!RegistryHelper.HKLMkeyExists(regKey, RegView.Registry64))
                            regKey = baseRegPath + @"\" + runtimeVersion;
                        string sInstall = RegistryHelper.readValue(RegHive.HKLM, regKey, "Install", false, RegView.Registry64);
                        string dotnetHomePath = RegistryHelper.readValue(RegHive.HKLM, regKey, "InstallPath", false, RegView.Registry64);
                        string sVersion = RegistryHelper.readValue(RegHive.HKLM, regKey, "Version", false, RegView.Registry64);
                        int iInstall;
                        if (Int32.TryParse(sInstall, out iInstall) && iInstall == 1)
                        {
                            if (Version.TryParse(sVersion?.Replace("v", ""), out version))
                            {
                                // For v4 with a minor above 0, the version comes from the install
                                // folder name instead: an InstallPath containing "\v4.0.30319"
                                // gives 4.0.30319.
                                if (runtimeVersion == "v4" && version.Major == 4 && version.Minor > 0)
                                {
                                    var match = Regex.Match(dotnetHomePath, "\\\\v([\\d\\.]+)");
                                    if (match.Success)
                                        sVersion = match.Groups[1].Value;
                                }
                            }
                            // sVersion is reparsed here, so a folder version taken from
                            // InstallPath replaces the one parsed above.
                            return sVersion != null && Version.TryParse(sVersion, out version);
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps the Release number under NDP\v4\Full to the highest version from 4.5 to 4.7.2 whose
        /// minimum it reaches: 394802 gives 4.6.2, 380000 gives 4.5.2, and anything above zero but
        /// below 378675 gives 4.5.0. A missing, non-numeric or zero Release returns false.
        /// </summary>
        private static bool isNet45Installed(out System.Version version)
        {
            version = new Version();
            if (!Int32.TryParse(RegistryHelper.HKLMreadValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", false, RegView.Registry64), out int release))
                return false;
            if (release == 0)
                return false;
            if (release >= 461808)
                version = new Version(4, 7, 2, 0);
            else if (release >= 461308)
                version = new Version(4, 7, 1, 0);
            else if (release >= 460798)
                version = new Version(4, 7, 0, 0);
            else if (release >= 394802)
                version = new Version(4, 6, 2, 0);
            else if (release >= 394254)
                version = new Version(4, 6, 1, 0);
            else if (release >= 393295)
                version = new Version(4, 6, 0, 0);
            else if (release >= 379893)
                version = new Version(4, 5, 2, 0);
            else if (release >= 378675)
                version = new Version(4, 5, 1, 0);
            else
                version = new Version(4, 5, 0, 0);
            return true;
        }

        /// <summary>
        /// Runs perl -e "print $^V" through cmd /C. When the shell call succeeds with exit code 0
        /// and the output contains a dotted v-version such as "v5.32.1", the first character is
        /// dropped and 5.32.1 is added, so the list holds at most one version.
        /// </summary>
        public static List<System.Version> InstalledPerlRuntimes()
        {
            var versions = new List<System.Version>();
            if (Shell.executeShellCommand("cmd", "/C perl -e \"print $^V\"", out string output, out int exitCode))
            {
                if (exitCode == 0)
                {
                    if (Regex.IsMatch(output, "v\\d{0,4}\\.\\d{0,4}\\.\\d{0,4}"))
                    {
                        Version version = new Version(output.Substring(1));
                        versions.Add(version);
                    }
                }
            }
            return versions;
        }

        /// <summary>
        /// Adds one entry per JavaVersion member whose prefix matches an installed JRE subkey.
        /// </summary>
        public static List<System.Version> InstalledJRERuntimes()
        {
            var versions = new List<System.Version>();
            foreach (JavaVersion ver in Enum.GetValues(typeof(JavaVersion)))
            {
                if (isJREInstalled(ver, out Version version))
                    versions.Add(version);
            }
            return versions;
        }

        /// <summary>
        /// Java6, Java7 and Java8 map to the prefixes 1.6, 1.7 and 1.8; other members report not
        /// installed.
        /// </summary>
        public static bool isJREInstalled(JavaVersion javaVer, out System.Version version)
        {
            version = new Version();
            // Compared as text through ToString in the invariant culture, so the decimal separator
            // is a dot whatever the current culture.
            double ver = 0;
            switch (javaVer)
            {
                case JavaVersion.Java6:
                    {
                        ver = 1.6;
                        break;
                    }
                case JavaVersion.Java7:
                    {
                        ver = 1.7;
                        break;
                    }
                case JavaVersion.Java8:
                    {
                        ver = 1.8;
                        break;
                    }
                default:
                    return false;
            }
            return getInstalledJREVersion(ver, out version);
        }

        /// <summary>
        /// Reads the JRE subkey names in the 64-bit view. The first name in returned order that
        /// starts with the prefix decides the result, even when its parse fails, and exceptions are
        /// logged and give false.
        /// </summary>
        private static bool getInstalledJREVersion(double ver, out System.Version version)
        {
            version = new Version();
            try
            {
                var runtimes = RegistryHelper.readKeys(RegHive.HKLM, @"SOFTWARE\JavaSoft\Java Runtime Environment", RegView.Registry64);
                if (runtimes == null)
                    return false;
                foreach (string runtimeVersion in runtimes)
                {
                    // Any subkey name starting with the version, such as "1.8.0_201", counts as
                    // installed, and gives the version with '_' read as '.', here 1.8.0.201.
                    if (runtimeVersion.StartsWith(ver.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                        return Version.TryParse(runtimeVersion.Replace('_', '.'), out version);
                }
            }
            catch (Exception ex) { Logger.LogException(ex); }
            return false;
        }

        /// <summary>
        /// Returns silent-install switches by framework name: "/q /norestart" for both VC runtimes
        /// and Perl, "/s" for JRE, and an empty string for every other name, null included.
        /// </summary>
        public static string GetArgumentsForRuntimes(string frameworkName)
        {
            switch(frameworkName)
            {
                case "VC Runtime x64":
                    return @"/q /norestart";
                case "VC Runtime x86":
                    return @"/q /norestart";
                case "Perl":
                    return @"/q /norestart";
                case "JRE":
                    return @"/s";
                case "SQL Server Express":
                case "SQL Server Compact":
                case "Python":
                case "MSXML":
                case ".NET Framework":
                default:
                    return @"";
            }
        }
    }
}
