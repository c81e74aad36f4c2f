/*
 * Detects links and reads or creates file and directory links, using Windows calls or LinuxUtil
 * depending on Platform.isWindows. getTargetPath reads a link's target and can turn a relative
 * target into an absolute one against the link's directory; the path-based isSymlink relies on it.
 * The create methods make the link path absolute first.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace JaldaTro
{
    public static class Symlink
    {
        public static bool isSymlink(FileInfo fi)
        {
            return isSymlink(fi.Attributes);
        }

        /// <summary>
        /// True for any reparse point, which on Windows also includes junctions. It is also true
        /// when the Compressed, Directory, IntegrityStream, NoScrubData and Offline bits, masked
        /// together, equal the fixed value compared here.
        /// </summary>
        public static bool isSymlink(FileAttributes attributes)
        {
            return ((int)attributes & (int)FileAttributes.ReparsePoint) > 0
                   || (attributes & (
                          FileAttributes.Compressed |
                          FileAttributes.Directory |
                          FileAttributes.IntegrityStream |
                          FileAttributes.NoScrubData |
                          FileAttributes.Offline
                   )) == (FileAttributes)120000;        // symlink (not documented?)
        }

        /// <summary>
        /// An exception or a null target both give false.
        /// </summary>
        public static bool isSymlink(string path)
        {
            return getTargetPath(path, false, true) != null;
        }

        // If canonical is true, an non-absolute symlink target is mapped to an absolute path (+ normalized)
        public static string getTargetPath(string path, bool isFolder=false, bool canonical=true)
        {
            // Any exception returns null. This includes Path.Combine receiving a null target for a
            // path that is not a link.
            try
            {
                bool absolute = false;
                string rpath = null;
                if (Platform.isWindows)
                    rpath = WinUtil.getSymlinkPath(path, out absolute);
                else
                {
                    rpath = LinuxUtil.readlink(path, isFolder);
                    absolute = (rpath != null) && (rpath.Length > 0) && (rpath[0] == Path.DirectorySeparatorChar);
                }
                if (canonical & !absolute)       // map to absolute path
                    rpath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)), rpath));
                return rpath;
            }
            catch {  }
            return null;
        }

        public static bool createHardFileLink(string linkPath, string target)
        {
            linkPath = Path.GetFullPath(linkPath);
            target = Path.GetFullPath(target);

            if (Platform.isWindows)
                return WinAPI.CreateHardLink(linkPath, target, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;

            // Linux
            return LinuxUtil.createlink(linkPath, target, true);
        }

        public static bool createFileLink(string linkPath, string target, bool makeRelative = true)
        {
            linkPath = Path.GetFullPath(linkPath);
            if (makeRelative)
                target = FileHelper.GetRelativePath(target, linkPath);

            if (Platform.isWindows)
                return WinAPI.CreateSymbolicLink(linkPath, target, WinAPI.SYMBOLIC_LINK_FLAG_FILE) && Marshal.GetLastWin32Error() == 0;

            // Linux
            return LinuxUtil.createlink(linkPath, target, false);
        }

        /// <summary>
        /// Same as createFileLink except for the directory flag on Windows; elsewhere the call is
        /// identical.
        /// </summary>
        public static bool createDirLink(string linkPath, string target, bool makeRelative = true)
        {
            linkPath = Path.GetFullPath(linkPath);
            if (makeRelative)
                target = FileHelper.GetRelativePath(target, linkPath);

            if (Platform.isWindows)
                return WinAPI.CreateSymbolicLink(linkPath, target, WinAPI.SYMBOLIC_LINK_FLAG_DIRECTORY) && Marshal.GetLastWin32Error() == 0;

            // Linux
            return LinuxUtil.createlink(linkPath, target, false);
        }
    }
}
