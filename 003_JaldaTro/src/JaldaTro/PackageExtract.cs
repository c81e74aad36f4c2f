/*
 * Creates an Uninstall folder under the target folder, writes an Uninstall.sh shell script there,
 * then copies the package file in beside it. The script runs brivetor uninstall against that
 * copied package, passing the config file when one is given, and then deletes the package, the
 * config file, itself and the folder. Every path written into the script goes through ShellQuote.
 */
using System;
using System.IO;


namespace JaldaTro
{
    public static class PackageExtract
    {
        /// <summary>
        /// Any exception while writing the script or setting the file mode is caught and reported
        /// as WriteError.
        /// </summary>
        public static ResultCode CopyUninstaller(string packageFile, string targetFolder, string configFilePath)
        {
            try
            {
                string uninstallPath = Path.Combine(targetFolder, "Uninstall");
                CreateUninstallDir(uninstallPath);
                string uninstallScript = Path.Combine(uninstallPath, "Uninstall.sh");
                // The copy keeps the package's original file name, so the script points at the
                // file that CopyFile places here later.
                string uninstallerPackage = Path.Combine(uninstallPath, Path.GetFileName(packageFile));

                StreamWriter sw = new StreamWriter(uninstallScript);

                if (!string.IsNullOrEmpty(configFilePath))
                {
                    sw.WriteLine("brivetor uninstall " + ShellQuote(uninstallerPackage) + " -silent -config " + ShellQuote(configFilePath));
                }
                else{
                    sw.WriteLine("brivetor uninstall " + ShellQuote(uninstallerPackage) + " -silent");
                }
                // Deletion order matters: the files go first and the folder last, since rm -rf on
                // the folder would also remove them.
                sw.WriteLine("rm -f " + ShellQuote(uninstallerPackage));
                sw.WriteLine("rm -f " + ShellQuote(configFilePath));
                sw.WriteLine("rm -f " + ShellQuote(uninstallScript));
                sw.WriteLine("rm -rf " + ShellQuote(uninstallPath));
                sw.Close();

                //Change the mode of file to 644 for being readable by all user
                LinuxUtil.changeFileMode(configFilePath, (uint)0x1A4);
                // The package is copied after the script is written; a failed copy is logged by
                // CopyFile and fails the method, as a script that cannot be written does.
                if (!CopyFile(packageFile, uninstallerPackage))
                    return ResultCode.WriteError;
            }
            catch { return ResultCode.WriteError; }
            return ResultCode.OK;
        }

        private static string ShellQuote(string value)
        {
            // Single-quotes the value for a POSIX shell, where nothing inside single quotes is
            // expanded; each embedded quote becomes '\'' (close, escaped quote, reopen). Example:
            // it's becomes 'it'\''s'. Null gives ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        private static void CreateUninstallDir(string uninstallPath)
        {
            // Failures are swallowed here; if the folder is still missing, the StreamWriter that
            // follows throws, and CopyUninstaller returns WriteError.
            try
            {
                //Check if target directory already exists then no need to create
                if (!Directory.Exists(uninstallPath))
                {
                    Logger.Log("Creating directory {0} for uninstall", uninstallPath);
                    Directory.CreateDirectory(uninstallPath);
                }
            }
            catch { }
        }

        private static bool CopyFile(string source, string dest, bool overwrite = true)
        {
            try
            {
                File.Copy(source, dest, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                // Unlike PackageFetcher's CopyFile, this one logs the exception message before
                // returning false.
                Logger.Log("Exception in {0} to {1} : {2}", source, dest, ex.Message);
            }
            return false;
        }
    }
}
