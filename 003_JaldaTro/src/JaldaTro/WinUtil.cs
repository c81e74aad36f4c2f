/*
 * Reads the target stored in a Windows symbolic link by querying the link's reparse data through
 * WinAPI, and finds RegAsm.exe in the installed .NET Framework folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JaldaTro
{
    /// <summary>
    /// Windows helpers over WinAPI.
    /// </summary>
    public static class WinUtil
    {
        const uint FILE_SHARE_ALL = 0x7;                    // read, write, delete
        const uint OPEN_EXISTING = 3;
        const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // needed to open a folder
        const uint SYMLINK_FLAG_RELATIVE = 1;

        /// <summary>
        /// The target stored in a symbolic link, or null when path is no symbolic link.
        /// </summary>
        public static string getSymlinkPath(string path, out bool absolute)
        {
            absolute = false;
            // Opens the link itself, not what it points to, with no access rights; the trailing
            // separator is trimmed so that a folder path opens too.
            using (SafeFileHandle handle = WinAPI.CreateFile(path.TrimEnd(Path.DirectorySeparatorChar), 0, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                                                             FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    return null;
                int size = Marshal.SizeOf<WinAPI.SymlinkInfo>();
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int returned;
                    // Fills the buffer with the reparse data; a file that is no reparse point, or
                    // whose data does not fit the buffer, gives null.
                    if (!WinAPI.DeviceIoControl(handle.DangerousGetHandle(), WinAPI.ioctlGetReparsePoint, IntPtr.Zero, 0, buffer, size, out returned, IntPtr.Zero))
                        return null;
                    WinAPI.SymlinkInfo info = Marshal.PtrToStructure<WinAPI.SymlinkInfo>(buffer);
                    // Any reparse point with a tag other than the symbolic-link tag gives null.
                    if (info.ReparseTag != WinAPI.symLinkTag)
                        return null;
                    absolute = (info.Flags & SYMLINK_FLAG_RELATIVE) == 0;
                    // The offsets and lengths are byte counts in PathBuffer, read as UTF-16; the
                    // print name is used first.
                    string target = Encoding.Unicode.GetString(info.PathBuffer, info.PrintNameOffset, info.PrintNameLength);
                    if (target.Length == 0)
                    {
                        target = Encoding.Unicode.GetString(info.PathBuffer, info.SubstituteNameOffset, info.SubstituteNameLength);
                        // The substitute name can carry the NT prefix, so \??\C:\data becomes
                        // C:\data.
                        if (target.StartsWith(@"\??\"))
                            target = target.Substring(4);
                    }
                    return target;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// RegAsm.exe of the newest .NET Framework; x86 asks for the 32-bit one on a 64-bit OS.
        /// Null when there is none.
        /// </summary>
        public static string GetRegasmPath(bool x86)
        {
            // Framework64 is used only on a 64-bit OS when x86 is not set.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET",
                                       x86 || !Environment.Is64BitOperatingSystem ? "Framework" : "Framework64");
            if (!Directory.Exists(root))
                return null;
            // Folder names sort as strings, newest first, e.g. v4.0.30319 before v2.0.50727; the
            // first folder that holds RegAsm.exe wins.
            return Directory.GetDirectories(root, "v*")
                            .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                            .Select(d => Path.Combine(d, "RegAsm.exe"))
                            .FirstOrDefault(File.Exists);
        }
    }
}
