using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JaldaTro
{
    /// <summary>
    /// File mode and link helpers for Linux; each reports failure instead of throwing.
    /// </summary>
    public static class LinuxUtil
    {
        [DllImport("libc", SetLastError = true)]
        static extern int link(string oldpath, string newpath);

        /// <summary>
        /// Sets the permission bits of a file or folder, e.g. 0x1FF (0777).
        /// </summary>
        public static bool changeFileMode(string path, uint mode)
        {
            if (Platform.isWindows)
                return false;
            try
            {
                File.SetUnixFileMode(path, (UnixFileMode)mode);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Cannot change mode of {0}: {1}", path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The target as stored in the link, relative or absolute; null when path is no link.
        /// </summary>
        public static string readlink(string path, bool isFolder)
        {
            try
            {
                FileSystemInfo info = isFolder ? new DirectoryInfo(path.TrimEnd(Path.DirectorySeparatorChar)) : new FileInfo(path);
                return info.LinkTarget;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A hard link to the target file, or else a symbolic link holding the target as given.
        /// </summary>
        public static bool createlink(string linkPath, string target, bool hard)
        {
            try
            {
                if (hard && link(target, linkPath) != 0)
                {
                    Logger.LogDebug("Cannot link {0} to {1}: error {2}", linkPath, target, Marshal.GetLastPInvokeError());
                    return false;
                }
                if (hard)
                    return true;
                File.CreateSymbolicLink(linkPath, target);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Cannot link {0} to {1}: {2}", linkPath, target, ex.Message);
                return false;
            }
        }
    }
}
