/*
 * Manages desktop shortcut files and Windows startup registry entries. CreateShortcut and
 * CreateURLShortcut resolve a file path, defaulting to the all-users desktop, and delete any file
 * already there; CreateURLShortcut then writes an Internet shortcut. AddRegistryRun and
 * RemoveRegistryRun write or delete a named value under the Run or RunOnce key in the 64-bit
 * registry view. Each method logs and swallows exceptions and reports them only as a false result.
 */
using System;
using System.IO;

namespace JaldaTro
{
    public static class Shortcuts
    {
        /// <summary>
        /// Run values start at each logon, while RunOnce values start once at the next logon and
        /// are then removed by Windows.
        /// </summary>
        private static string RegRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static string RegRunOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        // Shortcut Methods
        public static bool CreateShortcut(string target, string arguments=null, string shortcutPath=null, string workingDir=null, string iconPath=null, string description = null)
        {
            // With no shortcutPath, or with an existing directory, the file is named after the
            // target: C:\App\tool.exe gives tool.lnk on the common desktop. A relative path is
            // placed under the common desktop, and any other extension is replaced with .lnk. The
            // method returns true after the delete attempt and false only when resolving the path
            // throws.
            try
            {
                string commonDesktopDir = OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64);
                if (shortcutPath == null || Directory.Exists(shortcutPath))
                    shortcutPath = Path.Combine(shortcutPath ?? commonDesktopDir, Path.ChangeExtension(Path.GetFileName(target), "lnk"));
                Uri shortcutParsed = new Uri(shortcutPath, UriKind.RelativeOrAbsolute);
                if (!shortcutParsed.IsAbsoluteUri)
                    shortcutPath = Path.Combine(commonDesktopDir, shortcutPath);
                if (!shortcutPath.ToLower().EndsWith(".lnk"))
                    shortcutPath = Path.ChangeExtension(shortcutPath, "lnk");

                Logger.LogDebug("Adding shortcut: {0} = {1}", shortcutPath, target);
                try
                {
                    // A missing file or a failed delete is ignored.
                    File.Delete(shortcutPath);
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// A null shortcutPath makes the Uri constructor throw, so the method returns false.
        /// "Docs.lnk" resolves to Docs.url on the common desktop.
        /// </summary>
        public static bool CreateURLShortcut(string URL, string shortcutPath, string iconPath=null)
        {
            try
            {
                string commonDesktopDir = OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64);
                Uri shortcutParsed = new Uri(shortcutPath, UriKind.RelativeOrAbsolute);
                if (!shortcutParsed.IsAbsoluteUri)
                    shortcutPath = Path.Combine(commonDesktopDir, shortcutPath);
                if (!shortcutPath.ToLower().EndsWith(".url"))
                    shortcutPath = Path.ChangeExtension(shortcutPath, "url");

                Logger.LogDebug("Adding URL shortcut: {0} = {1}", URL, shortcutPath);
                try
                {
                    File.Delete(shortcutPath);
                }
                catch { }
                // Creates or overwrites the file in the INI-style [InternetShortcut] format. When
                // an icon is given, IconIndex 0 and IconFile are added, with backslashes in the
                // icon path turned into forward slashes.
                using (StreamWriter writer = new StreamWriter(shortcutPath))
                {
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=" + URL);
                    if (iconPath != null)
                    {
                        writer.WriteLine("IconIndex=0");
                        writer.WriteLine("IconFile=" + iconPath.Replace('\\', '/'));
                    }
                    writer.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// The stored value is the quoted path followed by the arguments, so C:\App\a.exe with -m
        /// becomes "C:\App\a.exe" -m. A path that already starts with a quote is kept as given.
        /// </summary>
        public static bool AddRegistryRun(string name, string appPath, string arguments = null, bool AllUsers = true, bool runOnce = false)
        {
            try
            {
                Logger.LogDebug("Adding Registry Run entry: {0} = {1} {2}", name, appPath, arguments ?? "");
                string value = appPath;
                if (!value.StartsWith("\""))
                    value = "\"" + value + "\"";
                if (arguments != null)
                    value += " " + arguments;
                // A path containing % is written with the ExpandString kind so variable references
                // in it can expand.
                RegKind kind = appPath.Contains("%") ? RegKind.ExpandString : RegKind.String;
                if (AllUsers)
                    RegistryHelper.HKLMwriteValue(runOnce ? RegRunOnce : RegRun, name, value, kind, RegView.Registry64);
                else
                    RegistryHelper.HKCUwriteValue(runOnce ? RegRunOnce : RegRun, name, value, kind, RegView.Registry64);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// The hive and key are chosen from AllUsers and runOnce exactly as in AddRegistryRun, so
        /// both flags must match the ones used when the entry was added.
        /// </summary>
        public static bool RemoveRegistryRun(string name, bool AllUsers = true, bool runOnce = false)
        {
            try
            {
                Logger.LogDebug("Removing Registry Run entry: {0}", name);
                if (AllUsers)
                    RegistryHelper.HKLMdeleteValue(runOnce ? RegRunOnce : RegRun, name, RegView.Registry64);
                else
                    RegistryHelper.HKCUdeleteValue(runOnce ? RegRunOnce : RegRun, name, RegView.Registry64);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }
    }
}
