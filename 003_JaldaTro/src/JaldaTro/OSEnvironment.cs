using System;
using System.IO;

namespace JaldaTro
{
    /// <summary>
    /// User and folder information of the running system.
    /// </summary>
    public static class OSEnvironment
    {
        public static string UserName { get { return Environment.UserName; } }

        /// <summary>
        /// Administrator on Windows, root on Linux.
        /// </summary>
        public static bool IsAdministrator { get { return Environment.IsPrivilegedProcess; } }

        /// <summary>
        /// On Windows, x64 gives the 64-bit folder even to a 32-bit process and x86 the 32-bit one;
        /// Auto gives the folder of the running process. On Linux, applications and their shared
        /// data live under /opt (e.g. /opt/obviro and /opt/obviro/data).
        /// </summary>
        public static string GetFolderPath(Environment.SpecialFolder folder, X86RedirectMode mode)
        {
            if (!Platform.isWindows)
            {
                switch (folder)
                {
                    case Environment.SpecialFolder.ProgramFiles:
                    case Environment.SpecialFolder.ProgramFilesX86:
                    case Environment.SpecialFolder.CommonProgramFiles:
                    case Environment.SpecialFolder.CommonProgramFilesX86:
                    case Environment.SpecialFolder.CommonApplicationData:
                        return "/opt";
                }
                return Environment.GetFolderPath(folder);
            }

            if (mode == X86RedirectMode.x86)
            {
                switch (folder)
                {
                    case Environment.SpecialFolder.ProgramFiles: folder = Environment.SpecialFolder.ProgramFilesX86; break;
                    case Environment.SpecialFolder.CommonProgramFiles: folder = Environment.SpecialFolder.CommonProgramFilesX86; break;
                    case Environment.SpecialFolder.System: folder = Environment.SpecialFolder.SystemX86; break;
                }
            }
            else if (mode == X86RedirectMode.x64 && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // a 32-bit process is redirected to the x86 folders; their 64-bit paths are read here
                switch (folder)
                {
                    case Environment.SpecialFolder.ProgramFiles:
                        return Environment.GetEnvironmentVariable("ProgramW6432");
                    case Environment.SpecialFolder.CommonProgramFiles:
                        return Environment.GetEnvironmentVariable("CommonProgramW6432");
                    case Environment.SpecialFolder.System:
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative");
                }
            }
            return Environment.GetFolderPath(folder);
        }
    }
}
